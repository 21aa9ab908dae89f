/*
 * Runs a headless server host through quest journeys as a player meets them. Each test copies the
 * example pack into its own temporary root, starts a ServerHost there, gives it a fake world view
 * of player positions, and places NPCs before it calls dialogue, progress, turn-in and gate
 * methods. The host keeps the same position dictionary the test holds, so changing a player's
 * entry between calls moves them for the next dialogue. The last two tests only check how quest
 * events map to client change codes and how the client journal words a deadline.
 */
using ALIVE.Core.Abstractions;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server;
using ALIVE.Server.Quests;
using ALIVE.Server.Runtime;
using ALIVE.Server.World;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>
/// The example pack's "Boar trouble" as a player meets it on the headless server: taken from Arne in his dialogue,
/// read in the journal, handed in too early, its first step done by talking to Sigrid, and handed in to Arne in his
/// dialogue once the meat is brought, which pays.
/// </summary>
public class QuestJourneyTests : IDisposable
{
    /// <summary>
    /// Bob's platform id, passed to every server call made for the player.
    /// </summary>
    private const string Bob = "Steam_1";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own directory, which
    /// Dispose removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("alive-quests").FullName;
    private readonly TestLog _log = new();

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the
        // recursive delete below fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void Boar_trouble_is_taken_from_Arne_refused_early_advanced_by_talking_and_paid_when_handed_in_to_him()
    {
        TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        using var host = ServerHost.Start(_root, _log, SystemClock.Instance);
        // Bob starts one step from (10, 0, 10), where Arne is placed; Sigrid goes to (30, 0, 10),
        // well away from him.
        var world = new Where { ["Steam_2"] = (10, 0, 10), [Bob] = (11, 0, 11) };
        host.Placements.World = world;
        host.Store.RecordSessionStart(Bob, "Bob", 1);
        // PlaceAtSpot returns null when nothing was placed, so a non-null result confirms the NPC
        // is in the world.
        Assert.NotNull(host.Placements.PlaceAtSpot("alive:npc/arne", "", "Steam_2", 10, 0, 10, 0, out _));
        Assert.NotNull(host.Placements.PlaceAtSpot("alive:npc/sigrid", "", "Steam_2", 30, 0, 10, 0, out _));

        // Arne offers it by name; the offer is taken with its first answer.
        var greeting = host.Dialogue.Open(Bob, "alive:npc/arne", "c1").Node!;
        // Choose picks the first option whose label contains the text and answers it for Bob.
        var offer = Choose(host, greeting, "Boar trouble").Node!;
        Assert.Contains("Boar meat brought: 0/3", offer.Text);
        Choose(host, offer, "I will do it");

        // The journal is rendered from a search of Bob's quest instances, capped at 10, so a
        // single entry shows the offer created exactly one instance.
        var journal = host.QuestViews.Render(host.Quests.Search(new QuestInstanceQuery { PlatformId = Bob, Limit = 10 }));
        var quest = Assert.Single(journal);
        Assert.Equal("Boar trouble", quest.Title);
        Assert.Equal((byte)QuestState.Active, quest.State);
        Assert.Equal(new[] { "ask_sigrid", "bring_meat" }, quest.Objectives.Select(o => o.ObjectiveId));

        // Too early: refused with its reason, and nothing is paid.
        Assert.Equal(ErrorCode.QuestObjectivesIncomplete, host.TurnIns.TurnIn(Bob, quest.InstanceId, "c2", out var reason));
        Assert.Equal("not finished yet", reason);
        Assert.Equal(0, host.Ledger.Balance(Bob, "alive:currency/marks"));

        // Sigrid is asked where the boars root: the first step is done and the meat is next.
        world[Bob] = (31, 0, 11);
        host.Dialogue.Open(Bob, "alive:npc/sigrid", "c3");
        // Views carry the instance id as ulong, while the store takes long, hence the cast.
        var now = host.QuestViews.Render(host.Store.QuestInstance((long)quest.InstanceId)!);
        Assert.Equal(1, now.Objectives[0].Current);
        Assert.Equal(0, now.Objectives[1].Current);

        // The meat is handed over (the till's hand-over records it so): the step that readies the quest reaches the
        // player's journal and tracker as an update.
        var moves = new List<QuestMovedEventArgs>();
        // The handler is attached only now, so Single below sees just the event raised by this
        // progress call.
        host.Quests.Moved += (_, e) => moves.Add(e);
        Assert.True(host.Quests.Progress((long)quest.InstanceId, "bring_meat", 3, true, "c4").Ok);
        Assert.Equal(QuestState.ReadyToTurnIn, Assert.Single(moves).Instance.State);
        Assert.NotEqual(QuestUpdateChange.Nothing, QuestNotifier.ChangeOf(moves[0]));

        // Arne takes it in: paid into the ledger, and the journal shows it done.
        world[Bob] = (11, 0, 11);
        greeting = host.Dialogue.Open(Bob, "alive:npc/arne", "c5").Node!;
        Choose(host, greeting, "it is done");
        // The payout is checked in the ledger's marks balance, which was 0 before the hand-in.
        Assert.Equal(3000, host.Ledger.Balance(Bob, "alive:currency/marks"));
        Assert.Equal((byte)QuestState.Completed, host.QuestViews.Render(host.Store.QuestInstance((long)quest.InstanceId)!).State);
    }

