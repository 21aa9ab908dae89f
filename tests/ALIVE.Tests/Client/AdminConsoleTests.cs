/*
 * Drives a real ServerHost and its SessionGateway in-process, with every game's ClientSession
 * writing frames into one shared queue that Frames hands across each turn. StartServer must run
 * first. Join then wires the session's callbacks, records its name for PlayerNameOf, connects the
 * peer and turns frames until the handshake reaches Ready. The admin console's answers arrive
 * through the callbacks JoinAdmin sets, and Answer waits for the status line to change. The last
 * test instead runs the host program as its own process and reads back the config file it leaves.
 */
using System.Collections.Concurrent;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Client;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server;
using ALIVE.Server.Sessions;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Client;

/// <summary>
/// The admin console's tabs as the admin's game asks the server for them: the admin client wired to its session as
/// ClientHost wires it, and Bob's game, with his quest log, joined beside it, over an in-memory connection to the
/// gateway as the server plug-in starts it.
/// </summary>
public class AdminConsoleTests : IDisposable
{
    private const string Quest = "alive:quest/boar_trouble";
    private readonly string _root = Directory.CreateTempSubdirectory("alive-console").FullName;
    private readonly TestLog _log = new();
    /// <summary>
    /// Every frame in either direction lands in this one queue, tagged with its peer and whether it
    /// heads for the server; Frames drains it each turn.
    /// </summary>
    private readonly ConcurrentQueue<(long Peer, bool ToServer, byte[] Frame)> _wire = new();
    /// <summary>
    /// Keyed by peer id, so Frames can tick every game and find the session a server frame is meant
    /// for; Join fills it.
    /// </summary>
    private readonly Dictionary<long, ClientSession> _games = new();
    /// <summary>
    /// Read by PlayerNameOf; a peer with no entry gets an empty name.
    /// </summary>
    private readonly Dictionary<long, string> _names = new();
    private ServerHost _host = null!;
    private SessionGateway _gateway = null!;

