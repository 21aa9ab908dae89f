using System;
using System.Collections.Generic;
using System.Linq;

using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Content;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Admin;

/// <summary>
/// The story console's reads and writes on a player: what they hold now, taken away, and what the server itself can
/// do -- give a flag or set a named counter. Clearing takes the named <see cref="AdminPlayerFlagsRequest.Flag"/>, or
/// every flag when none is named.
/// </summary>
/// <param name="store">The state.</param>
/// <param name="roster">Authority.</param>
/// <param name="log">Log.</param>
/// <param name="clock">Now, for when a given flag was set and the stamp of a change.</param>
public sealed class PlayerFlags(IAliveStore store, AdminRoster roster, IAliveLog log, IClock clock)
{
    /// <summary>The read ceiling: one a module picks when it opens -- once per player, not a dice roll.</summary>
    public const int ReadsPerMinute = 30;
    /// <summary>The clear ceiling: a click, maybe sweeping a handful; few a minute.</summary>
    public const int ClearsPerMinute = 20;

    /// <summary>Where every ALIVE flag's state name begins.</summary>
    private const string FlagPrefix = "alive:flag/";

    /// <summary>The state.</summary>
    private readonly IAliveStore _store = store ?? throw new ArgumentNullException(nameof(store));
    /// <summary>The seam.</summary>
    private readonly AdminRoster _roster = roster ?? throw new ArgumentNullException(nameof(roster));
    /// <summary>Log.</summary>
    private readonly IAliveLog _log = log ?? throw new ArgumentNullException(nameof(log));
    /// <summary>Now.</summary>
    private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    /// <summary>The pack's own names at the last scan, so a flag a recipe keys on appears in the console's datalist and the dropdown beside a Give, before anyone holds it.</summary>
    public Func<Content.StoryUses>? Uses { get; set; }

    /// <summary>Where every ALIVE counter's state name begins.</summary>
    private const string CounterPrefix = "alive:counter/";

    /// <summary>Wires both ends. Reads tagged; the two writes fail closed without <c>player.flags</c> or <c>player.give</c>.</summary>
    public void Register(SessionGateway gateway)
    {
        if (gateway == null) { throw new ArgumentNullException(nameof(gateway)); }

        // The two writes below ask quest.write, the same Permission their audit rows record, and
        // share the ClearsPerMinute ceiling.
        gateway.Register(274, "player.read", ReadsPerMinute, "player.state",
            ctx => State(ctx.Parse<AdminPlayerStateRequest>(AdminPlayerStateRequest.Read), ctx));

        gateway.Register(314, "quest.write", ClearsPerMinute, "player.flags", true,
            ctx => Clear(ctx.Parse<AdminPlayerFlagsRequest>(AdminPlayerFlagsRequest.Read), ctx));

        gateway.Register(318, "quest.write", ClearsPerMinute, "player.give", true,
            ctx => Give(ctx.Parse<AdminPlayerGiveRequest>(AdminPlayerGiveRequest.Read), ctx));
    }

    /// <summary>
    /// What one player holds: every flag and when it was set, and every counter and its number. The names the server
    /// knows come along for the console's pickers.
    /// </summary>
    private AdminPlayerStateResult State(AdminPlayerStateRequest request, RequestContext ctx)
    {
        // A null id becomes empty before the plausibility check, never a null reference.
        string who = (request.PlatformId ?? string.Empty).Trim();
        // Checked before any read, so an unknown id gets NotFound rather than an empty list that
        // looks like a clean player.
        PlayerRecord saved = Known(who, ctx);

        // TotalFlags counts every flag held even though only the first 500 are listed, so the
        // console can tell when the list is cut.
        IReadOnlyList<HeldFlag> held = _store.FlagsHeld(who);
        // The names the content uses, if the last scan can be read.
        StoryUses? uses = ReadUses();
        // A SetMs of zero or less goes out as 0, because casting a negative long to ulong would
        // wrap to a huge time. Counters over 128 characters are dropped after the store's 200 are
        // fetched, so fewer than 200 may show.
        return new AdminPlayerStateResult
        {
            InReplyToSeq = ctx.Seq,
            PlatformId = who,
            LastName = saved.CharacterName,
            TotalFlags = (uint)held.Count,
            Flags = held.Take(500)
                .Select(f => new PlayerFlagItem { Flag = f.FlagId, SetUnixMs = f.SetMs > 0 ? (ulong)f.SetMs : 0UL })
                .ToList(),
            Counters = _store.CountersOf(who, CounterPrefix, 200)
                .Where(c => c.Key.Length <= 128)
                .Select(c => new PlayerCounterItem { Counter = c.Key, Value = c.Value })
                .ToList(),
            KnownFlags = Known("flag", FlagPrefix, _store.HeldFlags().Select(h => h.Name), uses),
            KnownCounters = Known("counter", CounterPrefix, _store.HeldCounters(CounterPrefix).Select(h => h.Name), uses),
        };
    }

