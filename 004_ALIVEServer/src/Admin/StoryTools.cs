using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Dialogue;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Content;
using ALIVE.Server.Runtime;
using ALIVE.Server.Sessions;

namespace ALIVE.Server.Admin;

/// <summary>
/// The story's test tools and its memory's housekeeping: an NPC that forgets the admin asking, the admin's own flags,
/// the server's switches (one on/off for every player), and a flag, counter, switch or variable taken out of the
/// story's memory altogether once nothing uses it any more. Every change is audited.
/// </summary>
/// <param name="content">The loaded content, for an NPC's conversation and the names of what uses a name.</param>
/// <param name="store">The state.</param>
/// <param name="roster">Authority, for the audit tier.</param>
/// <param name="log">Log.</param>
/// <param name="clock">Now.</param>
public sealed class StoryTools(ContentService content, IAliveStore store, AdminRoster roster, IAliveLog log, IClock clock)
{
    /// <summary>A click, a handful a minute.</summary>
    public const int ToolsPerMinute = 20;

    /// <summary>Where every ALIVE flag's state name begins.</summary>
    private const string FlagPrefix = "alive:flag/";

    /// <summary>The four kinds of name the story's memory holds.</summary>
    private static readonly string[] Kinds = { "flag", "counter", "switch", "var" };

    private readonly ContentService _content = content ?? throw new ArgumentNullException(nameof(content));
    private readonly IAliveStore _store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly AdminRoster _roster = roster ?? throw new ArgumentNullException(nameof(roster));
    private readonly IAliveLog _log = log ?? throw new ArgumentNullException(nameof(log));
    private readonly IClock _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    private long _generation;

    /// <summary>Rises with every switch set and every name deleted, so the editor knows to read them again.</summary>
    public long Generation => Interlocked.Read(ref _generation);

