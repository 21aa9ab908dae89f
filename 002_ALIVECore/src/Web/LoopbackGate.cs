using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace ALIVE.Core.Web;

/// <summary>
/// The door every request to a local editor passes before any route.
///
/// Only http://127.0.0.1:port/ is answered, and only to the browser that opened the editor's link. The link
/// carries the key once (?key=); the answer stores it as the <see cref="KeyCookie"/> cookie and the page then
/// proves it holds the key: reads by the cookie or the <see cref="KeyHeader"/> header, changes by the header
/// alone, which only the editor's own page can send.
/// </summary>
public static class LoopbackGate
{
    public const string KeyCookie = "alive_key";

    /// <summary>The header the editor's page sends the key in, read from its cookie.</summary>
    public const string KeyHeader = "X-Alive-Key";

    /// <summary>What the gate makes of a request. Each caller names the refusals its own way.</summary>
    public enum Verdict
    {
        /// <summary>Passes: the request may go on to its route.</summary>
        Pass,
        /// <summary>Asked at another host name or port than http://127.0.0.1:port/.</summary>
        ElsewhereHost,
        /// <summary>Sent by a page from another site.</summary>
        ElsewhereOrigin,
        /// <summary>A change without the key in its header, so not from the editor's own page.</summary>
        ChangeOverGet,
        /// <summary>The link with the right key: answer with <see cref="Opened"/>.</summary>
        OpenPage,
        /// <summary>A read without the key.</summary>
        NeedsKey,
        NotThisAddress = ElsewhereHost,
        ForeignSite = ElsewhereOrigin,
        NotTheEditor = ChangeOverGet,
        Bootstrap = OpenPage,
        NoKey = NeedsKey,
    }

    public static Verdict Check(LocalRequest request, int port, string key)
    {
        var self = "127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
        if (!string.Equals(request.Header("Host"), self, StringComparison.OrdinalIgnoreCase)) return Verdict.ElsewhereHost;

        var origin = request.Header("Origin");
        if (origin.Length > 0 && !string.Equals(origin, "http://" + self, StringComparison.OrdinalIgnoreCase)) return Verdict.ElsewhereOrigin;

        var read = IsRead(request);
        if (read && request.Path == "/" && request.Query.TryGetValue("key", out var linked) && Same(linked, key)) return Verdict.OpenPage;

        if (Same(request.Header(KeyHeader), key)) return Verdict.Pass;
        if (!read) return Verdict.ChangeOverGet;
        return Same(CookieOf(request, KeyCookie), key) ? Verdict.Pass : Verdict.NeedsKey;
    }

    /// <summary>GET and HEAD read; every other method asks for a change.</summary>
    public static bool IsRead(LocalRequest request) => request.Method == "GET" || request.Method == "HEAD";

    /// <summary>The link that opens the editor: http://127.0.0.1:port/?key=...</summary>
    public static string Link(int port, string key) =>
        "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/?key=" + Uri.EscapeDataString(key);

    /// <summary>
    /// The answer to the link: stores the key as a cookie for this address and sends the browser on to "/",
    /// so the key leaves the address bar. The cookie is readable by the page, which sends it back in
    /// <see cref="KeyHeader"/>.
    /// </summary>
    public static LocalResponse Opened(string key)
    {
        var response = new LocalResponse(303, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Opening the editor…"));
        response.Headers["Set-Cookie"] = KeyCookie + "=" + key + "; Path=/; SameSite=Lax";
        response.Headers["Location"] = "/";
        response.Headers["Cache-Control"] = "no-store";
        return response;
    }

    private static string CookieOf(LocalRequest request, string name)
    {
        foreach (var part in request.Header("Cookie").Split(';'))
        {
            var at = part.IndexOf('=');
            if (at > 0 && part.Substring(0, at).Trim() == name) return part.Substring(at + 1).Trim();
        }

        return string.Empty;
    }

    /// <summary>Compared in fixed time, so the key cannot be guessed a character at a time. An empty key matches nothing.</summary>
    private static bool Same(string given, string key) =>
        key.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given ?? string.Empty), Encoding.UTF8.GetBytes(key));
}