    /// <summary>
    /// Every name a datalist is offered: the pack's own, plus what is set, sorted and ordered, with anything that is
    /// not an id (or is far too long) dropped. One shape for flags and counters.
    /// </summary>
    private static List<string> Known(string kind, string prefix, IEnumerable<string> held, StoryUses? uses)
    {
        // Ordinal comparison makes the order independent of the server's culture. It also merges a
        // pack name and a held name into one entry: pack "confronted" and held
        // "alive:flag/confronted" both become "alive:flag/confronted".
        SortedSet<string> names = new(StringComparer.Ordinal);
        // A null uses, or a null list from Names, leaves only the held names.
        foreach (string candidate in (uses?.Names(kind) ?? Array.Empty<string>()).Concat(held))
        {
            string name = (candidate ?? string.Empty).Trim();
            if (name.Length == 0) { continue; }

            // What the trial names are bare ("confronted"), the state's are prefixed: one form, for the page to show and type.
            if (!name.StartsWith(prefix, StringComparison.Ordinal)) { name = prefix + name; }
            // The length cap is checked after prefixing, so it bounds the full state name, the
            // same 128 as counters above.
            if (name.Length > 128) { continue; }
            if (!AliveId.TryParse(name, out AliveId _, out _)) { continue; }
            names.Add(name);
        }

        // Sorted first, so the cut keeps the first 1000 in ordinal order.
        return names.Take(1000).ToList();
    }

    /// <summary>A failure to read the pack's list is a warning, not a refused read: the console just offers nothing extra to suggest.</summary>
    private StoryUses? ReadUses()
    {
        // An unset Uses returns null without a warning. Any exception is caught so that a provider
        // failure never fails the state read.
        try { return Uses?.Invoke(); }
        catch (Exception ex) { _log.Warning("ALIVE story: could not read where content uses flags and counters, for the console's lists: " + ex.Message); return null; }
    }

