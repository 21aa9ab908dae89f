/*
 * Checks the editor's HTTP side from outside, as a browser holding the key cookie would. It polls
 * the world atlas until its map is painted, then checks the seed, the locations, the map image and
 * the catalog. It polls the job pool's land reading until it comes from the live spawner, and it
 * scans the served page for a reference to each route. All three tests share the server the
 * collection fixture started, so they take its port and key from the fixture.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALIVE.Tests.Plugin;

/// <summary>The browser editor's whole reach as the server plug-in serves it: the world atlas, and a page that reaches every route.</summary>
[Collection("server plug-in")]
public class EditorReachTests(ServerPluginFixture server)
{
    /// <summary>
    /// Every request goes to the loopback address on the fixture's web port; the same port reached
    /// as localhost is refused.
    /// </summary>
    private string Url(string path) => "http://127.0.0.1:" + server.WebPort + path;

    /// <summary>
    /// Presets the alive_key cookie for the root, so each request passes the door without first
    /// following the key link.
    /// </summary>
    private HttpClient Browser()
    {
        var cookies = new CookieContainer();
        cookies.Add(new Uri(Url("/")), new Cookie("alive_key", server.Key));
        return new HttpClient(new HttpClientHandler { CookieContainer = cookies });
    }

    [Fact]
    public async Task The_world_atlas_answers_the_worlds_locations_and_its_map_painted_for_its_seed()
    {
        using var browser = Browser();

        var world = JObject.Parse(await browser.GetStringAsync(Url("/api/world")));
        // The map is painted after startup, so the world is re-read every 250 ms for up to 60 s
        // while map_ready is false; if it never turns true, the assertion below reports
        // map_problem.
        for (var until = DateTime.UtcNow.AddSeconds(60); !(bool)world["map_ready"]! && DateTime.UtcNow < until; await Task.Delay(250))
        {
            world = JObject.Parse(await browser.GetStringAsync(Url("/api/world")));
        }
        // map_url comes from the last reading and is joined onto the same loopback base.
        var map = await browser.GetAsync(Url((string)world["map_url"]!));
        var catalog = JObject.Parse(await browser.GetStringAsync(Url("/api/catalog")));

        Assert.Equal("Dedicated", (string?)world["seed"]);
        var locations = (JArray)world["locations"]!;
        Assert.Contains(locations, l => (string?)l["name"] == "StartTemple" && (double)l["x"]! == 0 && (string?)l["label"] == "The sacrificial stones");
        // Distance from the origin in the x–z plane: x 600, z 900 gives about 1082 and passes,
        // while x 600, z 600 gives about 849 and fails.
        Assert.Contains(locations, l => (bool)l["dungeon"]! && Math.Sqrt((double)l["x"]! * (double)l["x"]! + (double)l["z"]! * (double)l["z"]!) > 1000);
        Assert.True((bool)world["map_ready"]!, (string?)world["map_problem"] ?? "the map was not painted in 60 s");
        Assert.Equal("image/png", map.Content.Headers.ContentType!.MediaType);
        // The first four bytes must match the PNG file signature, not just the content type
        // header.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await map.Content.ReadAsByteArrayAsync()).Take(4));
        Assert.True(catalog["entries"]!.Count(e => (string?)e["kind"] == "location") >= 3);
        Assert.Contains(catalog["entries"]!, e => (string?)e["kind"] == "creature" && (string?)e["prefab"] == "Boar");
        Assert.Contains(catalog["entries"]!, e => (string?)e["kind"] == "item" && (string?)e["prefab"] == "Coins");
    }

    [Fact]
    public async Task The_job_pools_lands_are_read_from_the_live_spawner_of_the_worlds_zones()
    {
        using var browser = Browser();

        var lands = JObject.Parse(await browser.GetStringAsync(Url("/api/jobs/pool/land?land=Meadows")));
        // The reading is retried every 250 ms for up to 30 s until read_from names the live
        // spawner; before that it may report another source.
        for (var until = DateTime.UtcNow.AddSeconds(30); !((string)lands["read_from"]!).Contains("live spawner's") && DateTime.UtcNow < until; await Task.Delay(250))
        {
            lands = JObject.Parse(await browser.GetStringAsync(Url("/api/jobs/pool/land?land=Meadows")));
        }

        Assert.Contains("live spawner's", (string?)lands["read_from"]);
        // Meadows must yield exactly one creature, and its first drop is checked.
        var boar = Assert.Single(lands["creatures"]!);
        Assert.Equal("Boar", (string?)boar["prefab"]);
        Assert.Equal("RawMeat", (string?)boar["drops"]![0]!["item"]);
    }

    [Fact]
    public async Task The_page_has_a_control_for_every_route_the_editor_serves()
    {
        using var browser = Browser();

        var page = await browser.GetStringAsync(Url("/"));

        foreach (var route in new[]
        {
            "api/status", "api/content", "api/bodies", "api/definition", "api/history", "api/check", "api/draft", "api/discard",
            "api/publish", "api/delete", "api/problems", "api/catalog", "api/schema", "api/switches", "api/switch", "api/memory",
            "api/memory/uses", "api/memory/holders", "api/memory/delete", "api/folders", "api/players/reputation",
            "api/players/reputation/set", "api/jobs/pool/land", "api/jobs/pool/reread", "api/world", "api/world/players",
            "api/world/redraw", "api/world/spawner-on-spot", "api/world/boards", "api/world/boards/post", "api/world/boards/set",
            "api/world/boards/roll", "api/placements", "api/protection", "api/pictures", "api/pictures/ask", "api/pictures/many",
            "api/pictures/npc", "\"pictures/\"", "api/debug", "api/debug/file", "api/changes", "api/page-tag", "local/map-status",
        })
        {
            // Each route must follow an opening double quote. The pictures/ entry carries its own
            // quotes, which Trim strips before one is added back, so it checks for the literal
            // "pictures/ in the page.
            Assert.Contains("\"" + route.Trim('"'), page);
        }
    }
}
