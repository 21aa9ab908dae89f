/*
 * Starts the headless server on a temporary folder and checks what it keeps between starts. One
 * test copies the example pack, posts a ledger entry and reads its balance back after a second
 * start. The other rewrites an audit row directly in SQLite between starts and expects the next
 * start to log that the audit log was altered.
 */
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Storage;
using ALIVE.Server;
using ALIVE.Server.Platform;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ALIVE.Tests.Server;

/// <summary>The headless server as it starts: on an empty folder, again on the same one, and over a tampered audit trail.</summary>
public class ServerHostTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("alive-server").FullName;
    private readonly TestLog _log = new();

    public void Dispose()
    {
        // Drops pooled SQLite connections so the folder can be deleted while no connection holds
        // the database file.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, true);
    }

    private ServerHost Start() => ServerHost.Start(_root, _log, SystemClock.Instance);

    [Fact]
    public void A_fresh_folder_starts_with_the_example_pack_and_a_posting_survives_a_restart()
    {
        TestLog.CopyExamplePack(Path.Combine(_root, "content"));
        var marks = "alive:currency/marks";
        using (var host = Start())
        {
            Assert.Contains(AliveId.Parse("alive:quest/boar_trouble"), host.Content.Current.Published.Keys);
            Assert.True(File.Exists(host.Paths.ValidationReport));
            host.Store.RecordSessionStart("Steam_1", "Ragna", 1);
            // Worked: 250 minor units of marks granted to Steam_1 commit and read back as 250,
            // both now and after the restart.
            var result = host.Ledger.Post(new[] { new LedgerPosting
            {
                GroupId = "g1", PlatformId = "Steam_1", CurrencyId = marks, DeltaMinor = 250, Reason = LedgerReason.AdminGrant,
                SourceKind = LedgerSourceKind.System, SourceId = "test", Actor = "test"
            } }, "c1");
            Assert.Equal(PostOutcome.Committed, result.Outcome);
            Assert.Equal(250, host.Ledger.Balance("Steam_1", marks));
        }

        using (var again = Start())
        {
            Assert.Equal(250, again.Ledger.Balance("Steam_1", marks));
        }
        // The plain restart must log no failure that mentions the audit trail.
        Assert.DoesNotContain(_log.Failures, f => f.Contains("audit", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public void A_tampered_audit_row_is_reported_at_start()
    {
        using (var host = Start())
        {
            // Two switch changes leave rows in the audit table to tamper with.
            host.Story.SetSwitch("Steam_9", "harvest_festival", true, "a test", "c2");
            host.Story.SetSwitch("Steam_9", "harvest_festival", false, "a test", "c3");
        }
        using (var db = new SqliteConnection("Data Source=" + new AlivePaths(_root).Database))
        {
            db.Open();
            using var change = db.CreateCommand();
            // Rewrites the actor of the earliest audit row; exactly one row must change.
            change.CommandText = "UPDATE alive_audit SET actor = 'someone else' WHERE audit_id = (SELECT MIN(audit_id) FROM alive_audit)";
            Assert.Equal(1, change.ExecuteNonQuery());
        }
        SqliteConnection.ClearAllPools();

        // The start alone must notice the change; nothing else is done with this host.
        using (Start())
        {
        }

        Assert.Contains(_log.Failures, f => f.Contains("THE AUDIT LOG HAS BEEN ALTERED"));
    }
}
