using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Protocol.Messages
{
    /// <summary>
    /// The server's ruling that a person speaks: everything the client needs to show
    /// the line. A client that never heard of this simply never shows the line.
    /// </summary>
    public sealed class NpcSays : IWireMessage
    {
        public ushort MessageType => MessageTypes.NpcSays;

        /// <summary>
        /// Whether the gesture name and hearer count follow on the wire.
        /// </summary>
        public bool Named { get; init; }

        /// <summary>
        /// How many players stood close enough to hear this ruling. Only meaningful with
        /// <see cref="Named"/>.
        /// </summary>
        public byte Heard { get; init; }

        /// <summary>Which person this is a line of.</summary>
        public string Uid { get; init; } = string.Empty;

        /// <summary>The words.</summary>
        public string Text { get; init; } = string.Empty;

        /// <summary>How long the line stays up. The default is six.</summary>
        public byte Seconds { get; init; } = 6;

        /// <summary>
        /// Whether the person's body turns toward the player.
        /// </summary>
        public bool Gesture { get; init; } = true;

        /// <summary>How far the player must stand to be heard.</summary>
        public const double Hearing = 20.0;

        /// <summary>
        /// The most the words can be.
        /// </summary>
        public const int MaxText = 1000;

        /// <summary>
        /// The longest the line may be kept up, whatever was asked.
        /// </summary>
        public const int MaxSeconds = 30;

        /// <summary>The widest a gesture's name may be.</summary>
        public const int MaxGesture = 32;

        /// <summary>
        /// Uid, Text, Seconds and Gesture form the base layout every client reads. Read must take
        /// them in this order.
        /// </summary>
        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteString(Uid, 48);
            writer.WriteString(Text, MaxText);
            // Clamped to 1..MaxSeconds before sending, so 0 goes out as 1 and 45 as 30.
            writer.WriteU8((byte)Math.Max(1, Math.Min(MaxSeconds, (int)Seconds)));
            writer.WriteBool(Gesture);

            // A client older than this point stops here.
            if (!Named) return;
            writer.WriteString(GestureName, MaxGesture);
            writer.WriteU8(Heard);
        }

        public static NpcSays Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            var uid = r.ReadString(48);
            var text = r.ReadString(MaxText);
            var seconds = r.ReadU8();
            var gesture = r.ReadBool();

            // Nothing after the gesture flag means an older sender. Named stays false and
            // GestureName stays empty.
            if (r.Remaining == 0)
                return new NpcSays { Uid = uid, Text = text, Seconds = seconds, Gesture = gesture };

            // Any trailing bytes are read as the named extension, so a later field must come after
            // Heard.
            return new NpcSays
            {
                Uid = uid,
                Text = text,
                Seconds = seconds,
                Gesture = gesture,
                Named = true,
                GestureName = r.ReadString(MaxGesture),
                Heard = r.ReadU8(),
            };
        }

        public string GestureName { get; init; } = string.Empty;
    }

    /// <summary>
    /// Which person holds a picture up, for how long, and its picture layers.
    /// </summary>
    public sealed class NpcHold : IWireMessage
    {
        public ushort MessageType => MessageTypes.NpcHold;

        /// <summary>Which person the picture is held by.</summary>
        public string Uid { get; init; } = string.Empty;

        /// <summary>
        /// How long the picture is held, in tenths of a second.
        /// </summary>
        public ushort ForTenths { get; init; }

        /// <summary>How many layers fit the wire's own bound.</summary>
        public const int MaxFaces = 48;

        public void Write(WireWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));
            writer.WriteString(Uid, MaxFaces);
            // In tenths of a second, 50 holds for five seconds. The u16 caps it at 65535, about
            // 109 minutes.
            writer.WriteU16(ForTenths);
            // Only the first MaxFaces layers go out, so a longer list is cut before its count is
            // written.
            var count = Math.Min(MaxFaces, Faces.Count);
            writer.WriteCount(count, MaxFaces);
            for (var i = 0; i < count; i++)
            {
                // Each layer is a u16 At followed by its Face, with the Face bounded at MaxFaces
                // like the Uid.
                writer.WriteU16(Faces[i].Item1);
                writer.WriteString(Faces[i].Item2, MaxFaces);
            }
        }

        public static NpcHold Read(WireReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            var uid = r.ReadString(MaxFaces);
            var forTenths = r.ReadU16();
            var count = r.ReadCount(MaxFaces);
            var faces = new List<(ushort, string)>(count);
            for (var i = 0; i < count; i++)
                faces.Add((r.ReadU16(), r.ReadString(MaxFaces)));
            return new NpcHold { Uid = uid, Faces = faces, ForTenths = forTenths };
        }

        /// <summary>The picture layers.</summary>
        public IReadOnlyList<(ushort At, string Face)> Faces { get; init; }
            = Array.Empty<(ushort, string)>();

        /// <summary>
        /// The mark a layer's file may begin with.
        /// </summary>
        public const char PointMark = '@';
    }
}
