namespace ALIVE.Server.Web;

/// <summary>What the game has loaded, for the page's pickers: built once, kept until it changes.</summary>
public sealed class WebCatalog
{
    public WebCatalog(IReadOnlyList<WebCatalogEntry> entries, long builtUnixMs)
    {
        Entries = entries;
        BuiltUnixMs = builtUnixMs;
    }

    public IReadOnlyList<WebCatalogEntry> Entries { get; }
    public long BuiltUnixMs { get; }
}
