using System;
using System.Collections.Generic;

namespace ALIVE.Core.Protocol.Messages;

/// <summary>
/// One uploaded picture. <c>Prefab</c> is the stem a picture is keyed under;
/// <c>Kind</c> is the set it belongs to. <c>Png</c> is the file's bytes.
/// </summary>
public sealed class PictureItem
{
    public string Prefab { get; init; } = string.Empty;
    public byte Kind { get; init; }
    public ByteString Png { get; init; } = ByteString.Empty;

    internal void Write(WireWriter writer)
    {
        // Prefab shares MaxPrefabBytes with the picture list messages, so any listed prefab can be
        // uploaded under the same key.
        writer.WriteString(Prefab, AdminPicturesRequest.MaxPrefabBytes);
        writer.WriteU8(Kind);
        writer.WriteBlob(Png, AdminPicturesRequest.MaxPngBytes);
    }

    internal static PictureItem Read(WireReader r) =>
        new()
        {
            Prefab = r.ReadString(AdminPicturesRequest.MaxPrefabBytes),
            Kind = r.ReadU8(),
            Png = r.ReadBlob(AdminPicturesRequest.MaxPngBytes),
        };
}

/// <summary>
/// Upload picture overrides. Every chunk of one run carries the same
/// <see cref="RunId"/>; the chunk with <see cref="Done"/> set is the last.
/// → <see cref="AdminMutationResult"/>.
/// </summary>
public sealed class AdminPicturesRequest : IWireMessage
{
    public ushort MessageType => 310;
    /// <summary>Identifies the chunks of one run.</summary>
    public string RunId { get; init; } = string.Empty;
    public IReadOnlyList<PictureItem> Pictures { get; init; } = Array.Empty<PictureItem>();
    /// <summary>
    /// With up to 64 pictures per chunk, the PNG blobs alone can reach 64 × 57,344 = 3,670,016
    /// bytes in one chunk.
    /// </summary>
    public const int MaxPngBytes = 56 * 1024;
    public const int MaxPictures = 64;
    /// <summary>
    /// Also bounds AdminPictureListRequest.After and each prefab in AdminPictureListResult, so a
    /// listed prefab can be sent back as a cursor.
    /// </summary>
    public const int MaxPrefabBytes = 128;
    /// <summary>True on the run's last chunk.</summary>
    public bool Done { get; init; }

    public const byte KindCreature = 1;
    public const byte KindCharacter = 2;
    public const byte KindItem = 3;
    public const byte KindPiece = 4;
    public const byte KindObject = 5;
    public const byte KindPortrait = 6;

    /// <summary>
    /// True for 1 to 6; 0 and anything above 6 are not kinds. Read here does not call this.
    /// </summary>
    public static bool IsKind(byte kind) => kind is >= KindCreature and <= KindPortrait;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        // Done goes before the pictures, not after them as declared, and Read takes it from this
        // place.
        writer.WriteString(RunId, 36);
        writer.WriteBool(Done);
        writer.WriteCount(Pictures.Count, MaxPictures);
        foreach (PictureItem item in Pictures) item.Write(writer);
    }

    public static AdminPicturesRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        string runId = r.ReadString(36);
        bool done = r.ReadBool();
        int count = r.ReadCount(MaxPictures);
        var pictures = new PictureItem[count];
        for (int i = 0; i < count; i++) pictures[i] = PictureItem.Read(r);
        // Done was read before the pictures, so it is a local here rather than a read inside the
        // initializer.
        return new AdminPicturesRequest { RunId = runId, Pictures = pictures, Done = done };
    }
}

/// <summary>
/// Asks for one page of the prefabs picture overrides exist for.
/// </summary>
public sealed class AdminPictureListRequest : IWireMessage
{
    public ushort MessageType => 311;
    /// <summary>The last prefab of the previous page, or empty for the first.</summary>
    public string After { get; init; } = string.Empty;

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteString(After, AdminPicturesRequest.MaxPrefabBytes);
    }

    public static AdminPictureListRequest Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        return new AdminPictureListRequest { After = r.ReadString(AdminPicturesRequest.MaxPrefabBytes) };
    }
}

/// <summary>Reports server's current prefab picture overrides.</summary>
public sealed class AdminPictureListResult : IWireMessage
{
    public const int MaxPrefabs = 1000;
    public ushort MessageType => 312;
    public uint InReplyToSeq { get; init; }
    public IReadOnlyList<string> Prefabs { get; init; } = Array.Empty<string>();
    /// <summary>True when another page follows. Page again with this page's
    /// last prefab as the cursor.</summary>
    public bool More { get; init; }
    /// <summary>How many this page was cut from.</summary>
    public uint Total { get; init; }

    public void Write(WireWriter writer)
    {
        if (writer is null) throw new ArgumentNullException(nameof(writer));
        writer.WriteU32(InReplyToSeq);
        writer.WriteCount(Prefabs.Count, MaxPrefabs);
        foreach (string p in Prefabs) writer.WriteString(p, AdminPicturesRequest.MaxPrefabBytes);
        // More and Total follow the list, and Read takes them in the same order, with Total last.
        writer.WriteBool(More);
        writer.WriteU32(Total);
    }

    public static AdminPictureListResult Read(WireReader r)
    {
        if (r is null) throw new ArgumentNullException(nameof(r));
        uint seq = r.ReadU32();
        int n = r.ReadCount(MaxPrefabs);
        var prefabs = new string[n];
        for (int i = 0; i < n; i++) prefabs[i] = r.ReadString(AdminPicturesRequest.MaxPrefabBytes);
        bool more = r.ReadBool();
        return new AdminPictureListResult { InReplyToSeq = seq, Prefabs = prefabs, More = more, Total = r.ReadU32() };
    }
}
