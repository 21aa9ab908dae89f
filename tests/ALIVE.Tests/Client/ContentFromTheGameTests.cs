/*
 * Runs one admin game against a real server in-process. Its ClientSession and the gateway share
 * one queue, and Frames moves each frame by direction, passing server-bound ones to the gateway as
 * RPCs from peer 1. The server keeps time by a Clock the test can push ahead, while the gateway
 * uses the system clock. Editor and the story-tool helper each click one control and wait for the
 * admin client's answer. The portrait test also starts the web editor, which Frames pumps so that
 * HTTP requests are answered while the loop turns, and Frames fails the test if its condition is
 * not met within 30 s.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Client.Editing;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Shops;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using ALIVE.Server.Util;
using ALIVE.Server.Web;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ALIVE.Tests.Client;

/// <summary>
/// Content from the admin's game: the in-game editor, the story tools and a portrait the browser editor asks for, with
/// the admin client wired to its session as ClientHost wires it, over an in-memory connection to the gateway as the
/// server plug-in starts it, and the web editor on a free port beside it.
/// </summary>
public class ContentFromTheGameTests : IDisposable
{
    private const string Shop = "alive:shop/hilda_goods";
    private readonly string _root = Directory.CreateTempSubdirectory("alive-content").FullName;
    private readonly TestLog _log = new();
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    /// <summary>
    /// Given only to the ServerHost; the portrait test pushes it ahead to make an earlier ask look
    /// older than NpcPortraits.WantedForMs.
    /// </summary>
    private readonly Clock _clock = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;
    private ClientSession _game = null!;
    /// <summary>
    /// Only the portrait test creates a web editor; elsewhere it stays null, and Dispose and Frames
    /// skip it.
    /// </summary>
    private WebEditor? _web;

    public void Dispose()
    {
        _web?.Dispose();
        _host?.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private static long Now() => Environment.TickCount64;

    /// <summary>The server with the example pack, and Ann's admin game joined to it; Ann is a SuperAdmin.</summary>
    private AdminClient StartAndJoinAnn()
    {
        TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        _host = ServerHost.Start(_root, _log, _clock);
        // The gateway gets SystemClock rather than _clock, so pushing _clock ahead leaves the
        // gateway's own timing alone.
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions { HelloTimeoutMs = 15_000 }, _log, SystemClock.Instance, new CryptoRandom());
        _gateway.PlayerNameOf = _ => "Ann";
        // Steam_2 is put on the admin roster before peer 1 connects as Steam_2, so this session is
        // let in with the AdminClient role.
        _host.Roster.Update(new[] { "Steam_2" }, "adminlist.txt");
        _game = new ClientSession(new ClientIdentity { Role = ClientRole.AdminClient, ModVersion = "0.61.0" }, new Link(_wire), _log);
        var admin = new AdminClient((message, mutation) => _game.Request(message, mutation), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The callbacks are set before Start, so no reply arrives before the admin client can take
        // it.
        _game.OnReady = _ => admin.SessionReady();
        _game.OnResult = admin.Handle;
        _game.OnError = admin.HandleError;
        _game.OnDenyReply = admin.HandleDeny;
        _gateway.PeerConnected(1, "Steam_2", Now());
        _game.Start(Now());
        Frames(() => _game.State == ClientState.Ready);
        return admin;
    }

    /// <summary>Runs the game's, the server's and the web editor's frames, handing the frames across, until done or 30 s have passed.</summary>
    private void Frames(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            _game.Tick(Now());
            // Drains everything queued so far in both directions; any frame queued during the
            // drain is handled in the same pass.
            while (_wire.TryDequeue(out var sent))
            {
                if (!sent.ToServer) _game.Receive(sent.Frame, true, Now());
                else _gateway.Receive(new InboundRpc
                {
                    SocketPeerId = 1, ClaimedSenderId = 1, TargetsServer = true, Channel = _game.Channel, Payload = sent.Frame
                }, Now());
            }
            _gateway.Tick(Now());
            // Pumped once per turn, so an HTTP request that waits on the game can finish while
            // this loop runs.
            _web?.Pump();
            Thread.Sleep(2);
        }
        // The loop itself simply stops at the deadline, so this assert is what turns a timeout
        // into a failed test.
        Assert.True(done(), "not done in 30 s");
    }

    /// <summary>Does what an editor button does and runs frames until the editor has its answer.</summary>
    private string Editor(AdminClient admin, Action click)
    {
        click();
        // Waits on Busy, not on the status text, so an answer worded like the previous one still
        // ends the wait.
        Frames(() => !admin.Editor.Busy);
        return admin.Editor.Status;
    }

    /// <summary>
    /// Reads the first buy entry's price from the shop as now published on the server, bypassing
    /// the client.
    /// </summary>
    private long PriceOfArrows() =>
        ((ShopDefinition)_host.Content.Current.Published[AliveId.Parse(Shop)].Definition).BuyEntries[0].Price.Amount;

    [Fact]
    public void The_admin_opens_a_shop_in_the_game_drafts_and_publishes_a_price_and_an_empty_name_publishes_nothing()
    {
        var admin = StartAndJoinAnn();
        Editor(admin, () => admin.Editor.Open(Shop));
        var shop = Assert.IsType<ShopForm>(admin.Editor.Form);
        // The pack prices the first line at 10; the form sets it to 12 of alive:currency/marks.
        shop.Lines[0].SetPrice("alive:currency/marks", 12);
        admin.Editor.Touch();

        Assert.StartsWith("Saved as a draft", Editor(admin, () => admin.Editor.SaveDraft(string.Empty)));
        // A draft leaves the published price at 10.
        Assert.Equal(10, PriceOfArrows());
        Editor(admin, () => admin.Editor.Publish(string.Empty));
        // Publishing raises the version to 2 and the published price to 12.
        Assert.Equal(2u, admin.Editor.Version);
        Assert.Equal(12, PriceOfArrows());
        // The shop's audit rows as (action, actor) pairs; both the draft and the publish must name
        // Steam_2.
        var history = _host.Store.RecentAudit(50).Where(r => r.Entry.SubjectId == Shop).Select(r => (r.Entry.Action, r.Entry.Actor)).ToList();
        Assert.Contains(("content.draft", "Steam_2"), history);
        Assert.Contains(("content.upsert", "Steam_2"), history);

        // With the name blanked, publishing is refused: the version stays 2 and the published name
        // is unchanged.
        admin.Editor.Form!.DisplayName = string.Empty;
        admin.Editor.Touch();
        Assert.StartsWith("Not published", Editor(admin, () => admin.Editor.Publish(string.Empty)));
        Assert.Contains(admin.Editor.Lines, l => l.Contains("\"display_name\" is empty"));
        Assert.Equal(2u, admin.Editor.Version);
        Assert.Equal("Hilda's goods", _host.Content.Current.Published[AliveId.Parse(Shop)].Definition.Envelope.DisplayName);
    }

    [Fact]
    public void Effects_saved_unchanged_keep_a_teleport_to_a_landmark()
    {
        // The effects are read into rows and written straight back; the JSON must come out
        // identical, landmark field included.
        var node = JObject.Parse("""{ "effects": [ { "type": "teleport", "landmark": "alive:landmark/fort_alpha" } ] }""");
        EffectRow.ListTo(node, "effects", EffectRow.ListFrom(node["effects"]));
        Assert.Equal("""[{"type":"teleport","landmark":"alive:landmark/fort_alpha"}]""", node["effects"]!.ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public void The_story_tools_give_and_take_the_admins_flag_and_switch_a_switch_for_everyone()
    {
        var admin = StartAndJoinAnn();
        // Uses one tool, waits until StoryLines holds a line and takes the first; the answers
        // below show that a short name such as knows_password becomes the full alive:flag id.
        string Tool(byte action, string target)
        {
            admin.UseStoryTool(action, target);
            Frames(() => admin.StoryLines.Count > 0);
            return admin.StoryLines[0];
        }

        Assert.Equal("You hold alive:flag/knows_password now.", Tool(2, "knows_password"));
        Assert.Equal(1, _host.Store.CountFlagHolders("alive:flag/knows_password"));
        Assert.Equal("The switch festival is on for everyone now.", Tool(4, "festival"));
        // A switch is stored once for the whole server, not per player.
        Assert.True(_host.Store.ServerSwitchOn("festival"));
        Assert.StartsWith("Hilda had nothing to forget", Tool(1, "alive:npc/hilda"));
        Assert.Equal("You no longer hold alive:flag/knows_password.", Tool(3, "knows_password"));
        Assert.Equal(0, _host.Store.CountFlagHolders("alive:flag/knows_password"));
        Assert.Equal("The switch festival is off for everyone now.", Tool(5, "festival"));
        Assert.False(_host.Store.ServerSwitchOn("festival"));
    }

    [Fact]
    public async Task A_portrait_the_web_editor_asks_for_is_drawn_by_the_admins_game_and_served_and_an_ask_left_ten_minutes_expires()
    {
        var admin = StartAndJoinAnn();
        _web = WebEditor.Create(_host.Paths, _host.Content, _log);
        _web.Pictures = _host.Pictures;
        _web.Host = _host;
        // Port 0 lets the system pick a free port; _web.Port then holds the one bound.
        _web.Listen(0, new CryptoRandom());
        // The access key is the 64 hex characters after key= in the open-editor page; it is sent
        // both as the alive_key cookie and as the X-Alive-Key header.
        string key = Regex.Match(File.ReadAllText(Path.Combine(_host.Paths.Web, "open-editor.html")), "key=([0-9a-f]{64})").Groups[1].Value;
        var cookies = new CookieContainer();
        cookies.Add(new Uri("http://127.0.0.1:" + _web.Port + "/"), new Cookie("alive_key", key));
        using var browser = new HttpClient(new HttpClientHandler { CookieContainer = cookies });
        async Task<JObject> Ask(string path, JObject body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + _web.Port + path) { Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json") };
            request.Headers.Add("X-Alive-Key", key);
            // The request is not awaited straight away, because its answer needs the game to act,
            // so Frames keeps the game, server and web editor turning until the task completes.
            var answer = browser.SendAsync(request);
            Frames(() => answer.IsCompleted);
            return JObject.Parse(await (await answer).Content.ReadAsStringAsync());
        }
        // Hilda with the blue part of hair_color replaced by the value given; "0.7" appears only
        // there, so Npc("0.6") is a different look to draw. With ask set, the request asks for a
        // picture.
        JObject Npc(string skin) => new() { ["npc"] = JObject.Parse("""
            { "kind": "npc", "id": "alive:npc/hilda", "schema_version": 1, "display_name": "Hilda", "npc_kind": "humanoid",
              "appearance": { "base": "player_female", "hair_color": [ 0.4, 0.3, 0.7 ] } }
            """.Replace("0.7", skin)), ["ask"] = true };
        // The picture the game hands back: a 192 by 256 PNG in which every row is 192 × 3 = 576
        // zero bytes.
        var blank = new MemoryStream();
        using (var png = new PngWriter(blank, 192, 256)) { for (int y = 0; y < 256; y++) png.WriteRow(new byte[192 * 3]); png.Finish(); }
        // Waits until the admin client has a look to draw, hands in the PNG for its key, then
        // waits for the server's verdict: a status beginning "Sent" or "The server".
        string Drawn()
        {
            Frames(() => admin.Portraits.Next != null);
            string look = admin.Portraits.Next!.Key;
            admin.Portraits.Drawn(look, blank.ToArray());
            Frames(() => admin.Status.StartsWith("Sent") || admin.Status.StartsWith("The server"));
            return look;
        }

        // Nothing has been drawn yet, so the server reports one ask and a key, which must equal
        // the key the game is then asked to draw.
        var asked = await Ask("/api/pictures/npc", Npc("0.7"));
        Assert.Equal(1, (int)asked["asked"]!);
        Assert.Equal((string?)asked["key"], Drawn());
        Assert.Equal("Sent a picture of how someone looks; the browser editor shows it now.", admin.Status);
        // The same look, asked again, is now ready and names a file served under /pictures/.
        var served = await Ask("/api/pictures/npc", Npc("0.7"));
        Assert.True((bool)served["ready"]!);
        var file = browser.GetAsync("http://127.0.0.1:" + _web.Port + "/pictures/" + served["picture"]!["file"]);
        Frames(() => file.IsCompleted);
        Assert.Equal("image/png", (await file).Content.Headers.ContentType!.MediaType);

        await Ask("/api/pictures/npc", Npc("0.6"));
        // Pushing the server's clock past WantedForMs plus one second means nobody still wants the
        // 0.6 look when its drawing arrives.
        _clock.Ahead = TimeSpan.FromMilliseconds(NpcPortraits.WantedForMs + 1000);
        Drawn();
        Assert.StartsWith("The server did not keep the picture of a look: nobody asked", admin.Status);
        // Asked again without "ask", the expired look is still not ready, because the late drawing
        // was not kept.
        Assert.False((bool)(await Ask("/api/pictures/npc", new JObject { ["npc"] = Npc("0.6")["npc"] }))["ready"]!);
    }

    /// <summary>The server's clock, which a test can move on.</summary>
    private sealed class Clock : IClock
    {
        /// <summary>
        /// Added to the real time, so setting it moves the server's clock forward at once and keeps
        /// it there.
        /// </summary>
        public TimeSpan Ahead { get; set; }

        public DateTime UtcNow => DateTime.UtcNow + Ahead;
    }
}
