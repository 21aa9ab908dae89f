namespace ALIVE.Server.Web;

/// <summary>One prefab of the catalogue: its kind, name, a detail and the mod it came from.</summary>
public sealed class WebCatalogEntry
{
    /// <summary>
    /// An entry read without its mod has an empty source.
    /// </summary>
    public WebCatalogEntry(string kind, string prefab, string name, string detail, string source = "")
    {
        Kind = kind;
        Prefab = prefab;
        Name = name;
        Detail = detail;
        Source = source;
    }

    public string Kind { get; }
    public string Prefab { get; }
    public string Name { get; }
    public string Detail { get; }
    public string Source { get; }
}