    public void Dispose()
    {
        _host?.Dispose();
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private static long Now() => Environment.TickCount64;

    private void StartServer()
    {
        TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        _host = ServerHost.Start(_root, _log, SystemClock.Instance);
        _gateway = _host.CreateGateway(new Link(_wire), new SecurityOptions { HelloTimeoutMs = 15_000 }, _log,
            SystemClock.Instance, new CryptoRandom());
        _gateway.PlayerNameOf = peer => _names.GetValueOrDefault(peer, string.Empty);
        // Only Steam_2 is on the admin roster, so the AdminClient peer that JoinAdmin connects
        // gets the console while Bob, as Steam_1, stays a plain player.
        _host.Roster.Update(new[] { "Steam_2" }, "adminlist.txt");
    }

    /// <summary>A game joins as peer peerId; its results go to the clients as ClientHost hands them on.</summary>
    private ClientSession Join(long peerId, string platformId, string name, ClientRole role, Action<ClientSession> wire)
    {
        var session = new ClientSession(new ClientIdentity { Role = role, ModVersion = "0.61.0" }, new Link(_wire, peerId), _log);
        // The callbacks are wired before PeerConnected and Start, so they are already in place
        // when the first reply arrives.
        wire(session);
        _games[peerId] = session;
        _names[peerId] = name;
        _gateway.PeerConnected(peerId, platformId, Now());
        session.Start(Now());
        // This Frames does not assert, so after 30 s without Ready, Join still returns the session
        // and the test fails only at a later assert.
        Frames(() => session.State == ClientState.Ready);
        return session;
    }

    private QuestLog JoinBob()
    {
        QuestLog journal = null!;
        Join(1, "Steam_1", "Bob", ClientRole.Player, session =>
        {
            journal = new QuestLog((message, mutation) => session.Request(message, mutation));
            // Once the session is ready, the journal fetches its quests, so later changes can
            // reach journal.Quests.
            session.OnReady = _ => journal.Refresh(true);
            session.OnResult = (type, payload) => journal.Handle(type, payload, Now());
        });
        return journal;
    }

    private AdminClient JoinAdmin()
    {
        AdminClient admin = null!;
        Join(2, "Steam_2", "Ann", ClientRole.AdminClient, session =>
        {
            admin = new AdminClient((message, mutation) => session.Request(message, mutation), () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            session.OnReady = ready =>
            {
                admin.SessionReady();
                // Bit 0 of FeatureFlags marks a super admin: flags 3 give true, and flags 2 give
                // false.
                admin.SuperAdmin = (ready.FeatureFlags & 1u) != 0u;
                admin.PlatformId = ready.PlatformId;
            };
            session.OnResult = admin.Handle;
            session.OnError = admin.HandleError;
            session.OnDenyReply = admin.HandleDeny;
        });
        return admin;
    }

    /// <summary>Runs the games' and the server's frames, handing the frames across, until done or 30 s have passed.</summary>
    private void Frames(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until)
        {
            foreach (var session in _games.Values) session.Tick(Now());
            Link.Deliver(_wire, _gateway, peer => _games[peer], Now());
            _gateway.Tick(Now());
            Thread.Sleep(2);
        }
    }

    /// <summary>Does what a console button does and runs frames until the status line has its answer.</summary>
    private string Answer(AdminClient admin, Action click)
    {
        click();
        // Status is read after the click, so any status the click itself sets is the baseline, and
        // only the server's reply ends the wait.
        string asked = admin.Status;
        Frames(() => admin.Status != asked);
        return admin.Status;
    }

    [Fact]
    public void The_admin_finds_Bob_works_on_his_quest_and_the_activity_log_and_his_journal_follow()
    {
        StartServer();
        var journal = JoinBob();
        // The quest is taken on the server directly, before the admin joins, so the admin's first
        // quest query finds exactly one instance.
        _host.Lifecycle.Take("Steam_1", Quest, true, "test");
        var admin = JoinAdmin();

        admin.PlayerQuery = "Bo";
        Assert.Equal("1 player(s).", Answer(admin, admin.RefreshPlayers));
        var bob = Assert.Single(admin.Players);
        Assert.Equal(("Steam_1", "Bob", true), (bob.PlatformId, bob.LastName, bob.Online));

        Assert.Equal("1 quest instance(s).", Answer(admin, () => admin.RefreshQuests(bob.PlatformId)));
        var quest = Assert.Single(admin.Quests);
        Assert.Equal(Quest, quest.QuestId);
        Assert.StartsWith("Done (audit row", Answer(admin, () => admin.CancelQuest(quest.InstanceId)));
        // The status answer can arrive before the updated lists, so this waits until both the
        // admin's list and Bob's journal show Abandoned.
        Frames(() => admin.Quests.Count == 1 && admin.Quests[0].State == (byte)QuestState.Abandoned && journal.Quests.Any(q => q.State == (byte)QuestState.Abandoned));
        Assert.Equal((byte)QuestState.Abandoned, Assert.Single(admin.Quests).State);
        Assert.Contains(journal.Quests, q => q.QuestId == Quest && q.State == (byte)QuestState.Abandoned);

        admin.RefreshLog();
        Frames(() => admin.Log.Any(r => r.Event == "quest.cancel"));
        // The audit row names Steam_2, the admin who cancelled, not Bob.
        Assert.Contains(admin.Log, r => r.Event == "quest.cancel" && r.PlatformId == "Steam_2");
    }

    [Fact]
    public void Take_rewards_takes_back_what_completing_a_quest_by_hand_paid()
    {
        StartServer();
        JoinBob();
        _host.Lifecycle.Take("Steam_1", Quest, true, "test");
        var admin = JoinAdmin();
        Answer(admin, () => admin.RefreshQuests("Steam_1"));
        ulong id = Assert.Single(admin.Quests).InstanceId;
        Assert.StartsWith("Done", Answer(admin, () => admin.CompleteQuest(id)));
        // Completing the quest by hand paid 3000 minor units of marks to Steam_1.
        Assert.Equal(3000, _host.Ledger.Balance("Steam_1", "alive:currency/marks"));
        // Spent, the marks cannot be taken back: refused, and once they are back the revoke is taken again.
        Spend(-3000);
        // With the balance spent down to 0, the revoke cannot take the 3000 back, so the server
        // refuses it and the balance stays unchanged.
        Assert.StartsWith("Refused: The currency could not be taken back", Answer(admin, () => admin.RevokeQuest(id)));
        // Paying the 3000 back lets the second revoke succeed and bring the balance back to 0.
        Spend(3000);

        Assert.StartsWith("Done", Answer(admin, () => admin.RevokeQuest(id)));

        Assert.Equal(0, _host.Ledger.Balance("Steam_1", "alive:currency/marks"));
    }

    /// <summary>
    /// Posts a single ledger row as a system admin grant, so a negative delta takes marks away;
    /// each call gets a fresh GroupId.
    /// </summary>
    private void Spend(long delta) => _host.Ledger.Post(new[] { new LedgerPosting { GroupId = Guid.NewGuid().ToString("D"), PlatformId = "Steam_1",
        CurrencyId = "alive:currency/marks", DeltaMinor = delta, Reason = LedgerReason.AdminGrant, SourceKind = LedgerSourceKind.System } }, "");

    [Fact]
    public void The_admin_plug_in_binds_the_players_own_settings_and_keeps_what_its_file_says()
    {
        string config = Path.Combine(_root, "BepInEx", "config", "com.calronex.alive.client.admin.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(config)!);
        // The file sets only PayFromBank and TrackerScale; both must survive the plug-in binding
        // its settings.
        File.WriteAllText(config, "[Shops]\nPayFromBank = true\n\n[Quests]\nTrackerScale = 1.25\n");
        // Runs ALIVE.Host.dll in admin mode as its own process for three frames, rooted at the
        // temp folder so it reads and rewrites the file written above.
        var host = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet",
            new[] { Path.Combine(AppContext.BaseDirectory, "ALIVE.Host.dll"), "admin", "--root", _root, "--plugins", AppContext.BaseDirectory,
                "--connect", "127.0.0.1:0", "--frames", "3" }) { RedirectStandardOutput = true })!;
        // Standard output is read to the end before WaitForExit, so a full output pipe cannot
        // stall the child process.
        string said = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        Assert.Contains("ALIVE ready: Admin", said);
        string[] lines = File.ReadAllLines(config);
        // The two values written above must come back unchanged, alongside the other settings the
        // plug-in writes.
        foreach (string kept in new[] { "ShowTracker = true", "TrackerCenterX = 0.9", "TrackerCenterY = 0.6", "TrackerScale = 1.25",
                     "Sounds = true", "SoundVolume = 0.5", "PayFromBank = true", "Console = F6" })
            Assert.Contains(kept, lines);
    }
}
