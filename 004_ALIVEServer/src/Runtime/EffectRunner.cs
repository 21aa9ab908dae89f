using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Economy;
using ALIVE.Core.Diagnostics;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Economy;
using ALIVE.Server.Rewards;

namespace ALIVE.Server.Runtime;

/// <summary>Carries out what a story has let happen when it ends: the same authored effect list for a quest finishing,
/// a dialogue leaf, and an authored interaction. There is no scripting - the list is written by a person, and what each
/// entry can do is fixed.
///
/// It holds no state of its own between calls beyond which warnings have been given, so it is meant to be used from
/// one thread at a time.</summary>
public sealed class EffectRunner
{
    /// <summary>The effect types this build carries out. Anything else in a list is skipped when it is reached, and a
    /// warning is logged once per type - never a failure.</summary>
    public static readonly IReadOnlyCollection<string> Supported = new HashSet<string>(StringComparer.Ordinal)
    {
        "grant_currency", "take_currency", "grant_item",
        "set_flag", "clear_flag", "add_counter", "adjust_relationship",
        "offer_quest", "start_quest", "complete_quest", "fail_quest",
        "advance_objective", "send_message", "teleport", "spawn_creature",
        "start_npc_talk", "grant_pov_xp", "adjust_place_relationship",
    };

    /// <summary>Effect types that only work in a conversation with an NPC; reaching one here logs that once and skips
    /// it.</summary>
    public static readonly IReadOnlyCollection<string> ConversationOnly = new HashSet<string>(StringComparer.Ordinal)
    {
        "play_emote", "open_shop", "take_item",
    };

    /// <summary>The source kind items given by an effect list are recorded under.</summary>
    private const byte EffectGrantSource = 8;

    private readonly IAliveStore _store;
    private readonly LedgerService _ledger;
    private readonly GrantService _grants;
    private readonly ContentService _content;
    private readonly IAliveLog _log;
    private readonly IClock _clock;
    /// <summary>
    /// Holds effect type names and "teleport:"-prefixed landmark names that have already been
    /// warned about.
    /// </summary>
    private readonly HashSet<string> _warned = new(StringComparer.Ordinal);

