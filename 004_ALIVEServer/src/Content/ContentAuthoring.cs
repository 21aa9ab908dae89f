/*
 * Lets admins edit content definition files under the content folder, and keeps the definitions
 * that point at each other in step as they change. When a quest, NPC, shop or trade changes,
 * CompanionsOf picks a planner by kind, and the planner records steps for the other files that
 * name it. Build then applies those steps to each target's on-disk JSON and makes companion edits
 * with a raised content_version. Unlinks does the same for references to a definition being
 * removed, and ChangeDraft replays a companion's change on any saved draft of its target. Judge
 * and JudgeEntry read the diagnostics of a trial load to decide whether the server would publish a
 * definition. Write and Retire change the files on disk and keep the old text under .history. The
 * folder methods keep the editor's folder list in the store in step with the "folder" field of
 * files and drafts. Most lookups read _content.Current, so they follow whatever load is current
 * when they run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Content.Validation;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Authority;
using ALIVE.Server.Platform;
using ALIVE.Server.Quests;
using ALIVE.Server.Sessions;
using ALIVE.Server.World;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALIVE.Server.Content;

/// <summary>Lets an authorised admin write a content file from the client, and reports back whether the server would act on it.</summary>
public sealed partial class ContentAuthoring
{
    /// <summary>
    /// The NPC array fields that list quests. PlanNpc, Words and NpcQuestLists all match on these
    /// exact names.
    /// </summary>
    private const string QuestsOffered = "quests_offered";
    private const string QuestsTurnedIn = "quests_turned_in";

    /// <summary>
    /// The pack id written into the manifest that ServerManifest makes.
    /// </summary>
    public const string ServerPackId = "alive_server";
    /// <summary>
    /// Per-minute limits that Register hands to the gateway for each request type.
    /// </summary>
    public const int ReadPerMinute = 30;
    public const int WritePerMinute = 30;
    /// <summary>
    /// The most report lines Judge leaves in a list; the last kept line says how many were cut.
    /// </summary>
    public const int MaxLines = 16;
    public const int DeletePerMinute = 10;
    /// <summary>
    /// Warning texts that WrittenInTheBrowser returns for kinds the game does not edit.
    /// </summary>
    public const string ConversationsInTheBrowser = "Conversations are written in the browser editor on the server machine; the game shows them read-only.";
    public const string CreaturesInTheBrowser = "Creatures and spawners are written in the browser editor on the server machine; the game shows them read-only and spawns them with the ALIVE Admin Tool.";
    public const string TalksInTheBrowser = "Talks between NPCs are written in the browser editor on the server machine (NPC talks).";
    public const string QuestsInTheBrowser = "Quests are written in the browser editor on the server machine; the game shows them read-only.";
    public const int MostWith = 32;
    /// <summary>
    /// Caps how many ids one MoveToFolder call accepts.
    /// </summary>
    public const int MaxMoved = 500;

    /// <summary>
    /// Field lists that Unlinks scrubs: an NPC's two quest lists when a quest goes, and a quest's
    /// giver and hand-in fields when an NPC goes.
    /// </summary>
    private static readonly string[] NpcQuestLists = { QuestsOffered, QuestsTurnedIn };
    private static readonly string[] QuestNpcFields = { "giver_npc", "turn_in_npc" };
    private static readonly string[] AndSeparator = { " and " };

    /// <summary>
    /// Each collaborator is set once in the constructor, and a null argument throws there.
    /// </summary>
    private readonly AlivePaths _paths;
    private readonly ContentService _content;
    private readonly IAliveStore _store;
    private readonly AdminRoster _roster;
    private readonly IAliveLog _log;
    private readonly IClock _clock;

    public ContentAuthoring(AlivePaths paths, ContentService content, IAliveStore store, AdminRoster roster, IAliveLog log, IClock clock)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _roster = roster ?? throw new ArgumentNullException(nameof(roster));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public Action<AliveId> Published { get; set; }

    public NpcPlacements Placements { get; set; }

    public CreatureService Creatures { get; set; }

    public QuestEngine Quests { get; set; }

    /// <summary>
    /// Optional. Every use here goes through a null check, so with no drafts service, draft syncing
    /// and the draft folders are skipped.
    /// </summary>
    public ContentDrafts Drafts { get; set; }

    /// <summary>
    /// Optional source of extra per-definition lines that JudgeEntry adds for entries that would
    /// publish. When it is null, no such lines are added.
    /// </summary>
    public Func<LoadedDefinition, IEnumerable<string>> WorldLines { get; set; }

    /// <summary>
    /// Reads the existing definition's current file as "before" and has the kind's planner compare
    /// it with the new body. Build then turns the recorded steps into companion edits. A new
    /// definition, a missing file or an unparsable file gives a null before, so every link in the
    /// body counts as new. Kinds other than quest, NPC, shop and trade yield no companions and no
    /// notes.
    /// </summary>
    private (List<Companion> Companions, List<string> Notes) CompanionsOf(AliveId id, JObject body, LoadedDefinition existing, RequestContext ctx)
    {
        var plan = new CompanionPlan();
        JObject before = existing == null ? null : FileJson(existing, ctx).Json;
        switch (id.Kind)
        {
            case AliveIdKind.Quest:
                PlanQuest(id, body, before, plan);
                break;
            case AliveIdKind.Npc:
                PlanNpc(id, body, before, plan);
                break;
            case AliveIdKind.Shop:
                PlanShop(id, body, before, plan);
                break;
            case AliveIdKind.BarterRecipe:
                PlanTrade(id, body, before, plan);
                break;
        }
        return (Build(plan, ctx), plan.Notes);
    }

    /// <summary>
    /// Makes the NPCs' quest lists follow the quest's giver_npc and turn_in_npc. When the quest has
    /// a non-empty endings array, its turn_in_npc is treated as empty on both sides. Example: giver
    /// changes from A to B and the turn-in stays C. The quest is added to B's quests_offered and
    /// removed from A's. It is also added to C's quests_turned_in, which is a no-op at Build time
    /// if it is already there.
    /// </summary>
    private void PlanQuest(AliveId questId, JObject body, JObject before, CompanionPlan plan)
    {
        string quest = questId.ToString();
        string giver = Str(body, "giver_npc");
        string turnIn = Endings(body) ? string.Empty : Str(body, "turn_in_npc");
        string giverBefore = Str(before, "giver_npc");
        string turnInBefore = Endings(before) ? string.Empty : Str(before, "turn_in_npc");

        // Npc returns null for an empty name, an unparsable id, an id of another kind, or an NPC
        // that is not loaded. Such names make no step.
        if (Npc(giver) is AliveId newGiver)
            plan.Add(newGiver, AddTo(QuestsOffered, quest), "added " + quest + " to quests_offered", "Also adds it to " + NameOf(newGiver) + "'s quests they give.");
        // When the same NPC gives and takes in the quest, only quests_offered gets the entry.
        if (turnIn != giver && Npc(turnIn) is AliveId newTurnIn)
            plan.Add(newTurnIn, AddTo(QuestsTurnedIn, quest), "added " + quest + " to quests_turned_in", "Also adds it to " + NameOf(newTurnIn) + "'s quests they take in.");
        if (giverBefore != giver && Npc(giverBefore) is AliveId oldGiver)
            plan.Add(oldGiver, RemoveFrom(QuestsOffered, quest), "removed " + quest + " from quests_offered", "Also takes it off " + NameOf(oldGiver) + "'s quests they give.");
        if (turnInBefore != turnIn && Npc(turnInBefore) is AliveId oldTurnIn)
            plan.Add(oldTurnIn, RemoveFrom(QuestsTurnedIn, quest), "removed " + quest + " from quests_turned_in", "Also takes it off " + NameOf(oldTurnIn) + "'s quests they take in.");

        // Notes and open-run counts only apply when an existing quest is edited.
        if (before == null)
            return;
        // Fires when the quest had a giver or a hand-in NPC, now has neither, and has no endings.
        if (giver.Length == 0 && turnIn.Length == 0 && !Endings(body) && (giverBefore.Length > 0 || turnInBefore.Length > 0))
            plan.Notes.Add("Nobody takes it in now, so it finishes the moment its last step is done.");
        // The notes warn that players mid-quest hand it in to the new NPC.
        if (giverBefore != giver || turnInBefore != turnIn)
            OpenRuns(questId, plan);
    }

    /// <summary>
    /// The reverse of PlanQuest: when an NPC's lists drop a quest that names this NPC, the quest's
    /// own field is cleared. It also keeps a shop's owner_npc in step with the NPC's shop. Example:
    /// N drops Q from quests_offered, and Q has giver N and turn-in N with no endings. dropsGiver
    /// is true. dropsTurnIn is also true, because the giver was dropped. Both fields are cleared,
    /// and the note says Q now finishes at its last step.
    /// </summary>
    private void PlanNpc(AliveId npcId, JObject body, JObject before, CompanionPlan plan)
    {
        string me = npcId.ToString();
        string displayName = Str(body, "display_name");
        string name = displayName.Length > 0 ? displayName : NameOf(npcId);
        HashSet<string> offeredBefore = Strings(before, QuestsOffered);
        HashSet<string> offeredNow = Strings(body, QuestsOffered);
        HashSet<string> takenBefore = Strings(before, QuestsTurnedIn);
        HashSet<string> takenNow = Strings(body, QuestsTurnedIn);

        // Each quest listed before in either list is checked once. Ids that are not quests, and
        // quests that are not loaded, are skipped.
        foreach (string text in offeredBefore.Union(takenBefore, StringComparer.Ordinal).Distinct(StringComparer.Ordinal))
        {
            if (!AliveId.TryParse(text, out AliveId questId, out _) || questId.Kind != AliveIdKind.Quest)
                continue;
            if (!(Find(questId).Loaded?.Definition is QuestDefinition quest))
                continue;

            // The loaded quest must still name this NPC. A stale list entry pointing at a quest
            // with another giver changes nothing.
            bool dropsGiver = offeredBefore.Contains(text) && !offeredNow.Contains(text) && quest.GiverNpc == npcId;
            bool dropsTurnIn = quest.Endings.Count == 0 && quest.TurnInNpc == npcId && !takenNow.Contains(text)
                && (takenBefore.Contains(text) || dropsGiver);
            if (!dropsGiver && !dropsTurnIn)
                continue;

            // Models the quest after clearing, only to decide whether the note should say it now
            // finishes at its last step.
            AliveId? giverAfter = dropsGiver ? null : quest.GiverNpc;
            AliveId? turnInAfter = dropsTurnIn ? null : quest.TurnInNpc;
            bool finishesAtLastStep = quest.Endings.Count == 0 && !giverAfter.HasValue && !turnInAfter.HasValue;
            string title = NameOf(questId);
            if (dropsGiver)
                plan.Add(questId, ClearIf("giver_npc", me), "cleared giver_npc " + me,
                    "Also clears " + name + " as “" + title + "”'s giver" + (finishesAtLastStep ? ": it now finishes at its last step, as nobody takes it in." : "."));
            if (dropsTurnIn)
                plan.Add(questId, ClearIf("turn_in_npc", me), "cleared turn_in_npc " + me,
                    dropsGiver ? string.Empty : "Also clears " + name + " as where “" + title + "” is handed in" + (finishesAtLastStep ? ": it now finishes at its last step." : "."));
            OpenRuns(questId, plan);
        }

        // A newly offered quest whose giver is another NPC only gets a note. The quest file is not
        // changed.
        foreach (string text in offeredNow.Where(x => !offeredBefore.Contains(x)))
        {
            if (!AliveId.TryParse(text, out AliveId questId, out _))
                continue;
            if (Find(questId).Loaded?.Definition is QuestDefinition quest && quest.GiverNpc is AliveId giver && giver != npcId)
                plan.Notes.Add(name + " offers “" + NameOf(questId) + "” too; its giver is " + NameOf(giver) + ".");
        }

        string shopBefore = Str(before, "shop");
        string shopNow = Str(body, "shop");
        if (shopNow != shopBefore && Shop(shopNow) is AliveId newShop)
        {
            // Claims the new shop only when it has no owner yet. Otherwise the change returns
            // false, and Build leaves that shop alone.
            plan.Add(newShop, j =>
            {
                if (Str(j, "owner_npc").Length > 0)
                    return false;
                j["owner_npc"] = me;
                return true;
            }, "set owner_npc " + me, "Also makes " + name + " the keeper of “" + NameOf(newShop) + "”.");
        }
        // The old shop is cleared only if it still names this NPC, which is how ClearIf works.
        if (shopNow != shopBefore && Shop(shopBefore) is AliveId oldShop)
            plan.Add(oldShop, ClearIf("owner_npc", me), "cleared owner_npc " + me, "Also clears " + name + " as the keeper of “" + NameOf(oldShop) + "”.");
    }

    /// <summary>
    /// Mirrors PlanNpc for shops. The keeper NPC gets this shop only when its shop field is empty.
    /// The step is planned whenever the owner names a loaded NPC, even if it is unchanged, but it
    /// is a no-op when that NPC already has a shop. Trades dropped from barter_recipes lose this
    /// shop from their available_at.
    /// </summary>
    private void PlanShop(AliveId shopId, JObject body, JObject before, CompanionPlan plan)
    {
        string me = shopId.ToString();
        string displayName = Str(body, "display_name");
        string name = displayName.Length > 0 ? displayName : NameOf(shopId);
        string owner = Str(body, "owner_npc");
        string ownerBefore = Str(before, "owner_npc");

        if (Npc(owner) is AliveId keeper)
        {
            plan.Add(keeper, j =>
            {
                if (Str(j, "shop").Length > 0)
                    return false;
                j["shop"] = me;
                return true;
            }, "set shop " + me, "Also makes it " + NameOf(keeper) + "'s shop, so talking to them opens it.");
        }
        if (ownerBefore != owner && Npc(ownerBefore) is AliveId oldKeeper)
            plan.Add(oldKeeper, ClearIf("shop", me), "cleared shop " + me, "Also clears “" + name + "” as " + NameOf(oldKeeper) + "'s shop.");

        HashSet<string> tradesNow = Strings(body, "barter_recipes");
        // Ids in the old list that do not parse or are not trades are ignored. Trades that are not
        // loaded are dropped later by Build.
        foreach (string text in Strings(before, "barter_recipes").Where(x => !tradesNow.Contains(x)))
        {
            if (AliveId.TryParse(text, out AliveId tradeId, out _) && tradeId.Kind == AliveIdKind.BarterRecipe)
                plan.Add(tradeId, RemoveFrom("available_at", me), "removed " + me + " from available_at", "Also takes this shop off “" + NameOf(tradeId) + "”'s own list of shops.");
        }
    }

    /// <summary>
    /// Works only in the removal direction. Shops dropped from available_at lose this trade from
    /// their barter_recipes. Adding a shop plans no change to it.
    /// </summary>
    private void PlanTrade(AliveId tradeId, JObject body, JObject before, CompanionPlan plan)
    {
        string me = tradeId.ToString();
        HashSet<string> shopsNow = Strings(body, "available_at");
        foreach (string text in Strings(before, "available_at").Where(x => !shopsNow.Contains(x)))
        {
            if (Shop(text) is AliveId shop)
                plan.Add(shop, RemoveFrom("barter_recipes", me), "removed " + me + " from barter_recipes", "Also unticks it on “" + NameOf(shop) + "”.");
        }
    }

    /// <summary>
    /// Adds one note per quest with the number of players who hold an open run of it. Counted keeps
    /// a quest from being queried twice in one plan. The search asks for at most 1000 records, so
    /// the count cannot exceed that.
    /// </summary>
    private void OpenRuns(AliveId questId, CompanionPlan plan)
    {
        if (plan.Counted.Contains(questId))
            return;
        plan.Counted.Add(questId);
        IReadOnlyList<QuestInstanceRecord> runs = _store.SearchQuestInstances(new QuestInstanceQuery { QuestId = questId.ToString(), Limit = 1000 });
        int open = runs.Count(q => q.IsOpen);
        if (open > 0)
            plan.Notes.Add(Count(open, "player") + " have “" + NameOf(questId) + "” open; they hand it in where it now says.");
    }

    /// <summary>
    /// Groups the steps by target and rereads each target's file. It runs every step's change on
    /// that JSON in order and keeps only the steps that changed it. A target that is not loaded,
    /// has a missing or unparsable file, or has no effective step makes no companion.
    /// content_version becomes the loaded version plus one; checked makes int.MaxValue throw an
    /// OverflowException. Example: steps AddTo(quests_offered) returns true and
    /// RemoveFrom(quests_turned_in) returns false. The companion then lists one change, and its
    /// Change replays only the first.
    /// </summary>
    private List<Companion> Build(CompanionPlan plan, RequestContext ctx)
    {
        var companions = new List<Companion>();
        foreach (var group in plan.Steps.GroupBy(s => s.Id))
        {
            LoadedDefinition def = Find(group.Key).Loaded;
            if (def == null)
                continue;
            var (json, before) = FileJson(def, ctx);
            if (json == null)
                continue;
            // The changes have side effects, so ToList makes each one run exactly once on json, in
            // step order.
            var applied = group.Where(s => s.Change(json)).ToList();
            if (applied.Count == 0)
                continue;

            int version = def.Definition.Envelope.ContentVersion;
            json["content_version"] = checked(version + 1);
            List<Func<JObject, bool>> changes = applied.Select(s => s.Change).ToList();
            // The companion keeps the version before the edit and the untouched file text, so a
            // caller can audit the change.
            companions.Add(new Companion(group.Key, def.Pack, def.File, Text(json), version, before, string.Join("; ", applied.Select(s => s.What)))
            {
                Say = applied.Select(s => s.Line).Where(l => l.Length > 0).ToList(),
                Change = j =>
                {
                    bool changed = false;
                    foreach (Func<JObject, bool> change in changes)
                        changed |= change(j);
                    return changed;
                },
            });
        }
        return companions;
    }

    /// <summary>
    /// Applies a companion's change to its target's saved draft, if one exists. It returns null
    /// when there is no draft or change, the draft is not valid JSON, or the change finds nothing
    /// to do. If the draft was based on the version the companion replaces, BaseVersion moves up
    /// with it. Example: the companion turns version 4 into 5; a draft based on 4 becomes based on
    /// 5, and one based on 3 stays at 3.
    /// </summary>
    private string ChangeDraft(Companion companion, RequestContext ctx)
    {
        ContentDraft draft = Drafts?.Get(companion.Id);
        if (draft == null || companion.Change == null)
            return null;
        JObject json;
        try
        {
            json = JObject.Parse(draft.Body);
        }
        catch (JsonException)
        {
            return null;
        }
        if (!companion.Change(json))
            return null;

        Drafts.Save(new ContentDraft
        {
            Id = draft.Id,
            PackId = draft.PackId,
            BaseVersion = draft.BaseVersion == checked((uint)Math.Max(0, companion.Version)) ? checked((uint)(companion.Version + 1)) : draft.BaseVersion,
            SavedBy = ctx.PlatformId,
            SavedUnixMs = Math.Max(NowMs(), checked(draft.SavedUnixMs + 1L)),
            Body = Text(json),
            DisplayName = draft.DisplayName,
        });
        return "Its draft of " + NameOf(companion.Id) + " has the change too.";
    }

    /// <summary>
    /// Treats the clock's value as UTC whatever its Kind, then converts it to Unix milliseconds.
    /// </summary>
    private long NowMs() => new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

    /// <summary>
    /// A missing file gives (null, ""). Invalid JSON gives (null, raw text), so callers can still
    /// keep the old text.
    /// </summary>
    private (JObject Json, string Text) FileJson(LoadedDefinition def, RequestContext ctx)
    {
        string path = FilePath(def.Pack, def.File, ctx);
        if (!File.Exists(path))
            return (null, string.Empty);
        string text = File.ReadAllText(path, Encoding.UTF8);
        try
        {
            return (JObject.Parse(text), text);
        }
        catch (JsonException)
        {
            return (null, text);
        }
    }

    /// <summary>
    /// Indented JSON with LF line ends and a final newline, so each written file has the same shape
    /// on every platform.
    /// </summary>
    private static string Text(JObject json) => json.ToString(Formatting.Indented).Replace("\r\n", "\n") + "\n";

    private AliveId? Npc(string text) => Of(text, AliveIdKind.Npc);

    private AliveId? Shop(string text) => Of(text, AliveIdKind.Shop);

    /// <summary>
    /// Returns the id only when the text is non-empty, parses, has the asked kind, and is loaded
    /// (published or quarantined).
    /// </summary>
    private AliveId? Of(string text, AliveIdKind kind)
    {
        if (text.Length <= 0 || !AliveId.TryParse(text, out AliveId id, out _) || id.Kind != kind || Find(id).Loaded == null)
            return null;
        return id;
    }

    /// <summary>
    /// Only a string value counts. A missing field, a null object, a number, null or an object all
    /// give "".
    /// </summary>
    private static string Str(JObject json, string field)
    {
        if (!(json?[field] is JValue value) || value.Type != JTokenType.String)
            return string.Empty;
        return (string)value ?? string.Empty;
    }

    /// <summary>
    /// Only a non-empty endings array counts. An empty array is treated like no endings.
    /// </summary>
    private static bool Endings(JObject json) => json?["endings"] is JArray endings && endings.Count > 0;

    /// <summary>
    /// Items that are not strings are ignored. The ordinal set collapses duplicates, and a missing
    /// field gives an empty set.
    /// </summary>
    private static HashSet<string> Strings(JObject json, string field)
    {
        IEnumerable<string> values = json?[field] is JArray list
            ? list.Where(v => v.Type == JTokenType.String).Select(v => (string)v ?? string.Empty)
            : Enumerable.Empty<string>();
        return new HashSet<string>(values, StringComparer.Ordinal);
    }

    /// <summary>
    /// The returned change appends value once. It returns false if the value is already present. A
    /// missing field, or one that is not an array, is replaced by a new array.
    /// </summary>
    private static Func<JObject, bool> AddTo(string field, string value)
    {
        return j =>
        {
            JArray list = j[field] as JArray ?? new JArray();
            if (list.Any(v => v.Type == JTokenType.String && (string)v == value))
                return false;
            list.Add(value);
            j[field] = list;
            return true;
        };
    }

    /// <summary>
    /// The returned change removes every matching string and removes the field when the array ends
    /// up empty. It returns false if the field is not an array or nothing matched.
    /// </summary>
    private static Func<JObject, bool> RemoveFrom(string field, string value)
    {
        return j =>
        {
            if (!(j[field] is JArray list))
                return false;
            var hits = list.Where(v => v.Type == JTokenType.String && (string)v == value).ToList();
            if (hits.Count == 0)
                return false;
            foreach (JToken hit in hits)
                hit.Remove();
            if (list.Count == 0)
                j.Remove(field);
            return true;
        };
    }

    /// <summary>
    /// The returned change removes the field only while it still names value, so a link that has
    /// since been pointed elsewhere is left alone.
    /// </summary>
    private static Func<JObject, bool> ClearIf(string field, string value)
    {
        return j =>
        {
            if (Str(j, field) != value)
                return false;
            j.Remove(field);
            return true;
        };
    }

    /// <summary>
    /// Registers the read, upsert, delete and draft request handlers on the gateway, each with a
    /// permission name and a per-minute limit. The three writing handlers first ask
    /// WrittenInTheBrowser, and the ?? runs the real handler only when that returns null.
    /// </summary>
    public void Register(SessionGateway gateway)
    {
        if (gateway == null)
            throw new ArgumentNullException(nameof(gateway));

        gateway.Register(272, "content.read", ReadPerMinute, "content.get",
            ctx => Get(ctx.Parse<AdminContentGetRequest>(AdminContentGetRequest.Read), ctx));
        gateway.Register(288, "content.write", WritePerMinute, "content.upsert", true, ctx =>
        {
            AdminContentUpsertRequest request = ctx.Parse<AdminContentUpsertRequest>(AdminContentUpsertRequest.Read);
            return WrittenInTheBrowser(request.Kind, request.Id, ctx) ?? Upsert(request, ctx);
        });
        gateway.Register(289, "content.delete", DeletePerMinute, "content.delete", true, ctx =>
        {
            AdminContentDeleteRequest request = ctx.Parse<AdminContentDeleteRequest>(AdminContentDeleteRequest.Read);
            return WrittenInTheBrowser(request.Kind, request.Id, ctx) ?? Delete(request, ctx);
        });
        gateway.Register(290, "content.write", WritePerMinute, "content.draft", true, ctx =>
        {
            AdminContentDraftRequest request = ctx.Parse<AdminContentDraftRequest>(AdminContentDraftRequest.Read);
            return WrittenInTheBrowser(request.Kind, request.Id, ctx) ?? SaveDraft(request, ctx, null);
        });
    }

    /// <summary>
    /// Refuses kinds that are written in the browser editor. It checks both the kind byte and the
    /// kind parsed from the id, so either one naming such a kind is enough. The warning is picked
    /// in the order conversation, quest, NPC talk, then creature or spawner. An id that does not
    /// parse only counts through its kind byte.
    /// </summary>
    private static AdminMutationResult WrittenInTheBrowser(byte kind, string id, RequestContext ctx)
    {
        AliveIdKind? parsed = AliveId.TryParse(id ?? string.Empty, out AliveId parsedId, out _) ? parsedId.Kind : (AliveIdKind?)null;
        bool conversation = kind == (byte)AliveIdKind.Dialogue || parsed == AliveIdKind.Dialogue;
        bool quest = kind == (byte)AliveIdKind.Quest || parsed == AliveIdKind.Quest;
        bool creature = kind == (byte)AliveIdKind.Creature || kind == (byte)AliveIdKind.Spawner
            || parsed == AliveIdKind.Creature || parsed == AliveIdKind.Spawner;
        bool talk = kind == (byte)AliveIdKind.NpcTalk || parsed == AliveIdKind.NpcTalk;
        if (!conversation && !quest && !creature && !talk)
            return null;

        return new AdminMutationResult
        {
            InReplyToSeq = ctx.Seq,
            Ok = false,
            OpId = ctx.CorrelationId,
            Warnings = new[] { conversation ? ConversationsInTheBrowser : quest ? QuestsInTheBrowser : talk ? TalksInTheBrowser : CreaturesInTheBrowser },
        };
    }

    /// <summary>
    /// The kind byte must be a defined enum value. It must also sort at or below PriceRule
    /// numerically, or be Economy, Creature, Spawner or NpcTalk.
    /// </summary>
    private static bool Editable(byte kind)
    {
        return Enum.IsDefined(typeof(AliveIdKind), (int)kind)
            && (kind <= (byte)AliveIdKind.PriceRule || kind == (byte)AliveIdKind.Economy || kind == (byte)AliveIdKind.Creature
                || kind == (byte)AliveIdKind.Spawner || kind == (byte)AliveIdKind.NpcTalk);
    }

    /// <summary>
    /// Returns an error line when an edit would change how a ledger currency is settled, or its
    /// decimals, while players hold it. Otherwise it returns null. Any settlement other than
    /// exactly "ledger", including a missing one, counts as moving to items. Missing or non-integer
    /// decimals read as 0, and an integer out of int range throws. Example: a ledger currency with
    /// 2 decimals and a body with settlement ledger and decimals 0, held by 3 players totalling
    /// 150, gives "Error: 3 player(s) hold 150 …".
    /// </summary>
    private string HeldCurrencyChanges(AliveId id, LoadedDefinition existing, JObject body)
    {
        if (id.Kind != AliveIdKind.Currency || !(existing?.Definition is CurrencyDefinition currency))
            return null;
        if (currency.Settlement != Settlement.Ledger)
            return null;

        string settlement = Str(body, "settlement");
        int decimals = body["decimals"] is JValue decimalsValue && decimalsValue.Type == JTokenType.Integer ? checked((int)(long)decimalsValue) : 0;
        bool toItems = !string.Equals(settlement, "ledger", StringComparison.Ordinal);
        bool newDecimals = !toItems && decimals != currency.Decimals;
        if (!toItems && !newDecimals)
            return null;

        var (holders, total) = _store.CurrencyHeld(id.ToString());
        // With no holders, the change is allowed.
        if (holders == 0)
            return null;
        ContentEnvelope envelope = currency.Envelope;
        string name = envelope.DisplayName.Length > 0 ? envelope.DisplayName : id.ToString();
        return "Error: " + holders.ToString(CultureInfo.InvariantCulture) + " player(s) hold " + total.ToString(CultureInfo.InvariantCulture) + " " + name
            + " between them, so it cannot " + (toItems ? "be changed to items" : "have its decimals changed") + " while anyone holds some.";
    }

    /// <summary>
    /// Entry point without the two optional arguments; passes null for both.
    /// </summary>
    internal ALIVE.Core.Protocol.Messages.AdminMutationResult Upsert(
        ALIVE.Core.Protocol.Messages.AdminContentUpsertRequest request, ALIVE.Server.Sessions.RequestContext ctx)
        => Upsert(request, ctx, null, null);

    /// <summary>
    /// Appends one granted content.write audit entry and returns the stored record. The tier is
    /// read from the roster at the time of the call.
    /// </summary>
    private AuditRecord Audit(RequestContext ctx, string action, AliveId id, string before, string after, string reason)
    {
        return _store.AppendAudit(new AuditEntry
        {
            AtUtc = _clock.UtcNow,
            Actor = ctx.PlatformId,
            Tier = _roster.IsSuperAdmin(ctx.PlatformId) ? AuditTier.SuperAdmin : AuditTier.Admin,
            Action = action,
            Permission = "content.write",
            Granted = true,
            SubjectKind = "content",
            SubjectId = id.ToString(),
            Before = before,
            After = after,
            Reason = reason,
            CorrelationId = ctx.CorrelationId,
        });
    }

    /// <summary>
    /// Compact audit text for a draft: its id, base version, the first 8 bytes of the body's
    /// SHA-256 as 16 hex characters, and the body's UTF-8 byte length. This identifies the body
    /// without storing it in the audit.
    /// </summary>
    private static string DraftSummary(ContentDraft draft)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(draft.Body));
            var hex = new StringBuilder(16);
            for (int i = 0; i < 8; i++)
                hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            return new JObject
            {
                ["draft"] = draft.Id.ToString(),
                ["from_version"] = draft.BaseVersion,
                ["sha256_16"] = hex.ToString(),
                ["bytes"] = Encoding.UTF8.GetByteCount(draft.Body),
            }.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Gives one line per file that would break because of target. Diagnostics saying "held back
    /// because" are only a knock-on effect, so they are dropped when other diagnostics remain. If a
    /// group has only those, they are shown. If every message in a file's group names the target,
    /// the line just counts them. Otherwise it shows the first message. Example: 3 diagnostics with
    /// 2 naming the target gives "X (NPC) would break: &lt;first&gt; (and 2 more problems)".
    /// </summary>
    private List<string> Needs(List<Diagnostic> broken, AliveId target)
    {
        string wanted = target.ToString();
        List<Diagnostic> own = broken.Where(d => !d.Message.Contains("held back because", StringComparison.Ordinal)).ToList();
        List<Diagnostic> shown = own.Count > 0 ? own : broken;
        var lines = new List<string>();
        foreach (var group in shown.GroupBy(d => d.Pack + "/" + d.File, StringComparer.Ordinal))
        {
            Diagnostic first = group.First();
            LoadedDefinition referrer = Referrer(first.Pack, first.File);
            string who = referrer == null
                ? group.Key
                : (referrer.Definition.Envelope.DisplayName.Length > 0 ? referrer.Definition.Envelope.DisplayName : referrer.Id.ToString()) + " (" + KindWord(referrer.Id.Kind) + ")";
            int naming = group.Count(d => d.Message.Contains(wanted, StringComparison.Ordinal));
            int total = group.Count();
            string line = naming == total
                ? who + " names it " + Times(naming) + "."
                : who + " would break: " + first.Message + (total > 1 ? " (and " + Count(total - 1, "more problem") + ")" : string.Empty);
            lines.Add(WireText.Clip(line, 256));
        }
        return lines;
    }

    /// <summary>
    /// A diagnostic's pack may be either the folder or the pack id, so both are matched, across
    /// published and quarantined definitions. The first match wins.
    /// </summary>
    private LoadedDefinition Referrer(string pack, string file)
    {
        PackLoadResult current = _content.Current;
        if (current == null)
            return null;
        return current.Published.Values.Concat(current.Quarantined).FirstOrDefault(d =>
            (string.Equals(d.Pack, pack, StringComparison.Ordinal) || string.Equals(d.PackId, pack, StringComparison.Ordinal))
            && string.Equals(d.File, file, StringComparison.Ordinal));
    }

    private static string Times(int n)
    {
        switch (n)
        {
            case 1:
                return "once";
            case 2:
                return "twice";
            default:
                return n.ToString(CultureInfo.InvariantCulture) + " times";
        }
    }

    private static string KindWord(AliveIdKind kind)
    {
        switch (kind)
        {
            case AliveIdKind.Dialogue: return "conversation";
            case AliveIdKind.Npc: return "NPC";
            case AliveIdKind.Quest: return "quest";
            case AliveIdKind.Shop: return "shop";
            case AliveIdKind.BarterRecipe: return "trade";
            case AliveIdKind.Currency: return "money";
            case AliveIdKind.Creature: return "creature";
            case AliveIdKind.Spawner: return "spawner";
            case AliveIdKind.NpcTalk: return "talk between NPCs";
            default: return "definition";
        }
    }

    /// <summary>
    /// Plain substring replacement, so a joined list such as "quests_offered and shop" reads
    /// "quests they give and shop".
    /// </summary>
    private static string Words(string fields)
    {
        return fields.Replace(QuestsOffered, "quests they give")
            .Replace(QuestsTurnedIn, "quests they take in")
            .Replace("dialogue_root", "conversation")
            .Replace("barter_recipes", "trades")
            .Replace("owner_npc", "keeper")
            .Replace("giver_npc", "giver")
            .Replace("turn_in_npc", "hand-in NPC")
            .Replace("unlock_quests", "quests it unlocks")
            .Replace("next_quest", "next quest")
            .Replace("available_at", "own list of shops");
    }

    /// <summary>
    /// Adds "s" unless n is 1. For example, 0 gives "0 players" and 1 gives "1 player".
    /// </summary>
    private static string Count(int n, string what) => n.ToString(CultureInfo.InvariantCulture) + " " + what + (n == 1 ? string.Empty : "s");

    /// <summary>
    /// Uses the display name of a loaded definition, or the id text when there is none.
    /// </summary>
    private string NameOf(AliveId id)
    {
        LoadedDefinition def = Find(id).Loaded;
        if (def != null && def.Definition.Envelope.DisplayName.Length != 0)
            return def.Definition.Envelope.DisplayName;
        return id.ToString();
    }

    /// <summary>
    /// For a target being removed, strips every reference to it from the other loaded definitions,
    /// published or quarantined. Which fields are scrubbed depends on the pair of kinds. On top of
    /// that, any conversation is scrubbed at any depth. Quests lose ending hand-ins to a removed
    /// NPC, and unlock and chain links to a removed quest. Each touched file becomes a companion
    /// with content_version plus one and its old text. Files that are missing or not valid JSON are
    /// skipped.
    /// </summary>
    private List<Companion> Unlinks(AliveId target, RequestContext ctx)
    {
        var companions = new List<Companion>();
        PackLoadResult current = _content.Current;
        if (current == null)
            return companions;
        string wanted = target.ToString();

        // An exact ordinal match on a string value; any other token does not match.
        bool Names(JToken token) =>
            token is JValue value && value.Type == JTokenType.String && string.Equals((string)value, wanted, StringComparison.Ordinal);

        // Searches every string value at any depth. Conversation conditions, effects and options
        // can hold the id anywhere inside them.
        bool NamesAnywhere(JToken token)
        {
            switch (token)
            {
                case null:
                    return false;
                case JValue value:
                    return Names(value);
                case JContainer container:
                    return container.Descendants().OfType<JValue>().Any(v => Names(v));
                default:
                    return false;
            }
        }

        // The target itself is left out; only other definitions are changed.
        List<LoadedDefinition> others = current.Published.Values.Concat(current.Quarantined).Where(d => d.Id != target).ToList();
        foreach (LoadedDefinition def in others)
        {
            AliveIdKind kind = def.Id.Kind;
            var fields = new List<string>();
            if (kind == AliveIdKind.Npc && target.Kind == AliveIdKind.Quest)
                fields.AddRange(NpcQuestLists);
            else if (kind == AliveIdKind.Npc && target.Kind == AliveIdKind.Dialogue)
                fields.Add("dialogue_root");
            else if (kind == AliveIdKind.Npc && target.Kind == AliveIdKind.Shop)
                fields.Add("shop");
            else if (kind == AliveIdKind.Quest && target.Kind == AliveIdKind.Npc)
                fields.AddRange(QuestNpcFields);
            else if (kind == AliveIdKind.Shop && target.Kind == AliveIdKind.Npc)
                fields.Add("owner_npc");
            else if (kind == AliveIdKind.Shop && target.Kind == AliveIdKind.BarterRecipe)
                fields.Add("barter_recipes");
            else if (kind == AliveIdKind.BarterRecipe && target.Kind == AliveIdKind.Shop)
                fields.Add("available_at");

            bool endings = kind == AliveIdKind.Quest && target.Kind == AliveIdKind.Npc;
            bool conversation = kind == AliveIdKind.Dialogue && target.Kind != AliveIdKind.Dialogue;
            bool chained = kind == AliveIdKind.Quest && target.Kind == AliveIdKind.Quest;
            // Kinds that cannot reference the target are skipped before their file is read.
            if (fields.Count == 0 && !conversation && !chained && !endings)
                continue;

            string path = FilePath(def.Pack, def.File, ctx);
            if (!File.Exists(path))
                continue;
            string before = File.ReadAllText(path, Encoding.UTF8);
            JObject json;
            try
            {
                json = JObject.Parse(before);
            }
            catch (JsonException)
            {
                continue;
            }
            string defName = def.Definition.Envelope.DisplayName.Length > 0 ? def.Definition.Envelope.DisplayName : def.Id.ToString();

            // Returns the names of the fields it changed and adds player-facing sentences to said.
            // It is run once on the file here. Companion.Change runs it again on a draft with a
            // throwaway list, so draft notes are not shown.
            List<string> Scrub(JObject j, List<string> said)
            {
                var removed = new List<string>();
                foreach (string field in fields)
                {
                    // In an array, the matching items are removed and an emptied array is dropped.
                    // A scalar field is removed whole when it names the target.
                    if (j[field] is JArray list)
                    {
                        var hits = list.Where(Names).ToList();
                        if (hits.Count == 0)
                            continue;
                        foreach (JToken hit in hits)
                            hit.Remove();
                        if (list.Count == 0)
                            j.Remove(field);
                        removed.Add(field);
                    }
                    else if (Names(j[field]))
                    {
                        j.Remove(field);
                        removed.Add(field);
                    }
                }

                if (conversation && ScrubConversation(j, NamesAnywhere, defName, said))
                    removed.Add("conversation lines");

                // Only the turn_in_npc inside each ending is removed. The endings themselves stay,
                // and per the note they now end the quest at once.
                if (endings && j["endings"] is JArray endingList)
                {
                    bool cleared = false;
                    foreach (JObject ending in endingList.OfType<JObject>())
                    {
                        if (Names(ending["turn_in_npc"]))
                        {
                            ending.Remove("turn_in_npc");
                            cleared = true;
                        }
                    }
                    if (cleared)
                    {
                        removed.Add("ending hand-ins");
                        said.Add("“" + defName + "”: its endings handed in to " + target.ToString() + " now end the quest at once.");
                    }
                }

                if (chained)
                {
                    // unlock_quests sits inside a rewards object; an emptied list is removed from
                    // it.
                    if (j["rewards"] is JObject rewards && rewards["unlock_quests"] is JArray unlocks)
                    {
                        var hits = unlocks.Where(Names).ToList();
                        foreach (JToken hit in hits)
                            hit.Remove();
                        if (unlocks.Count == 0)
                            rewards.Remove("unlock_quests");
                        if (hits.Count > 0)
                            removed.Add("unlock_quests");
                    }
                    // The whole chain object is removed when next_quest names the target, not just
                    // that field.
                    if (j["chain"] is JObject chain && Names(chain["next_quest"]))
                    {
                        j.Remove("chain");
                        removed.Add("next_quest");
                    }
                }
                return removed;
            }

            var notes = new List<string>();
            List<string> changed = Scrub(json, notes);
            if (changed.Count == 0)
                continue;
            int version = def.Definition.Envelope.ContentVersion;
            // Uses the loaded definition's version, not the number in the file, as the base for
            // the bump.
            json["content_version"] = checked(version + 1);
            companions.Add(new Companion(def.Id, def.Pack, def.File, Text(json), version, before, string.Join(" and ", changed))
            {
                Notes = notes,
                Change = j => Scrub(j, new List<string>()).Count > 0,
            });
        }
        return companions;
    }

    /// <summary>
    /// Removes everything in a conversation that mentions the target. That covers first-meeting
    /// effects, node conditions, on_enter effects and options. It writes one summary note per kind
    /// of removal and returns true if anything was removed. A choice node left with no options gets
    /// a closing "leave" option so it still offers a way out. Other nodes just lose their empty
    /// options array.
    /// </summary>
    private static bool ScrubConversation(JObject json, Func<JToken, bool> mentions, string name, List<string> notes)
    {
        var optionsRemoved = new List<string>();
        int optionCount = 0;
        var conditionsRemoved = new List<string>();
        var effectPlaces = new List<string>();
        int effectCount = 0;
        var farewells = new List<string>();

        if (json["on_first_meeting"] is JArray firstMeeting)
        {
            var hits = firstMeeting.Where(mentions).ToList();
            foreach (JToken hit in hits)
                hit.Remove();
            if (firstMeeting.Count == 0)
                json.Remove("on_first_meeting");
            if (hits.Count > 0)
            {
                effectCount += hits.Count;
                effectPlaces.Add("the first meeting");
            }
        }

        foreach (JObject node in (json["nodes"] as JArray ?? new JArray()).OfType<JObject>())
        {
            // Stands in as "?" in notes when a node or option has no string id.
            string nodeId = node["node_id"] is JValue idValue && idValue.Type == JTokenType.String ? ((string)idValue ?? "?") : "?";

            // A condition that mentions the target is removed with its else_goto, as the two
            // belong together. The note then says the node always shows.
            if (mentions(node["conditions"]))
            {
                node.Remove("conditions");
                node.Remove("else_goto");
                conditionsRemoved.Add(nodeId);
            }

            if (node["on_enter"] is JArray onEnter)
            {
                var hits = onEnter.Where(mentions).ToList();
                foreach (JToken hit in hits)
                    hit.Remove();
                if (onEnter.Count == 0)
                    node.Remove("on_enter");
                if (hits.Count > 0)
                {
                    effectCount += hits.Count;
                    effectPlaces.Add(nodeId);
                }
            }

            if (node["options"] is JArray options)
            {
                var hits = options.Where(mentions).ToList();
                // continue only skips the option handling; it is the last thing done for the node.
                if (hits.Count == 0)
                    continue;
                List<string> optionIds = hits
                    .Select(o => o["option_id"] is JValue v && v.Type == JTokenType.String ? ((string)v ?? "?") : "?")
                    .ToList();
                foreach (JToken hit in hits)
                    hit.Remove();
                optionCount += hits.Count;
                optionsRemoved.Add(And(optionIds) + " on " + nodeId);
                // Nodes that still have options need no farewell.
                if (options.Count > 0)
                    continue;

                if (node["node_type"] is JValue nodeType && string.Equals((string)nodeType, "choice", StringComparison.Ordinal))
                {
                    options.Add(new JObject { ["option_id"] = "leave", ["text"] = "Farewell.", ["close"] = true });
                    farewells.Add(nodeId);
                }
                else
                {
                    node.Remove("options");
                }
            }
        }

        if (optionCount > 0)
            notes.Add("Also removes " + Count(optionCount, "option") + " from " + name + ": " + string.Join("; ", optionsRemoved) + ".");
        if (conditionsRemoved.Count > 0)
            notes.Add("Also removes the condition on " + And(conditionsRemoved) + " in " + name + ", so " + (conditionsRemoved.Count == 1 ? "that line always shows" : "those lines always show") + ".");
        if (effectCount > 0)
            notes.Add("Also removes " + Count(effectCount, "effect") + " from " + And(effectPlaces) + " in " + name + ".");
        if (farewells.Count > 0)
            notes.Add(And(farewells) + " in " + name + " would have nothing left to choose, so it gets a plain \"Farewell.\"");
        // Farewells are not counted on their own. They are only added when options were removed,
        // which already makes this true.
        return optionCount + conditionsRemoved.Count + effectCount > 0;
    }

    /// <summary>
    /// Joins as "a", "a and b", or "a, b and c".
    /// </summary>
    private static string And(List<string> items)
    {
        switch (items.Count)
        {
            case 0:
                return string.Empty;
            case 1:
                return items[0];
            default:
                return string.Join(", ", items.Take(items.Count - 1)) + " and " + items[items.Count - 1];
        }
    }

    /// <summary>
    /// Gives the pack sources without that file in that folder's pack. Other packs, and a folder
    /// pack without the file, are kept as they are.
    /// </summary>
    private static List<PackSource> Without(List<PackSource> sources, string folder, string file)
    {
        var result = new List<PackSource>();
        foreach (PackSource source in sources)
        {
            if (!string.Equals(source.Folder, folder, StringComparison.Ordinal) || !source.Files.ContainsKey(file))
            {
                result.Add(source);
                continue;
            }
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in source.Files.Where(p => !string.Equals(p.Key, file, StringComparison.Ordinal)))
                files[pair.Key] = pair.Value;
            result.Add(new PackSource(source.Folder, files));
        }
        return result;
    }

    /// <summary>
    /// Moves the file into its pack's .history folder. The new name has '/' changed to '_', a UTC
    /// stamp to the millisecond, and ".deleted.json". An earlier retired copy with the same name is
    /// replaced. A missing file is left alone.
    /// </summary>
    private void Retire(string folder, string file, RequestContext ctx)
    {
        string path = FilePath(folder, file, ctx);
        if (!File.Exists(path))
            return;
        string history = Path.Combine(_paths.Content, folder, ".history");
        Directory.CreateDirectory(history);
        string stamp = _clock.UtcNow.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture);
        string retired = Path.Combine(history, file.Replace('/', '_') + "." + stamp + ".deleted.json");
        if (File.Exists(retired))
            File.Delete(retired);
        File.Move(path, retired);
    }

    /// <summary>
    /// Decides from a trial load whether the edited definition would publish cleanly, and fills
    /// lines with what a person should see. First come non-info diagnostics of this file, or of its
    /// pack.json, ordered by severity value. Then come errors elsewhere that the current load does
    /// not already have and that theirs does not excuse. It returns true only if id publishes,
    /// nothing new breaks elsewhere, and the file has no error.
    /// </summary>
    private bool Judge(PackLoadResult prospective, AliveId id, string folder, string packId, string file, List<string> lines, Func<Diagnostic, bool> theirs = null)
    {
        // Errors already present before this edit are compared by Key, so problems that already
        // existed elsewhere are not blamed on this edit.
        var already = new HashSet<string>(
            (_content.Current?.Report.Diagnostics ?? Array.Empty<Diagnostic>()).Where(d => d.Severity == Severity.Error).Select(Key),
            StringComparer.Ordinal);

        bool InFile(Diagnostic d) =>
            (string.Equals(d.Pack, folder, StringComparison.Ordinal) || string.Equals(d.Pack, packId, StringComparison.Ordinal))
            && (string.Equals(d.File, file, StringComparison.Ordinal) || string.Equals(d.File, "pack.json", StringComparison.Ordinal));

        List<Diagnostic> mine = prospective.Report.Diagnostics
            .Where(InFile)
            .Where(d => d.Severity != Severity.Info)
            .OrderBy(d => d.Severity)
            .ToList();
        List<Diagnostic> elsewhere = prospective.Report.Diagnostics
            .Where(d => d.Severity == Severity.Error && !InFile(d) && !already.Contains(Key(d)) && !(theirs?.Invoke(d) ?? false))
            .ToList();

        foreach (Diagnostic d in mine)
            lines.Add(Line(d, true));
        foreach (Diagnostic d in elsewhere)
            lines.Add(Line(d, false));

        bool published = prospective.Published.ContainsKey(id);
        if (!published && mine.All(d => d.Severity != Severity.Error))
            lines.Insert(0, id.ToString() + " would be held back; see the lines below.");

        if (lines.Count > MaxLines)
        {
            int more = lines.Count - (MaxLines - 1);
            lines.RemoveRange(MaxLines - 1, more);
            lines.Add("…and " + more.ToString(CultureInfo.InvariantCulture) + " more.");
        }

        if (published && elsewhere.Count == 0)
            return mine.All(d => d.Severity != Severity.Error);
        return false;
    }

    /// <summary>
    /// Identifies a diagnostic across two loads by code, location and message.
    /// </summary>
    private static string Key(Diagnostic d) => d.Code + "|" + d.Pack + "|" + d.File + "|" + d.JsonPointer + "|" + d.Message;

    /// <summary>
    /// Like Judge, for one new entry. At most 6 of its own diagnostics are listed, plus WorldLines
    /// when it would publish. If it is held back with no error of its own, a line says so. On an
    /// error, problems records the first error line under the entry's id when a map is given.
    /// </summary>
    private bool JudgeEntry(PackLoadResult prospective, NewEntry entry, List<string> lines, IDictionary<string, string> problems)
    {
        List<Diagnostic> mine = prospective.Report.Diagnostics
            .Where(entry.Holds)
            .Where(d => d.Severity != Severity.Info)
            .OrderBy(d => d.Severity)
            .ToList();
        foreach (Diagnostic d in mine.Take(6))
            lines.Add(WireText.Clip(entry.Name + ": " + Line(d, true), 256));

        bool published = prospective.Published.TryGetValue(entry.Id, out LoadedDefinition loaded);
        if (published && WorldLines != null)
        {
            foreach (string line in WorldLines(loaded))
                lines.Add(WireText.Clip(entry.Name + ": " + line, 256));
        }

        Diagnostic error = mine.FirstOrDefault(d => d.Severity == Severity.Error);
        if (published && error == null)
            return true;
        if (error == null)
        {
            lines.Add(WireText.Clip(entry.Name + " would be held back by what it names, or by another file of its pack.", 256));
            return false;
        }
        if (problems != null)
            problems[entry.Id.ToString()] = Line(error, true);
        return false;
    }

    /// <summary>
    /// Own diagnostics are prefixed by their JSON pointer, others by pack/file. Anything that is
    /// not an Error is labelled a Warning; callers have already dropped Info.
    /// </summary>
    private static string Line(Diagnostic d, bool mine)
    {
        string where = mine
            ? (d.JsonPointer.Length == 0 ? string.Empty : d.JsonPointer + ": ")
            : d.Pack + "/" + d.File + ": ";
        string text = (d.Severity == Severity.Error ? "Error " : "Warning ") + "[" + d.Code + "] " + where + d.Message
            + (d.Fix.Length > 0 ? " Fix: " + d.Fix : string.Empty);
        return WireText.Clip(text, 256);
    }

    /// <summary>
    /// Gives the pack sources with file set to text in the folder's pack, copying that pack's file
    /// map instead of changing it. The manifest is added only if the pack has no pack.json. A
    /// folder with no pack yet gets a new one, and the list is then sorted by folder in ordinal
    /// order.
    /// </summary>
    private static List<PackSource> WithFile(List<PackSource> sources, string folder, string file, string text, string manifest)
    {
        var result = new List<PackSource>();
        bool found = false;
        foreach (PackSource source in sources)
        {
            if (!string.Equals(source.Folder, folder, StringComparison.Ordinal))
            {
                result.Add(source);
                continue;
            }
            found = true;
            var files = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in source.Files)
                files[pair.Key] = pair.Value;
            files[file] = text;
            if (manifest != null && !files.ContainsKey("pack.json"))
                files["pack.json"] = manifest;
            result.Add(new PackSource(source.Folder, files));
        }
        if (!found)
        {
            var files = new Dictionary<string, string>(StringComparer.Ordinal) { [file] = text };
            if (manifest != null)
                files["pack.json"] = manifest;
            result.Add(new PackSource(folder, files));
            result.Sort((a, b) => string.CompareOrdinal(a.Folder, b.Folder));
        }
        return result;
    }

    /// <summary>
    /// Writes one file. A missing pack.json gets the manifest, and an existing file is first copied
    /// into .history under a UTC stamp. The new text goes fully into a .tmp file before the old
    /// file is deleted and the temp moved in place. Files are UTF-8 without a byte-order mark.
    /// </summary>
    private void Write(string folder, string file, string text, string manifest, RequestContext ctx)
    {
        string path = FilePath(folder, file, ctx);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        if (manifest != null)
        {
            string manifestPath = FilePath(folder, "pack.json", ctx);
            if (!File.Exists(manifestPath))
                File.WriteAllText(manifestPath, manifest, new UTF8Encoding(false));
        }
        if (File.Exists(path))
        {
            string history = Path.Combine(_paths.Content, folder, ".history");
            Directory.CreateDirectory(history);
            string stamp = _clock.UtcNow.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture);
            File.Copy(path, Path.Combine(history, file.Replace('/', '_') + "." + stamp + ".json"), true);
        }
        string temp = path + ".tmp";
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        if (File.Exists(path))
            File.Delete(path);
        File.Move(temp, path);
    }

    /// <summary>
    /// The state is 1 for published and 2 for quarantined. It is 0 when the id is not found or
    /// nothing is loaded, and published wins over quarantined.
    /// </summary>
    private (LoadedDefinition Loaded, byte State) Find(AliveId id)
    {
        PackLoadResult current = _content.Current;
        if (current == null)
            return (null, 0);
        if (current.Published.TryGetValue(id, out LoadedDefinition published))
            return (published, 1);
        LoadedDefinition quarantined = current.Quarantined.FirstOrDefault(d => d.Id == id);
        if (quarantined != null)
            return (quarantined, 2);
        return (null, 0);
    }

    /// <summary>
    /// Resolves the full path and refuses anything outside the content root. The separator is added
    /// before the prefix check, so a sibling such as "content2" does not pass. Example: root
    /// /srv/content with folder "../x" resolves to /srv/x and is refused.
    /// </summary>
    private string FilePath(string folder, string file, RequestContext ctx)
    {
        string root = Path.GetFullPath(_paths.Content);
        string full = Path.GetFullPath(Path.Combine(root, folder, file));
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw ctx.Refuse(ErrorCode.BadRequest, "that file is outside the content folder");
        return full;
    }

    /// <summary>
    /// Maps a pack id to its folder through the first published definition of that pack. It falls
    /// back to the id itself when none is published.
    /// </summary>
    private string FolderOf(string packId)
    {
        PackLoadResult current = _content.Current;
        LoadedDefinition def = current != null
            ? current.Published.Values.FirstOrDefault(d => string.Equals(d.PackId, packId, StringComparison.Ordinal))
            : null;
        return def?.Pack ?? packId;
    }

    private static AliveId ParseId(string text, RequestContext ctx)
    {
        if (!AliveId.TryParse(text, out AliveId id, out string error))
            throw ctx.Refuse(ErrorCode.BadRequest, "that is not a content id: " + error);
        return id;
    }

    /// <summary>
    /// Accepts exactly one JSON object, nested at most 32 deep. Date-like strings stay strings.
    /// Parse errors and anything after the closing brace become InvalidContent refusals.
    /// </summary>
    private static JObject ParseBody(string text, RequestContext ctx)
    {
        try
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, MaxDepth = 32 })
            {
                if (!(JToken.ReadFrom(reader) is JObject body))
                    throw ctx.Refuse(ErrorCode.InvalidContent, "a definition is a JSON object");
                if (reader.Read())
                    throw ctx.Refuse(ErrorCode.InvalidContent, "there is more after the definition's closing brace");
                return body;
            }
        }
        catch (JsonException e)
        {
            throw ctx.Refuse(ErrorCode.InvalidContent, "that is not valid JSON: " + e.Message);
        }
    }

    /// <summary>
    /// The subfolder used for each kind; unknown kinds go under "other".
    /// </summary>
    private static string KindFolder(AliveIdKind kind)
    {
        switch (kind)
        {
            case AliveIdKind.Npc: return "npcs";
            case AliveIdKind.Dialogue: return "dialogue";
            case AliveIdKind.Shop: return "shops";
            case AliveIdKind.Quest: return "quests";
            case AliveIdKind.Currency: return "currencies";
            case AliveIdKind.BarterRecipe: return "trades";
            case AliveIdKind.PriceRule: return "price_rules";
            case AliveIdKind.Economy: return "economy";
            case AliveIdKind.Creature: return "creatures";
            case AliveIdKind.Spawner: return "spawners";
            case AliveIdKind.NpcTalk: return "npc_talks";
            default: return "other";
        }
    }

    /// <summary>
    /// The pack.json text for the server's own pack, with the same LF shape as Text.
    /// </summary>
    private static string ServerManifest()
    {
        return new JObject
        {
            ["kind"] = "pack",
            ["id"] = ServerPackId,
            ["pack_version"] = "1.0.0",
            ["alive_schema_version"] = 1,
            ["name"] = "Server content",
            ["author"] = "This server's admins",
            ["description"] = "Content made in game from the ALIVE admin console.",
        }.ToString(Formatting.Indented).Replace("\r\n", "\n") + "\n";
    }

    /// <summary>
    /// The same hash summary as DraftSummary, for a written file.
    /// </summary>
    private static string Summary(string folder, string file, int version, string text)
    {
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            var hex = new StringBuilder(16);
            for (int i = 0; i < 8; i++)
                hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
            return new JObject
            {
                ["file"] = folder + "/" + file,
                ["version"] = version,
                ["sha256_16"] = hex.ToString(),
                ["bytes"] = Encoding.UTF8.GetByteCount(text),
            }.ToString(Formatting.None);
        }
    }

    /// <summary>
    /// Lists the editor folders: the stored ones first in store order, then those named by
    /// published definitions and drafts, sorted ignoring case. Add puts each parent before its
    /// children and skips ordinal duplicates, so a stored "a/b" adds "a" then "a/b". Names that
    /// differ only by case count once in the sorted set.
    /// </summary>
    public IReadOnlyList<string> Folders()
    {
        var seen = new List<string>();

        void Add(string folder)
        {
            if (folder.Length == 0)
                return;
            string parent = FolderNames.Parent(folder);
            if (parent.Length > 0)
                Add(parent);
            if (!seen.Contains(folder, StringComparer.Ordinal))
                seen.Add(folder);
        }

        foreach (string folder in _store.EditorFolders())
            Add(folder);

        var named = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (LoadedDefinition def in _content.Current?.Published.Values ?? Enumerable.Empty<LoadedDefinition>())
            named.Add(def.Definition.Envelope.Folder);
        foreach (ContentDraft draft in Drafts?.List() ?? Array.Empty<ContentDraft>())
            named.Add(DraftFolder(draft));
        foreach (string folder in named)
            Add(folder);
        return seen;
    }

    /// <summary>
    /// A loaded definition's folder wins over its draft's. The result is null when the id is in
    /// neither.
    /// </summary>
    public string FolderOf(AliveId id)
    {
        LoadedDefinition def = Find(id).Loaded;
        if (def != null)
            return def.Definition.Envelope.Folder;
        ContentDraft draft = Drafts?.Get(id);
        if (draft != null)
            return DraftFolder(draft);
        return null;
    }

    /// <summary>
    /// Registers a new folder and its parent in the store, audits it and logs it. An empty name
    /// with no reported problem asks for a name, and a name already listed is refused.
    /// </summary>
    public (bool Ok, string Folder, List<string> Lines) MakeFolder(string text, RequestContext ctx)
    {
        if (!FolderNames.TryNormalize(text, out string folder, out string problem) || folder.Length == 0)
            return (false, string.Empty, new List<string> { folder.Length == 0 && problem.Length == 0 ? "A folder needs a name." : Capital(problem) + "." });
        if (Folders().Contains(folder, StringComparer.Ordinal))
            return (false, folder, new List<string> { "There is already a folder called " + Shown(folder) + "." });

        string parent = FolderNames.Parent(folder);
        if (parent.Length > 0)
            _store.AddEditorFolder(parent, ctx.PlatformId, NowMs());
        _store.AddEditorFolder(folder, ctx.PlatformId, NowMs());
        FolderAudit(ctx, "content.folder_make", folder, string.Empty, folder);
        _log.Info("ALIVE content: " + ctx.PlatformId + " made the folder " + folder + ".");
        return (true, folder, new List<string> { "Made the folder " + Shown(folder) + "." });
    }

    /// <summary>
    /// Sets the "folder" field of each distinct id's file and of its draft. An empty folder name
    /// takes them out of any folder. Files go through Write, so history copies are kept, but
    /// content_version is not raised. An id counts as moved when it has a file or a readable draft,
    /// even if its folder was already right. A file that fails ParseBody ends the call with a
    /// refusal. Ids handled before it stay moved, and the reload below is not reached.
    /// </summary>
    public (bool Ok, int Moved, List<string> Lines) MoveToFolder(IReadOnlyList<string> ids, string text, RequestContext ctx)
    {
        var lines = new List<string>();
        if (!FolderNames.TryNormalize(text, out string folder, out string problem))
            return (false, 0, new List<string> { Capital(problem) + "." });
        if (ids == null || ids.Count == 0)
            return (false, 0, new List<string> { "Choose what to move first." });
        if (ids.Count > MaxMoved)
            return (false, 0, new List<string> { "At most " + MaxMoved.ToString() + " at once." });

        int moved = 0;
        var names = new List<string>();
        foreach (string idText in ids.Distinct(StringComparer.Ordinal))
        {
            if (!AliveId.TryParse(idText, out AliveId id, out _))
            {
                lines.Add(idText + " is not an id.");
                continue;
            }

            bool found = false;
            string from = FolderOf(id) ?? string.Empty;
            LoadedDefinition def = Find(id).Loaded;
            if (def != null)
            {
                string path = FilePath(def.Pack, def.File, ctx);
                if (File.Exists(path))
                {
                    JObject json = ParseBody(File.ReadAllText(path, Encoding.UTF8), ctx);
                    if (SetFolder(json, folder))
                        Write(def.Pack, def.File, Text(json), null, ctx);
                    found = true;
                }
            }

            ContentDraft draft = Drafts?.Get(id);
            if (draft != null)
            {
                try
                {
                    JObject json = JObject.Parse(draft.Body);
                    if (SetFolder(json, folder))
                    {
                        // The draft keeps its saver, time and base version; only the body's folder
                        // changes.
                        Drafts.Save(new ContentDraft
                        {
                            Id = draft.Id,
                            PackId = draft.PackId,
                            BaseVersion = draft.BaseVersion,
                            SavedBy = draft.SavedBy,
                            SavedUnixMs = draft.SavedUnixMs,
                            Body = json.ToString(Formatting.Indented),
                            DisplayName = draft.DisplayName,
                        });
                    }
                    found = true;
                }
                catch (JsonException)
                {
                    lines.Add("The draft of " + id.ToString() + " could not be read, so it stays where it was.");
                }
            }

            if (!found)
            {
                lines.Add("There is no " + id.ToString() + " any more.");
                continue;
            }
            moved++;
            names.Add(NameOf(id));
            FolderAudit(ctx, "content.folder", id.ToString(), from, folder);
        }

        // Reloads content once after all the moves instead of after each one.
        if (moved > 0)
            _content.Reload();
        // The folder is registered even when nothing moved, so it shows in the list.
        if (folder.Length > 0)
        {
            string parent = FolderNames.Parent(folder);
            if (parent.Length > 0)
                _store.AddEditorFolder(parent, ctx.PlatformId, NowMs());
            _store.AddEditorFolder(folder, ctx.PlatformId, NowMs());
        }
        if (moved > 0)
        {
            _log.Info("ALIVE content: " + ctx.PlatformId + " moved " + moved.ToString() + " into " + (folder.Length > 0 ? "the folder " + folder : "no folder") + ".");
            // Names up to 6 moved items; the rest are summed as "N more".
            List<string> shown = names.Take(6)
                .Concat(names.Count > 6 ? new[] { (names.Count - 6).ToString(CultureInfo.InvariantCulture) + " more" } : Array.Empty<string>())
                .ToList();
            lines.Insert(0, "Moved " + And(shown) + " " + (folder.Length > 0 ? "into " + Shown(folder) : "out of any folder") + ".");
        }
        return (moved > 0, moved, lines);
    }

    /// <summary>
    /// Renames a folder and moves everything inside it, subfolders included, keeping each item's
    /// path under it. Example: renaming "a" to "b" sends an item in "a/x" to "b/x". A folder with
    /// subfolders cannot be renamed into another folder, and none can go inside itself. Renaming to
    /// the same name succeeds without changes.
    /// </summary>
    public (bool Ok, List<string> Lines) RenameFolder(string fromText, string toText, RequestContext ctx)
    {
        if (!FolderNames.TryNormalize(fromText, out string from, out _) || from.Length == 0)
            return (false, new List<string> { "Which folder?" });
        if (!FolderNames.TryNormalize(toText, out string to, out string problem) || to.Length == 0)
            return (false, new List<string> { to.Length == 0 && problem.Length == 0 ? "A folder needs a name." : Capital(problem) + "." });
        if (string.Equals(from, to, StringComparison.Ordinal))
            return (true, new List<string> { "Its name is " + Shown(to) + " already." });

        IReadOnlyList<string> folders = Folders();
        if (!folders.Contains(from, StringComparer.Ordinal))
            return (false, new List<string> { "There is no folder called " + Shown(from) + "." });
        if (folders.Contains(to, StringComparer.Ordinal))
            return (false, new List<string> { "There is already a folder called " + Shown(to) + "." });
        if (to.Contains('/') && folders.Any(f => f.StartsWith(from + "/", StringComparison.Ordinal)))
            return (false, new List<string> { "A folder with folders inside it stays at the top." });
        if (FolderNames.IsIn(to, from))
            return (false, new List<string> { "A folder cannot go inside itself." });

        var moves = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Everything covers published definitions and drafts. The items are grouped by new folder
        // so MoveToFolder runs once per group.
        foreach (var (id, folder) in Everything())
        {
            if (!FolderNames.IsIn(folder, from))
                continue;
            string target = to + folder.Substring(from.Length);
            if (!moves.TryGetValue(target, out List<string> list))
                moves[target] = list = new List<string>();
            list.Add(id.ToString());
        }

        int moved = 0;
        foreach (var pair in moves)
            moved += MoveToFolder(pair.Value, pair.Key, ctx).Moved;

        _store.RenameEditorFolder(from, to);
        string parent = FolderNames.Parent(to);
        if (parent.Length > 0)
            _store.AddEditorFolder(parent, ctx.PlatformId, NowMs());
        _store.AddEditorFolder(to, ctx.PlatformId, NowMs());
        FolderAudit(ctx, "content.folder_rename", from, from, to);
        _log.Info("ALIVE content: " + ctx.PlatformId + " renamed the folder " + from + " to " + to + ".");
        return (true, new List<string>
        {
            "Renamed " + Shown(from) + " to " + Shown(to) + (moved > 0 ? "; " + moved.ToString(CultureInfo.InvariantCulture) + " moved with it." : "."),
        });
    }

    /// <summary>
    /// Removes a folder from the store only when no definition or draft lies in it or below it, and
    /// no listed folder sits inside it.
    /// </summary>
    public (bool Ok, List<string> Lines) RemoveFolder(string text, RequestContext ctx)
    {
        if (!FolderNames.TryNormalize(text, out string folder, out _) || folder.Length == 0)
            return (false, new List<string> { "Which folder?" });

        int held = Everything().Count(e => FolderNames.IsIn(e.Item2, folder));
        if (held > 0)
            return (false, new List<string> { Shown(folder) + " still holds " + held.ToString(CultureInfo.InvariantCulture) + (held == 1 ? " thing" : " things") + ": move them out first." });
        if (Folders().Any(f => f.StartsWith(folder + "/", StringComparison.Ordinal)))
            return (false, new List<string> { Shown(folder) + " has folders inside it: take those away first." });

        _store.RemoveEditorFolder(folder);
        FolderAudit(ctx, "content.folder_remove", folder, folder, string.Empty);
        _log.Info("ALIVE content: " + ctx.PlatformId + " took away the folder " + folder + ".");
        return (true, new List<string> { "Took away the folder " + Shown(folder) + "." });
    }

    /// <summary>
    /// Copies the folder of the existing definition, or failing that of its draft, into body. It
    /// returns whether body changed, and false when neither exists.
    /// </summary>
    private static bool KeepFolder(JObject body, LoadedDefinition existing, ContentDraft draft)
    {
        string folder = existing != null ? existing.Definition.Envelope.Folder : draft != null ? DraftFolder(draft) : null;
        return folder != null && SetFolder(body, folder);
    }

    /// <summary>
    /// An empty folder means the field is removed. Returns false when nothing changes. Example:
    /// folder "" with a field holding "" removes the field and returns true; with no field, it
    /// returns false.
    /// </summary>
    private static bool SetFolder(JObject json, string folder)
    {
        string current = Str(json, "folder");
        if (string.Equals(current, folder, StringComparison.Ordinal) && (folder.Length > 0 || json["folder"] == null))
            return false;
        if (folder.Length == 0)
            json.Remove("folder");
        else
            json["folder"] = folder;
        return true;
    }

    /// <summary>
    /// Gives the draft's normalized folder, or "" when the body is unreadable or the field is
    /// missing, not a string or not a valid folder name.
    /// </summary>
    private static string DraftFolder(ContentDraft draft)
    {
        try
        {
            JObject json = JObject.Parse(draft.Body);
            return json["folder"] is JValue value && value.Type == JTokenType.String && FolderNames.TryNormalize((string)value, out string folder, out _)
                ? folder
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Maps each published id to its folder, adding drafts only for ids with no published
    /// definition. Quarantined definitions are not included.
    /// </summary>
    private List<(AliveId Id, string Folder)> Everything()
    {
        var folders = new Dictionary<AliveId, string>();
        foreach (LoadedDefinition def in _content.Current?.Published.Values ?? Enumerable.Empty<LoadedDefinition>())
            folders[def.Definition.Envelope.Id] = def.Definition.Envelope.Folder;
        foreach (ContentDraft draft in Drafts?.List() ?? Array.Empty<ContentDraft>())
        {
            if (!folders.ContainsKey(draft.Id))
                folders[draft.Id] = DraftFolder(draft);
        }
        return folders.Select(kv => (kv.Key, kv.Value)).ToList();
    }

    /// <summary>
    /// Folder audits use the same tier and permission as Audit. The subject is cut to 192
    /// characters, and the reason is left empty.
    /// </summary>
    private void FolderAudit(RequestContext ctx, string action, string subject, string before, string after)
    {
        _store.AppendAudit(new AuditEntry
        {
            AtUtc = _clock.UtcNow,
            Actor = ctx.PlatformId,
            Tier = _roster.IsSuperAdmin(ctx.PlatformId) ? AuditTier.SuperAdmin : AuditTier.Admin,
            Action = action,
            Permission = "content.write",
            Granted = true,
            SubjectKind = "content",
            SubjectId = WireTextClip(subject),
            Before = before,
            After = after,
            Reason = string.Empty,
            CorrelationId = ctx.CorrelationId,
        });
    }

    private static string WireTextClip(string s) => s.Length > 192 ? s.Substring(0, 192) : s;

    /// <summary>
    /// For example, "a/b" is shown as “a / b”.
    /// </summary>
    private static string Shown(string folder) => "“" + folder.Replace("/", " / ") + "”";

    private static string Capital(string s) => s.Length != 0 ? char.ToUpperInvariant(s[0]) + s.Substring(1) : s;

    /// <summary>
    /// Collects one planning pass: steps to apply, notes for the admin, and the quests already
    /// counted by OpenRuns.
    /// </summary>
    private sealed class CompanionPlan
    {
        /// <summary>
        /// Change edits a file's JSON and returns whether it changed anything. What is short text
        /// for the change list. Line is the sentence shown to the admin, empty for none.
        /// </summary>
        internal List<(AliveId Id, Func<JObject, bool> Change, string What, string Line)> Steps { get; } = new List<(AliveId Id, Func<JObject, bool> Change, string What, string Line)>();

        internal List<string> Notes { get; } = new List<string>();

        internal HashSet<AliveId> Counted { get; } = new HashSet<AliveId>();

        internal void Add(AliveId id, Func<JObject, bool> change, string what, string line)
        {
            Steps.Add((id, change, what, line));
        }
    }

    /// <summary>
    /// One planned edit of another definition's file. Folder is its pack folder, and Text is the
    /// new file text. Version is the version before the edit and Before is the old text. List is a
    /// short description of the changes, and Change replays them on a draft.
    /// </summary>
    private sealed class Companion
    {
        internal Companion(AliveId id, string folder, string file, string text, int version, string before, string list)
        {
            Id = id;
            Folder = folder;
            File = file;
            Text = text;
            Version = version;
            Before = before;
            List = list;
        }

        internal IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

        internal IReadOnlyList<string> Say { get; init; } = Array.Empty<string>();

        internal AliveId Id { get; }

        internal string Folder { get; }

        internal string File { get; }

        internal string Text { get; }

        internal int Version { get; }

        internal string Before { get; }

        internal string List { get; }

        internal Func<JObject, bool> Change { get; init; }
    }

    /// <summary>
    /// A new definition to be judged on its own. Holds matches a diagnostic by pack folder or pack
    /// id and the exact file name. Unlike Judge, it does not take in pack.json diagnostics.
    /// </summary>
    private sealed class NewEntry
    {
        internal NewEntry(AliveId id, string name, string packId, string folder, string file, string text, string manifest)
        {
            Id = id;
            Name = name;
            PackId = packId;
            Folder = folder;
            File = file;
            Text = text;
            Manifest = manifest;
        }

        internal AliveId Id { get; }

        internal string Name { get; }

        internal string PackId { get; }

        internal string Folder { get; }

        internal string File { get; }

        internal string Text { get; }

        internal string Manifest { get; }

        internal bool Holds(Diagnostic d)
        {
            return (string.Equals(d.Pack, Folder, StringComparison.Ordinal) || string.Equals(d.Pack, PackId, StringComparison.Ordinal))
                && string.Equals(d.File, File, StringComparison.Ordinal);
        }
    }
}
