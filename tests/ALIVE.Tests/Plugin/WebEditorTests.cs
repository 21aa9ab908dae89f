/*
 * Drives the editor's door and its edit flow over HTTP against the shared plug-in fixture. Browser
 * optionally presets the key cookie. Change posts JSON with the X-Alive-Key header and an optional
 * Origin, so each refusal case can drop exactly one of them. The tests cover the key link being
 * traded for a cookie, the 401 and 403 refusals, a draft that stays out of content until it is
 * published, and a stale republish answered 409.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALIVE.Tests.Plugin;

/// <summary>The browser editor as the server plug-in starts it: its page, its door, and an edit through its routes.</summary>
[Collection("server plug-in")]
public class WebEditorTests(ServerPluginFixture server)
{
    private string Url(string path) => "http://127.0.0.1:" + server.WebPort + path;

    /// <summary>
    /// When opened is false, the client only gets a cookie by following the ?key= link.
    /// </summary>
    private HttpClient Browser(bool opened)
    {
        var cookies = new CookieContainer();
        if (opened) cookies.Add(new Uri(Url("/")), new Cookie("alive_key", server.Key));
        return new HttpClient(new HttpClientHandler { CookieContainer = cookies });
    }

    /// <summary>
    /// Every write is a JSON POST. key and origin let a test omit the header or add a foreign
    /// Origin while keeping the rest of the request the same.
    /// </summary>
    private async Task<HttpResponseMessage> Change(HttpClient browser, string path, JObject body, string? origin = null, bool key = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, Url(path)) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
        if (key) request.Headers.Add("X-Alive-Key", server.Key);
        if (origin != null) request.Headers.Add("Origin", origin);
        return await browser.SendAsync(request);
    }

    [Fact]
    public async Task The_link_opens_the_page_with_its_key()
    {
        // 64 lowercase hex characters, that is 32 bytes written as hex.
        Assert.Matches("^[0-9a-f]{64}$", server.Key);
        using var browser = Browser(opened: false);

        var page = await browser.GetAsync(Url("/?key=" + server.Key));

        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // The final URI is the bare root, so the server answered the key link with a redirect that
        // dropped the query, and HttpClient followed it.
        Assert.Equal(Url("/"), page.RequestMessage!.RequestUri!.ToString());
        Assert.Contains("<title>ALIVE editor</title>", await page.Content.ReadAsStringAsync());
        // The URL carries no key, so this succeeds only because the redirect left the cookie in
        // this client's container.
        Assert.Equal(HttpStatusCode.OK, (await browser.GetAsync(Url("/api/status"))).StatusCode);
    }

    [Fact]
    public async Task Requests_without_the_key_or_from_another_page_are_refused()
    {
        using var stranger = Browser(opened: false);
        using var browser = Browser(opened: true);
        var check = new JObject { ["id"] = "alive:currency/marks", ["body"] = new JObject() };

        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync(Url("/"))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await stranger.GetAsync(Url("/api/content"))).StatusCode);
        // Holding the cookie is not enough for a change: without the header the answer is 403, not
        // 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await Change(browser, "/api/check", check, key: false)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Change(browser, "/api/check", check, origin: "http://example.invalid")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await browser.GetAsync("http://localhost:" + server.WebPort + "/api/content")).StatusCode);
    }

    [Fact]
    public async Task A_draft_checked_and_published_is_in_the_servers_content()
    {
        using var browser = Browser(opened: true);
        var id = "alive:currency/shells";
        var body = JObject.Parse("""
            { "kind": "currency", "id": "alive:currency/shells", "schema_version": 1, "display_name": "Shell",
              "plural_name": "Shells", "symbol": "sh", "icon": "Coins", "settlement": "ledger" }
            """);

        var draft = await Change(browser, "/api/draft", new JObject { ["id"] = id, ["body"] = body });
        Assert.True(draft.IsSuccessStatusCode, await draft.Content.ReadAsStringAsync());
        var check = await Change(browser, "/api/check", new JObject { ["id"] = id, ["body"] = body });
        Assert.True(check.IsSuccessStatusCode, await check.Content.ReadAsStringAsync());
        // Neither the draft nor the check publishes, so the id is still absent from the live
        // content.
        Assert.DoesNotContain(id, await browser.GetStringAsync(Url("/api/content")));
        var publish = await Change(browser, "/api/publish", new JObject { ["id"] = id, ["body"] = body });
        Assert.True(publish.IsSuccessStatusCode, await publish.Content.ReadAsStringAsync());

        var content = JObject.Parse(await browser.GetStringAsync(Url("/api/content")));
        Assert.Contains(content["definitions"]!, d => (string?)d["id"] == id);
    }

    [Fact]
    public async Task An_edit_of_a_published_definition_is_published_at_its_next_version()
    {
        using var browser = Browser(opened: true);
        var id = "alive:currency/marks";
        // Opens the current published body and edits one field in memory.
        var opened = JObject.Parse(await browser.GetStringAsync(Url("/api/definition?id=" + id)));
        var body = (JObject)opened["body"]!;
        body["display_name"] = "Silver mark";

        var publish = await Change(browser, "/api/publish", new JObject { ["id"] = id, ["body"] = body });
        Assert.True(publish.IsSuccessStatusCode, await publish.Content.ReadAsStringAsync());

        var now = JObject.Parse(await browser.GetStringAsync(Url("/api/definition?id=" + id)));
        Assert.Equal("Silver mark", (string?)now["body"]!["display_name"]);
        // The edit moved the definition from version 1 to version 2.
        Assert.Equal(2, (int)now["version"]!);
        // Publishing the same body again is answered 409 Conflict.
        var stale = await Change(browser, "/api/publish", new JObject { ["id"] = id, ["body"] = body });
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }
}
