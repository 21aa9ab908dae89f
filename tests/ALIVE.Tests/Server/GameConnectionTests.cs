using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using ALIVE.Client;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using ALIVE.Server.Web;
using ALIVE.Tests.Plugin;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>
/// Games joining the server over an in-memory connection, joined as the plug-ins join them: the game's session and
/// editor bridge as ClientHost wires them, the gateway and editor bridge as AliveServerPlugin and NetBridge do.
/// In the plug-in's collection, whose console shows the link the admin's game opens in the browser.
/// </summary>
[Collection("server plug-in")]
public class GameConnectionTests(ServerPluginFixture plugin) : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alive-connection").FullName;
    private readonly TestLog _log = new();
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    private readonly Dictionary<long, (ClientSession Session, EditorBridgeClient Editor)> _games = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;
    private WebEditor? _web;
    private EditorBridge? _editorBridge;

    public void Dispose()
    {
        _web?.Dispose();
        _host?.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private static long Now() => Environment.TickCount64;

    /// <summary>The server as the plug-in starts it: its security options at their defaults, and Steam_2 in adminlist.txt.</summary>
    private void StartServer()
    {
        TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions
        {
            SameReleaseOnly = true,
            Attestation = AttestationMode.Audit,
            RequireAliveClient = true,
            HelloTimeoutMs = 15_000,
            Plugins = new PluginPolicy { Mode = PluginPolicyMode.Audit }
        }, _log, SystemClock.Instance, new CryptoRandom());
        _host.Roster.Update(new[] { "Steam_2" }, "adminlist.txt");
    }

    /// <summary>An admin client's game joins as peer peerId: its session, and its editor bridge fed as ClientHost feeds it.</summary>
    private (ClientSession Session, EditorBridgeClient Editor) Join(long peerId, string platformId)
    {
        ClientSession session = null!;
        var editor = new EditorBridgeClient((message, mutation) => session.Request(message, mutation), Now);
        session = new ClientSession(new ClientIdentity { Role = ClientRole.AdminClient, ModVersion = "0.61.0" }, new Link(_wire, peerId), _log)
        {
            OnReady = ready => editor.SessionReady((ready.FeatureFlags & 1u) != 0u),
            OnFlags = flags => editor.SuperAdminChanged((flags.FeatureFlags & 1u) != 0u),
            OnResult = (type, payload) => editor.Handle(type, payload),
            OnDenyReply = d => editor.Refused(d.InReplyToSeq, 403, "Only SuperAdmins can use the editor through their game."),
        };
        _games[peerId] = (session, editor);
        _gateway.PeerConnected(peerId, platformId, Now());
        session.Start(Now());
        Frames(() => session.State == ClientState.Ready);
        return (session, editor);
    }

    /// <summary>Runs both programs' frames, and hands the frames across, until done or 30 s have passed.</summary>
    private void Frames(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            foreach (var (session, editor) in _games.Values)
            {
                session.Tick(Now());
                editor.Tick();
            }
            Link.Deliver(_wire, _gateway, peer => _games[peer].Session, Now());
            _gateway.Tick(Now());
            _web?.Pump(8);
            _editorBridge?.Tick();
            Thread.Sleep(2);
        }
    }

    [Fact]
    public void An_admins_game_and_the_server_shake_hands_and_the_admin_is_known_as_a_SuperAdmin()
    {
        StartServer();

        var (admin, _) = Join(2, "Steam_2");

        Assert.Equal(ClientState.Ready, admin.State);
        Assert.Equal(1u, admin.FeatureFlags & 1u);
        var listed = Assert.Single(_gateway.Sessions(false));
        Assert.Equal(("Steam_2", (byte)SessionState.Ready, (byte)ClientRole.Admin), (listed.PlatformId, listed.State, listed.ClientRole));
        Assert.Equal(listed.PlatformId, admin.Acceptance!.PlatformId);
        Assert.True(_host.Roster.IsSuperAdmin(listed.PlatformId));
    }

    [Fact]
    public async Task The_editor_reaches_an_admins_browser_through_their_game_and_a_player_is_refused()
    {
        StartServer();
        _web = WebEditor.Create(_host.Paths, _host.Content, _log);
        _web.Host = _host;
        _editorBridge = new EditorBridge(_web, _gateway, _log, Now);
        _editorBridge.Register(_gateway);
        var admin = Join(2, "Steam_2");
        // Steam_1 is not in adminlist.txt: a player with the admin client, the only game that has the editor bridge.
        var player = Join(1, "Steam_1");
        using var editorHost = new BrowserEditorHost(admin.Editor, Path.Combine(_root, "editor-cache"), _log);

        editorHost.OpenInBrowser();
        var link = Regex.Matches(plugin.Log, @"OpenURL ((http://127\.0\.0\.1:\d+/)\?key=[0-9a-f]{64})").Last().Groups;
        using var browser = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() });
        var page = browser.GetAsync(link[1].Value);
        Frames(() => page.IsCompleted);
        var content = browser.GetStringAsync(link[2].Value + "api/content");
        Frames(() => content.IsCompleted);
        var refused = Task.Run(() => player.Editor.Ask("GET", "/api/content", new Dictionary<string, string>(), string.Empty, string.Empty));
        Frames(() => refused.IsCompleted);

        Assert.Equal(HttpStatusCode.OK, (await page).StatusCode);
        Assert.Contains("<title>ALIVE editor</title>", await (await page).Content.ReadAsStringAsync());
        Assert.Contains("alive:quest/boar_trouble", await content);
        Assert.False(player.Editor.SuperAdmin);
        Assert.Equal(403, (await refused).Status);
    }
}