    /// <summary>
    /// Give one story bit: a flag, or a counter set to any number within the number's bounds. Both are audited on the
    /// caller's tier, with the flag's or counter's state name before and after. A give of a flag the player already
    /// holds is refused.
    /// </summary>
    private AdminMutationResult Give(AdminPlayerGiveRequest request, RequestContext ctx)
    {
        string who = (request.PlatformId ?? string.Empty).Trim();
        PlayerRecord saved = Known(who, ctx);
        string label = saved.CharacterName.Length > 0 ? saved.CharacterName : who;
        // A blank reason is stored as "admin console", never empty.
        string reason = string.IsNullOrWhiteSpace(request.Reason) ? "admin console" : request.Reason.Trim();
        string asked = (request.Name ?? string.Empty).Trim();
        // SpecifyKind keeps the cast to DateTimeOffset from applying the local offset if UtcNow
        // comes back with an Unspecified kind.
        long now = ((DateTimeOffset)DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        string action, before, after, headline;
        switch (request.Action)
        {
            case 1:
            {
                string flag = Named(asked, FlagPrefix, AliveIdKind.Flag, "flag", ctx);
                // The store's false means the player already holds the flag. The give is refused
                // and nothing is audited.
                if (!_store.GiveFlag(who, flag, now))
                { throw ctx.Refuse(ErrorCode.Unavailable, $"{label} already holds {Short(flag)}."); }

                // A give has no prior state, so before is empty.
                action = "story.flag_give"; before = string.Empty; after = flag;
                headline = $"Gave {Short(flag)} to {label}.";
                break;
            }

            case 2:
            {
                // The bounds are inclusive and checked before the name, so an out-of-range value
                // never reaches the store.
                if (request.Value > 1000000000L || request.Value < -1000000000L)
                { throw ctx.Refuse(ErrorCode.Unavailable, "a counter is set to a number from -1,000,000,000 to 1,000,000,000."); }
                string counter = Named(asked, CounterPrefix, AliveIdKind.Counter, "counter", ctx);
                // SetCounter returns the earlier value, used for both the audit before and the
                // headline.
                long previous = _store.SetCounter(who, counter, request.Value);

                // InvariantCulture keeps the sign and digits in the audit text independent of the
                // server's locale.
                action = "story.counter_set"; before = $"{counter} = {previous.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                after = $"{counter} = {request.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                // Setting the value a counter already has is still audited. The headline says "(it
                // already was)".
                headline = $"{label}'s {ShortCounter(counter)} is now {request.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}" + (previous == request.Value ? " (it already was)." : $" (it was {previous.ToString(System.Globalization.CultureInfo.InvariantCulture)}).");
                break;
            }

            default:
                // Any other action is refused before anything is written.
                throw ctx.Refuse(ErrorCode.Unavailable, "give a flag (1) or set a counter (2), not " + request.Action.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".");
        }

        long audited = _store.AppendAudit(new AuditEntry
        {
            AtUtc = _clock.UtcNow, Actor = ctx.PlatformId,
            Tier = _roster.IsSuperAdmin(ctx.PlatformId) ? AuditTier.SuperAdmin : AuditTier.Admin,
            Action = action, Permission = "quest.write", Granted = true,
            SubjectKind = "player", SubjectId = who, Before = before, After = after,
            Reason = reason, CorrelationId = ctx.CorrelationId,
        }).AuditId;

        _log.Info($"ALIVE story: {ctx.PlatformId} {(action == "story.flag_give" ? "gave " + after + " to " : "set " + after + " for ")}{who} ({label}).");

        // A negative audit id is clamped to 0 first. Cast directly, -1 would become
        // 18446744073709551615.
        return new AdminMutationResult
        {
            InReplyToSeq = ctx.Seq, Ok = true, OpId = ctx.CorrelationId,
            AuditId = (ulong)Math.Max(0L, audited),
            Warnings = new[] { WireText.Clip(headline, 256) },
        };
    }

    /// <summary>
    /// Normalises what the console sent to a state name the store keeps: an empty name is refused; one already in the
    /// prefix is taken as is, and one without it is qualified -- but only if the result is a well-formed id of the right
    /// kind, so a flag name can never land on a counter's prefix or the other way round.
    /// </summary>
    private static string Named(string asked, string prefix, AliveIdKind kind, string what, RequestContext ctx)
    {
        if (asked.Length == 0) { throw ctx.Refuse(ErrorCode.Unavailable, $"name the {what}."); }

        // The prefix is added only when missing, so "x" and "alive:flag/x" name the same flag.
        string named = asked.StartsWith(prefix, StringComparison.Ordinal) ? asked : prefix + asked;
        if (!AliveId.TryParse(named, out AliveId id, out _) || id.Kind != kind)
        { throw ctx.Refuse(ErrorCode.Unavailable, $"\"{asked}\" is not a {what}'s name (lower-case letters and digits, as the editors write them)."); }
        return named;
    }

    /// <summary>
    /// Clears story state: the named flag alone -- refused when they do not hold it, so a typo never reads as done --
    /// or, left empty, every flag they hold (the whole point after a test). Counters are kept either way. Audited once
    /// per flag, on the caller's tier.
    /// </summary>
    private AdminMutationResult Clear(AdminPlayerFlagsRequest request, RequestContext ctx)
    {
        string who = (request.PlatformId ?? string.Empty).Trim();
        PlayerRecord saved = Known(who, ctx);
        string label = saved.CharacterName.Length > 0 ? saved.CharacterName : who;
        string reason = string.IsNullOrWhiteSpace(request.Reason) ? "admin console" : request.Reason.Trim();

        string asked = (request.Flag ?? string.Empty).Trim();
        IReadOnlyList<string> cleared;
        List<string> detail = new();
        // A null list to ClearFlags means every flag. Counters live under their own prefix and are
        // left alone.
        if (asked.Length == 0)
        {
            cleared = _store.ClearFlags(who, null);
            // Clearing everything from a player with no flags is an Ok answer, not a refusal,
            // unlike a named flag they lack.
            if (cleared.Count == 0) { detail.Add($"{label} holds no ALIVE flags."); }
            else
            {
                detail.Add($"Cleared all {Count(cleared.Count, "flag")} {label} held.");
                detail.AddRange(Wrapped(cleared.Select(Short)));
            }
        }
        else
        {
            string flag = asked.StartsWith(FlagPrefix, StringComparison.Ordinal) ? asked : FlagPrefix + asked;
            if (!AliveId.TryParse(flag, out AliveId flagId, out _) || flagId.Kind != AliveIdKind.Flag)
            { throw ctx.Refuse(ErrorCode.Unavailable, $"\"{asked}\" is not a flag's name."); }

            // ClearFlags returns what it actually removed. Empty means it was not held, so a typo
            // is refused with NotFound.
            cleared = _store.ClearFlags(who, new[] { flag });
            if (cleared.Count == 0) { throw ctx.Refuse(ErrorCode.NotFound, $"{label} does not hold {Short(flag)}."); }
            detail.Add($"Cleared {Short(flag)} from {label}.");
        }

        // Ends as the last row's id. It stays 0 when nothing was cleared, so no row is written.
        long audited = 0L;
        foreach (string flag in cleared)
        {
            // One audit row per cleared flag, with the tier read again for each row.
            audited = _store.AppendAudit(new AuditEntry
            {
                AtUtc = _clock.UtcNow, Actor = ctx.PlatformId,
                Tier = _roster.IsSuperAdmin(ctx.PlatformId) ? AuditTier.SuperAdmin : AuditTier.Admin,
                Action = "story.flag_clear", Permission = "quest.write", Granted = true,
                SubjectKind = "player", SubjectId = who, Before = flag, After = string.Empty,
                Reason = reason, CorrelationId = ctx.CorrelationId,
            }).AuditId;
        }

        // Logged only when something was removed.
        if (cleared.Count > 0)
        { _log.Info($"ALIVE story: {ctx.PlatformId} cleared {Count(cleared.Count, "flag")} from {who} ({label})."); }

        // At most 16 lines: one header plus up to 14 from Wrapped.
        return new AdminMutationResult
        {
            InReplyToSeq = ctx.Seq, Ok = true, OpId = ctx.CorrelationId,
            AuditId = (ulong)Math.Max(0L, audited),
            Warnings = detail.Take(16).ToArray(),
        };
    }

    /// <summary>Requires a plausible id and a record of it, as-is -- neither command creates a player account on a name they do not have.</summary>
    private PlayerRecord Known(string who, RequestContext ctx)
    {
        if (!PlatformIds.IsPlausible(who)) { throw ctx.Refuse(ErrorCode.Unavailable, "the platform id is not plausible"); }
        // A missing record is refused with NotFound. Nothing here creates one.
        return _store.FindPlayer(who) ?? throw ctx.Refuse(ErrorCode.NotFound, "There is no player " + who + " on this server.");
    }

    /// <summary>The flag names, joined into lines that fit the report, at most fourteen full lines.</summary>
    private static IEnumerable<string> Wrapped(IEnumerable<string> names)
    {
        System.Text.StringBuilder line = new();
        int lines = 0;
        foreach (string name in names)
        {
            // The 2 is the ", " separator. A single name over 240 still goes out alone, because
            // the check needs a non-empty line.
            if (line.Length > 0 && line.Length + 2 + name.Length > 240)
            {
                yield return line.ToString();
                line.Clear();
                // After 14 lines the remaining names are left out of the report. The header still
                // gives the full count.
                if (++lines >= 14) { yield break; }
            }

            if (line.Length > 0) { line.Append(", "); }
            line.Append(name);
        }

        if (line.Length > 0) { yield return line.ToString(); }
    }

    /// <summary>"2 flags".</summary>
    private static string Count(int n, string word)
        => n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + word + (n == 1 ? string.Empty : "s");

    /// <summary>The state name with the common prefix cut, for the answer a person reads.</summary>
    private static string Short(string flag) => flag.StartsWith(FlagPrefix, StringComparison.Ordinal) ? flag.Substring(FlagPrefix.Length) : flag;

    /// <summary>The counter's name with its prefix cut, for the answer a person reads.</summary>
    private static string ShortCounter(string counter) => counter.StartsWith(CounterPrefix, StringComparison.Ordinal) ? counter.Substring(CounterPrefix.Length) : counter;
}
