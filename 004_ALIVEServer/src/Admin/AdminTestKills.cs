using System;

using ALIVE.Core.Abstractions;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;

namespace ALIVE.Server.Admin;

/// <summary>
/// The flip for test mode (superadmin, <c>quest.write</c>, a tier decided here): a SuperAdmin's own kills, pickups and
/// taming count for their quests at once (<see cref="KillCredit"/>). The result names what it turned from, and to, so
/// the console's button reads honest.
/// </summary>
/// <param name="kills">The credit table the flip acts on.</param>
/// <param name="store">The audit log the change lands in.</param>
/// <param name="roster">Who may save.</param>
/// <param name="log">Where the line lands.</param>
/// <param name="clock">Now.</param>
public sealed class AdminTestKills(KillCredit kills, IAliveStore store, AdminRoster roster, IAliveLog log, IClock clock)
{
    /// <summary>The limiter ceiling: turning it on and off a few times a minute is play, hundreds is a loop.</summary>
    public const int PerMinute = 10;

    /// <summary>The credit table.</summary>
    private readonly KillCredit _kills = kills ?? throw new ArgumentNullException(nameof(kills));
    /// <summary>Audit.</summary>
    private readonly IAliveStore _store = store ?? throw new ArgumentNullException(nameof(store));
    /// <summary>Authority seam.</summary>
    private readonly AdminRoster _roster = roster ?? throw new ArgumentNullException(nameof(roster));
    /// <summary>Log.</summary>
    private readonly IAliveLog _log = log ?? throw new ArgumentNullException(nameof(log));
    /// <summary>Now.</summary>
    private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    /// <summary>Wires it in. Tagged, allow-list by hand, superadmin checked inside Set.</summary>
    public void Register(SessionGateway gateway)
    {
        if (gateway == null) { throw new ArgumentNullException(nameof(gateway)); }

        // quest.write is also the Permission the audit row records. It lets an Admin through, so
        // the SuperAdmin rule is enforced in Set, not here.
        gateway.Register(303, "quest.write", PerMinute, "kills.test_mode", true,
            ctx => Set(ctx.Parse<AdminTestKillsRequest>(AdminTestKillsRequest.Read), ctx));
    }

    /// <summary>One write: make sure the caller is really the OPERATOR (not only an Admin), flip this client's credit state, and say so in the log.</summary>
    private AdminMutationResult Set(AdminTestKillsRequest request, RequestContext ctx)
    {
        // The allow-list above lets an Admin through, so this is where the rule is.
        if (!_roster.IsSuperAdmin(ctx.PlatformId)) { throw ctx.Refuse(ErrorCode.Unauthorized, "only a SuperAdmin may skip the kill-credit wait"); }

        // Before either write, so the result can name what turned it from and to, and the console's button read honest.
        bool was = _kills.TestKills(ctx.PlatformId);
        // Setting the state it already has is not refused. It is still audited, with before equal
        // to after.
        _kills.SetTestKills(ctx.PlatformId, request.On);

        // Built by hand with lower-case literals because bool.ToString() gives "True", which is
        // not JSON. Turning it on from off gives before {"test_kills":false} and after
        // {"test_kills":true}.
        string before = $"{{\"test_kills\":{(was ? "true" : "false")}}}";
        string after = $"{{\"test_kills\":{(request.On ? "true" : "false")}}}";
        // The tier is always SuperAdmin because Set refuses anyone else, and the caller is their
        // own subject. A missing reason is stored as an empty string.
        AuditRecord audited = _store.AppendAudit(new AuditEntry
        {
            AtUtc = _clock.UtcNow, Actor = ctx.PlatformId, Tier = AuditTier.SuperAdmin,
            Action = "kills.test_mode", Permission = "quest.write", Granted = true,
            SubjectKind = "player", SubjectId = ctx.PlatformId, Before = before, After = after,
            Reason = (request.Reason ?? string.Empty).Trim(),
            CorrelationId = ctx.CorrelationId,
        });

        _log.Info($"ALIVE quests: test mode {(request.On ? "on" : "off")} for {ctx.PlatformId}.");

        // The same before and after strings go back to the console, so its button shows the state
        // this write left.
        return new AdminMutationResult
        {
            InReplyToSeq = ctx.Seq,
            Ok = true,
            OpId = ctx.CorrelationId,
            AuditId = (ulong)audited.AuditId,
            BeforeJson = before,
            AfterJson = after,
            Warnings = new[] { request.On ? "Test mode is on: your kills, what you pick up for gathering steps, and taming count for your own quests at once, even with creatures and items you spawned. Players beside you are checked as always. Logging off turns this off." : "Test mode is off: you are checked like everyone else." },
        };
    }
}