    public EffectRunner(IAliveStore store, LedgerService ledger, GrantService grants, ContentService content, IAliveLog log, IClock clock)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _grants = grants ?? throw new ArgumentNullException(nameof(grants));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Built with this runner's clock, so standing changes are stamped on the same time base.
        Reputation = new Reputation(_store, _log, NowMs);
    }

    /// <summary>The shared rule for the standing between one player and one place or person; flag, counter and
    /// opinion changes from an effect list are applied through it.</summary>
    public Reputation Reputation { get; set; }

    /// <summary>Where quest effects are carried out. When it is not set, quest effects do nothing.</summary>
    public IQuestEffects? Quests { get; set; }

    /// <summary>Where a named place's middle is, when there is one - supplied by the host that knows the world. Used by
    /// a teleport to a landmark.</summary>
    public Func<string, (double X, double Y, double Z)?>? PlaceMiddle { get; set; }

    /// <summary>Hands an already-built message to a connected player. Supplied by the host; without it nothing is said
    /// and nobody is moved.</summary>
    public Func<string, IWireMessage, int>? Push { get; set; }

    /// <summary>Brings a creature into the world for a <c>spawn_creature</c> effect. Supplied by the host.</summary>
    public Func<Effect, EffectContext, int>? SpawnCreature { get; set; }

    /// <summary>The player's <see cref="StoryWords"/>, when the host has them; used when filling an authored text.</summary>
    public StoryWords? Words { get; set; }

    /// <summary>Answers whether Path of Valheiman experience can be paid to a player. Supplied by the host that has the
    /// world.</summary>
    public Func<string, bool>? PovXpTo { get; set; }

    /// <summary>Starts the named conversation for a player. Supplied by the host that has the world and its people.</summary>
    public Action<string, string>? StartTalk { get; set; }

    /// <summary>The display name a player is known by, for filling an authored text. Supplied by the host.</summary>
    public Func<string, string>? PlayerName { get; set; }

    /// <summary>Carries out a list of effects for one player. Currency to be taken is checked first, so a player who
    /// cannot pay has none of the list carried out. Effects that need the host - giving or moving a quest, telling a
    /// person something, moving them - are carried out once the rest has been applied.</summary>
    public EffectOutcome Run(IReadOnlyList<Effect> effects, EffectContext context)
    {
        if (effects is null) throw new ArgumentNullException(nameof(effects));
        if (context is null) throw new ArgumentNullException(nameof(context));
        // An empty list succeeds at once, without computing a key or logging.
        if (effects.Count == 0) return new EffectOutcome(true, string.Empty, Array.Empty<string>());

        // Derived once per run and used as the group id for the standing change, the ledger legs
        // and the item grants. The same player with the same context key always gives the same key
        // again.
        string key = Key(context);
        if (DebugLog.Server.On(DebugArea.Effects))
        {
            // What the list is made of, logged before any of it runs.
            string list = context.QuestId.Length > 0 ? " (quest " + context.QuestId + ")" : string.Empty;
            string npcPart = context.NpcId.Length > 0 ? " (NPC " + context.NpcId + ")" : string.Empty;
            string labelPart = context.Label.Length > 0 ? " \"" + context.Label + "\"" : string.Empty;
            string shape = string.Join("; ", effects.Select(e => e.Type + (e.Args.Count == 0 ? string.Empty : " "
                + string.Join(", ", e.Args.Select(a => a.Key + "=" + DebugText.Of(a.Value))))));
            DebugLog.Server.Write(DebugArea.Effects, "effects for " + context.PlatformId + list + npcPart + labelPart + ": " + shape);
        }

        // Currency taken is checked first, in a step of its own, so that a player who cannot pay has nothing at all
        // carried out.
        var take = new Dictionary<string, long>(StringComparer.Ordinal);
        // Takes of the same currency are added up before checking, so two entries of 30 and 50 are
        // checked together against a balance of 80, not one at a time.
        foreach (Effect effect in effects.Where(e => string.Equals(e.Type, "take_currency", StringComparison.Ordinal)))
        {
            string currency = Id(effect, "currency");
            take[currency] = (take.TryGetValue(currency, out long held) ? held : 0) + Number(effect, "amount");
        }
        foreach (KeyValuePair<string, long> pair in take)
        {
            CurrencyDefinition? definition = Currency(pair.Key);
            // A currency that is not published, or one that settles as an item, cannot be taken.
            // This refuses the whole list before anything has been changed.
            if (definition is null || definition.Settlement == Settlement.Item)
            {
                if (DebugLog.Server.On(DebugArea.Effects)) DebugLog.Server.Write(DebugArea.Effects, "  none of them done: " + pair.Key + " cannot be paid here");
                return new EffectOutcome(false, "That cannot be paid here.", Array.Empty<string>());
            }
            // A price that will not convert is treated the same as one the player cannot afford.
            if (!CurrencyUnits.TryToMoney(pair.Value, definition.Decimals, out Money price) || _ledger.Balance(context.PlatformId, pair.Key) < price.Minor)
            {
                if (DebugLog.Server.On(DebugArea.Effects))
                    DebugLog.Server.Write(DebugArea.Effects, "  none of them done: " + context.PlatformId + " cannot afford " + pair.Value.ToString(CultureInfo.InvariantCulture) + " " + pair.Key);
                return new EffectOutcome(false, "You cannot afford that.", Array.Empty<string>());
            }
        }

        var skipped = new List<string>();
        var set = new List<string>();
        var clear = new List<string>();
        var counters = new Dictionary<string, long>(StringComparer.Ordinal);
        var opinions = new Dictionary<string, long>(StringComparer.Ordinal);
        var money = new List<LedgerPosting>();
        var items = new List<GrantItem>();
        var pov = new List<GrantItem>();
        var deferred = new List<Effect>();

        foreach (Effect effect in effects)
        {
            switch (effect.Type)
            {
                case "set_flag":
                    set.Add(Id(effect, "flag"));
                    // A later set_flag takes an earlier clear_flag of the same flag back out, and
                    // clear_flag does the same the other way round. Both lists never carry that
                    // pair together.
                    clear.Remove(Id(effect, "flag"));
                    break;
                case "clear_flag":
                    clear.Add(Id(effect, "flag"));
                    set.Remove(Id(effect, "flag"));
                    break;
                case "add_counter":
                    Add(counters, Id(effect, "counter"), Number(effect, "delta"));
                    break;
                case "adjust_relationship":
                    Add(opinions, Id(effect, "npc"), Number(effect, "delta"));
                    break;
                case "adjust_place_relationship":
                    // NPC and place opinions share one map, keyed by id. Repeated entries for one
                    // id are added together.
                    Add(opinions, Id(effect, "place"), Number(effect, "delta"));
                    break;
                case "grant_item":
                    items.Add(new GrantItem
                    {
                        Prefab = Text(effect, "prefab"),
                        Count = (int)Math.Min(int.MaxValue, Math.Max(1L, Number(effect, "count"))),
                        Quality = (int)Math.Max(1L, Number(effect, "quality", 1)),
                        Variant = (int)Math.Max(0L, Number(effect, "variant")),
                    });
                    break;
                case "grant_currency":
                case "take_currency":
                    // Both kinds go through one method, which decides the sign and whether the
                    // ledger is used at all.
                    Money(effect, context, key, money, items);
                    break;
                case "grant_pov_xp":
                    // A skill tree by its kind, or else a profession.
                    string kind = Text(effect, "kind");
                    pov.Add(new GrantItem
                    {
                        Prefab = kind.Length > 0
                            ? "@pov:tree:" + kind
                            : "@pov:prof:" + Text(effect, "profession"),
                        Count = (int)Math.Max(1L, Math.Min(5000L, Number(effect, "amount"))),
                    });
                    break;
                case "teleport":
                case "fail_quest":
                case "offer_quest":
                case "start_quest":
                case "complete_quest":
                case "spawn_creature":
                case "start_npc_talk":
                case "send_message":
                case "advance_objective":
                // set_var is handled only here and in Later. It is not in Supported.
                case "set_var":
                    // These are carried out once the rest of the list has been applied.
                    deferred.Add(effect);
                    break;
                default:
                    // Warned about once per distinct type, below.
                    skipped.Add(effect.Type);
                    break;
            }
        }

        // One timestamp for the whole standing change.
        long now = NowMs();
        if (set.Count > 0 || clear.Count > 0 || counters.Count > 0 || opinions.Count > 0)
        {
            Reputation.Apply(new PlayerStateChange
            {
                GroupId = key,
                PlatformId = context.PlatformId,
                Flags = set,
                ClearFlags = clear,
                Counters = counters,
                AtMs = now,
            }, opinions, context.QuestId.Length > 0 ? "An effect of " + context.QuestId
                : context.NpcId.Length > 0 ? "An effect in a conversation with " + context.NpcId : "An effect");
        }

        if (money.Count > 0)
        {
            // Every ledger leg of the list goes in one post. A refusal is only logged: items,
            // experience and held-back effects still follow, and the run still reports success.
            PostResult posted = _ledger.Post(money, context.Correlation);
            if (!posted.Accepted) _log.Warning("ALIVE effects: currency for " + context.PlatformId + " was refused: " + posted.Detail + ".");
        }

        // Items are given in groups of at most sixteen, each under a key of its own, so that no group is taken for a
        // duplicate of another.
        const int PerGrant = 16;
        // Forty items make three grants: key with 16 items, key#2 with 16 and key#3 with 8. The
        // first group keeps the bare key.
        for (int i = 0, part = 1; i < items.Count; i += PerGrant, part++)
            _grants.Give(context.PlatformId, EffectGrantSource, "effect",
                part == 1 ? key : key + "#" + part.ToString(CultureInfo.InvariantCulture),
                context.Label.Length > 0 ? context.Label : "A gift", items.Skip(i).Take(PerGrant).ToList());
        // Path of Valheiman's experience is only given where the host says it can be paid; everywhere else that is
        // logged instead.
        if (pov.Count > 0)
        {
            // A host that has supplied no answer counts as a no.
            if (PovXpTo?.Invoke(context.PlatformId) == true)
                _grants.Give(context.PlatformId, EffectGrantSource, "effect", key + "#pov",
                    context.Label.Length > 0 ? context.Label : "A gift", pov);
            else
                _log.Info("ALIVE effects: Path of Valheiman experience for " + context.PlatformId
                    + " is not paid (PoV is not on this server, or not in their game, or their ALIVE is older than 0.59).");
        }

        // Run in list order after flags, counters, money and items are written, so a message or
        // quest step here comes after them.
        foreach (Effect effect in deferred) Later(effect, context);

        foreach (string type in skipped.Distinct(StringComparer.Ordinal))
        {
            // _warned lives as long as the runner, so each type is warned about once per instance,
            // not once per run.
            if (!_warned.Add(type)) continue;
            _log.Warning(ConversationOnly.Contains(type)
                ? "ALIVE effects: '" + type + "' only works in a conversation with an NPC; it was skipped here."
                : "ALIVE effects: the effect '" + type + "' is not carried out here in this build.");
        }
        return new EffectOutcome(true, string.Empty, skipped);
    }

    /// <summary>Tells one player something, as an <c>alive.say</c> notice. Nothing happens where there is no host
    /// wired up to push to, or nothing to say.</summary>
    public void Say(string platformId, string text, string? style, string? correlation)
    {
        // Read once into a local, so a change to Push during the call is not seen halfway.
        Func<string, IWireMessage, int>? push = Push;
        if (push is null || string.IsNullOrEmpty(text)) return;
        // The style travels as the second parameter.
        push(platformId, new Notice
        {
            Severity = 0,
            MessageKey = "alive.say",
            Params = new[] { WireText.Clip(text, 512), WireText.Clip(string.IsNullOrEmpty(style) ? "center" : style!, 32) },
            CorrelationId = correlation ?? string.Empty,
        });
    }

    /// <summary>Carries out one effect that was held back until the rest of the list had been applied.</summary>
    private void Later(Effect effect, EffectContext context)
    {
        IQuestEffects? quests = Quests;
        switch (effect.Type)
        {
            case "send_message":
                Say(context.PlatformId, Fill(Text(effect, "text"), context), Text(effect, "style"), context.Correlation);
                break;
            case "set_var":
                // The value is trimmed after filling. A missing variable name or player id writes
                // nothing.
                string variable = Id(effect, "var"), value = Fill(Text(effect, "value"), context).Trim();
                // Checked after filling, so an empty name stops the write even when the value
                // filled fine.
                if (variable.Length == 0 || context.PlatformId.Length == 0) break;
                _store.SetPlayerVar(context.PlatformId, variable, value, NowMs());
                break;
            case "teleport":
                Teleport(effect, context);
                break;
            case "spawn_creature":
                SpawnCreature?.Invoke(effect, context);
                break;
            case "start_npc_talk":
                StartTalk?.Invoke(Id(effect, "talk"), context.PlatformId);
                break;
            case "offer_quest":
            case "start_quest":
                if (quests is not null) quests.Give(context.PlatformId, Id(effect, "quest"), effect.Type == "start_quest", context.Correlation);
                break;
            case "complete_quest":
                if (quests is not null) quests.Complete(context.PlatformId, Id(effect, "quest"), context.Correlation);
                break;
            case "fail_quest":
                if (quests is not null) quests.Fail(context.PlatformId, Id(effect, "quest"), context.Correlation);
                break;
            case "advance_objective":
                // A missing or non-positive delta advances by 1.
                if (quests is not null) quests.Advance(context.PlatformId, Id(effect, "quest"), Text(effect, "objective"), Math.Max(1L, Number(effect, "delta", 1)), context.Correlation);
                break;
        }
    }

    /// <summary>Brings a player to a named landmark or to authored coordinates, as a <c>PlayerTeleport</c> message, and
    /// records the move in the activity log. A landmark the world has no place for is warned about once and sends the
    /// player nowhere.</summary>
    private void Teleport(Effect effect, EffectContext context)
    {
        Func<string, IWireMessage, int>? push = Push;
        if (push is null) return;

        double x, y, z;
        // A landmark argument wins over coordinates, even when both are given.
        if (effect.Args.ContainsKey("landmark"))
        {
            string name = Id(effect, "landmark");
            (double X, double Y, double Z)? place = PlaceMiddle?.Invoke(name);
            if (place is null)
            {
                // Once, and naming the landmark, which is the one thing someone resolving this from the log needs.
                if (_warned.Add("teleport:" + name))
                    _log.Warning("ALIVE effects: a teleport to " + name + " was skipped; this world has no place of that name. Draw it on the browser editor's World map.");
                return;
            }
            (x, y, z) = place.Value;
        }
        // Coordinates that are missing or not numbers send the player nowhere.
        else if (!TryReal(effect, "x", out x) || !TryReal(effect, "y", out y) || !TryReal(effect, "z", out z)) return;

        // Sent in centimetres.
        push(context.PlatformId, new PlayerTeleport
        {
            XCm = checked((long)(x * 100)), YCm = checked((long)(y * 100)), ZCm = checked((long)(z * 100)), Text = string.Empty,
        });
        // Nobody is told that they were moved, but the move is kept in the activity log.
        try
        {
            // The teleport has already been sent. A failure to record it is logged and never
            // undoes it.
            _store.AppendActivity(new ActivityEntry
            {
                AtUnixMs = NowMs(), PlatformId = context.PlatformId,
                Category = context.QuestId.Length > 0 ? ActivityCategory.Quest : ActivityCategory.Dialogue,
                Event = "effect.teleport",
                SubjectId = context.QuestId.Length > 0 ? context.QuestId : context.NpcId,
                // Whole metres, for a person to read.
                SubjectSub = ((long)x).ToString(CultureInfo.InvariantCulture) + ", " + ((long)y).ToString(CultureInfo.InvariantCulture) + ", " + ((long)z).ToString(CultureInfo.InvariantCulture),
                Correlation = context.Correlation,
            });
        }
        catch (Exception exception) { _log.Failure("ALIVE effects: a teleport could not be recorded in the activity log.", exception); }
    }

    /// <summary>Fills the placeholders in an authored text - the player's name, the currency symbol, and the NPC's and
    /// quest's display names, and the player's story words when there are any. A text with no placeholders is
    /// untouched.</summary>
    private string Fill(string text, EffectContext context)
    {
        // Nothing is looked up for a text with no placeholders.
        if (!DialogueText.HasPlaceholders(text)) return text;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);

        string? player = PlayerName?.Invoke(context.PlatformId);
        if (!string.IsNullOrEmpty(player)) values["player.name"] = player!;
        // The first ledger currency that has a non-empty symbol supplies it.
        string? symbol = _ledger.LedgerCurrencies().Select(c => c.Symbol).FirstOrDefault(s => !string.IsNullOrEmpty(s));
        if (symbol is not null) values["currency.symbol"] = symbol;
        PackLoadResult? pack = _content.Current;
        if (pack is not null)
        {
            // An NPC or quest id that does not parse, or is not published, leaves its placeholder
            // without a value.
            if (AliveId.TryParse(context.NpcId, out AliveId npc, out _) && pack.Published.TryGetValue(npc, out LoadedDefinition speaker)) values["npc.display_name"] = speaker.Definition.Envelope.DisplayName;
            if (AliveId.TryParse(context.QuestId, out AliveId quest, out _) && pack.Published.TryGetValue(quest, out LoadedDefinition was)) values["quest.display_name"] = was.Definition.Envelope.DisplayName;
        }
        StoryWords? words = Words;
        return words is null ? DialogueText.Fill(text, values) : DialogueText.Fill(text, values, (kind, name) => words.Lookup(kind, name, context.PlatformId));
    }

    /// <summary>Reads a coordinate, which the loader may have allowed to be whole.</summary>
    private static bool TryReal(Effect effect, string name, out double value)
    {
        value = 0;
        if (!effect.Args.TryGetValue(name, out object? raw)) return false;
        switch (raw)
        {
            // NaN and infinity are rejected, since they could not become centimetres. Any type
            // other than double or long is also rejected.
            case double d: if (double.IsNaN(d) || double.IsInfinity(d)) return false; value = d; return true;
            case long l: value = l; return true;
            default: return false;
        }
    }

    private void Money(Effect effect, EffectContext context, string key, List<LedgerPosting> legs, List<GrantItem> items)
    {
        string currency = Id(effect, "currency");
        long amount = Number(effect, "amount");
        CurrencyDefinition? definition = Currency(currency);
        // This skips only this entry. A take of an unknown currency never gets here, because the
        // check in Run has already refused the list.
        if (definition is null || amount <= 0)
        {
            _log.Warning("ALIVE effects: " + effect.Type + " names " + currency + ", which is not loaded; that part is skipped.");
            return;
        }

        bool grant = string.Equals(effect.Type, "grant_currency", StringComparison.Ordinal);

        // One that settles as an item, and names that item, never touches the ledger - the item is given, and taking
        // it does nothing here.
        if (definition.Settlement == Settlement.Item && !string.IsNullOrEmpty(definition.NumeraireItem))
        {
            if (grant)
                items.Add(new GrantItem { Prefab = definition.NumeraireItem!, Count = (int)Math.Min(int.MaxValue, amount) });
            return;
        }

        // In the currency's own units.
        if (!CurrencyUnits.TryToMoney(amount, definition.Decimals, out Money money)) return;
        legs.Add(new LedgerPosting
        {
            GroupId = key, PlatformId = context.PlatformId, CurrencyId = currency,
            DeltaMinor = grant ? money.Minor : -money.Minor,
            Reason = LedgerReason.CurrencyTransfer,
            SourceKind = context.QuestId.Length > 0 ? LedgerSourceKind.Quest : LedgerSourceKind.NpcDialogue,
            SourceId = context.QuestId.Length > 0 ? context.QuestId : context.NpcId,
            Note = context.Label,
        });
    }

    private CurrencyDefinition? Currency(string currencyId)
    {
        PackLoadResult? pack = _content.Current;
        // No loaded pack, or an id that does not parse, gives null.
        if (pack is null || !AliveId.TryParse(currencyId, out AliveId id, out _)) return null;
        // A published definition of another kind also gives null.
        return pack.Published.TryGetValue(id, out LoadedDefinition loaded) ? loaded.Definition as CurrencyDefinition : null;
    }

    /// <summary>One key per player and per run of an effect list: the first twelve bytes of a SHA-256 hash of the
    /// player's id and the context's key (or its correlation), so the player's id never appears in it.</summary>
    private static string Key(EffectContext context)
    {
        // With no context key, the correlation decides the key, so runs that share a correlation
        // share a key.
        string source = context.PlatformId + "|" + (context.Key.Length > 0 ? context.Key : context.Correlation);
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
            var key = new StringBuilder("fx-", 27);
            // Twelve bytes give 24 hex digits; with "fx-" that is 27 characters, the builder's
            // capacity.
            for (int i = 0; i < 12; i++) key.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            return key.ToString();
        }
    }

    private static void Add(Dictionary<string, long> map, string key, long delta)
    {
        // Repeated entries for one key are added together.
        map[key] = (map.TryGetValue(key, out long held) ? held : 0) + delta;
    }

    /// <summary>
    /// Only an AliveId or a string counts; any other value is read as empty.
    /// </summary>
    private static string Id(Effect effect, string name) => effect.Args.TryGetValue(name, out object? raw) ? raw switch
    {
        AliveId id => id.ToString(),
        string text => text,
        _ => string.Empty,
    } : string.Empty;

    /// <summary>
    /// Any value is turned into text with the invariant culture; a missing one is empty.
    /// </summary>
    private static string Text(Effect effect, string name) => effect.Args.TryGetValue(name, out object? raw) ? Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;

    /// <summary>A whole number the loader has already parsed; an absent or non-numeric one is the fallback. Never
    /// throws.</summary>
    private static long Number(Effect effect, string name, long fallback = 0) => effect.Args.TryGetValue(name, out object? raw) && raw is long number ? number : fallback;

    /// <summary>
    /// SpecifyKind makes the clock's value count as UTC whatever its Kind says. This stops a value
    /// of unspecified kind from being shifted as local time by the DateTimeOffset constructor.
    /// </summary>
    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
}