    [Fact]
    public void A_repeatable_quest_handed_in_is_not_taken_again_until_its_cooldown_has_passed()
    {
        var content = Path.Combine(_root, "content");
        TestLog.CopyExamplePack(content);
        var village = Path.Combine(content, "example_village");
        // Adds a repeatable quest with a 60-second cooldown to the copied pack.
        File.WriteAllText(Path.Combine(village, "quests", "daily_boar.json"), """
            { "kind": "quest", "id": "alive:quest/daily_boar", "schema_version": 1, "display_name": "Daily boar",
              "summary": "One boar a day.", "description": "Again.", "giver_npc": "alive:npc/arne",
              "objectives": [ { "objective_id": "kill", "type": "kill", "description": "Boar", "target": "Boar", "count": 1 } ],
              "repeatable": { "mode": "cooldown", "cooldown_seconds": 60 },
              "rewards": { "currency": [ { "currency": "alive:currency/marks", "amount": 2 } ] } }
            """);
        var arne = Path.Combine(village, "npcs", "arne.json");
        // Puts its id first in Arne's offer list by plain text replacement, so this only works if
        // arne.json contains that exact opening.
        File.WriteAllText(arne, File.ReadAllText(arne).Replace("\"quests_offered\": [", "\"quests_offered\": [\"alive:quest/daily_boar\", "));
        // A settable clock lets the test move time forward without waiting.
        var clock = new Clock();
        using var host = ServerHost.Start(_root, _log, clock);
        host.Placements.World = new Where { ["Steam_2"] = (10, 0, 10), [Bob] = (11, 0, 11) };
        host.Store.RecordSessionStart(Bob, "Bob", 1);
        Assert.NotNull(host.Placements.PlaceAtSpot("alive:npc/arne", "", "Steam_2", 10, 0, 10, 0, out _));

        const string daily = "alive:quest/daily_boar";
        var taken = host.Lifecycle.Take(Bob, daily, true, "c1");
        Assert.True(host.Quests.Progress(taken.Instance!.InstanceId, "kill", 1, true, "c2").Ok);
        // A successful turn-in returns null rather than an error code.
        Assert.Null(host.TurnIns.TurnIn(Bob, (ulong)taken.Instance.InstanceId, "c3", out _));

        // 30 s after the hand-in is still inside the 60 s cooldown, so the quest is unavailable
        // and Take fails.
        clock.UtcNow += TimeSpan.FromSeconds(30);
        Assert.False(host.Gates.Available(Bob, daily));
        Assert.False(host.Lifecycle.Take(Bob, daily, true, "c4").Ok);
        // 30 + 31 = 61 s is past the 60 s cooldown, so the gate opens again.
        clock.UtcNow += TimeSpan.FromSeconds(31);
        Assert.True(host.Gates.Available(Bob, daily));
    }

    [Fact]
    public void A_quest_put_on_hold_or_resumed_is_told_to_the_journal_as_the_client_reads_it()
    {
        Assert.Equal((byte)ALIVE.Core.Client.QuestChange.Paused, QuestNotifier.ChangeOf(QuestEventKind.Paused));
        Assert.Equal((byte)ALIVE.Core.Client.QuestChange.Resumed, QuestNotifier.ChangeOf(QuestEventKind.Resumed));
    }

    [Fact]
    public void A_resumed_quest_s_notice_counts_its_time_left_to_the_deadline_from_now_not_from_the_game_s_start()
    {
        // The deadline is 10 minutes after the wall-clock time now, in Unix milliseconds.
        var journal = new ALIVE.Core.Client.QuestLog((_, _) => 0);
        var deadline = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 10 * 60_000;
        var resumed = new QuestUpdated
        {
            Change = (byte)ALIVE.Core.Client.QuestChange.Resumed,
            Quest = new QuestView { InstanceId = 1, Title = "The night watch", State = (byte)QuestState.Active, DeadlineUnixMs = (ulong)deadline },
        };
        // The game's own clock: 50 s since it started.
        journal.Handle(MessageTypes.QuestUpdated, WireMessage.ToPayload(resumed), 50_000);
        // The notice reads 10 minutes although the game clock passed in says 50 s, so time left is
        // measured against the deadline, not against game time.
        Assert.Equal("⏱ 10m left", journal.Notices.Single().Detail);
    }

    private sealed class Clock : IClock
    {
        /// <summary>
        /// Starts at the real current time and moves only when the test sets it.
        /// </summary>
        public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    }

    private static DialogueStep Choose(ServerHost host, DialogueNodeView node, string label)
    {
        // First throws when no label matches; the ordinal comparison is case-sensitive.
        var option = node.Options.First(o => o.Label.Contains(label, StringComparison.Ordinal));
        // The conversation and node ids come from the view being answered, so each choice follows
        // the previous step.
        return host.Dialogue.Choose(Bob, node.ConversationId, node.NodeId, option.OptionId, "c", out _);
    }

    /// <summary>Where each player stands, as the game's world tells the server.</summary>
    private sealed class Where : Dictionary<string, (double X, double Y, double Z)>, IWorldView
    {
        public bool TryGetPlayer(string platformId, out double x, out double y, out double z, out double facing)
        {
            // For an unknown player TryGetValue leaves the tuple at zeros, so the out values are
            // still set while the method returns false.
            var found = TryGetValue(platformId, out var at);
            (x, y, z, facing) = (at.X, at.Y, at.Z, 0);
            return found;
        }

        /// <summary>
        /// The rest of the world is fixed: flat ground at height 0, Meadows, clear weather and no
        /// water.
        /// </summary>
        public bool TryGroundHeight(double x, double z, out double y) { y = 0; return true; }
        public string BiomeAt(double x, double z) => "Meadows";
        public string WeatherAt(double x, double z) => "Clear";
        public bool? OverWater(double x, double z) => false;
        public WorldPlace PlaceAt(double x, double z) => null!;
        public WorldRaid Raid() => null!;
    }
}
