/*
 * Holds the read-only details of one gallery picture: its prefab and kind, its file and size in
 * bytes, and when and by whom it was taken.
 */
namespace ALIVE.Server.Web;

/// <summary>One field picture, as the gallery lists it.</summary>
public sealed class WebPicture
{
    public WebPicture(string prefab, string kind, string file, int bytes,
        long takenUnixMs, string takenBy)
    {
        Prefab = prefab;
        Kind = kind;
        File = file;
        Bytes = bytes;
        TakenUnixMs = takenUnixMs;
        TakenBy = takenBy;
    }

    public string Prefab { get; }
    public string Kind { get; }
    public string File { get; }
    public int Bytes { get; }
    public long TakenUnixMs { get; }
    public string TakenBy { get; }
}
