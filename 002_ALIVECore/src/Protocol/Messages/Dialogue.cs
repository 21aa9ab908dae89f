namespace ALIVE.Core.Protocol.Messages;

using System;
using System.Collections.Generic;

/// <summary>
/// Ask for the dialogue of a living NPC: the object it answers and its identifier.
/// </summary>
/// <remarks>
/// <para>
/// The id alone is not the target: two creatures answering to the same identifier have
/// two objects, so the client says which.
/// </para>
/// <code language="aml">
/// type_entry DialogueOpenRequest {
///   message_type: 160
///   field NpcObjectId: i64
///   field NpcId: String
/// }
/// </code>
/// </remarks>
public sealed class DialogueOpenRequest : IWireMessage
{
    /// <summary>
    /// Must equal message_type 160 in the type_entry above.
    /// </summary>
    public ushort MessageType => 160;

    /// <summary>
    /// Which object, among creatures sharing one NpcId, the player means.
    /// </summary>
    public long NpcObjectId { get; init; }

    /// <summary>The NPC's identifier; bounded like every other identifier field.</summary>
    public string NpcId { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        // The object id goes first, then the identifier bounded at 128. Read mirrors this order.
        writer.WriteI64(NpcObjectId);
        writer.WriteString(NpcId, 128);
    }

    public static DialogueOpenRequest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        return new DialogueOpenRequest { NpcObjectId = r.ReadI64(), NpcId = r.ReadString(128) };
    }
}

/// <summary>One choice shown to the player.</summary>
/// <remarks>
/// A greyed-out option travels too, with its own <see cref="Reason"/>.
/// </remarks>
public sealed class DialogueOptionView
{
    public string OptionId { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Options are usable unless the server marks them otherwise.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public string Reason { get; init; } = string.Empty;

    internal void Write(WireWriter w)
    {
        w.WriteString(OptionId, 64);
        // Label and Reason pass through WireText.Clip with the same bound they are then written
        // at, 1024 and 256. OptionId is written without that step.
        w.WriteString(WireText.Clip(Label, 1024), 1024);
        w.WriteBool(Enabled);
        w.WriteString(WireText.Clip(Reason, 256), 256);
    }

    /// <summary>
    /// Initializer order is the wire order; the bounds must match Write's 64, 1024 and 256.
    /// </summary>
    internal static DialogueOptionView Read(WireReader r) => new()
    {
        OptionId = r.ReadString(64),
        Label = r.ReadString(1024),
        Enabled = r.ReadBool(),
        Reason = r.ReadString(256),
    };
}

/// <summary>
/// One dialogue node on its way to the client. Server to client, answering a
/// <see cref="DialogueOpenRequest"/> or a <see cref="DialogueChooseRequest"/>.
/// </summary>
/// <remarks>
/// Speaker and text are the content's own strings, bounded here, never interpreted by the
/// client. Nothing in this message names a path, and the <see cref="ConversationId"/> is
/// only ever matched, never joined into a path.
/// <para>
/// Options in file order: an option the player cannot use stays listed and disabled with
/// its reason. The count is capped at <see cref="MaxOptions"/>; a node with none is a
/// terminal node.
/// </para>
/// <para>
/// When the node has no options and <see cref="AutoAdvanceMs"/> is non-zero, the client
/// asks for the continuation after that many milliseconds.
/// </para>
/// <code language="aml">
/// type_entry DialogueNodeView {
///   message_type: 161
///   field InReplyToSeq: u32
///   field ConversationId: String
///   field NodeId: String
///   field Speaker: String
///   field Text: String
///   field Options: DialogueOptionView[0..12]
///   field Emote: String
///   field AutoAdvanceMs: u32
/// }
/// type_entry DialogueOptionView {
///   field OptionId: String
///   field Label: String
///   field Enabled: bool
///   field Reason: String
/// }
/// </code>
/// </remarks>
public sealed class DialogueNodeView : IWireMessage
{
    /// <summary>The most options one node shows.</summary>
    public const int MaxOptions = 12;

    /// <summary>The option identifier an auto-advancing node uses to continue.</summary>
    public const string NextOption = "alive_next";

    /// <summary>
    /// Must equal message_type 161 in the type_entry above.
    /// </summary>
    public ushort MessageType => 161;

    /// <summary>The sequence number of the open or choose request this answers.</summary>
    public uint InReplyToSeq { get; init; }

    public string ConversationId { get; init; } = string.Empty;

    public string NodeId { get; init; } = string.Empty;

    public string Speaker { get; init; } = string.Empty;

    public string Text { get; init; } = string.Empty;

    public IReadOnlyList<DialogueOptionView> Options { get; init; } = Array.Empty<DialogueOptionView>();

    /// <summary>The emote the node calls for; empty for none.</summary>
    public string Emote { get; init; } = string.Empty;