    /// <summary>A switch's name: 1 to 64 lower-case letters, digits, '_' or '-'.</summary>
    public static bool IsSwitchName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 64) return false;
        foreach (char c in name)
            if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_' && c != '-') return false;
        return true;
    }

    public void Register(SessionGateway gateway)
    {
        if (gateway == null) throw new ArgumentNullException(nameof(gateway));
        // The story tools ask quest.write, like the console's other writes on story state.
        gateway.Register(MessageTypes.AdminStoryToolsReq, "quest.write", ToolsPerMinute, "story.tools", true,
            ctx => Use(ctx.Parse(AdminStoryToolsRequest.Read), ctx));
    }

    /// <summary>One tool on one target. The NPC and flag tools act on the admin asking, never on other players.</summary>
    private AdminMutationResult Use(AdminStoryToolsRequest request, RequestContext ctx)
    {
        string target = (request.Target ?? string.Empty).Trim();
        string reason = string.IsNullOrWhiteSpace(request.Reason) ? "admin console" : request.Reason.Trim();
        switch (request.Action)
        {
            case AdminStoryToolsRequest.ForgetNpc:
                return ForgetNpc(target, reason, ctx);
            case AdminStoryToolsRequest.SetFlag:
            case AdminStoryToolsRequest.ClearFlag:
                return OwnFlag(target, request.Action == AdminStoryToolsRequest.SetFlag, reason, ctx);
            case AdminStoryToolsRequest.SwitchOn:
            case AdminStoryToolsRequest.SwitchOff:
                if (!IsSwitchName(target))
                    throw ctx.Refuse(ErrorCode.InvalidArgument, "a switch's name is 1 to 64 lower-case letters, digits, '_' or '-'.");
                IReadOnlyList<string> lines = SetSwitch(ctx.PlatformId, target, request.Action == AdminStoryToolsRequest.SwitchOn, reason, ctx.CorrelationId, out long audited);
                return Done(ctx, audited, lines);
            default:
                throw ctx.Refuse(ErrorCode.InvalidArgument, "there is no story tool " + request.Action.ToString(CultureInfo.InvariantCulture) + ".");
        }
    }

    /// <summary>
    /// The NPC forgets the admin: how often they have spoken and used its services, every line heard and answer chosen
    /// in its conversation, and the flags that conversation gives.
    /// </summary>
    private AdminMutationResult ForgetNpc(string target, string reason, RequestContext ctx)
    {
        if (!AliveId.TryParse(target, out AliveId npcId, out _) || npcId.Kind != AliveIdKind.Npc)
            throw ctx.Refuse(ErrorCode.InvalidArgument, "\"" + target + "\" is not an NPC's id.");
        PackLoadResult current = _content.Current;
        if (current == null || !current.Published.TryGetValue(npcId, out LoadedDefinition loaded) || !(loaded.Definition is NpcDefinition npc))
            throw ctx.Refuse(ErrorCode.NotFound, "there is no NPC " + target + " on this server.");
        string npcText = npcId.ToString();
        string name = npc.Envelope.DisplayName.Length > 0 ? npc.Envelope.DisplayName : npcText;

        var counters = new List<string> { StoryMemory.Talks(npcText), StoryMemory.Used(npcText), StoryMemory.UsedAt(npcText) };
        var prefixes = new List<string>();
        var flags = new List<string>();
        if (npc.DialogueRoot is AliveId treeId && current.Published.TryGetValue(treeId, out LoadedDefinition loadedTree)
            && loadedTree.Definition is DialogueTree tree)
        {
            string treeText = treeId.ToString();
            prefixes.Add("heard:" + treeText + "/");
            prefixes.Add("chose:" + treeText + "/");
            // The flags the conversation gives: every set_flag on a line or an answer, and every
            // flags_set list.
            foreach (Effect effect in tree.Nodes.SelectMany(n => n.OnEnter.Concat(n.Options.SelectMany(o => o.Effects))))
            {
                if (effect.Type == "set_flag" && effect.Args.TryGetValue("flag", out object? flag) && flag != null)
                    flags.Add(flag.ToString() ?? string.Empty);
                if (effect.Args.TryGetValue("flags_set", out object? list) && list is System.Collections.IEnumerable many && list is not string)
                    flags.AddRange(many.Cast<object?>().Where(f => f != null).Select(f => f!.ToString() ?? string.Empty));
            }
        }
        int removed = _store.ForgetPlayerState(ctx.PlatformId, counters, prefixes, flags);

        long audited = Audit(ctx.PlatformId, "story.forget_npc", "npc", npcText, removed.ToString(CultureInfo.InvariantCulture) + " row(s)", string.Empty, reason, ctx.CorrelationId);
        _log.Info("ALIVE story: " + name + " (" + npcText + ") forgot " + ctx.PlatformId + "; " + removed.ToString(CultureInfo.InvariantCulture) + " row(s) went.");
        return Done(ctx, audited, new[]
        {
            removed == 0
                ? name + " had nothing to forget: you meet them as for the first time already."
                : name + " has forgotten you: you meet them as for the first time.",
        });
    }

    /// <summary>Gives the admin a flag, or takes one away from them.</summary>
    private AdminMutationResult OwnFlag(string target, bool give, string reason, RequestContext ctx)
    {
        if (target.Length == 0) throw ctx.Refuse(ErrorCode.InvalidArgument, "name the flag.");
        // The prefix is added only when missing, so "x" and "alive:flag/x" name the same flag.
        string flag = target.IndexOf(':') < 0 ? FlagPrefix + target : target;
        if (!AliveId.TryParse(flag, out AliveId id, out _) || id.Kind != AliveIdKind.Flag)
            throw ctx.Refuse(ErrorCode.InvalidArgument, "\"" + target + "\" is not a flag's name (lower-case letters and digits, as the editors write them).");
        bool changed = give
            ? _store.GiveFlag(ctx.PlatformId, flag, NowMs())
            : _store.ClearFlags(ctx.PlatformId, new[] { flag }).Count > 0;
        if (!changed)
            throw ctx.Refuse(give ? ErrorCode.Unavailable : ErrorCode.NotFound, give ? "you already hold " + flag + "." : "you do not hold " + flag + ".");
        long audited = Audit(ctx.PlatformId, give ? "story.flag_give" : "story.flag_clear", "player", ctx.PlatformId,
            give ? string.Empty : flag, give ? flag : string.Empty, reason, ctx.CorrelationId);
        _log.Info("ALIVE story: " + ctx.PlatformId + (give ? " gave themselves " : " took away their ") + flag + ".");
        return Done(ctx, audited, new[] { give ? "You hold " + flag + " now." : "You no longer hold " + flag + "." });
    }

    /// <summary>Switches one of the server's switches on or off for every player.</summary>
    public IReadOnlyList<string> SetSwitch(string who, string name, bool on, string reason, string correlationId)
        => SetSwitch(who, name, on, reason, correlationId, out _);

    private IReadOnlyList<string> SetSwitch(string who, string name, bool on, string reason, string correlationId, out long audited)
    {
        if (!IsSwitchName(name)) throw new ArgumentException("A switch's name is 1 to 64 lower-case letters, digits, '_' or '-'.", nameof(name));
        bool was = _store.ServerSwitchOn(name);
        _store.SetServerSwitch(name, on, who, NowMs());
        Interlocked.Increment(ref _generation);
        audited = Audit(who, "story.switch", "switch", name, was ? "on" : "off", on ? "on" : "off", reason ?? string.Empty, correlationId);
        _log.Info("ALIVE story: " + who + " switched " + name + (on ? " on" : " off") + " for everyone.");
        return new[]
        {
            "The switch " + name + " is " + (on ? "on" : "off") + " for everyone now" + (was == on ? " (it already was)." : "."),
        };
    }

    /// <summary>
    /// Takes a name out of the story's memory: every player's flag, counter or variable of that name, or the server's
    /// switch, and its note. Refused while anything in the content or a draft still sets or reads it; the first line
    /// then says where ("Read by …" or "Set by …").
    /// </summary>
    public (bool Through, IReadOnlyList<string> Lines, long AuditId) DeleteName(string who, string kind, string name, string reason,
        StoryUses uses, StoryNotes notes, string correlationId)
    {
        kind ??= string.Empty;
        name ??= string.Empty;
        if (!Kinds.Contains(kind, StringComparer.Ordinal))
            return (false, new[] { "Say which kind it is: flag, counter, switch or var." }, 0L);
        if (name.Length == 0)
            return (false, new[] { "Say which " + kind + " to delete." }, 0L);
        if (uses != null && uses.Used(kind, name, out string where, NameOf))
            return (false, new[] { where, "Take it out of there first; then it can be deleted." }, 0L);

        int cleared;
        switch (kind)
        {
            case "flag":
                cleared = _store.ClearFlagEverywhere(name).Count;
                break;
            case "counter":
                cleared = _store.ClearCounterEverywhere(name).Count;
                break;
            case "var":
                cleared = _store.ClearVarEverywhere(name).Count;
                break;
            default:
                cleared = _store.DeleteServerSwitch(name) ? 1 : 0;
                break;
        }
        // The note goes with the name. A name with no note is not an error here.
        notes?.Set(kind, name, string.Empty, true, null);
        Interlocked.Increment(ref _generation);

        string held = kind == "switch"
            ? (cleared > 0 ? "it was set" : "it was never set")
            : cleared.ToString(CultureInfo.InvariantCulture) + " player(s) held it";
        long audited = Audit(who, "story.name_delete", kind, name, held, string.Empty, reason ?? string.Empty, correlationId);
        _log.Info("ALIVE story: " + who + " deleted the " + kind + " " + name + " from the story's memory; " + held + ".");
        return (true, new[] { "Deleted the " + kind + " " + name + " from the story's memory; " + held + "." }, audited);
    }

    /// <summary>A definition's display name, or empty for one not loaded.</summary>
    private string NameOf(string id)
    {
        PackLoadResult current = _content.Current;
        if (current == null || !AliveId.TryParse(id ?? string.Empty, out AliveId parsed, out _)
            || !current.Published.TryGetValue(parsed, out LoadedDefinition loaded))
            return string.Empty;
        return loaded.Definition.Envelope.DisplayName;
    }

    private long Audit(string who, string action, string subjectKind, string subjectId, string before, string after, string reason, string correlationId)
    {
        return _store.AppendAudit(new AuditEntry
        {
            AtUtc = _clock.UtcNow, Actor = who ?? string.Empty,
            // The server machine's own editor is the server; a player is their own tier.
            Tier = who == Web.WebEditor.Actor ? AuditTier.Server : _roster.IsSuperAdmin(who) ? AuditTier.SuperAdmin : AuditTier.Admin,
            Action = action, Permission = "quest.write", Granted = true,
            SubjectKind = subjectKind, SubjectId = subjectId, Before = before, After = after,
            Reason = reason, CorrelationId = correlationId ?? string.Empty,
        }).AuditId;
    }

    private static AdminMutationResult Done(RequestContext ctx, long audited, IReadOnlyList<string> lines) => new AdminMutationResult
    {
        InReplyToSeq = ctx.Seq, Ok = true, OpId = ctx.CorrelationId,
        AuditId = (ulong)Math.Max(0L, audited),
        Warnings = lines.Select(l => WireText.Clip(l, 256)).ToList(),
    };

    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
