namespace ALIVE.Core.Web;

/// <summary>One request to the local page: its method, path, query, headers and body.</summary>
public sealed class LocalRequest
{
    private readonly IReadOnlyDictionary<string, string> _headers;

    /// <summary>Nulls become empty values, so no property is ever null.</summary>
    public LocalRequest(string method, string path, IReadOnlyDictionary<string, string>? query,
                        IReadOnlyDictionary<string, string>? headers, string? body)
    {
        Method = method ?? string.Empty;
        Path = path ?? string.Empty;
        Query = query ?? new Dictionary<string, string>(StringComparer.Ordinal);
        _headers = headers ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Body = body ?? string.Empty;
    }

    /// <summary>"GET", "POST" and so on, as sent.</summary>
    public string Method { get; }

    /// <summary>The path without its query, decoded: "/api/world".</summary>
    public string Path { get; }

    /// <summary>The query's names and values, decoded. A name given twice keeps its last value.</summary>
    public IReadOnlyDictionary<string, string> Query { get; }

    /// <summary>The body as UTF-8 text, empty when there is none.</summary>
    public string Body { get; }

    /// <summary>The header of that name (any case), or empty when it was not sent.</summary>
    public string Header(string name) => _headers.TryGetValue(name, out var value) ? value : string.Empty;
}