    /// <summary>Milliseconds before the conversation continues on its own; 0 means it waits for the player.</summary>
    public uint AutoAdvanceMs { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU32(InReplyToSeq);
        // Bounds: ConversationId 36, NodeId 64, Speaker 64, Text 2048, Emote 32.
        // DialogueChooseRequest and DialogueEnd write ConversationId and NodeId with the same 36
        // and 64, and all three must agree.
        writer.WriteString(ConversationId, 36);
        writer.WriteString(NodeId, 64);
        writer.WriteString(Speaker, 64);
        writer.WriteString(Text, 2048);
        // At most MaxOptions (12) options. A count of zero marks a terminal node, which
        // auto-advances only when AutoAdvanceMs is non-zero.
        writer.WriteCount(Options.Count, MaxOptions);
        foreach (var option in Options)
        {
            option.Write(writer);
        }
        // Emote and AutoAdvanceMs follow the option list, so every option must be read before
        // them.
        writer.WriteString(Emote, 32);
        writer.WriteU32(AutoAdvanceMs);
    }

    public static DialogueNodeView Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        var inReplyToSeq = r.ReadU32();
        var conversationId = r.ReadString(36);
        var nodeId = r.ReadString(64);
        var speaker = r.ReadString(64);
        var text = r.ReadString(2048);
        // The array is sized from a count read against MaxOptions.
        var count = r.ReadCount(MaxOptions);
        var options = new DialogueOptionView[count];
        for (var i = 0; i < count; i++)
        {
            options[i] = DialogueOptionView.Read(r);
        }
        var emote = r.ReadString(32);
        var autoAdvanceMs = r.ReadU32();
        return new DialogueNodeView
        {
            InReplyToSeq = inReplyToSeq, ConversationId = conversationId, NodeId = nodeId,
            Speaker = speaker, Text = text, Options = options, Emote = emote, AutoAdvanceMs = autoAdvanceMs,
        };
    }
}

/// <summary>
/// The player's choice, by identifier. Client to server.
/// </summary>
/// <remarks>
/// <code language="aml">
/// type_entry DialogueChooseRequest {
///   message_type: 162
///   field ConversationId: String
///   field NodeId: String
///   field OptionId: String
/// }
/// </code>
/// </remarks>
public sealed class DialogueChooseRequest : IWireMessage
{
    /// <summary>
    /// Must equal message_type 162 in the type_entry above.
    /// </summary>
    public ushort MessageType => 162;

    public string ConversationId { get; init; } = string.Empty;

    public string NodeId { get; init; } = string.Empty;

    /// <summary>
    /// The chosen option's id. For an auto-advancing node this is DialogueNodeView.NextOption.
    /// </summary>
    public string OptionId { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        // Same bounds as DialogueNodeView: 36, 64, 64.
        writer.WriteString(ConversationId, 36);
        writer.WriteString(NodeId, 64);
        writer.WriteString(OptionId, 64);
    }

    public static DialogueChooseRequest Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        return new DialogueChooseRequest
        {
            ConversationId = r.ReadString(36),
            NodeId = r.ReadString(64),
            OptionId = r.ReadString(64),
        };
    }
}

/// <summary>
/// The dialogue is over. Server to client.
/// </summary>
/// <remarks>
/// <code language="aml">
/// type_entry DialogueEnd {
///   message_type: 163
///   field InReplyToSeq: u32
///   field ConversationId: String
///   field Reason: u8
///   field Text: String
///   field Speaker: String
/// }
/// </code>
/// </remarks>
public sealed class DialogueEnd : IWireMessage
{
    /// <summary>
    /// End reasons as the server writes them. The client names the same values Quiet (nothing to
    /// say), Walked (out of range) and Stale (gone idle).
    /// </summary>
    public const byte Completed = 1;
    public const byte NoDialogue = 2;
    public const byte OutOfRange = 3;
    public const byte IdleTimeout = 4;
    public const byte Quiet = NoDialogue;
    public const byte Walked = OutOfRange;
    public const byte Stale = IdleTimeout;

    /// <summary>
    /// Must equal message_type 163 in the type_entry above.
    /// </summary>
    public ushort MessageType => 163;

    /// <summary>The sequence number of the open or choose request that ended it.</summary>
    public uint InReplyToSeq { get; init; }

    public string ConversationId { get; init; } = string.Empty;

    /// <summary>The end reason; raw on the wire so an unknown reason stays readable.</summary>
    public byte Reason { get; init; } = 1;

    /// <summary>The closing line the content names; empty when there is none.</summary>
    public string Text { get; init; } = string.Empty;

    public string Speaker { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer == null)
        {
            throw new ArgumentNullException(nameof(writer));
        }
        writer.WriteU32(InReplyToSeq);
        writer.WriteString(ConversationId, 36);
        // Written and read as a raw byte with no range check, unlike the admin scope and action
        // bytes.
        writer.WriteU8(Reason);
        writer.WriteString(Text, 2048);
        writer.WriteString(Speaker, 64);
    }

    public static DialogueEnd Read(WireReader r)
    {
        if (r == null)
        {
            throw new ArgumentNullException(nameof(r));
        }
        // Initializer order is the wire order: seq, conversation, reason, text, speaker.
        return new DialogueEnd
        {
            InReplyToSeq = r.ReadU32(), ConversationId = r.ReadString(36),
            Reason = r.ReadU8(), Text = r.ReadString(2048), Speaker = r.ReadString(64),
        };
    }
}
