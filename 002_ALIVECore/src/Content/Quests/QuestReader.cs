/*
 * Turns the JSON body of one quest file into a QuestDefinition, checking every field and recording
 * each problem in the ValidationReport instead of throwing. Read is the only method that builds a
 * quest. It reads the shared envelope and then a dictionary of flat settings, the job and roll
 * blocks, the objectives, groups, rewards and endings, and runs the checks on step maps, group
 * loops and chains. Each helper reports through the same FieldReader and signals failure with
 * null, an empty list or a zero value. Read returns null if any helper failed or the report gained
 * an error during its call. The public UsesBoardNpc, UsesBoardPlace and BoardNpcInEffects look at
 * a quest that is already built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Content.Schema;
using ALIVE.Core.Content.Shops;
using ALIVE.Core.Content.Validation;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Content.Quests
{
    /// <summary>
    /// Reads the body of a quest file.
    /// </summary>
    public static class QuestReader
    {
        /// <summary>The most objectives a quest may have, and the most entries in several of its lists.</summary>
        public const int MaxObjectives = 16;

        /// <summary>
        /// The longest distance between two points a walk route may have, in metres, and the
        /// steepest slope between them, in degrees. A longer or a steeper gap is a place the NPC
        /// would get stuck on or fall off, and nobody would finish the escort.
        /// </summary>
        internal const double MaxWaypointGap = 40;
        /// <summary>
        /// Both limits apply between consecutive route points in ReadRoute. The gap is measured
        /// across the ground on x and z only, and the slope is the angle of the height change over
        /// that gap. MaxWaypointGap is also the default "within" distance of a kill step's
        /// spawn_when_near block.
        /// </summary>
        internal const double MaxWaypointSlope = 35;

        /// <summary>The most endings one quest may have.</summary>
        public const int MaxEndings = 8;

        /// <summary>
        /// Shared impact text for problems with "after", "after_mode" and the shape of a step map.
        /// ReadAfter, ReadAfterMode, CheckMapShape and CheckAfter all use it, so every path problem
        /// tells the author the same consequence.
        /// </summary>
        private const string PathImpact = "The quest's steps would open in the wrong order, or the quest could never end.";

        /// <summary>The argument keys a kill objective's "pov" block is carried under.</summary>
        public const string PovRarityArg = "pov_rarity";
        /// <summary>
        /// PovRarityArg and PovModifierArg are only keys in the objective's Args. The JSON fields
        /// they are read from are "rarity_at_least" and "modifier".
        /// </summary>
        public const string PovModifierArg = "pov_modifier";
        /// <summary>
        /// PovBossArg is both the Args key and the JSON field name inside "pov", which is why
        /// PovKillFields lists it directly.
        /// </summary>
        public const string PovBossArg = "pov_boss";

        /// <summary>
        /// The longest a rolled job's notice may be.
        /// </summary>
        public const int MaxRollNotice = 240;

        /// <summary>
        /// Shared impact text for every problem ReadReplyIn finds in a hand-in or turn-in reply.
        /// </summary>
        private const string TalkImpact = "The NPC would say something other than what you wrote.";

        /// <summary>
        /// Reads one quest and returns null whenever it cannot be built; the reasons are left in
        /// report. The steps run in a fixed order because later ones depend on earlier ones.
        /// ReadRepeatable fills the repeat settings that ReadJob reads and may change. The job can
        /// change the repeat mode, and the roll needs the job. The objectives need the repeat mode
        /// and whether endings exist. Groups, endings and the path checks need the finished
        /// objectives.
        /// </summary>
        public static QuestDefinition Read(string pack, string file, string json, ValidationReport report)
        {
            // All four arguments are required. A null one is a mistake by the caller, so it throws
            // instead of being reported against the file.
            if (pack == null) throw new ArgumentNullException(nameof(pack));
            if (file == null) throw new ArgumentNullException(nameof(file));
            if (json == null) throw new ArgumentNullException(nameof(json));
            if (report == null) throw new ArgumentNullException(nameof(report));

            // The count is taken before anything is read, so the final check only asks whether
            // this quest added errors. Errors that other files already put in a shared report do
            // not reject this one.
            int errorsBefore = report.ErrorCount;
            JObject root = ContentJson.Parse(json, pack, file, report);
            // When the text cannot be parsed, ContentJson.Parse has already reported why, and
            // nothing further can be checked.
            if (root == null) return null;

            // One FieldReader carries the pack, file and report for every helper below, so all
            // problems from this quest land in the same report with the same context.
            var r = new FieldReader(pack, file, "quest", report, "it would never appear in any player's quest log",
                "This quest would fail to load and would never appear in any player's quest log.");
            // A null envelope does not stop the read. The rest of the file is still checked so one
            // pass reports as much as possible, and the final check then returns null. KindFields
            // is passed along as the quest's own top-level fields.
            ContentEnvelope envelope = EnvelopeReader.Read(r, root, AliveIdKind.Quest, KindFields);

            // settings uses flat dotted keys such as "repeatable.mode" and "time_window.domain".
            // Helpers below write them, and ReadJob also reads one. A key can hold null, for
            // example "summary" when its text was rejected; the final check looks for that.
            var settings = new Dictionary<string, object>(StringComparer.Ordinal);
            settings["summary"] = r.RequiredText(root, "summary", 500, false, "the one line shown in the quest log");
            // A description is optional and is stored as an empty string when absent, so consumers
            // never see null for it.
            settings["description"] = r.OptionalText(root, "description", 2000, true) ?? string.Empty;
            // ReadSlug gives "general" when the field is absent and null when it is present but
            // not a slug. A job with no category of its own is moved to "jobs" later by ReadJob.
            settings["category"] = ReadSlug(r, root, "category", 32, "general",
                "Quests would be grouped under the wrong heading in the log.");
            // Difficulty defaults to "normal". The suggested biome has no default and stays null
            // when it is absent.
            settings["difficulty"] = r.Enum(root, "difficulty", Difficulties, "normal", false,
                "The quest would not behave the way you wrote it.", "the difficulty");
            settings["suggested_biome"] = r.Enum(root, "suggested_biome", ConditionReader.Biomes, null, false,
                "The quest would not behave the way you wrote it.", "the biome");

            AliveId? giverNpc = r.Ref(root["giver_npc"], "giver_npc", AliveIdKind.Npc,
                "No NPC would hand this quest out.");
            // When both are absent, turnIn stays null after the fallback below.
            AliveId? turnIn = r.Ref(root["turn_in_npc"], "turn_in_npc", AliveIdKind.Npc,
                "A player who completes every objective would have nobody to hand the quest to.");

            // Without a turn-in NPC of its own, the quest is handed in to the NPC who gave it.
            turnIn = turnIn ?? giverNpc;

            settings["auto_offer"] = r.OptionalBool(root, "auto_offer", false);
            // Prerequisites are optional and stay null when absent. The self-reference check near
            // the end uses them only when both they and the envelope were read.
            Condition prerequisites = ConditionReader.ReadOptional(r, root, "prerequisites",
                "Players could take this quest too early, or never.");
            settings["prerequisite_hint"] = r.OptionalText(root, "prerequisite_hint", 250, false);
            settings["abandonable"] = r.OptionalBool(root, "abandonable", true);
            settings["track_by_default"] = r.OptionalBool(root, "track_by_default", true);
            settings["visible_when_locked"] = r.OptionalBool(root, "visible_when_locked", true);
            settings["remote_turn_in"] = r.OptionalBool(root, "remote_turn_in", false);
            // An absent policy is stored as null rather than a default, so "not written" can be
            // told apart from a chosen policy.
            settings["migration_policy"] = ReadMigration(r, root);

            // Groups replace objective_mode, so the two may not both be set.
            bool hasGroups = root["groups"] != null && root["groups"].Type != JTokenType.Null;
            // An explicit JSON null counts as absent here, the same test used for optional fields
            // throughout this reader.
            if (hasGroups)
            {
                JToken legacyMode = root["objective_mode"];
                if (legacyMode != null && legacyMode.Type != JTokenType.Null)
                {
                    r.Add("VE_S1-010", legacyMode,
                        "This quest sets both \"objective_mode\" and \"groups\". Groups replace objective_mode.",
                        "The quest would not behave the way you wrote it.",
                        "Remove \"objective_mode\"; use a group with \"mode\": \"sequence\" for objectives that unlock one at a time.");
                }
            }
            // With groups the mode is stored as null and not read at all, so a conflicting
            // "objective_mode" produces only the one problem reported above.
            settings["objective_mode"] = hasGroups ? null
                : r.Enum(root, "objective_mode", ObjectiveModes, "parallel", false,
                    "The quest would not behave the way you wrote it.", "the objective mode");
            // ReadRepeatable returns "once" when "repeatable" is absent and null when it is
            // present but not an object. Only this local value drives the repeat-safety check in
            // ReadObjective; the settings keys hold what is stored.
            string repeatMode = ReadRepeatable(r, root, settings);
            // ReadJob must come after ReadRepeatable. It reads settings["repeatable.mode"] to
            // catch a "posting" quest that has no job, and it writes "posting" there for a job
            // whose file has no repeat block.
            JobInfo job = ReadJob(r, root, settings);

            // A job that says nothing about repeating repeats each time it is posted.
            if (job != null && repeatMode == "once" && (root["repeatable"] == null
                || root["repeatable"].Type == JTokenType.Null))
            {
                // ReadJob has already changed the setting. This keeps the local mode in line, so
                // the objective checks treat the job as repeatable. Example: a job with no
                // "repeatable" gets "once" from ReadRepeatable, then "posting" here, and a step
                // whose type is not repeat-safe is reported (VE_S2-018).
                repeatMode = "posting";
            }
            var endings = root["endings"] as JArray;
            // hasEndings is true only for a non-empty array. An empty or wrongly typed "endings"
            // keeps the all-optional objective check in force, and ReadEndings reports a bad
            // value.
            bool hasEndings = endings != null && endings.Count > 0;

            // hasRoll comes from the raw field even when the block fails to read. A broken roll
            // therefore still replaces the objective source, and the final check can tell a failed
            // roll apart from an absent one.
            JobRoll roll = ReadRoll(r, root, job, out bool hasRoll);

            // A rolled quest supplies its steps from its roll: the step it will roll is read as if
            // it were written in "objectives", so it is checked against the same rules.
            JObject stepSource = hasRoll ? RollSteps(roll) : root;
            // The list is null if any step failed. Everything that needs the objectives is then
            // skipped rather than run on part of the list.
            List<Objective> objectives = ReadObjectives(r, stepSource, repeatMode, hasEndings);
            // ReadGroups returns an empty list when there are no groups and null only on a
            // problem. It needs the finished objective ids to check the group members.
            List<ObjectiveGroup> groups = objectives == null ? null : ReadGroups(r, root, objectives);
            // The quest's own rewards come from the real file root even for a rolled quest; only
            // the steps come from the roll.
            QuestRewards rewards = ReadRewards(r, root, "rewards", RewardFields);

            // ReadEndings needs the quest rewards because an ending may not offer choice items or
            // reuse a table id that the quest's own rewards already have.
            List<QuestEnding> quest_endings = objectives == null || rewards == null ? null : ReadEndings(r, root,
                objectives, rewards);

            // A quest with an ending, or with steps that come after other steps, is a map of steps.
            bool graph = hasEndings || (objectives != null && objectives.Any(o => o.After.Count > 0));
            // turnIn is passed by reference because a quest with endings drops its own turn-in
            // NPC, including one copied from giver_npc above.
            if (graph) CheckMapShape(r, root, hasGroups, ref turnIn);
            // The path checks index the objective and ending ids, so they run only when both lists
            // read completely.
            if (objectives != null && quest_endings != null) CheckPaths(r, root, objectives, quest_endings);

            LayoutReader.Check(r, root);

            // ReadFailure always writes settings["failure.message"], with null when there is no
            // block. canFail only tells whether "failure" is an object, not whether it read
            // cleanly. ReadTimeWindow uses it to object to a deadline that fails a quest with no
            // failure block.
            QuestFailure failure = ReadFailure(r, root, settings);
            TurnInTalk turnInTalk = ReadTurnInTalk(r, root);
            bool canFail = root["failure"] is JObject;
            ReadTimeWindow(r, root, settings, canFail);
            // The quest's own id is unknown when the envelope failed. ReadChain then skips its
            // self-loop check.
            AliveId? chain = ReadChain(r, root, envelope?.Id, settings);

            if (envelope != null && prerequisites != null)
            {
                // The quest waits on itself when any id its prerequisites refer to equals its own
                // id. Only the ids are compared, not which kind of test names them.
                IEnumerable<KeyValuePair<string, AliveId>> reference =
                    prerequisites.References().Where(p => p.Value == envelope.Id);
                if (reference.Any())
                {
                    // The message uses the display name so the author sees the quest's title
                    // rather than its id.
                    string title = envelope.DisplayName;
                    r.Add("VE_S2-005", root["prerequisites"],
                        "\"" + title + "\" requires \"" + title + "\" to be completed before it can be offered.",
                        "No player could ever start this quest. It would be invisible content.",
                        "Remove the self-reference, or point the prerequisite at the quest that should come first.");
                }
            }

            // A step the reader accepts but the server never counts is told so now, while the quest
            // is being written, not from a quest log that never moves.
            if (objectives != null) WarnWhatTheServerCannotCount(r, stepSource, objectives, rewards);

            // Any error added during this call rejects the quest, even one from a helper that
            // still returned a value. The second test covers the parts the constructor needs, a
            // failure block that was written but did not read, and a roll that was written but did
            // not read.
            if (report.ErrorCount > errorsBefore) return null;
            if (envelope == null || settings["summary"] == null || objectives == null || groups == null
                || rewards == null || quest_endings == null || (root["failure"] is JObject && failure == null)
                || (hasRoll && roll == null)) return null;

            // TurnInTalk, Job and Roll are optional and may be null here. turnIn holds the giver
            // when no turn-in NPC was written, and null when the quest has endings.
            return new QuestDefinition(envelope, settings, objectives, groups, rewards, prerequisites, giverNpc,
                turnIn, chain, failure, quest_endings) { TurnInTalk = turnInTalk, Job = job, Roll = roll };
        }

        /// <summary>
        /// VE_S1-013. A step the reader accepts but the server does not count is told so while the
        /// quest file is being written, not to a player: they read the step in their log and do the
        /// work, and the step never moves.
        /// </summary>
        private static void WarnWhatTheServerCannotCount(FieldReader r, JObject root,
            IReadOnlyList<Objective> objectives, QuestRewards rewards)
        {
            // The raw step objects are matched to objectives by position. They line up because
            // this runs only when every step read, and a step that is not an object fails
            // ReadObjective, so OfType skips no entry that has a matching objective.
            var raw = root["objectives"] as JArray;
            var objectsByIndex = raw == null
                ? new List<JObject>()
                : raw.OfType<JObject>().ToList();

            for (int i = 0; i < objectives.Count; i++)
            {
                Objective o = objectives[i];
                // A problem points at the step's "type" field when it has one, otherwise at the
                // step object, and, past the end of the raw list, at the whole "objectives" value.
                JToken at = i < objectsByIndex.Count ? objectsByIndex[i]["type"]
                    ?? (JToken)objectsByIndex[i] : root["objectives"];

                if (!ObjectiveSupport.IsCounted(o.Type))
                {
                    // Deferred may give a reason for one type. When it has none, or holds null,
                    // the general line about a later release is used.
                    string why = ObjectiveSupport.Deferred.TryGetValue(o.Type, out string deferred) && deferred != null
                        ? deferred : "This release does not count it yet; a later one will.";

                    r.Add("VE_S1-013", at, "This server does not count \"" + o.Type + "\" objectives. " + why,
                        "The step \"" + o.ObjectiveId + "\" never moves by itself; only an admin can mark it done.",
                        "Use a kill, deliver, talk_to or visit_area objective, or custom_manual for a step an admin checks.");
                }

                // A field the reader accepts and the server hears nothing of: told here, while the
                // file is being written, not to a player (VE_S1-013).
                if (string.Equals(o.Type, "endure_weather", StringComparison.Ordinal)
                    && o.Args.TryGetValue("must_be_outdoors", out object outdoors) && outdoors is bool must
                    && must)
                {
                    // The pointer prefers the step's own "must_be_outdoors" field and falls back
                    // to the step's type. ReadVerification also caps such a step at tier B with a
                    // fallback it must offer.
                    r.Add("VE_S1-013", i < objectsByIndex.Count
                            ? objectsByIndex[i]["must_be_outdoors"] ?? at : at,
                        "This server cannot tell whether a player is under a roof, so \"must_be_outdoors\" is not checked.",
                        "The step \"" + o.ObjectiveId + "\" counts time in the weather indoors too.",
                        "Leave \"must_be_outdoors\" out, or add an area or a biome the player must be in.");
                }

                // Unseen looks at argument shapes, so a type that passes IsCounted can still be
                // reported here for one way of writing it.
                string unseen = Unseen(o);
                if (unseen != null)
                    r.Add("VE_S1-013", at, unseen,
                        "The step \"" + o.ObjectiveId + "\" never moves by itself; only an admin can mark it done.",
                        "Name the prefab itself, and for protect_structure use an area.");

                if (o.Type == "build_structure" && o.Args.TryGetValue("requires_ground", out object ground)
                    && ground is bool onGround && onGround)
                {
                    // Only a "requires_ground" that is the boolean true is reported; false or a
                    // missing value needs no warning.
                    r.Add("VE_S1-013", i < objectsByIndex.Count
                            ? objectsByIndex[i]["requires_ground"] ?? at : at,
                        "This server does not check \"requires_ground\"; a piece on a platform counts too.",
                        "Pieces on a raft or a cart count toward \"" + o.ObjectiveId + "\".",
                        "Leave \"requires_ground\" out, or give the step an area on dry land.");
                }

                // A step that pays more than a tenth of the quest's own pay could be farmed by
                // finishing it, giving the quest up and taking it again (VE_ECON-024).
                if (rewards != null)
                    foreach (Effect pays in o.OnComplete.Where(e => string.Equals(e.Type,
                        "grant_currency", StringComparison.Ordinal)))
                    {
                        // Only a whole-number amount in a currency given as an AliveId is
                        // compared. If the quest's own rewards do not pay that currency, the total
                        // is zero and any positive step payment is reported.
                        if (pays.Args.TryGetValue("currency", out object which) && which is AliveId currency
                            && pays.Args.TryGetValue("amount", out object whole) && whole is long amount)
                        {
                            long own = rewards.Currency.Where(p => p.Key == currency)
                                .Sum(p => p.Value);

                            // Example: the quest pays 100 of a currency and a step pays 11, so 110
                            // > 100 and the step is reported. A step paying 10 gives 100, which is
                            // not more, and passes. PairsCore rejects a repeated currency, so the
                            // sum covers at most one line.
                            if (amount * 10 > own)
                                r.Add("VE_ECON-024", i < objectsByIndex.Count ? objectsByIndex[i]["on_complete"] : root["objectives"],
                                    string.Format(CultureInfo.InvariantCulture,
                                        "The step \"{0}\" pays {1} {2} when it is done, more than a tenth of the quest's own {3}.",
                                        o.ObjectiveId, amount, currency.Name, own),
                                    "A player could take the quest, finish that step, give up and start again, and be paid each time the step pays out (once a day).",
                                    "Pay at most a tenth of the quest's reward from a step, and put the rest in \"rewards\".");
                        }
                    }
            }
        }

        /// <summary>
        /// The step names something the server has never been taught to count (VE_S1-013), so the
        /// whole step could never be counted.
        /// </summary>
        private static string Unseen(Objective objective)
        {
            // True when the named argument is a string starting with "tag:". A prefab name, a
            // non-string value or a missing argument is not a tag.
            bool WildTag(string name)
            {
                return objective.Args.TryGetValue(name, out object value) && value is string tag && tag.StartsWith("tag:", StringComparison.Ordinal);
            }

            // Only these three types have shapes the server cannot follow. Every other type, and
            // any other shape of these three, gets null.
            switch (objective.Type)
            {
                case "harvest_node":
                    if (WildTag("node")) return "This server does not count a harvest by tag yet; it counts named resource nodes.";
                    break;
                case "build_structure":
                    if (objective.Args.ContainsKey("blueprint_tag")) return "This server does not count building by a blueprint tag yet; it counts listed pieces.";
                    break;
                case "protect_structure":
                    if (objective.Args.ContainsKey("target_zdo")) return "This server does not protect one object by its id; it protects what is built in an area.";
                    break;
            }

            return null;
        }

        /// <summary>
        /// Reads an optional slug field. An absent or JSON null field gives fallback, and a valid
        /// slug is returned as written. Anything else is reported and gives null, not the fallback,
        /// so a caller can tell a bad value from an absent one. The suggestion reshapes the written
        /// text with ShopReader.SuggestEntryId; for a non-string it shows the fallback, or
        /// "example" when there is none.
        /// </summary>
        private static string ReadSlug(FieldReader r, JObject o, string field, int max, string fallback,
            string impact)
        {
            JToken t = o[field];
            if (t == null || t.Type == JTokenType.Null) return fallback;
            if (t.Type == JTokenType.String && IsSlug(FieldReader.Str(t), max)) return FieldReader.Str(t);

            r.Add("VE_S1-004", t, string.Format(CultureInfo.InvariantCulture,
                "\"{0}\" must be 1 to {1} lower-case letters, digits or '_', but the file has {2}.", field, max,
                FieldReader.Describe(t)), impact,
                "Set \"" + field + "\": \"" + (t.Type == JTokenType.String
                    ? ShopReader.SuggestEntryId(FieldReader.Str(t)) : fallback ?? "example") + "\".");
            return null;
        }

        /// <summary>
        /// True for 1 to max characters, each an ASCII lower-case letter, a digit or '_'. Example:
        /// "clear_camp" passes, "Clear-Camp" fails at 'C', and an empty string fails the length
        /// test. A null string throws, so callers test for null first.
        /// </summary>
        internal static bool IsSlug(string s, int max)
        {
            if (s.Length < 1 || s.Length > max) return false;
            foreach (char c in s)
            {
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_') return false;
            }

            return true;
        }

        private static string ReadMigration(FieldReader r, JObject root)
        {
            JToken t = root["migration_policy"];
            // Absent or JSON null gives null, meaning no policy was written.
            if (t == null || t.Type == JTokenType.Null) return null;

            // "reoffer" was removed before release, so it is said to be gone rather than to be an
            // unknown name.
            if (t.Type == JTokenType.String && FieldReader.Str(t) == "reoffer")
            {
                r.Add("VE_S1-006", t,
                    "\"migration_policy\" is \"reoffer\", which was removed from ALIVE before release. "
                    + "The choices are snapshot and follow_live.",
                    "When you edit this quest, players already on it would get an undefined outcome instead of the one you chose.",
                    "Set \"migration_policy\": \"snapshot\" to keep each player's quest exactly as it was when they accepted it.");
                return null;
            }

            // Any other value must be one of MigrationPolicies; EnumValue reports the rest.
            return r.EnumValue(t, "migration_policy", MigrationPolicies,
                "When you edit this quest, players already on it would get an undefined outcome instead of the one you chose.");
        }

        /// <summary>
        /// Reads 1 to MaxObjectives steps. The ids set is shared across the steps, so each
        /// objective_id is unique within the quest. Every step is read even after one fails, so all
        /// problems are reported in one pass, but any failure makes the whole list null.
        /// </summary>
        private static List<Objective> ReadObjectives(FieldReader r, JObject root, string repeatMode,
            bool hasEndings)
        {
            JArray arr = r.Array(root, "objectives", 1, MaxObjectives, true, "what the player has to do",
                "\"objectives\": [ { \"objective_id\": \"clear_camp\", \"type\": \"kill\", \"description\": \"Greydwarves slain: {current}/{required}\", \"target\": \"Greydwarf\", \"count\": 8 } ]",
                "The player would accept the quest and have nothing to do.");
            if (arr == null) return null;

            var list = new List<Objective>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            bool ok = true;

            foreach (JToken t in arr)
            {
                Objective o = ReadObjective(r, t, ids, repeatMode);
                if (o == null) ok = false;
                else list.Add(o);
            }

            // This runs only when every step read and the quest has no endings; a quest with
            // endings may have only optional steps. Example: two steps, both "optional": true, and
            // no "endings" are reported, and the list is null.
            if (ok && !hasEndings && list.All(o => o.Optional))
            {
                r.Add("VE_S1-003", arr,
                    "Every objective in this quest is optional, so it is complete the moment it is accepted.",
                    "Players would be rewarded for accepting the quest and doing nothing.",
                    "Make at least one objective required by removing \"optional\": true from it.");
                return null;
            }

            return ok ? list : null;
        }

        /// <summary>
        /// Builds one step, or returns null after reporting why. Checks that depend on the type
        /// (allowed fields, catalog parameters, area, type-specific blocks, verification, hand-in
        /// talk, repeat safety, economy) run only when the type was recognised, so an unknown type
        /// yields one problem instead of many.
        /// </summary>
        private static Objective ReadObjective(FieldReader r, JToken t, HashSet<string> ids, string repeatMode)
        {
            if (!(t is JObject o))
            {
                r.WrongType(t, "objectives", "a list of objective objects",
                    "{ \"objective_id\": \"clear_camp\", \"type\": \"kill\" }");
                return null;
            }

            // Comparing against this count fails the step on any error added while reading it,
            // including errors from helpers such as ReadCustom that return nothing.
            int errorsBefore = r.Report.ErrorCount;
            string objectiveId = r.RequiredString(o, "objective_id", "a stable name for this objective");
            // A bad or repeated id is reported and cleared to null, which fails the step. The
            // first step with an id adds it to ids, so with two "clear_camp" steps only the second
            // is reported.
            if (objectiveId != null && !IsSlug(objectiveId, 48))
            {
                r.Add("VE_S1-004", o["objective_id"], "The objective_id \"" + FieldReader.Clip(objectiveId)
                    + "\" is not usable. It must be 1 to 48 lower-case letters, digits or '_'.",
                    "Progress is kept per objective_id, so players' progress on this objective could not be tracked.",
                    "Set \"objective_id\": \"" + ShopReader.SuggestEntryId(objectiveId) + "\".");
                objectiveId = null;
            }
            else if (objectiveId != null && !ids.Add(objectiveId))
            {
                r.Add("VE_S1-009", o["objective_id"], "Two objectives share the objective_id \"" + objectiveId + "\".",
                    "Progress on one would count towards the other.", "Rename the second one, e.g. \"" + objectiveId + "_2\".");
                objectiveId = null;
            }

            string type = ReadType(r, o, "This objective could never be completed, trapping anyone who accepts the quest.");
            string description = r.RequiredText(o, "description", 250, false, "the line shown in the quest tracker");
            bool optional = r.OptionalBool(o, "optional", false);
            bool hidden = r.OptionalBool(o, "hidden_until_active", false);
            Condition conditions = ConditionReader.ReadOptional(r, o, "conditions",
                "This objective could never be completed, trapping anyone who accepts the quest.");
            List<Effect> onComplete = ReadEffects(r, o, "on_complete", 8, "This objective could never be completed, trapping anyone who accepts the quest.");
            string progressMessage = r.OptionalText(o, "progress_message", 250, false);
            // after lists the step ids this one comes after, or null when an entry is bad, which
            // fails the step. afterAny is true only for "after_mode": "any".
            List<string> after = ReadAfter(r, o, false);
            bool afterAny = ReadAfterMode(r, o, after);

            Dictionary<string, object> args = null;
            ObjectiveArea area = null;
            Verification verification = null;
            HandInTalk handInTalk = null;
            if (type != null)
            {
                ObjectiveCatalog.TypeInfo info = ObjectiveCatalog.Get(type);
                // The allowed fields are the common ones, the type's catalog parameters and the
                // blocks this reader handles itself for that type. A field that belongs to another
                // type is therefore reported as unknown.
                string[] allowed = CommonObjectiveFields.Concat(info.Parameters.Select(p => p.Name))
                    .Concat(CustomFields(type)).ToArray();
                r.UnknownFields(o, allowed, "a \"" + type + "\" objective", null);

                // The dictionary from Param.ReadAll is what ReadCustom, ReadVerification and later
                // checks add to or read. A null result skips both, leaves verification null, and
                // so fails the step.
                args = Param.ReadAll(r, o, info.Parameters,
                    "This objective could never be completed, trapping anyone who accepts the quest.");
                // info.Area decides whether the area is required, forbidden or optional; ReadArea
                // explains the values.
                area = ReadArea(r, o, type, info.Area,
                    "This objective could never be completed, trapping anyone who accepts the quest.");

                if (args != null)
                    ReadCustom(r, o, type, args, area,
                        "This objective could never be completed, trapping anyone who accepts the quest.");

                // Verification is read only when there are arguments, because it looks at them,
                // for example a custom_manual step's "resolution".
                verification = args == null ? null : ReadVerification(r, o, type, info, args);
                handInTalk = ReadHandInTalk(r, o, type, args);

                // A step that can only ever happen once per player or per world cannot be part of a
                // quest that is taken again (VE_S2-018).
                if (!info.RepeatSafe && repeatMode != null && repeatMode != "once")
                    r.Add("VE_S2-018", o["type"],
                        "A \"" + type + "\" objective cannot be part of a repeatable quest: it can only ever happen once per player or per world.",
                        "After the first completion the quest could never be finished again, and would sit in the log forever.",
                        "Set \"repeatable\": { \"mode\": \"once\" }, or use a different objective type.");

                // CheckEconomy only reports problems; it changes no value the step is built from.
                CheckEconomy(r, o, type, args);
            }

            // Each null here marks a part that failed and was already reported.
            if (r.Report.ErrorCount > errorsBefore || objectiveId == null || type == null || description == null
                || args == null || onComplete == null || verification == null || after == null) return null;

            return new Objective(objectiveId, type, description, args, area, optional, hidden, conditions,
                onComplete, progressMessage, verification, after, afterAny) { HandInTalk = handInTalk };
        }

        /// <summary>
        /// Reads the objective type. An absent type is reported as missing. A type that was renamed
        /// is reported with its new name and rejected rather than quietly mapped, and the new name
        /// is passed along with the report. Anything else must be one of the catalog's names.
        /// </summary>
        private static string ReadType(FieldReader r, JObject o, string impact)
        {
            JToken t = o["type"];
            if (t == null || t.Type == JTokenType.Null)
            {
                r.Missing(o, "type", "the kind of objective");
                return null;
            }

            if (t.Type == JTokenType.String && ObjectiveCatalog.Renamed.TryGetValue(FieldReader.Str(t), out string now))
            {
                r.Add("VE_S1-006", t, "\"" + FieldReader.Str(t) + "\" was renamed to \"" + now
                    + "\" before ALIVE was released.", impact, "Set \"type\": \"" + now + "\".", now);
                return null;
            }

            return r.EnumValue(t, "type", ObjectiveCatalog.Names, impact);
        }

        /// <summary>
        /// Fields a type accepts beyond its catalog parameters, each read in ReadCustom or its
        /// helpers. Listing "blueprint_tag" here lets ReadPieces read it, and Unseen may still warn
        /// that the server does not count it.
        /// </summary>
        private static string[] CustomFields(string type)
        {
            switch (type)
            {
                case "kill":
                    return new[] { "time_of_day", "spawn_when_near", "pov" };
                case "build_structure":
                    return new[] { "pieces", "blueprint_tag" };
                case "escort_npc":
                    return new[] { "route" };
                case "harvest_node":
                    return new[] { "items" };
                case "complete_jobs":
                    return new[] { "jobs_at" };
                default:
                    return Array.Empty<string>();
            }
        }

        /// <summary>
        /// The count is checked before EffectReader sees the list. An over-long list is rejected
        /// whole, without reading or reporting its entries.
        /// </summary>
        private static List<Effect> ReadEffects(FieldReader r, JObject o, string field, int max, string impact)
        {
            var arr = o[field] as JArray;
            if (arr != null && arr.Count > max)
            {
                r.Add("VE_S1-003", arr, string.Format(CultureInfo.InvariantCulture,
                    "\"{0}\" has {1} effects. The maximum here is {2}.", field, arr.Count, max), impact,
                    string.Format(CultureInfo.InvariantCulture, "Keep at most {0} effects in \"{1}\".", max, field));
                return null;
            }

            return EffectReader.ReadList(r, o, field, impact);
        }

        /// <summary>
        /// Reads the optional "job" block that lets boards post this quest. Without one, it only
        /// checks that the quest does not claim to repeat each posting. With one, it may set
        /// settings["repeatable.mode"] to "posting" and settings["category"] to "jobs" when the
        /// file leaves those out. It also reports a giver_npc, which a job does not use.
        /// </summary>
        private static JobInfo ReadJob(FieldReader r, JObject root, Dictionary<string, object> settings)
        {
            JObject job = r.OptionalObject(root, "job",
                "\"job\": { \"boards\": [ \"alive:npc/village_notices\" ], \"notice\": \"Boars in the turnips again.\" }");
            if (job == null)
            {
                // ReadJob has not changed the setting yet at this point, so "posting" here can
                // only come from the file. A missing or non-string value compares as null.
                if (string.Equals(settings.TryGetValue("repeatable.mode", out object mode) ? mode as string : null,
                    "posting", StringComparison.Ordinal))
                    r.Add("VE_S2-048", root["repeatable"]?["mode"],
                        "This quest repeats \"each time it is posted\", but it is not a job, so nothing ever posts it.",
                        "It could be taken once and never again.",
                        "Add a \"job\" block with the boards that post it, or choose another repeat mode.");
                return null;
            }

            r.UnknownFields(job, JobFields, "the \"job\" block");

            List<AliveId> boards = r.RefList(job, "boards", AliveIdKind.Npc, MaxObjectives, "No job board would post this quest.");
            // anyLand is true for any non-null "pool", even a malformed one. A bad pool is then
            // reported by ReadPoolLands and not a second time as "no board".
            bool anyLand = job["pool"] != null && job["pool"].Type != JTokenType.Null;
            List<string> poolLands = anyLand ? ReadPoolLands(r, job, "No job board would post this quest.") : new List<string>();
            if (boards.Count == 0 && !anyLand)
                r.Add("VE_S2-048", job["boards"] ?? (JToken)job, "This job names no board that posts it, and it is not in the job pool.",
                    "No job board would post this quest.",
                    "Add the board's id to \"boards\", for example \"boards\": [ \"alive:npc/village_notices\" ], or put it in the pool with \"pool\": { \"lands\": [ \"Meadows\" ] }.");
            // The notice defaults to empty, and the weight defaults to 3 within 1 to 10.
            string notice = r.OptionalText(job, "notice", MaxRollNotice, false) ?? string.Empty;
            int weight = r.OptionalIntInRange(job, "weight", 1, 10, 3, "No job board would post this quest.");
            bool standing = r.OptionalBool(job, "standing", false);

            AliveId? handInTo = null;
            // An absent or null "hand_in", or the string "board", means the board's NPC takes the
            // quest back, which is stored as null. A reference to the board NPC itself is turned
            // into null too, so a non-null handInTo always names some other NPC.
            JToken handIn = job["hand_in"];
            if (handIn != null && handIn.Type != JTokenType.Null
                && !(handIn.Type == JTokenType.String && string.Equals((string)handIn, "board", StringComparison.Ordinal)))
            {
                handInTo = r.Ref(handIn, "hand_in", AliveIdKind.Npc,
                    "It would be handed in to the board's NPC instead.");
                if (JobInfo.IsBoardNpc(handInTo)) handInTo = null;
            }

            // Only an absent or null field is filled in; a "repeatable" or "category" written in
            // the file is kept as read.
            if (root["repeatable"] == null || root["repeatable"].Type == JTokenType.Null)
                settings["repeatable.mode"] = "posting";
            if (root["category"] == null || root["category"].Type == JTokenType.Null)
                settings["category"] = "jobs";

            JToken giverNpc = root["giver_npc"];
            if (giverNpc != null && giverNpc.Type != JTokenType.Null)
                r.Add("VE_S1-014", giverNpc,
                    "A job is taken from a board, so \"giver_npc\" is not used to hand it out.",
                    "It is handed in where the board (or \"hand_in\") says, not to the giver.",
                    "Remove \"giver_npc\", or take the \"job\" block off to have this NPC give it.");

            // PoolLands is empty when the job is not in the pool or its lands failed, and ["any"]
            // when it may be dealt in every land.
            return new JobInfo(boards, notice, weight, standing, handInTo) { PoolLands = poolLands };
        }

        /// <summary>
        /// The lands this job may be dealt at a job pool board: the "pool" block's "lands" list, or
        /// every land when it says "any". An unknown land would never be dealt.
        /// </summary>
        private static List<string> ReadPoolLands(FieldReader r, JObject job, string impact)
        {
            var lands = new List<string>();
            var pool = job["pool"] as JObject;
            if (pool == null)
            {
                r.Add("VE_S2-048", job["pool"],
                    "\"pool\" must be an object that lists the lands whose boards may post this job.",
                    impact, "Write it like this: \"pool\": { \"lands\": [ \"Meadows\", \"BlackForest\" ] }, or \"pool\": { \"lands\": \"any\" } for every land.");
                return lands;
            }

            r.UnknownFields(pool, JobPoolFields, "a job's \"pool\" block");

            JToken landsToken = pool["lands"];
            // "lands" may be an array or one string, so "lands": "any" and "lands": ["any"] read
            // the same. Any other type leaves items null and is reported below as listing no
            // lands.
            List<JToken> items = landsToken is JArray arrayLands ? arrayLands.ToList()
                : landsToken?.Type == JTokenType.String ? new List<JToken> { landsToken } : null;
            if (items == null || items.Count == 0)
            {
                r.Add("VE_S2-048", landsToken ?? (JToken)pool,
                    "This job's \"pool\" block lists no lands, so no pool board would draw it.",
                    impact, "List the lands, for example \"pool\": { \"lands\": [ \"Meadows\", \"BlackForest\" ] }, write \"lands\": \"any\" for every land, or remove \"pool\" to keep the job out of the pool.");
                return lands;
            }

            // A single unknown land clears known, and the result is then empty even when the other
            // lands were fine.
            bool anyLand = false, known = true;
            foreach (JToken token in items)
            {
                string name = token.Type == JTokenType.String ? FieldReader.Str(token) : string.Empty;
                // "any" anywhere in the list wins, and repeated lands are kept once. Example:
                // ["Meadows", "any"] gives ["any"], and ["Meadows", "Meadows", "BlackForest"]
                // gives ["Meadows", "BlackForest"]. A non-string entry becomes an empty name and
                // is reported as not a word in quotes.
                if (string.Equals(name, "any", StringComparison.Ordinal)) anyLand = true;
                else if (JobInfo.Lands.Contains(name, StringComparer.Ordinal)) { if (!lands.Contains(name)) lands.Add(name); }
                else
                {
                    known = false;
                    r.Add("VE_S2-048", token, (token.Type == JTokenType.String ? "\"" + FieldReader.Clip(name) + "\" is not a land." : "A land is a word in double quotes.")
                        + " The lands are: " + string.Join(", ", JobInfo.Lands) + ", or \"any\" for every land."
                        + FieldReader.DidYouMean(name, JobInfo.Lands),
                        impact, "Write the land as the game spells it, for example \"BlackForest\".");
                }
            }

            if (!known) return new List<string>();
            return anyLand ? new List<string> { "any" } : lands;
        }

        /// <summary>True when a reward, a penalty or a step names the board's own NPC.</summary>
        public static bool UsesBoardNpc(QuestDefinition quest)
        {
            // Checks the relationship lines of the quest rewards, each ending's rewards and the
            // failure penalty, then each step's "hand_in_to" and "target" arguments when they hold
            // an AliveId. A target written as a plain prefab string is not an AliveId and never
            // matches.
            if (quest == null) throw new ArgumentNullException(nameof(quest));
            if (NamesBoardNpc(quest.Rewards)) return true;
            if (quest.Endings.Any(e => NamesBoardNpc(e.Rewards))) return true;
            if (quest.Failure != null && NamesBoardNpc(quest.Failure.Penalty)) return true;
            return quest.Objectives.Any(o =>
                (o.Args.TryGetValue("hand_in_to", out object named) && named is AliveId npc && JobInfo.IsBoardNpc(npc))
                || (o.Args.TryGetValue("target", out object target) && target is AliveId who && JobInfo.IsBoardNpc(who)));
        }

        /// <summary>True when a reward or a penalty names the place the board belongs to.</summary>
        public static bool UsesBoardPlace(QuestDefinition quest)
        {
            // Like UsesBoardNpc but for the board's place, and without looking at the steps.
            if (quest == null) throw new ArgumentNullException(nameof(quest));
            if (NamesBoardPlace(quest.Rewards)) return true;
            if (quest.Endings.Any(e => NamesBoardPlace(e.Rewards))) return true;
            return quest.Failure != null && NamesBoardPlace(quest.Failure.Penalty);
        }

        /// <summary>True when an effect of a step in this quest names a board's own NPC.</summary>
        public static bool BoardNpcInEffects(QuestDefinition quest)
        {
            if (quest == null) throw new ArgumentNullException(nameof(quest));
            // Every argument value of every on_complete effect is looked at, whatever its key, so
            // any AliveId argument that is the board NPC counts.
            return quest.Objectives.Any(o => o.OnComplete.Any(e => e.Args.Values.Any(v => v is AliveId id && JobInfo.IsBoardNpc(id))));
        }

        /// <summary>
        /// Reads the optional "area": exactly one of center (with radius), biome or landmark.
        /// allowed comes from the catalog. "required" makes an absent area a problem, "no" makes a
        /// written one reported and ignored, and any other value makes it optional. Returns null
        /// when the area is absent, ignored or bad.
        /// </summary>
        private static ObjectiveArea ReadArea(FieldReader r, JObject o, string type, string allowed, string impact)
        {
            JToken t = o["area"];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (allowed == "required")
                    r.Missing(o, "area", type == "escort_npc" ? "where the NPC is to be taken" : "where the player has to go");
                return null;
            }

            if (allowed == "no")
            {
                r.Add("VE_S1-005", t, "A \"" + type + "\" objective does not use \"area\", so it is being ignored.",
                    "The objective would count anywhere, not just where you meant.",
                    "Remove \"area\", or use \"conditions\" with an \"in_biome\" test if you need to limit where it counts.");
                return null;
            }

            if (!(t is JObject a))
            {
                r.WrongType(t, "area", "an object with center and radius, biome, or landmark",
                    "\"area\": { \"center\": [412, 31.5, -180], \"radius\": 60 }");
                return null;
            }

            r.UnknownFields(a, AreaFields, "\"area\"");
            // "radius" is not a shape, so a centre with its radius counts as one. When two or more
            // shapes are set, the message names the first two. When none is set, the pointer
            // suggests "center".
            List<string> shapes = AreaShapes.Where(s => a[s] != null && a[s].Type != JTokenType.Null).ToList();
            if (shapes.Count != 1)
            {
                r.Add(shapes.Count == 0 ? "VE_S1-001" : "VE_S1-010", a,
                    shapes.Count == 0 ? "\"area\" names no place. It needs one of: center (with radius), biome, or landmark."
                        : "\"area\" sets both \"" + shapes[0] + "\" and \"" + shapes[1] + "\". It must set exactly one.",
                    impact, "Write \"area\": { \"center\": [x, y, z], \"radius\": 60 }, { \"biome\": \"BlackForest\" } or { \"landmark\": \"alive:landmark/example\" }.",
                    null, shapes.Count == 0 ? JsonPointer.Child(JsonPointer.For(a), "center") : null);
                return null;
            }

            string shape = shapes[0];
            if (shape == "biome")
            {
                // visit_area and escort_npc need a place to reach, so a biome is rejected for
                // them; other types may use one.
                if (type == "visit_area" || type == "escort_npc")
                {
                    r.Add("VE_S1-006", a["biome"], "A \"" + type
                        + "\" objective needs a place to go to, not a whole biome.",
                        impact, (type == "visit_area"
                            ? "Use \"type\": \"enter_biome\" to send the player into a biome, or give \"area\" a center and radius."
                            : "Give \"area\" a center and radius, or a landmark."));
                    return null;
                }

                if (a["radius"] != null)
                    r.Add("VE_S1-005", a["radius"], "\"radius\" does not apply to a biome area, and is being ignored.",
                        "Nothing changes; the whole biome counts.", "Remove \"radius\".");

                // A biome area has no centre, radius or landmark, only the biome name.
                string biome = r.EnumValue(a["biome"], "biome", ConditionReader.Biomes, impact);
                return biome == null ? null : new ObjectiveArea(null, 0, biome, null);
            }

            if (shape == "landmark")
            {
                // A landmark area has no centre of its own here; without a radius it is 30 m.
                AliveId? landmark = r.Ref(a["landmark"], "landmark", AliveIdKind.Landmark, impact);
                // Radius uses the 30 m default only when "radius" is absent. A written radius must
                // be 5 to 500, the same as for a centre.
                double? lmRadius = Radius(r, a, 30, impact);
                if (landmark.HasValue && lmRadius.HasValue)
                    return new ObjectiveArea(null, lmRadius.Value, null, landmark);
                return null;
            }

            // Unlike a landmark, a centre area must have a radius: a missing one is reported and
            // the area fails. The fallback of 0 given to Radius is never used, because Radius is
            // called only when "radius" is written.
            double[] centre = ReadPoint(r, a["center"], "center", impact);
            bool noRadius = a["radius"] == null || a["radius"].Type == JTokenType.Null;
            if (noRadius) r.Missing(a, "radius", "how far from the center counts");
            double? radius = noRadius ? null : Radius(r, a, 0, impact);

            return centre != null && radius.HasValue ? new ObjectiveArea(centre, radius.Value, null, null) : null;
        }

        /// <summary>
        /// Returns fallback for an absent or null radius. Otherwise the value is checked against 5
        /// to 500, and any null from NumberInRange is passed on, which callers treat as failure.
        /// </summary>
        private static double? Radius(FieldReader r, JObject a, double fallback, string impact)
        {
            JToken t = a["radius"];
            return t == null || t.Type == JTokenType.Null
                ? fallback
                : r.NumberInRange(t, "radius", 5, 500, false, impact);
        }

        /// <summary>
        /// Accepts only an array of exactly three JSON numbers, integer or float, read as [x, y,
        /// z]. Each must be within 20000 of zero, and NaN is rejected. Returns null after
        /// reporting, so callers treat null as a failed point. Example: [412, 31.5, -180] passes
        /// and [412, 31.5] fails the count.
        /// </summary>
        private static double[] ReadPoint(FieldReader r, JToken t, string field, string impact)
        {
            if (!(t is JArray a) || a.Count != 3 || a.Any(x => x.Type != JTokenType.Integer && x.Type != JTokenType.Float))
            {
                r.WrongType(t, field, "a world position of three numbers [x, y, z]",
                    "\"" + field + "\": [412, 31.5, -180]");
                return null;
            }

            var values = a.Select(x => (double)x).ToArray();
            if (values.Any(v => double.IsNaN(v) || Math.Abs(v) > 20000))
            {
                r.Add("VE_S1-003", t, string.Format(CultureInfo.InvariantCulture,
                    "\"{0}\" is outside the world: each coordinate must be within {1:N0} m of the centre.", field, 20000),
                    impact, "Stand at the spot in game and copy its position, for example from the F5 console's pos command.");
                return null;
            }

            return values;
        }

        /// <summary>
        /// Reads the blocks CustomFields allows for a type, and the rules across fields that single
        /// parameters cannot express, adding results to args. Nothing is returned: ReadObjective
        /// sees any problem through the error count.
        /// </summary>
        private static void ReadCustom(FieldReader r, JObject o, string type, Dictionary<string, object> args,
            ObjectiveArea area, string impact)
        {
            switch (type)
            {
                case "kill":
                {
                    // Each hour must be 0 to 24, and the pair is stored only when both read. A
                    // "from" greater than "to" is not rejected here.
                    if (o["time_of_day"] is JObject h)
                    {
                        r.UnknownFields(h, HoursFields, "\"time_of_day\"");
                        double? from = r.NumberInRange(h["from"], "from", 0, 24, false, impact, h, "the first hour");
                        double? to = r.NumberInRange(h["to"], "to", 0, 24, false, impact, h, "the last hour");
                        if (from.HasValue && to.HasValue) args["time_of_day"] = new double[] { from.Value, to.Value };
                    }
                    else if (o["time_of_day"] is JToken timeOfDay && timeOfDay.Type != JTokenType.Null)
                    {
                        r.WrongType(timeOfDay, "time_of_day", "an object with from and to hours",
                            "\"time_of_day\": { \"from\": 20, \"to\": 4 }");
                    }

                    ReadLair(r, o, args, impact);

                    ReadPovKill(r, o, args, impact);
                    WarnWeaponClass(r, o);
                    break;
                }
                case "build_structure":
                    ReadPieces(r, o, args, impact);
                    break;
                case "harvest_node":
                    ReadGatherItems(r, o, args, impact);
                    // Exactly one of item, items or node must be set. item and node come from the
                    // parsed parameters, while items is tested on the raw field. Example: "item"
                    // plus "items" gives 2 and is reported as a conflict, and none of them gives 0
                    // and is reported as missing.
                    int named = (args.ContainsKey("item") ? 1 : 0) + (args.ContainsKey("node") ? 1 : 0);
                    JToken gatherItems = o["items"];
                    int itemsSet = gatherItems == null || gatherItems.Type == JTokenType.Null ? 0 : 1;
                    int m = named + itemsSet;
                    if (m != 1)
                        r.Add(m > 1 ? "VE_S1-010" : "VE_S1-001", o,
                            "A \"harvest_node\" objective must name exactly one of \"item\" (what the player gathers), \"items\" (several things to gather, each with its own count) or \"node\" (a resource node's prefab).",
                            impact, "Set \"item\": \"Wood\" to count wood gathered from trees and logs; \"items\": [ { \"item\": \"Wood\", \"count\": 10 }, { \"item\": \"Stone\", \"count\": 5 } ] for several; or keep only \"node\".",
                            null, m > 1 ? null : JsonPointer.Child(JsonPointer.For(o), "item"));

                    // Only reported, not an error of its own kind: a node step with "hand_in_to"
                    // keeps counting nodes.
                    if (args.ContainsKey("hand_in_to") && args.ContainsKey("node"))
                        r.Add("VE_S1-005", o["hand_in_to"],
                            "\"hand_in_to\" is for a step that gathers items; a resource node taken down cannot be handed over, so it is ignored.",
                            "The step counts each node taken down, as before.",
                            "Remove \"hand_in_to\", or gather an item instead of a node.");
                    break;
                case "protect_structure":
                {
                    // target_zdo comes from the parsed parameters, while area is tested on the raw
                    // field, because ReadArea may have returned null for an area that was written
                    // but bad.
                    bool hasTarget = args.ContainsKey("target_zdo");
                    bool hasArea = o["area"] != null && o["area"].Type != JTokenType.Null;
                    if (hasTarget == hasArea)
                        r.Add(hasTarget ? "VE_S1-010" : "VE_S1-001", o,
                            "A \"protect_structure\" objective must name exactly one of \"target_zdo\" (one object) or \"area\" (everything built there).",
                            impact, "Keep \"area\" to protect everything in a place, or \"target_zdo\" to protect one object.",
                            null, hasTarget ? null : JsonPointer.Child(JsonPointer.For(o), "area"));
                    break;
                }
                case "escort_npc":
                    ReadRoute(r, o, args, impact);
                    break;
                case "complete_jobs":
                    ReadJobsAt(r, o, args, impact);
                    break;
                case "reach_relationship":
                {
                    // Like protect_structure: exactly one of npc or place, both taken from the
                    // parsed parameters. The pointer suggests "npc" when neither is set.
                    bool npc = args.ContainsKey("npc");
                    bool place = args.ContainsKey("place");
                    if (npc == place)
                        r.Add(npc ? "VE_S1-010" : "VE_S1-001", o,
                            "A \"reach_relationship\" objective must name exactly one of \"npc\" (a person) or \"place\" (a place that keeps reputation).",
                            impact, "Keep \"npc\": \"alive:npc/hakon\" for a person, or \"place\": \"alive:landmark/fort_alpha\" for a place.",
                            null, npc ? null : JsonPointer.Child(JsonPointer.For(o), "npc"));
                    break;
                }
                case "use_any":
                {
                    // Only a count larger than the number of targets is reported. A count or
                    // targets list that is missing or of another type skips the check. Example:
                    // three targets with count 4 is reported, and count 3 passes.
                    if (!args.TryGetValue("targets", out object tv) || !(tv is List<AliveId> targets)
                        || !args.TryGetValue("count", out object cv) || !(cv is long need) || need <= targets.Count)
                        break;
                    r.Add("VE_S1-003", o["count"] ?? (JToken)o, "\"count\" is " + need.ToString(CultureInfo.InvariantCulture)
                        + ", but \"targets\" names only " + targets.Count.ToString(CultureInfo.InvariantCulture) + " and each counts once.",
                        impact, "Set \"count\" to " + targets.Count.ToString(CultureInfo.InvariantCulture) + " or less, or name more in \"targets\".");
                    break;
                }
                case "custom_manual":
                {
                    // A "flag" resolution needs a "flag" to complete it. An "admin" resolution
                    // reports a written "flag" as ignored, because only an admin completes that
                    // step.
                    string how = (string)args["resolution"];
                    if (how == "flag" && !args.ContainsKey("flag"))
                    {
                        r.Missing(o, "flag", "the flag that completes this objective");
                    }
                    else if (how == "admin" && args.ContainsKey("flag"))
                    {
                        r.Add("VE_S1-005", o["flag"],
                            "\"flag\" only applies when \"resolution\" is \"flag\", and is being ignored; an admin completes this objective.",
                            "Setting the flag would not complete the objective.",
                            "Remove \"flag\", or set \"resolution\": \"flag\".");
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// A kill objective may name a spot where its creature waits and wakes when a player comes
        /// near. The "spawn_when_near" block is checked here and carried as an objective argument.
        /// </summary>
        private static void ReadLair(FieldReader r, JObject o, Dictionary<string, object> args, string impact)
        {
            JToken t = o["spawn_when_near"];
            if (t == null || t.Type == JTokenType.Null) return;
            if (!(t is JObject lair))
            {
                r.WrongType(t, "spawn_when_near", "an object with the spot (at) and how near (within)",
                    "\"spawn_when_near\": { \"at\": \"alive:spot/barrow_mouth\", \"within\": 40 }");
                return;
            }

            r.UnknownFields(lair, LairFields, "\"spawn_when_near\"");

            // Without a "creature" of its own, the lair wakes the objective's kill target.
            string target = args.TryGetValue("target", out object named) && named is string tag ? tag : string.Empty;
            string prefab = null;
            AliveId? who = null;
            if (!(lair["creature"] is JToken creature) || creature.Type == JTokenType.Null)
            {
                if (target.StartsWith("tag:", StringComparison.Ordinal))
                {
                    r.Missing(lair, "creature",
                        "the creature that wakes at the spot (the step's target is a tag, which names many)");
                    return;
                }

                prefab = target;
                if (AliveId.TryParse(target, out AliveId id, out string reason)
                    && id.Kind == AliveIdKind.Creature) who = id;
            }
            else if (creature.Type == JTokenType.String && FieldReader.Str(creature).StartsWith("alive:", StringComparison.Ordinal))
            {
                who = r.Ref(creature, "creature", AliveIdKind.Creature, impact);
                if (!who.HasValue) return;
                prefab = who.Value.ToString();
            }
            else
            {
                prefab = r.GameName(creature, "creature", "a creature's prefab name or an ALIVE creature's id",
                    "Troll", true, lair);
                if (prefab == null) return;
            }

            // The count is taken after the creature is settled, because a creature problem already
            // returned. Only problems in the rest of the block stop it from being stored.
            int before = r.Report.ErrorCount;
            int count = r.OptionalIntInRange(lair, "count", 1, 5, 1, impact);

            // The place: a creature spot's id, or a three-number position.
            double[] at = null;
            AliveId? spotId = null;
            JToken placeToken = lair["at"];
            // A string "at" is a spot id. at then becomes an empty array, so that a spot counts as
            // a place, and spotId carries which spot. Any other non-null value is read as a point.
            if (placeToken is JToken here && here.Type == JTokenType.String)
            {
                spotId = r.Ref(here, "at", AliveIdKind.Spot, impact);
                at = spotId.HasValue ? Array.Empty<double>() : null;
            }
            else if (placeToken is JToken there && there.Type != JTokenType.Null)
            {
                at = ReadPoint(r, there, "at", impact);
            }

            if (lair["at"] == null || lair["at"].Type == JTokenType.Null)
                r.Missing(lair, "at", "the spot where the creature waits: a creature spot (alive:spot/…) or [x, y, z]");

            // Defaults and ranges: "within" 10 to 200, default MaxWaypointGap; "spread" 0 to 30,
            // default 5; "again_after_seconds" 10 to 3600, default 60; "count" 1 to 5, default 1.
            double within = Optional(r, lair, "within", 10, 200, MaxWaypointGap, impact);
            double spread = Optional(r, lair, "spread", 0, 30, 5, impact);
            int wait = r.OptionalIntInRange(lair, "again_after_seconds", 10, 3600, 60, impact);
            string message = r.OptionalText(lair, "message", 160, false);

            // The block is stored only when it read without new errors and has both a place and a
            // creature.
            if (r.Report.ErrorCount > before || at == null || prefab == null) return;
            args["spawn_when_near"] = new SpawnWhenNear(prefab, who, count, at, within, spread, wait, message, spotId);
        }

        /// <summary>
        /// A "complete_jobs" objective names the board, or every board in a place, whose jobs count.
        /// </summary>
        private static void ReadJobsAt(FieldReader r, JObject o, Dictionary<string, object> args, string impact)
        {
            // The place is stored under "jobs_at_board" or "jobs_at_place" in args, never both.
            // Every problem here is reported under VE_S2-048.
            JToken at = o["jobs_at"];
            if (at == null || at.Type == JTokenType.Null)
            {
                r.Add("VE_S2-048", o,
                    "This \"complete_jobs\" step does not say where the jobs are done.",
                    impact,
                    "Write \"jobs_at\": { \"board\": \"alive:board/fort_alpha_board\" } for one board, or \"jobs_at\": { \"place\": \"alive:landmark/fort_alpha\" } for any board in a place.",
                    null, JsonPointer.Child(JsonPointer.For(o), "jobs_at"));
                return;
            }

            if (!(at is JObject where))
            {
                r.Add("VE_S2-048", at,
                    "\"jobs_at\" must be an object that names one board or one place, but the file has "
                    + FieldReader.Describe(at) + ".",
                    impact,
                    "Write \"jobs_at\": { \"board\": \"alive:board/fort_alpha_board\" } for one board, or \"jobs_at\": { \"place\": \"alive:landmark/fort_alpha\" } for any board in a place.");
                return;
            }

            r.UnknownFields(where, JobsAtFields, "\"jobs_at\"");
            bool hasBoard = where["board"] != null && where["board"].Type != JTokenType.Null;
            bool hasPlace = where["place"] != null && where["place"].Type != JTokenType.Null;
            if (hasBoard == hasPlace)
            {
                r.Add("VE_S2-048", where,
                    hasBoard ? "\"jobs_at\" names both a board and a place. It must name exactly one." : "\"jobs_at\" names neither a board nor a place.",
                    impact,
                    "Write \"jobs_at\": { \"board\": \"alive:board/fort_alpha_board\" } for one board, or \"jobs_at\": { \"place\": \"alive:landmark/fort_alpha\" } for any board in a place.");
                return;
            }

            if (hasBoard)
            {
                AliveId? board = JobChecks.Id(r, where["board"], "board", impact, AliveIdKind.Board);
                if (board.HasValue) args["jobs_at_board"] = board.Value;
            }
            else
            {
                AliveId? place = JobChecks.Id(r, where["place"], "place", impact, AliveIdKind.Landmark);
                if (place.HasValue) args["jobs_at_place"] = place.Value;
            }
        }

        /// <summary>
        /// Unlike Radius, a value out of range falls back to the default after it is reported, so
        /// the caller always gets a number. The reported error still stops ReadLair through its
        /// error count.
        /// </summary>
        private static double Optional(FieldReader r, JObject o, string field, double min, double max, double fallback, string impact)
        {
            JToken t = o[field];
            return t == null || t.Type == JTokenType.Null
                ? fallback
                : r.NumberInRange(t, field, min, max, false, impact) ?? fallback;
        }

        /// <summary>
        /// Reads the optional "items" list of a harvest step: 1 to 8 entries, each an item prefab
        /// and a count of 1 to 9999. The list is stored in args only when no entry added an error.
        /// A shared "count" beside it is reported as ignored.
        /// </summary>
        private static void ReadGatherItems(FieldReader r, JObject o, Dictionary<string, object> args, string impact)
        {
            if (o["items"] == null || o["items"].Type == JTokenType.Null) return;

            JArray list = r.Array(o, "items", 1, 8, true, "the things to gather, each with its own count",
                "\"items\": [ { \"item\": \"Wood\", \"count\": 10 }, { \"item\": \"Stone\", \"count\": 5 } ]", impact);
            if (list == null) return;

            var pairs = new List<KeyValuePair<string, long>>();
            int before = r.Report.ErrorCount;
            foreach (JToken t in list)
            {
                if (!(t is JObject entry))
                {
                    r.WrongType(t, "items", "a list of objects with item and count", "{ \"item\": \"Wood\", \"count\": 10 }");
                    continue;
                }

                r.UnknownFields(entry, GatherFields, "an item to gather");
                string item = r.GameName(entry["item"], "item", "an item's prefab name", "Wood", true, entry);
                long? count = r.RequiredLongInRange(entry, "count", 1, 9999, "how many", impact);
                if (item == null || !count.HasValue) continue;

                // Names are compared ignoring case, so "Wood" and "wood" are the same item. The
                // first line is kept and the second is reported.
                if (pairs.Any(p => string.Equals(p.Key, item, StringComparison.OrdinalIgnoreCase)))
                    r.Add("VE_S1-009", entry["item"], "\"" + item
                        + "\" is listed twice in \"items\".",
                        "Players could not tell which of the two counts they were gathering for.",
                        "Keep one line for \"" + item + "\" and put the whole amount on it.");
                else pairs.Add(new KeyValuePair<string, long>(item, count.Value));
            }

            if (r.Report.ErrorCount > before || pairs.Count == 0) return;

            JToken shared = o["count"];
            if (shared != null && shared.Type != JTokenType.Null)
                r.Add("VE_S1-005", shared,
                    "\"count\" is not used when \"items\" gives each item its own count, and is being ignored.",
                    "Nothing changes: the step wants what \"items\" lists.",
                    "Remove \"count\".");

            args["items"] = pairs;
        }

        /// <summary>
        /// A build step names exactly one of "pieces" or "blueprint_tag". A tag must pass
        /// EnvelopeReader.IsTag. Pieces are 1 to 12 entries of a prefab and a count of 1 to 999. A
        /// bad entry is skipped after it is reported, and that error still fails the step in
        /// ReadObjective.
        /// </summary>
        private static void ReadPieces(FieldReader r, JObject o, Dictionary<string, object> args, string impact)
        {
            bool hasPieces = o["pieces"] != null && o["pieces"].Type != JTokenType.Null;
            bool hasTag = o["blueprint_tag"] != null && o["blueprint_tag"].Type != JTokenType.Null;
            if (hasPieces == hasTag)
            {
                r.Add(hasPieces ? "VE_S1-010" : "VE_S1-001", o,
                    "A \"build_structure\" objective must set exactly one of \"pieces\" or \"blueprint_tag\".", impact,
                    "List the pieces, e.g. \"pieces\": [ { \"prefab\": \"wood_floor\", \"count\": 12 } ], or name a pack tag with \"blueprint_tag\".",
                    null, hasPieces ? null : JsonPointer.Child(JsonPointer.For(o), "pieces"));
                return;
            }

            if (hasTag)
            {
                JToken t = o["blueprint_tag"];
                if (t.Type == JTokenType.String && EnvelopeReader.IsTag(FieldReader.Str(t)))
                    args["blueprint_tag"] = FieldReader.Str(t);
                else r.Add("VE_S1-004", t, "\"blueprint_tag\" must be a tag of 1 to 32 lower-case letters, digits, '_' or '-'.",
                    impact, "Use the tag exactly as the pack declares it, for example \"wooden_roof\".");
                return;
            }

            JArray list = r.Array(o, "pieces", 1, 12, true, "the pieces to build",
                "\"pieces\": [ { \"prefab\": \"wood_floor\", \"count\": 12 } ]", impact);
            if (list == null) return;

            var pairs = new List<KeyValuePair<string, long>>();
            foreach (JToken t in list)
            {
                if (!(t is JObject entry))
                {
                    r.WrongType(t, "pieces", "a list of objects with prefab and count", "{ \"prefab\": \"wood_floor\", \"count\": 12 }");
                    continue;
                }

                r.UnknownFields(entry, PieceFields, "a piece");
                string prefab = r.GameName(entry["prefab"], "prefab", "a building piece's prefab name", "wood_floor", true, entry);
                long? count = r.RequiredLongInRange(entry, "count", 1, 999, "how many", impact);
                if (prefab != null && count.HasValue) pairs.Add(new KeyValuePair<string, long>(prefab, count.Value));
            }
            args["pieces"] = pairs;
        }

        private static void ReadRoute(FieldReader r, JObject o, Dictionary<string, object> args, string impact)
        {
            // A route has 2 to 64 points and is stored only when every point reads and every
            // stretch passes. The first bad point ends the read.
            JArray list = r.Array(o, "route", 2, 64, true, "the waypoints the NPC walks, recorded by walking them",
                "\"route\": [ [412, 31, -180], [440, 33, -190] ]", impact);
            if (list == null) return;

            var points = new List<double[]>();
            for (int i = 0; i < list.Count; i++)
            {
                double[] p = ReadPoint(r, list[i], "route", impact);
                if (p == null) return;

                if (points.Count > 0)
                {
                    double[] q = points[points.Count - 1];
                    // Example: from [0, 0, 0] to [30, 20, 0], the gap is 30 m and the slope is
                    // atan(20/30), about 33.7°, which passes. To [30, 25, 0] the slope is about
                    // 39.8°, above MaxWaypointSlope, and the route is rejected.
                    double across = Math.Sqrt((p[0] - q[0]) * (p[0] - q[0]) + (p[2] - q[2]) * (p[2] - q[2]));
                    double slope = Math.Atan2(Math.Abs(p[1] - q[1]), across) * 180 / Math.PI;
                    if (across > MaxWaypointGap || slope > MaxWaypointSlope)
                    {
                        r.Add("VE_S1-003", list[i],
                            string.Format(CultureInfo.InvariantCulture,
                                "Waypoint {0} is {1:0.#} m from the one before it at a slope of {2:0}\u00B0. Waypoints must be at most {3:0} m apart and no steeper than {4:0}\u00B0.",
                                i, across, slope, MaxWaypointGap, MaxWaypointSlope),
                            "The NPC would get stuck or fall on that stretch, and the escort could not be finished.",
                            "Walk the route again and record a waypoint at least every 40 m, going round steep ground.");
                        return;
                    }
                }

                points.Add(p);
            }
            args["route"] = points;
        }

        /// <summary>
        /// Works out the step's verification from the catalog's best tier and fallback rule for the
        /// type, then applies an optional "verification" block, which may lower the tier but not
        /// claim a stronger one. Returns null on a bad block, which fails the step.
        /// </summary>
        private static Verification ReadVerification(FieldReader r, JObject o, string type, ObjectiveCatalog.TypeInfo info,
            Dictionary<string, object> args)
        {
            // A flag-resolved custom_manual step is capped at tier C, because setting a flag is
            // all the server sees.
            VerificationTier best = info.MaxTier;
            ObjectiveCatalog.Fallback offer = info.Fallback;
            if (type == "custom_manual" && (string)args["resolution"] == "flag")
                best = VerificationTier.C;
            // Whether the player stays outdoors is only known from the player's side, so such a
            // step is never better than tier B and must fall back to a claim.
            if (type == "endure_weather" && args.TryGetValue("must_be_outdoors", out object must) && (bool)must)
            {
                best = VerificationTier.B;
                offer = ObjectiveCatalog.Fallback.Mandatory;
            }

            // When the file does not say, a fallback is on for types that must have one, and for
            // discover_location.
            bool fallback = offer == ObjectiveCatalog.Fallback.Mandatory || type == "discover_location";

            JToken t = o["verification"];
            // Without a block: the best tier, the default fallback, credit radius 60, contribution
            // floor 0.25 and plausibility "normal".
            if (t == null || t.Type == JTokenType.Null)
                return new Verification(best, fallback, 60, 0.25, "normal");

            if (!(t is JObject v))
            {
                r.WrongType(t, "verification", "an object", "\"verification\": { \"tier\": \"B\", \"fallback\": \"C\" }");
                return null;
            }

            r.UnknownFields(v, VerificationFields, "\"verification\"");
            int before = r.Report.ErrorCount;

            VerificationTier tier = best;
            string tierText = r.Enum(v, "tier", Tiers, null, false, "Rewards could be claimed without the server being able to confirm the work was done.", "the verification tier");
            if (tierText != null)
            {
                tier = tierText == "A" ? VerificationTier.A : tierText == "B" ? VerificationTier.B : tierText == "C" ? VerificationTier.C : VerificationTier.Attested;
                // ATTESTED may be written only when the type's best is ATTESTED. A tier whose enum
                // value is above best is reported, except that any tier passes when best is
                // ATTESTED.
                bool notClaimed = tier != VerificationTier.Attested || best == VerificationTier.Attested;
                bool notStronger = best == VerificationTier.Attested || tier <= best;
                if (!notClaimed || !notStronger)
                    r.Add("VE_S1-003", v["tier"],
                        "A \"" + type + "\" objective" + (type == "custom_manual" ? " with this resolution" : string.Empty)
                        + " can be verified at tier " + TierWord(best) + " at best, so \"tier\": \"" + tierText
                        + "\" claims more certainty than the server has.",
                        "Rewards could be claimed without the server being able to confirm the work was done.",
                        "Set \"tier\": \"" + TierWord(best) + "\", or remove \"tier\" to use the best the type allows.");
            }

            string fallbackText = r.Enum(v, "fallback", Fallbacks, null, false, "Rewards could be claimed without the server being able to confirm the work was done.", "the fallback");
            bool allowFallback = fallback;
            if (fallbackText != null)
            {
                // "C" turns the fallback on and "none" turns it off. A type without a claim
                // fallback cannot take "C", and a type that must fall back cannot take "none".
                allowFallback = fallbackText == "C";
                if (allowFallback && offer == ObjectiveCatalog.Fallback.Unavailable)
                    r.Add("VE_S1-003", v["fallback"],
                        "A \"" + type + "\" objective has no client-claim fallback, so \"fallback\": \"C\" is not allowed.",
                        "Rewards could be claimed without the server being able to confirm the work was done.",
                        "Set \"fallback\": \"none\", or remove it.");
                else if (!allowFallback && offer == ObjectiveCatalog.Fallback.Mandatory)
                    r.Add("VE_S1-003", v["fallback"],
                        "A \"" + type + "\" objective must fall back to \"C\": the server often cannot see it happen, and \"none\" would make it impossible to finish.",
                        "Players could do the work and never get credit for it.",
                        "Set \"fallback\": \"C\", or remove it.");
            }

            // Credit radius is 0 to 120 and contribution floor 0 to 1. An out-of-range value keeps
            // its default after being reported, but the error count below still rejects the block.
            double creditRadius = 60;
            JToken rad = v["credit_radius"];
            if (rad != null && rad.Type != JTokenType.Null)
                creditRadius = r.NumberInRange(rad, "credit_radius", 0, 120, false,
                    "Rewards could be claimed without the server being able to confirm the work was done.") ?? creditRadius;

            double floor = 0.25;
            JToken floorToken = v["contribution_floor"];
            if (floorToken != null && floorToken.Type != JTokenType.Null)
                floor = r.NumberInRange(floorToken, "contribution_floor", 0, 1, false,
                    "Rewards could be claimed without the server being able to confirm the work was done.") ?? floor;

            string plausibility = r.Enum(v, "plausibility", Plausibilities, "normal", false,
                "Rewards could be claimed without the server being able to confirm the work was done.", "the plausibility level") ?? "normal";

            if (r.Report.ErrorCount > before) return null;
            return new Verification(tier, allowFallback, creditRadius, floor, plausibility);
        }

        /// <summary>
        /// ATTESTED is written in the spelling the file uses; the other tiers print their enum
        /// name.
        /// </summary>
        private static string TierWord(VerificationTier t)
        {
            return t == VerificationTier.Attested ? "ATTESTED" : t.ToString();
        }

        // VE_ECON-008: paying a quest for money earned by selling to merchants is the easiest
        // money loop to write.
        private static void CheckEconomy(FieldReader r, JObject o, string type, Dictionary<string, object> args)
        {
            // args is null when the parameters failed, so nothing is checked. The casts expect the
            // list and string values the parameters were read into.
            if (args == null) return;

            if (type == "earn_currency" && args.TryGetValue("source_filter", out object earn)
                && ((List<string>)earn).Contains("sell", StringComparer.Ordinal))
                r.Add("VE_ECON-008", o["source_filter"],
                    "This objective counts money earned by selling to merchants.",
                    "Players would be paid for being paid: sell loot, finish the quest, sell the reward. Every repeat mints more money.",
                    "Remove \"sell\" from \"source_filter\", or use \"spend_currency\" or \"trade_value\" with \"direction\": \"buy\".");

            if (type == "trade_value" && args.TryGetValue("direction", out object direction) && (string)direction == "sell")
                r.Add("VE_ECON-008", o["direction"],
                    "A \"trade_value\" objective with \"direction\": \"sell\" pays players for selling to merchants.",
                    "Players would be paid for being paid: sell loot, finish the quest, sell the reward. Every repeat mints more money.",
                    "Set \"direction\" to \"buy\", \"barter\" or \"any\".");
        }

        /// <summary>
        /// Reads the optional "groups": 1 to 8 groups, each with a unique slug id, a mode, and
        /// members naming objectives or other groups. An absent field gives an empty list, and any
        /// problem gives null. Nesting and loops are checked afterwards in CheckGroupShape.
        /// </summary>
        private static List<ObjectiveGroup> ReadGroups(FieldReader r, JObject root, List<Objective> objectives)
        {
            var list = new List<ObjectiveGroup>();
            if (root["groups"] == null || root["groups"].Type == JTokenType.Null) return list;

            JArray arr = r.Array(root, "groups", 1, 8, false, "objective groups",
                "\"groups\": [ { \"group_id\": \"intro\", \"mode\": \"sequence\", \"members\": [\"find_wreck\"] } ]",
                "The quest's steps would unlock in the wrong order, or the quest could never be finished.");
            if (arr == null) return null;

            var objectiveIds = objectives.Select(x => x.ObjectiveId).ToList();
            // Group ids are collected from the raw list first, so members and "requires_group" may
            // name a group written later in the file.
            var groupIds = arr.OfType<JObject>().Select(g => g["group_id"]).Where(g => g != null && g.Type == JTokenType.String).Select(g => FieldReader.Str(g)).ToList();
            var seenGroups = new HashSet<string>(StringComparer.Ordinal);
            var members = new HashSet<string>(StringComparer.Ordinal);
            var raw = new List<JObject>();
            bool ok = true;

            foreach (JToken t in arr)
            {
                if (!(t is JObject g))
                {
                    r.WrongType(t, "groups", "a list of group objects", "{ \"group_id\": \"intro\", \"mode\": \"sequence\", \"members\": [\"find_wreck\"] }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(g, GroupFields, "a group");
                int before = r.Report.ErrorCount;
                string groupId = r.RequiredString(g, "group_id", "a name for the group");
                // A group_id must be a slug, must not equal an objective_id, and must not repeat
                // an earlier group's. The rule that failed picks the code: a bad slug is
                // VE_S1-004, and a clash is VE_S1-009.
                if (groupId != null && (!IsSlug(groupId, 48) || objectiveIds.Contains(groupId, StringComparer.Ordinal) || !seenGroups.Add(groupId)))
                {
                    r.Add(IsSlug(groupId, 48) ? "VE_S1-009" : "VE_S1-004", g["group_id"],
                        IsSlug(groupId, 48) ? "The group_id \"" + groupId
                            + "\" is already used by another group or objective in this quest."
                        : "The group_id \"" + FieldReader.Clip(groupId) + "\" is not usable. It must be 1 to 48 lower-case letters, digits or '_'.",
                        "The quest's steps would unlock in the wrong order, or the quest could never be finished.",
                        "Give the group its own name, e.g. \"" + ShopReader.SuggestEntryId(groupId) + "_group\".");
                    groupId = null;
                }

                string mode = r.Enum(g, "mode", GroupModes, null, true,
                    "The quest's steps would unlock in the wrong order, or the quest could never be finished.",
                    "the group mode (all_of, any_of or sequence)");
                bool isOptional = r.OptionalBool(g, "optional", false);
                JArray arrMembers = r.Array(g, "members", 1, MaxObjectives, true, "the objectives in the group",
                    "\"members\": [\"find_wreck\", \"clear_camp\"]",
                    "The quest's steps would unlock in the wrong order, or the quest could never be finished.");
                var memberIds = new List<string>();
                if (arrMembers != null)
                {
                    foreach (JToken tm in arrMembers)
                    {
                        string id = tm.Type == JTokenType.String ? FieldReader.Str(tm) : null;
                        if (id == null)
                        {
                            r.WrongType(tm, "members", "a list of objective_id or group_id names",
                                "\"members\": [\"find_wreck\"]");
                            continue;
                        }

                        // Each member must be an objective or a group of this quest, and may
                        // belong to only one group. The first group to name it keeps it.
                        var known = objectiveIds.Concat(groupIds).ToList();
                        if (!known.Contains(id, StringComparer.Ordinal))
                        {
                            string guess = Suggest.Nearest(id, known);
                            r.Add("VE_S2-004", tm,
                                "\"members\" names \"" + FieldReader.Clip(id) + "\", which is neither an objective nor a group in this quest."
                                + (guess == null ? string.Empty : " Did you mean \"" + guess + "\"?"),
                                "The quest's steps would unlock in the wrong order, or the quest could never be finished.",
                                guess == null ? "Use an objective_id from \"objectives\" or a group_id from \"groups\"." : "Change it to \"" + guess + "\".", guess);
                        }
                        else if (!members.Add(id))
                            r.Add("VE_S1-009", tm, "\"" + id + "\" is a member of more than one group.",
                                "Completing it would count in two places, and the quest's steps would unlock unpredictably.",
                                "Keep \"" + id + "\" in one group only.");
                        else memberIds.Add(id);
                    }
                }

                // "required" counts against the members this group actually has.
                int require = memberIds.Count;
                // Only an any_of group reads "required": 0 up to its number of members, by default
                // 1, or 0 when it has none. Example: three members and no "required" gives 1.
                // Other modes require all members, and a written "required" is reported as
                // ignored.
                if (mode == "any_of")
                    require = r.OptionalIntInRange(g, "required", 0, Math.Max(memberIds.Count, 0),
                        Math.Min(1, memberIds.Count),
                        "The quest's steps would unlock in the wrong order, or the quest could never be finished.");
                else if (g["required"] != null)
                    r.Add("VE_S1-005", g["required"],
                        "\"required\" only applies to an any_of group, and is being ignored.",
                        "Every member of this group is required.",
                        "Remove \"required\", or set \"mode\": \"any_of\".");

                // A "requires_group" that is not a string is read as absent. One that names no
                // group is reported and dropped.
                string requiresGroup = g["requires_group"] is JToken needToken && needToken.Type == JTokenType.String ? FieldReader.Str(needToken) : null;
                if (requiresGroup != null && !groupIds.Contains(requiresGroup, StringComparer.Ordinal))
                {
                    r.Add("VE_S2-004", g["requires_group"], "\"requires_group\" names \""
                        + FieldReader.Clip(requiresGroup) + "\", which is not a group in this quest.",
                        "The quest's steps would unlock in the wrong order, or the quest could never be finished.",
                        "Use the group_id of another group in \"groups\".");
                    requiresGroup = null;
                }

                if (r.Report.ErrorCount > before || groupId == null || mode == null) ok = false;
                else
                {
                    // raw is kept in step with list, so raw[i] is the JSON of groups[i] when
                    // CheckGroupShape points at a field.
                    raw.Add(g);
                    list.Add(new ObjectiveGroup(groupId, mode, require, isOptional, memberIds, requiresGroup));
                }
            }

            if (!ok) return null;
            if (!CheckGroupShape(r, root, list, raw)) return null;

            return list;
        }

        /// <summary>
        /// A group inside a group may contain only objectives, and "requires_group" never points
        /// around in a circle, which would leave every group in it locked for every player.
        /// </summary>
        private static bool CheckGroupShape(FieldReader r, JObject root, List<ObjectiveGroup> groups, List<JObject> raw)
        {
            // A member's groups are looked up by id. The test also catches a group that lists
            // itself.
            var byId = groups.ToDictionary(g => g.GroupId, g => g, StringComparer.Ordinal);
            bool ok = true;

            for (int i = 0; i < groups.Count; i++)
            {
                // Groups nest one level only.
                foreach (string member in groups[i].Members.Where(byId.ContainsKey))
                {
                    // Example: outer contains inner, and inner contains only steps, which passes.
                    // If inner also contains deeper, outer is reported.
                    if (byId[member].Members.Any(byId.ContainsKey) || member == groups[i].GroupId)
                    {
                        r.Add("VE_S1-003", raw[i]["members"], "The group \"" + groups[i].GroupId
                            + "\" contains \"" + member + "\", which itself contains groups. Groups nest one level only.",
                            "Nobody, including you, could tell from the quest log what the player has to do.",
                            "Flatten the groups so that a group inside a group contains only objectives.");
                        ok = false;
                    }
                }
            }

            // Each group follows its "requires_group" chain; a loop is reported once, from the
            // group with the smallest group_id on it.
            foreach (ObjectiveGroup start in groups)
            {
                // Each group follows its chain of "requires_group" until the chain ends or returns
                // to a group already on the path.
                var path = new List<string> { start.GroupId };
                var current = start;
                while (current.RequiresGroup != null && byId.TryGetValue(current.RequiresGroup, out ObjectiveGroup next))
                {
                    if (path.Contains(next.GroupId, StringComparer.Ordinal))
                    {
                        // Only a loop that comes back to the start is reported, and only from the
                        // group with the smallest id on it. Example: a requires b and b requires
                        // a. From a, the path a, b returns to a, and a is smallest, so it is
                        // reported as a → b → a. From b, the loop is found again but a is smaller,
                        // so it is skipped.
                        if (next.GroupId != start.GroupId) break;
                        if (!path.All(p => string.CompareOrdinal(start.GroupId, p) <= 0)) break;
                        r.Add("VE_S2-006", raw[groups.IndexOf(start)]["requires_group"],
                            "These groups require each other in a loop: " + string.Join(" → ", path) + " → " + start.GroupId + ".",
                            "None of them could ever unlock, so the quest could never be finished.",
                            "Remove \"requires_group\" from one of them.");
                        ok = false;
                        break;
                    }

                    path.Add(next.GroupId);
                    current = next;
                }
            }

            return ok;
        }

        /// <summary>
        /// An absent "after" gives an empty list unless required, as it is for endings. A written
        /// one must hold 1 to MaxObjectives slug strings. One bad entry makes the whole list null.
        /// Repeats are kept once, so ["a", "a"] reads as ["a"].
        /// </summary>
        private static List<string> ReadAfter(FieldReader r, JObject o, bool required)
        {
            JToken t = o["after"];
            if ((t == null || t.Type == JTokenType.Null) && !required) return new List<string>();
            JArray arr = r.Array(o, "after", 1, MaxObjectives, required, "the steps it comes after",
                "\"after\": [\"clear_camp\"]", PathImpact);
            if (arr == null) return null;

            var list = new List<string>();
            foreach (JToken token in arr)
            {
                if (token.Type != JTokenType.String || !IsSlug(FieldReader.Str(token), 48))
                {
                    r.WrongType(token, "after", "a list of objective_id names", "\"after\": [\"clear_camp\"]");
                    return null;
                }

                string id = FieldReader.Str(token);
                if (!list.Contains(id, StringComparer.Ordinal)) list.Add(id);
            }
            return list;
        }

        /// <summary>
        /// True only for "any". An absent mode, "all" or a bad value give false, and a bad value is
        /// also reported. "any" with fewer than two steps in "after" is reported as having no
        /// effect.
        /// </summary>
        private static bool ReadAfterMode(FieldReader r, JObject o, List<string> after)
        {
            JToken mode = o["after_mode"];
            if (mode == null || mode.Type == JTokenType.Null) return false;

            string chosen = r.EnumValue(mode, "after_mode", AfterModes, PathImpact);
            if (chosen == "any" && after != null && after.Count < 2)
                r.Add("VE_S1-005", mode,
                    "\"after_mode\": \"any\" only matters when \"after\" names two steps or more, and is being ignored.",
                    "It comes after its one step either way.",
                    "Remove \"after_mode\", or add the other steps it can come after to \"after\".");

            return chosen == "any";
        }

        /// <summary>
        /// Reads the optional "endings": 1 to MaxEndings, each with a slug id unique among steps
        /// and endings, a title, a required "after", and its own rewards, turn-in NPC and talk. An
        /// absent field gives an empty list, and any problem gives null. rewards are the quest's
        /// own, used to find clashes.
        /// </summary>
        private static List<QuestEnding> ReadEndings(FieldReader r, JObject root, List<Objective> objectives,
            QuestRewards rewards)
        {
            var list = new List<QuestEnding>();
            if (root["endings"] == null || root["endings"].Type == JTokenType.Null) return list;

            JArray arr = r.Array(root, "endings", 1, MaxEndings, false, "the ways the quest can end",
                "\"endings\": [ { \"ending_id\": \"mended\", \"title\": \"The fence is mended\", \"after\": [\"bring_scraps\"] } ]",
                "The quest could never end, or would pay and say the wrong thing when it does.");
            if (arr == null) return null;

            // Ending ids share a namespace with step ids, so an ending cannot reuse a step's id.
            var stepIds = new HashSet<string>(objectives.Select(o => o.ObjectiveId), StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            bool ok = true;

            foreach (JToken token in arr)
            {
                if (!(token is JObject e))
                {
                    r.WrongType(token, "endings", "a list of ending objects",
                        "{ \"ending_id\": \"mended\", \"title\": \"The fence is mended\", \"after\": [\"bring_scraps\"] }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(e, EndingFields, "an ending");
                int errorsBefore = r.Report.ErrorCount;
                string endingId = r.RequiredString(e, "ending_id", "a stable name for this ending");
                if (endingId != null && !IsSlug(endingId, 48))
                {
                    r.Add("VE_S1-004", e["ending_id"], "The ending_id \"" + FieldReader.Clip(endingId)
                        + "\" is not usable. It must be 1 to 48 lower-case letters, digits or '_'.",
                        "The quest could never end, or would pay and say the wrong thing when it does.",
                        "Set \"ending_id\": \"" + ShopReader.SuggestEntryId(endingId) + "\".");
                    endingId = null;
                }
                else if (endingId != null && (stepIds.Contains(endingId) || !seen.Add(endingId)))
                {
                    r.Add("VE_S1-009", e["ending_id"], "The ending_id \"" + endingId
                        + "\" is already used by a step or another ending of this quest.",
                        "Conditions that ask how the quest ended could not tell them apart.",
                        "Rename it, e.g. \"" + endingId + "_end\".");
                    endingId = null;
                }

                string title = r.RequiredText(e, "title", 250, false, "the ending's name, which the journal shows");
                string journal = r.OptionalText(e, "journal", 500, true) ?? string.Empty;
                List<string> after = ReadAfter(r, e, true);
                bool anyOf = ReadAfterMode(r, e, after);
                QuestRewards endRewards = ReadRewards(r, e, "rewards", RewardFields);
                AliveId? turnIn = r.Ref(e["turn_in_npc"], "turn_in_npc", AliveIdKind.Npc,
                    "A player who reached this ending would have nobody to hand the quest to.");
                TurnInTalk talk = ReadTurnInTalk(r, e);

                // Choice items may be offered by the quest rewards or by an ending, not both.
                if (endRewards != null && endRewards.ChoiceItems.Count > 0 && rewards.ChoiceItems.Count > 0)
                    r.Add("VE_S1-010", e["rewards"]?["choice_items"],
                        "Both the quest's \"rewards\" and the ending \"" + (endingId ?? "?") + "\" offer a choice of items.",
                        "The player can be offered one choice when the quest ends, so one of them would never be offered.",
                        "Keep \"choice_items\" in the quest's \"rewards\" or in the endings', not both.");

                // Each ending table whose table_id also appears in the quest's own tables is
                // reported once.
                if (endRewards != null)
                    foreach (RewardTable table in endRewards.Tables.Where(x => rewards.Tables.Any(q =>
                        string.Equals(q.TableId, x.TableId, StringComparison.Ordinal))))
                        r.Add("VE_S1-009", e["rewards"]?["tables"],
                            "The ending \"" + (endingId ?? "?") + "\" has a reward table \"" + table.TableId
                            + "\", and so has the quest's own \"rewards\".",
                            "The two would share their rolls and pity counts.",
                            "Give the ending's table its own table_id, e.g. \"" + table.TableId + "_" + (endingId ?? "end") + "\".");

                if (r.Report.ErrorCount > errorsBefore || endingId == null || title == null || after == null
                    || endRewards == null) ok = false;
                else list.Add(new QuestEnding(endingId, title, after, anyOf, journal, endRewards, turnIn) { TurnInTalk = talk });
            }

            return ok ? list : null;
        }

        /// <summary>
        /// Runs only for a quest whose steps form a map (endings, or steps with "after"). Groups
        /// conflict with such a map, and so does the "sequential" objective mode, although
        /// "parallel" is allowed. With endings, the quest's own turn-in NPC is reported as ignored
        /// and cleared.
        /// </summary>
        private static void CheckMapShape(FieldReader r, JObject root, bool hasGroups, ref AliveId? turnIn)
        {
            if (hasGroups)
                r.Add("VE_S1-010", root["groups"],
                    "This quest opens steps with \"after\" or has \"endings\", and it also has \"groups\".",
                    PathImpact,
                    "Remove \"groups\" and give each step an \"after\" naming the steps that come before it.");

            JToken legacy = root["objective_mode"];
            if (legacy != null && legacy.Type == JTokenType.String && FieldReader.Str(legacy) == "sequential")
                r.Add("VE_S1-010", legacy,
                    "This quest opens steps with \"after\" or has \"endings\", and it also sets \"objective_mode\": \"sequential\".",
                    PathImpact,
                    "Remove \"objective_mode\"; \"after\" says which step comes after which.");

            var endings = root["endings"] as JArray;
            if (endings != null && endings.Count > 0)
            {
                JToken handIn = root["turn_in_npc"];
                if (handIn != null && handIn.Type != JTokenType.Null)
                    r.Add("VE_S1-005", handIn,
                        "This quest has endings, and each ending says who it is handed in to, so \"turn_in_npc\" is being ignored.",
                        "The quest is handed in where its ending says, or ends at once.",
                        "Remove \"turn_in_npc\", and set \"turn_in_npc\" on each ending that is handed in.");
                // This also clears an NPC that Read copied from giver_npc, so with endings the
                // quest is handed in only where each ending says.
                turnIn = null;
            }
        }

        /// <summary>
        /// Checks every step's and every ending's "after" against the known ids, then looks for
        /// loops among steps. Raw objects are matched to parsed ones by position, for pointing at
        /// the right "after" field.
        /// </summary>
        private static void CheckPaths(FieldReader r, JObject root, List<Objective> objectives,
            List<QuestEnding> endings)
        {
            JArray objectsRaw = root["objectives"] as JArray;
            var mentionedBy = objectsRaw == null
                ? new List<JObject>()
                : objectsRaw.OfType<JObject>().ToList();

            JArray endsRaw = root["endings"] as JArray;
            var endingsRaw = endsRaw == null
                ? new List<JObject>()
                : endsRaw.OfType<JObject>().ToList();

            var ids = objectives.Select(o => o.ObjectiveId).ToList();
            var endingIds = endings.Select(e => e.EndingId).ToList();

            for (int i = 0; i < objectives.Count; i++)
                CheckAfter(r, i < mentionedBy.Count ? mentionedBy[i]["after"] : root["objectives"],
                    "The step \"" + objectives[i].ObjectiveId + "\"", objectives[i].After, objectives[i].ObjectiveId,
                    ids, endingIds);

            // Endings pass an empty string as self. Every step id is at least one character, so
            // the self check never matches for an ending.
            for (int i = 0; i < endings.Count; i++)
                CheckAfter(r, i < endingsRaw.Count ? endingsRaw[i]["after"] : root["endings"],
                    "The ending \"" + endings[i].EndingId + "\"", endings[i].After, string.Empty,
                    ids, endingIds);

            var byId = objectives.ToDictionary(o => o.ObjectiveId, o => o, StringComparer.Ordinal);
            var reported = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < objectives.Count; i++)
            {
                List<string> loop = Loop(objectives[i].ObjectiveId, byId);
                // A loop is reported once, from the first step on it in file order. Every id on it
                // is remembered, so the other steps of the same loop are skipped.
                if (loop == null || loop.Any(reported.Contains)) continue;

                foreach (string id in loop) reported.Add(id);
                r.Add("VE_S2-006", i < mentionedBy.Count ? mentionedBy[i]["after"] : root["objectives"],
                    "These steps come after each other in a loop: " + string.Join(" → ", loop)
                    + " → " + loop[0] + ".",
                    "None of them could ever open, so the quest could never be finished.",
                    "Remove one of them from another's \"after\".");
            }
        }

        /// <summary>
        /// Each name is checked in turn: the step itself, then an ending's id, then an id that is
        /// not a step. An unknown id gets the nearest known step id as a suggestion when
        /// Suggest.Nearest finds one.
        /// </summary>
        private static void CheckAfter(FieldReader r, JToken at, string who, IReadOnlyList<string> after,
            string self, List<string> objectiveIds, List<string> endingIds)
        {
            foreach (string id in after)
            {
                if (string.Equals(id, self, StringComparison.Ordinal))
                    r.Add("VE_S2-006", at, who + " comes after itself.",
                        "It could never open, so the quest could never be finished.",
                        "Remove \"" + self + "\" from its \"after\".");
                else if (endingIds.Contains(id, StringComparer.Ordinal))
                    r.Add("VE_S2-004", at, who + " comes after \"" + id
                        + "\", which is an ending. Nothing comes after an ending: it ends the quest.",
                        PathImpact, "Name steps in \"after\", never endings.");
                else if (!objectiveIds.Contains(id, StringComparer.Ordinal))
                {
                    string guess = Suggest.Nearest(id, objectiveIds);
                    r.Add("VE_S2-004", at, who + " comes after \"" + FieldReader.Clip(id)
                        + "\", which is not a step of this quest." + (guess == null ? string.Empty : " Did you mean \"" + guess + "\"?"),
                        PathImpact, guess == null ? "Use an objective_id from \"objectives\"." : "Change it to \"" + guess + "\".", guess);
                }
            }
        }

        /// <summary>
        /// Returns the ids on a loop that starts and ends at start, in the order they are followed
        /// through "after", or null when there is none. The path is built depth first and trimmed
        /// on the way back, so it holds exactly the loop when found. Example: a after b and b after
        /// a gives [a, b].
        /// </summary>
        private static List<string> Loop(string start, Dictionary<string, Objective> byId)
        {
            var path = new List<string>();

            bool Walk(string id, int depth)
            {
                // The depth bound stops the walk past 17 levels. A step already on the path, other
                // than start, ends that branch, so loops that do not pass through start are left
                // for their own start.
                if (depth > 17 || !byId.TryGetValue(id, out Objective objective)) return false;
                if (path.Count > 0 && string.Equals(id, start, StringComparison.Ordinal)) return true;
                if (path.Contains(id, StringComparer.Ordinal)) return false;

                path.Add(id);
                foreach (string next in objective.After) if (Walk(next, depth + 1)) return true;
                path.RemoveAt(path.Count - 1);
                return false;
            }

            return Walk(start, 0) ? path : null;
        }

        /// <summary>
        /// Reads a kill step's optional "pov" block into Args under the Pov*Arg keys. A rarity must
        /// come from PovTerms.RaritiesAbove, and a modifier must pass PovTerms.IsId. A block that
        /// sets none of the three is reported as asking for nothing.
        /// </summary>
        private static void ReadPovKill(FieldReader r, JObject o, Dictionary<string, object> args, string impact)
        {
            JToken token = o["pov"];
            if (token == null || token.Type == JTokenType.Null) return;

            JObject pov = r.OptionalObject(o, "pov",
                "\"pov\": { \"rarity_at_least\": \"rare\", \"modifier\": \"burning\" }");
            if (pov == null) return;

            r.UnknownFields(pov, PovKillFields, "\"pov\"");
            string rarity = r.Enum(pov, "rarity_at_least", PovTerms.RaritiesAbove, null, false, impact,
                "the least rarity Path of Valheiman gave it");
            if (rarity != null) args[PovRarityArg] = rarity;

            string modifier = r.OptionalText(pov, "modifier", 48, false);
            if (modifier != null)
            {
                if (PovTerms.IsId(modifier)) args[PovModifierArg] = modifier;
                else r.Add("VE_S1-002", pov["modifier"],
                    "\"modifier\" must be one of Path of Valheiman's modifier ids, such as \"burning\" or \"swift\".",
                    impact, "Pick the modifier from the list the editor shows, or write its id in lower case.");
            }

            // Only true is stored; false and absent leave the key out.
            if (r.OptionalBool(pov, PovBossArg, false)) args[PovBossArg] = true;

            if (!args.ContainsKey(PovRarityArg) && !args.ContainsKey(PovModifierArg) && !args.ContainsKey(PovBossArg))
                r.Add("VE_S1-014", token, "This step's \"pov\" block asks for nothing.",
                    "Any of the creature counts, as if the block were not there.",
                    "Set \"rarity_at_least\", \"modifier\" or \"pov_boss\", or remove \"pov\".");
        }

        /// <summary>
        /// Reads the optional "pov_xp" list of 0 to 8 entries. An absent field gives an empty list.
        /// Any bad entry gives null, which rejects the rewards.
        /// </summary>
        private static List<PovXp> ReadPovXp(FieldReader r, JObject o, string impact)
        {
            var list = new List<PovXp>();
            if (o["pov_xp"] == null || o["pov_xp"].Type == JTokenType.Null) return list;

            JArray arr = r.Array(o, "pov_xp", 0, 8, false, "Path of Valheiman experience",
                "\"pov_xp\": [ { \"kind\": \"Combat\", \"amount\": 500 } ]", impact);
            if (arr == null) return null;

            bool ok = true;
            foreach (JToken token in arr)
            {
                PovXp entry = PovXpEntry(r, token, impact);
                if (entry == null) ok = false; else list.Add(entry);
            }

            return ok ? list : null;
        }

        /// <summary>
        /// An entry names exactly one of "kind" or "profession". A kind must be in
        /// PovTerms.XpKinds, and a profession must be an id under PovTerms.IsId. The amount is 1 to
        /// 5000. The unused one of kind and profession is stored as an empty string.
        /// </summary>
        private static PovXp PovXpEntry(FieldReader r, JToken t, string impact)
        {
            if (!(t is JObject o))
            {
                r.WrongType(t, "pov_xp", "an object with a kind or a profession, and an amount",
                    "{ \"kind\": \"Combat\", \"amount\": 500 }");
                return null;
            }

            r.UnknownFields(o, PovXpFields, "a \"pov_xp\" entry");
            bool hasKind = o["kind"] != null && o["kind"].Type != JTokenType.Null;
            bool hasProfession = o["profession"] != null && o["profession"].Type != JTokenType.Null;
            if (hasKind == hasProfession)
            {
                r.Add(hasKind ? "VE_S1-010" : "VE_S1-001", o,
                    hasKind ? "A \"pov_xp\" entry names both a \"kind\" and a \"profession\"."
                    : "A \"pov_xp\" entry names neither a \"kind\" nor a \"profession\".",
                    impact, "Use \"kind\" (Combat, Kills, Crafting, Gathering, Mining, Building, Travel or Map) for tree experience, or \"profession\" for a profession's.");
                return null;
            }

            string kind = hasKind ? r.Enum(o, "kind", PovTerms.XpKinds, null, true, impact, "the kind of tree experience") : null;
            string profession = hasProfession ? r.OptionalText(o, "profession", 48, false) : null;
            if (hasProfession && profession != null && !PovTerms.IsId(profession))
            {
                r.Add("VE_S1-002", o["profession"],
                    "\"profession\" must be one of Path of Valheiman's profession ids, such as \"smith\".",
                    impact, "Pick the profession from the list the editor shows, or write its id in lower case.");
                return null;
            }

            long? amount = r.RequiredLongInRange(o, "amount", 1, 5000, "how much experience", impact);
            if (!amount.HasValue || (hasKind && kind == null) || (hasProfession && profession == null)) return null;

            return new PovXp { Kind = kind ?? string.Empty, Profession = profession ?? string.Empty, Amount = (int)amount.Value };
        }

        /// <summary>
        /// Reports any written "weapon_class" and keeps nothing from it.
        /// </summary>
        private static void WarnWeaponClass(FieldReader r, JObject o)
        {
            JToken token = o["weapon_class"];
            if (token == null || token.Type == JTokenType.Null) return;

            r.Add("VE_S1-014", token,
                "\"weapon_class\" is not checked: which weapon landed the killing blow is decided in the player's own game, and the server does not take it on trust.",
                "Any kill of the creature counts, whatever the weapon.",
                "Remove \"weapon_class\", or say in the step's description which weapon is wanted, for the story's sake.");
        }

        /// <summary>
        /// Reads a rewards-shaped block under field; allowed lists which parts may appear there, as
        /// for "penalty". Returns an empty QuestRewards when the field is absent, and null when it
        /// is not an object or any part failed. Each part is read even after another fails, so all
        /// problems are reported together.
        /// </summary>
        private static QuestRewards ReadRewards(FieldReader r, JObject root, string field, string[] allowed)
        {
            // The empty rewards use the "mail" overflow policy, the same default as a written
            // block without "overflow_policy".
            var nothing = new QuestRewards(Array.Empty<KeyValuePair<AliveId, long>>(), Array.Empty<RewardItem>(),
                Array.Empty<RewardItem>(), Array.Empty<KeyValuePair<string, long>>(), Array.Empty<AliveId>(),
                Array.Empty<KeyValuePair<AliveId, long>>(), Array.Empty<KeyValuePair<AliveId, long>>(),
                Array.Empty<AliveId>(), Array.Empty<KeyValuePair<AliveId, string>>(), "mail", Array.Empty<RewardTable>());
            JObject o = r.OptionalObject(root, field, "\"rewards\": { \"items\": [ { \"prefab\": \"ArrowFire\", \"count\": 20 } ] }");
            // OptionalObject has already reported a non-object. This order makes an absent field
            // give the empty rewards and a wrongly typed one give null.
            if (root[field] == null || root[field].Type == JTokenType.Null) return nothing;
            if (o == null) return null;

            r.UnknownFields(o, allowed, "\"" + field + "\"");
            int before = r.Report.ErrorCount;
            const string impact = "The player would be paid something other than what you meant, or nothing.";

            // Up to 8 currency lines, each a currency reference and an amount of 1 to
            // 1000000000000. PairsCore rejects a currency named twice.
            List<KeyValuePair<AliveId, object>> currency = Pairs<AliveId>(r, o, "currency", CurrencyAmountFields, 8, impact,
                x => r.Ref(x["currency"], "currency", AliveIdKind.Currency, impact, x, null),
                x => r.RequiredLongInRange(x, "amount", 1, 1000000000000, "the amount", impact));
            // Items take up to MaxObjectives lines and may carry a variant. Choice items take up
            // to 6 and may not; one choice item only is reported, since a choice needs two.
            List<RewardItem> items = Items(r, o, "items", ItemFields, MaxObjectives, impact, true);
            List<RewardItem> choices = Items(r, o, "choice_items", ChoiceFields, 6, impact, false);
            if (choices != null && choices.Count == 1)
                r.Add("VE_S2-033", o["choice_items"], "\"choice_items\" has one entry. A choice needs at least two.",
                    "The player would be shown a \"choose your reward\" screen with a single button, which reads as a broken UI.",
                    "Add a second option, or move the item into \"items\" so it is granted directly.");

            // Up to 8 skill lines; the skill must be in ObjectiveCatalog.Skills and the amount is
            // 1 to 100000.
            List<KeyValuePair<string, object>> xp = Pairs(r, o, "xp", XpFields, 8, impact,
                x =>
                {
                    JToken skill = x["skill"];
                    return skill == null
                        ? Missing<string>(r, x, "skill", "which skill")
                        : r.EnumValue(skill, "skill", ObjectiveCatalog.Skills, impact);
                },
                x => r.RequiredLongInRange(x, "amount", 1, 100000, "the amount of experience", impact));
            List<AliveId> flagsSet = r.RefList(o, "flags_set", AliveIdKind.Flag, MaxObjectives, impact);
            List<AliveId> flagsCleared = r.RefList(o, "flags_cleared", AliveIdKind.Flag, MaxObjectives, impact);
            // A flag both set and cleared by the same rewards is reported once for each such flag.
            foreach (AliveId both in flagsSet.Intersect(flagsCleared).ToList())
                r.Add("VE_S1-010", o["flags_cleared"], "\"" + both + "\" is both added and removed by the same pay.",
                    "The player would end up without it, which is probably not what you meant.",
                    "Take it out of one of the two lists.");

            // Counters change by -1000000 to 1000000, and relationship lines by -200 to 200. A
            // relationship line names an NPC or a place through RelationshipWith.
            List<KeyValuePair<AliveId, object>> counters = Pairs<AliveId>(r, o, "counters", CounterFields, MaxObjectives, impact,
                x => r.Ref(x["counter"], "counter", AliveIdKind.Counter, impact, x, null),
                x => r.RequiredLongInRange(x, "delta", -1000000, 1000000, "the change", impact));
            List<KeyValuePair<AliveId, object>> relationship = Pairs<AliveId>(r, o, "relationship", RelationshipFields, 8, impact,
                x => RelationshipWith(r, x, impact),
                x => r.RequiredLongInRange(x, "delta", -200, 200, "the change", impact));
            List<AliveId> unlockQuests = r.RefList(o, "unlock_quests", AliveIdKind.Quest, MaxObjectives, impact);
            // Each shop unlock names a shop and an entry_id that passes ShopReader.IsEntryId;
            // BadEntryId explains a bad one.
            List<KeyValuePair<AliveId, object>> unlockEntries = Pairs<AliveId>(r, o, "unlock_shop_entries", UnlockEntryFields, MaxObjectives, impact,
                x => r.Ref(x["shop"], "shop", AliveIdKind.Shop, impact, x, null),
                x =>
                {
                    JToken entry = x["entry_id"];
                    return entry == null || entry.Type != JTokenType.String || !ShopReader.IsEntryId(FieldReader.Str(entry))
                        ? BadEntryId(r, x, impact)
                        : FieldReader.Str(entry);
                });
            string overflow = r.Enum(o, "overflow_policy", Overflow, "mail", false, impact, "the overflow policy") ?? "mail";
            List<RewardTable> tables = ReadTables(r, o, impact);
            List<PovXp> povXp = ReadPovXp(r, o, impact);

            // A missing part is null only after a problem was reported. flagsSet, flagsCleared and
            // unlockQuests are not in this list; they are covered by the error count.
            if (r.Report.ErrorCount > before || currency == null || items == null || choices == null || xp == null
                || counters == null || relationship == null || unlockEntries == null || tables == null || povXp == null)
                return null;

            // The value functions return boxed long? values. A boxed nullable that has a value is
            // a boxed long, so the cast to long unboxes it.
            List<KeyValuePair<AliveId, long>> Amounts(List<KeyValuePair<AliveId, object>> pairs) =>
                pairs.Select(p => new KeyValuePair<AliveId, long>(p.Key, (long)p.Value)).ToList();

            return new QuestRewards(Amounts(currency), items, choices,
                xp.Select(p => new KeyValuePair<string, long>(p.Key, (long)p.Value)).ToList(), flagsSet,
                Amounts(counters), Amounts(relationship), unlockQuests,
                unlockEntries.Select(p => new KeyValuePair<AliveId, string>(p.Key, (string)p.Value)).ToList(),
                overflow, tables) { FlagsCleared = flagsCleared, PovXp = povXp };
        }

        /// <summary>
        /// A reputation line names exactly one of an NPC or a place, read as an Npc or Landmark
        /// reference. Returns null after reporting when it names both or neither.
        /// </summary>
        internal static AliveId? RelationshipWith(FieldReader r, JObject line, string impact)
        {
            bool hasNpc = line["npc"] != null && line["npc"].Type != JTokenType.Null;
            bool hasPlace = line["place"] != null && line["place"].Type != JTokenType.Null;
            if (hasNpc == hasPlace)
            {
                r.Add("VE_S2-048", line,
                    hasNpc ? "This reputation line names both an NPC and a place." : "This reputation line names neither an NPC nor a place.",
                    impact,
                    "Keep exactly one of them: \"npc\": \"alive:npc/hakon\" for a person, or \"place\": \"alive:landmark/fort_alpha\" for a place.");
                return null;
            }

            return hasNpc
                ? r.Ref(line["npc"], "npc", AliveIdKind.Npc, impact)
                : r.Ref(line["place"], "place", AliveIdKind.Landmark, impact);
        }

        /// <summary>
        /// Reports the field missing and returns null, so it fits where a key function must return
        /// a value.
        /// </summary>
        private static T Missing<T>(FieldReader r, JObject o, string field, string purpose) where T : class
        {
            r.Missing(o, field, purpose);
            return null;
        }

        private static string BadEntryId(FieldReader r, JObject x, string impact)
        {
            // A field that is not there at all is reported as missing. A written value that is
            // JSON null, not a string, or not an entry id is reported as unusable.
            if (x["entry_id"] == null)
            {
                r.Missing(x, "entry_id", "which line of the shop to unlock");
                return null;
            }

            r.Add("VE_S1-004", x["entry_id"],
                "\"entry_id\" must be the entry_id of a line in that shop: 1 to 48 lower-case letters, digits or '_'.",
                impact, "Copy the entry_id from the shop file, for example \"iron_sword_used\".");
            return null;
        }

        /// <summary>
        /// Wraps PairsCore for struct keys such as AliveId. A key function's null becomes a null
        /// object, so PairsCore sees it as failed, and the keys are cast back on the way out.
        /// </summary>
        private static List<KeyValuePair<TKey, object>> Pairs<TKey>(FieldReader r, JObject o, string field, string[] fields,
            int max, string impact, Func<JObject, TKey?> key, Func<JObject, object> value) where TKey : struct
        {
            List<KeyValuePair<object, object>> pairs = PairsCore(r, o, field, fields, max, impact, x =>
            {
                TKey? k = key(x);
                return k.HasValue ? (object)k.Value : null;
            }, value);
            return pairs?.Select(p => new KeyValuePair<TKey, object>((TKey)p.Key, p.Value)).ToList();
        }

        /// <summary>
        /// The same for string keys, which need no wrapping.
        /// </summary>
        private static List<KeyValuePair<string, object>> Pairs(FieldReader r, JObject o, string field, string[] fields,
            int max, string impact, Func<JObject, string> key, Func<JObject, object> value)
        {
            List<KeyValuePair<object, object>> pairs = PairsCore(r, o, field, fields, max, impact, key, value);
            return pairs?.Select(p => new KeyValuePair<string, object>((string)p.Key, p.Value)).ToList();
        }

        /// <summary>
        /// Reads a list of objects of up to max entries, each turned into one key and one value.
        /// fields[0] names the key's field and fields[1] the value's, used in examples and in the
        /// duplicate pointer. An absent field gives an empty list, and any problem gives null.
        /// </summary>
        private static List<KeyValuePair<object, object>> PairsCore(FieldReader r, JObject o, string field, string[] fields,
            int max, string impact, Func<JObject, object> key, Func<JObject, object> value)
        {
            var list = new List<KeyValuePair<object, object>>();
            if (o[field] == null || o[field].Type == JTokenType.Null) return list;

            JArray arr = r.Array(o, field, 0, max, false, field,
                "\"" + field + "\": [ { \"" + fields[0] + "\": \"...\", \"" + fields[1] + "\": 1 } ]", impact);
            if (arr == null) return null;

            bool ok = true;
            foreach (JToken t in arr)
            {
                if (!(t is JObject entry))
                {
                    r.WrongType(t, field, "a list of objects with \"" + fields[0] + "\" and \"" + fields[1] + "\"",
                        "{ \"" + fields[0] + "\": \"...\", \"" + fields[1] + "\": 1 }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(entry, fields, "a \"" + field + "\" entry");
                // Key and value are both read even when the key failed, so both problems are
                // reported at once.
                object k = key(entry);
                object v = value(entry);
                // Keys are compared with Equals, so two lines for the same currency, skill or
                // counter are reported, and the list fails.
                if (k == null || v == null) ok = false;
                else if (list.Any(p => p.Key.Equals(k)))
                {
                    r.Add("VE_S1-009", entry[fields[0]], "\"" + field + "\" lists \"" + k + "\" twice.",
                        "Only one of the two entries would be honoured, and you cannot tell which from the file.",
                        "Combine the two entries for \"" + k + "\" into one.");
                    ok = false;
                }
                else list.Add(new KeyValuePair<object, object>(k, v));
            }

            return ok ? list : null;
        }

        /// <summary>
        /// Reads a list of up to max reward items. A missing "count" means 1, and a written one is
        /// 1 to 9999. "quality" is 1 to 4, and absent is stored as null. "variant" is 0 to 15 and
        /// read only when variants is true; otherwise, or when absent, it is stored as null. Any
        /// bad entry makes the list null.
        /// </summary>
        private static List<RewardItem> Items(FieldReader r, JObject o, string field, string[] fields, int max,
            string impact, bool variants)
        {
            var list = new List<RewardItem>();
            if (o[field] == null || o[field].Type == JTokenType.Null) return list;

            JArray arr = r.Array(o, field, 0, max, false, field,
                "\"" + field + "\": [ { \"prefab\": \"ArrowFire\", \"count\": 20 } ]", impact);
            if (arr == null) return null;

            bool ok = true;
            foreach (JToken t in arr)
            {
                if (!(t is JObject entry))
                {
                    r.WrongType(t, field, "a list of objects with prefab and count", "{ \"prefab\": \"ArrowFire\", \"count\": 20 }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(entry, fields, "a reward item");
                string prefab = r.GameName(entry["prefab"], "prefab", "an item's prefab name", "ArrowFire", true, entry);
                long? count = entry["count"] == null ? 1 : r.LongInRange(entry["count"], "count", 1, 9999, impact, 1);
                JToken qualityToken = entry["quality"];
                // 0 for quality and -1 for variant mark an absent value, and both become null when
                // the item is built below.
                long? quality = qualityToken != null && qualityToken.Type != JTokenType.Null
                    ? r.LongInRange(qualityToken, "quality", 1, 4, impact, 1) : 0;
                JToken variantToken = variants ? entry["variant"] : null;
                long? variant = variantToken != null && variantToken.Type != JTokenType.Null
                    ? r.LongInRange(variantToken, "variant", 0, 15, impact, 0) : -1;

                if (prefab == null || !count.HasValue || !quality.HasValue || !variant.HasValue) ok = false;
                else list.Add(new RewardItem(prefab, (int)count.Value,
                    quality.Value == 0 ? (int?)null : (int)quality.Value,
                    variant.Value < 0 ? (int?)null : (int)variant.Value));
            }

            return ok ? list : null;
        }

        /// <summary>
        /// Reads up to 4 random reward tables, each with a unique slug table_id of up to 32
        /// characters, 1 to 5 rolls, a replacement switch, a seed scope defaulting to "instance",
        /// and its entries. Any bad table makes the list null.
        /// </summary>
        private static List<RewardTable> ReadTables(FieldReader r, JObject o, string impact)
        {
            var list = new List<RewardTable>();
            if (o["tables"] == null || o["tables"].Type == JTokenType.Null) return list;

            JArray arr = r.Array(o, "tables", 0, 4, false, "random reward tables",
                "\"tables\": [ { \"table_id\": \"salvage\", \"entries\": [ ... ] } ]", impact);
            if (arr == null) return null;

            var ids = new HashSet<string>(StringComparer.Ordinal);
            bool ok = true;
            foreach (JToken t in arr)
            {
                if (!(t is JObject table))
                {
                    r.WrongType(t, "tables", "a list of table objects", "{ \"table_id\": \"salvage\", \"entries\": [ ... ] }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(table, TableFields, "a reward table");
                int before = r.Report.ErrorCount;
                string tableId = ReadSlug(r, table, "table_id", 32, null, impact);
                // With a null fallback, ReadSlug returns null for an absent id without reporting
                // it, so the absence is reported here.
                if (table["table_id"] == null)
                    r.Missing(table, "table_id", "a name for the table");
                else if (tableId != null && !ids.Add(tableId))
                    r.Add("VE_S1-009", table["table_id"], "Two reward tables share the table_id \"" + tableId + "\".",
                        impact, "Rename the second one.");

                int rolls = r.OptionalIntInRange(table, "rolls", 1, 5, 1, impact);
                bool replacement = r.OptionalBool(table, "replacement", false);
                string seedScope = r.Enum(table, "seed_scope", SeedScopes, "instance", false, impact, "the seed scope") ?? "instance";
                List<RewardTableEntry> entries = ReadTableEntries(r, table, impact);
                // Without replacement each roll takes a different entry, so the rolls cannot
                // outnumber the entries. Example: 3 rolls over 2 entries is reported.
                if (entries != null && !replacement && rolls > entries.Count)
                    r.Add("VE_S1-003", table["rolls"], string.Format(CultureInfo.InvariantCulture,
                        "This table rolls {0} times without replacement but has only {1} entries.", rolls, entries.Count),
                        impact, "Lower \"rolls\", add entries, or set \"replacement\": true.");

                if (r.Report.ErrorCount > before || tableId == null || entries == null) ok = false;
                else list.Add(new RewardTable(tableId, rolls, replacement, seedScope, entries));
            }

            return ok ? list : null;
        }

        /// <summary>
        /// Reads 1 to 32 entries, each with a weight of 1 to 10000, an optional "pity_after" of 1
        /// to 1000, and an item with a prefab and a count or range. An entry with "title" is
        /// rejected outright. Any bad entry makes the list null.
        /// </summary>
        private static List<RewardTableEntry> ReadTableEntries(FieldReader r, JObject table, string impact)
        {
            JArray arr = r.Array(table, "entries", 1, 32, true, "what the table can give",
                "\"entries\": [ { \"weight\": 50, \"item\": { \"prefab\": \"Resin\", \"count\": [4, 10] } } ]", impact);
            if (arr == null) return null;

            var list = new List<RewardTableEntry>();
            bool ok = true;
            foreach (JToken t in arr)
            {
                if (!(t is JObject entry))
                {
                    r.WrongType(t, "entries", "a list of objects with weight and item",
                        "{ \"weight\": 50, \"item\": { \"prefab\": \"Resin\", \"count\": 4 } }");
                    ok = false;
                    continue;
                }

                r.UnknownFields(entry, EntryFields, "a table entry");
                if (entry["title"] != null)
                {
                    r.Add("VE_S1-006", entry["title"], "Titles are not part of ALIVE 1.0, so a table entry cannot award one yet.",
                        "A player who rolled this entry would receive nothing.",
                        "Replace \"title\" with an \"item\", or remove the entry.");
                    ok = false;
                    continue;
                }

                long? weight = r.RequiredLongInRange(entry, "weight", 1, 10000, "its weight", impact);
                int? pity;
                JToken pityToken = entry["pity_after"];
                // An absent "pity_after" is held as 0 and stored as null in the entry. A bad one
                // leaves pity null, which fails the entry.
                if (pityToken == null || pityToken.Type == JTokenType.Null) pity = 0;
                else
                {
                    long? after = r.LongInRange(pityToken, "pity_after", 1, 1000, impact, null);
                    pity = after.HasValue ? (int)after.Value : (int?)null;
                }

                string prefab = null;
                long least = 0, most = 0;
                if (entry["item"] is JObject item)
                {
                    r.UnknownFields(item, TableItemFields, "a table item");
                    prefab = r.GameName(item["prefab"], "prefab", "an item's prefab name", "Resin", true, item);
                    (least, most) = ReadCountRange(r, item, impact);
                }
                else if (entry["item"] == null)
                    r.Missing(entry, "item", "what the entry gives");
                else
                    r.WrongType(entry["item"], "item", "an object with prefab and count",
                        "\"item\": { \"prefab\": \"Resin\", \"count\": [4, 10] }");

                // least is 0 only when no item was read or its count failed, so it doubles as the
                // item's failure mark.
                if (!weight.HasValue || !pity.HasValue || prefab == null || least == 0) ok = false;
                else list.Add(new RewardTableEntry((int)weight.Value, prefab, (int)least, (int)most,
                    pity == 0 ? null : pity));
            }

            return ok ? list : null;
        }

        /// <summary>
        /// Returns the least and most count of a table item. Absent gives (1, 1), 5 gives (5, 5),
        /// and [4, 10] gives (4, 10). [10, 4], a value past 9999, or any other shape is reported
        /// and gives (0, 0), which the caller reads as failure.
        /// </summary>
        private static (long, long) ReadCountRange(FieldReader r, JObject item, string impact)
        {
            JToken t = item["count"];
            if (t == null || t.Type == JTokenType.Null) return (1, 1);

            if (t.Type == JTokenType.Integer)
            {
                long? count = r.LongInRange(t, "count", 1, 9999, impact, null);
                return count.HasValue ? (count.Value, count.Value) : (0, 0);
            }

            if (t is JArray pair && pair.Count == 2 && pair.All(x => x.Type == JTokenType.Integer))
            {
                long least = (long)pair[0];
                long most = (long)pair[1];
                if (least >= 1 && most >= least && most <= 9999) return (least, most);

                r.Add("VE_S1-003", t, string.Format(CultureInfo.InvariantCulture,
                    "\"count\" is [{0}, {1}], but it must be [least, most] with 1 ≤ least ≤ most ≤ 9999.", least, most),
                    impact, "Write it like this: \"count\": [4, 10].");
                return (0, 0);
            }

            r.WrongType(t, "count", "a whole number, or [least, most]", "\"count\": [4, 10]");
            return (0, 0);
        }

        /// <summary>
        /// Reads the optional "failure" block: 1 to 8 conditions under "on", a message, a penalty
        /// limited to PenaltyFields, and a retry delay of 0 to 2592000 seconds. Returns null when
        /// there is no block or the penalty failed; Read rejects the quest only in the second case.
        /// </summary>
        private static QuestFailure ReadFailure(FieldReader r, JObject root, Dictionary<string, object> settings)
        {
            const string impact = "The quest could fail when it should not, or never fail when it should.";
            JObject failure = r.OptionalObject(root, "failure", "\"failure\": { \"on\": [ ... ], \"message\": \"...\" }");
            // The key is written before anything is read, so it exists even when there is no
            // block.
            settings["failure.message"] = null;
            if (failure == null) return null;

            r.UnknownFields(failure, FailureFields, "\"failure\"");
            var on = new List<Condition>();
            JArray list = r.Array(failure, "on", 1, 8, false, "what makes the quest fail",
                "\"on\": [ { \"type\": \"player_flag\", \"flag\": \"alive:flag/example\" } ]", impact);
            if (list != null)
            {
                foreach (JToken t in list)
                {
                    // A condition that fails to read is left out of the list. Its reported error
                    // still rejects the quest in Read.
                    Condition condition = ConditionReader.ReadToken(r, t, "on", impact);
                    if (condition != null) on.Add(condition);
                }
            }

            string message = r.OptionalText(failure, "message", 250, false);
            // A message that was written but rejected has already been reported, so only a truly
            // absent one gets this problem.
            if (message == null && failure["message"] == null)
                r.Add("VE_S2-034", failure, "This quest can fail but has no \"message\".",
                    "The quest would vanish from the log with no explanation. Players read that as the server eating their progress.",
                    "Add \"message\": \"<what the player is told when it fails>\".");

            QuestRewards penalty = ReadRewards(r, failure, "penalty", PenaltyFields);
            long retry = r.OptionalIntInRange(failure, "retry_after_seconds", 0, 2592000, 0, impact);
            settings["failure.message"] = message;
            settings["failure.retry_after_seconds"] = retry;

            return penalty == null ? null : new QuestFailure(on, penalty, message ?? string.Empty, retry);
        }

        /// <summary>
        /// Reads "repeatable" into the settings and returns the repeat mode. Defaults of "once" and
        /// "player" are written first, so the keys exist even when the block is absent. Returns
        /// "once" for an absent block and null for one that is not an object.
        /// </summary>
        private static string ReadRepeatable(FieldReader r, JObject root, Dictionary<string, object> settings)
        {
            const string impact = "Players could repeat this quest more or less often than you intended, or farm it.";
            JObject repeatable = r.OptionalObject(root, "repeatable", "\"repeatable\": { \"mode\": \"once\" }");
            settings["repeatable.mode"] = "once";
            settings["repeatable.repeat_scope"] = "player";
            if (repeatable == null)
                return root["repeatable"] != null && root["repeatable"].Type != JTokenType.Null ? null : "once";

            r.UnknownFields(repeatable, RepeatFields, "\"repeatable\"");
            string mode = r.Enum(repeatable, "mode", RepeatModes, "once", false, impact, "the repeat mode");
            settings["repeatable.mode"] = mode;

            // The "cooldown" mode requires cooldown_seconds of 60 to 2592000. "unlimited" reads it
            // as optional with a default of 60. Any other mode reports it as ignored.
            if (mode == "cooldown")
            {
                settings["repeatable.cooldown_seconds"] = r.RequiredLongInRange(repeatable, "cooldown_seconds", 60, 2592000,
                    "how long before it can be taken again", impact);
            }
            else
            {
                JToken cooldown = repeatable["cooldown_seconds"];
                if (cooldown != null && cooldown.Type != JTokenType.Null && mode != "unlimited")
                    r.Add("VE_S1-005", cooldown,
                        "\"cooldown_seconds\" only applies to the cooldown and unlimited modes, and is being ignored.",
                        "The quest would not wait between repeats the way this suggests.",
                        "Remove \"cooldown_seconds\", or set \"mode\": \"cooldown\".");
                else if (mode == "unlimited")
                    settings["repeatable.cooldown_seconds"] = r.OptionalLongInRange(repeatable, "cooldown_seconds", 60, 2592000, 60, impact);
            }

            // max_completions is 0 to 100000 with a default of 0; repeat_scope defaults to
            // "player".
            settings["repeatable.max_completions"] = r.OptionalLongInRange(repeatable, "max_completions", 0, 100000, 0, impact);
            settings["repeatable.repeat_scope"] = r.Enum(repeatable, "repeat_scope", RepeatScopes, "player", false, impact,
                "who a completion counts for");

            JObject scaling = r.OptionalObject(repeatable, "reward_scaling", "\"reward_scaling\": { \"factor\": 0.8, \"min_factor\": 0.3 }");
            // factor is 0.1 to 2, and min_factor is 0 to 1 with a default of 0. applies_to is a
            // list from ScalingTargets and defaults to both currency and xp.
            if (scaling != null)
            {
                r.UnknownFields(scaling, ScalingFields, "\"reward_scaling\"");
                settings["repeatable.reward_scaling.factor"] = r.NumberInRange(scaling["factor"], "factor", 0.1, 2, false,
                    impact, scaling, "the factor");
                JToken minFactor = scaling["min_factor"];
                settings["repeatable.reward_scaling.min_factor"] = minFactor != null && minFactor.Type != JTokenType.Null
                    ? r.NumberInRange(minFactor, "min_factor", 0, 1, false, impact)
                    : (double?)0;
                JToken appliesTo = scaling["applies_to"];
                settings["repeatable.reward_scaling.applies_to"] = appliesTo != null && appliesTo.Type != JTokenType.Null
                    ? (object)Param.ChoiceList("applies_to", ScalingTargets, true).Read(r, appliesTo, impact)
                    : new List<string>(ScalingTargets);
            }

            return mode;
        }

        /// <summary>
        /// Reads the optional "time_window" into the settings: when the quest is offered (dates, or
        /// world numbers when domain is "world"), daily hours, and an optional deadline with its
        /// clock, grace time and outcome. canFail says whether the quest has a failure block, which
        /// a failing deadline needs.
        /// </summary>
        private static void ReadTimeWindow(FieldReader r, JObject root, Dictionary<string, object> settings, bool canFail)
        {
            const string impact = "The quest would be available, or run out, at the wrong time.";
            JObject window = r.OptionalObject(root, "time_window", "\"time_window\": { \"deadline_seconds_after_accept\": 3600 }");
            if (window == null) return;

            r.UnknownFields(window, WindowFields, "\"time_window\"");
            string domain = r.Enum(window, "domain", WindowDomains, "real", false, impact, "whose clock the dates use");
            settings["time_window.domain"] = domain;

            object from = WindowBound(r, window, "available_from", domain, impact);
            object to = WindowBound(r, window, "available_to", domain, impact);
            // Both bounds are compared in one form: dates as UTC DateTime values, and world values
            // as numbers. Example: available_from equal to available_to leaves no moment when the
            // quest is open, and is reported.
            if (from != null && to != null && Comparer<object>.Default.Compare(ToComparable(from), ToComparable(to)) >= 0)
                r.Add("VE_S1-003", window["available_to"],
                    "\"available_to\" is not after \"available_from\", so the quest is never available.",
                    impact, "Set \"available_to\" to a moment after \"available_from\".");
            settings["time_window.available_from"] = from;
            settings["time_window.available_to"] = to;

            if (window["daily_hours"] is JObject hours)
            {
                r.UnknownFields(hours, HoursFields, "\"daily_hours\"");
                double? first = r.NumberInRange(hours["from"], "from", 0, 24, false, impact, hours, "the first hour");
                double? last = r.NumberInRange(hours["to"], "to", 0, 24, false, impact, hours, "the last hour");
                // Equal hours leave no time to offer the quest. Hours that wrap past midnight,
                // such as 20 to 4, are kept. The hours are stored only when both read and differ.
                if (first.HasValue && last.HasValue && first.Value == last.Value)
                    r.Add("VE_S1-003", hours["to"], "\"from\" and \"to\" are the same hour, so the quest is never offered.",
                        impact, "Set \"to\" to a different hour. Hours may wrap past midnight, for example from 20 to 4.");
                else if (first.HasValue && last.HasValue)
                {
                    settings["time_window.daily_hours.from"] = first.Value;
                    settings["time_window.daily_hours.to"] = last.Value;
                }
            }
            else if (window["daily_hours"] is JToken dailyHours && dailyHours.Type != JTokenType.Null)
            {
                r.WrongType(dailyHours, "daily_hours", "an object with from and to hours",
                    "\"daily_hours\": { \"from\": 6, \"to\": 18 }");
            }

            bool hasDeadline = window["deadline_seconds_after_accept"] != null
                && window["deadline_seconds_after_accept"].Type != JTokenType.Null;
            // deadline_seconds_after_accept is 60 to 2592000, deadline_domain defaults to
            // "online", offline_grace_seconds is 0 to 86400 with a default of 900, and on_deadline
            // defaults to "pause".
            if (hasDeadline)
            {
                settings["time_window.deadline_seconds_after_accept"] = r.RequiredLongInRange(window,
                    "deadline_seconds_after_accept", 60, 2592000, "the deadline", impact);
                settings["time_window.deadline_domain"] = r.Enum(window, "deadline_domain", DeadlineDomains, "online", false,
                    impact, "which clock the deadline runs on");
                settings["time_window.offline_grace_seconds"] = r.OptionalLongInRange(window, "offline_grace_seconds", 0, 86400, 900, impact);
                string onDeadline = r.Enum(window, "on_deadline", OnDeadline, "pause", false, impact, "what happens at the deadline");
                settings["time_window.on_deadline"] = onDeadline;
                if (onDeadline == "fail" && !canFail)
                    r.Add("VE_S2-034", window["on_deadline"],
                        "This quest fails at its deadline but has no \"failure\" block with a \"message\".",
                        "The quest would vanish from the log with no explanation. Players read that as the server eating their progress.",
                        "Add \"failure\": { \"on\": [ ... ], \"message\": \"<what the player is told when it fails>\" }, or set \"on_deadline\": \"pause\".");
            }
            else
            {
                // Without a deadline, each deadline-only field that was written is reported as
                // ignored, not as an error of the window.
                foreach (string field in DeadlineOnlyFields.Where(f => window[f] != null))
                    r.Add("VE_S1-005", window[field],
                        "\"" + field + "\" only applies with \"deadline_seconds_after_accept\", and is being ignored.",
                        "There is no deadline, so this setting does nothing.",
                        "Remove \"" + field + "\", or add \"deadline_seconds_after_accept\".");
            }
        }

        /// <summary>
        /// A string is parsed as a date. A string without a zone is taken as UTC, and one with an
        /// offset is converted to UTC. Any other value is compared as it is.
        /// </summary>
        private static object ToComparable(object o)
        {
            return o is string s
                ? (object)DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)
                : o;
        }

        /// <summary>
        /// With the "world" domain a bound is a whole number from 0 to 1000000; otherwise Param.Utc
        /// reads it as a UTC time. Absent or null gives null.
        /// </summary>
        private static object WindowBound(FieldReader r, JObject o, string field, string domain, string impact)
        {
            JToken t = o[field];
            if (t == null || t.Type == JTokenType.Null) return null;
            if (domain == "world") return r.LongInRange(t, field, 0, 1000000, impact, null);
            return Param.Utc(field).Read(r, t, impact);
        }

        /// <summary>
        /// Reads the optional "chain" to the next quest. auto_offer defaults to false and
        /// delay_seconds is 0 to 2592000 with a default of 0. Only a chain that points straight
        /// back at this quest is caught here.
        /// </summary>
        private static AliveId? ReadChain(FieldReader r, JObject root, AliveId? self, Dictionary<string, object> settings)
        {
            JObject chain = r.OptionalObject(root, "chain", "\"chain\": { \"next_quest\": \"alive:quest/example\" }");
            if (chain == null) return null;

            r.UnknownFields(chain, ChainFields, "\"chain\"");
            AliveId? next = r.Ref(chain["next_quest"], "next_quest", AliveIdKind.Quest,
                "The next quest in the line would never be offered.", chain, "the quest that follows this one");
            settings["chain.auto_offer"] = r.OptionalBool(chain, "auto_offer", false);
            settings["chain.delay_seconds"] = r.OptionalLongInRange(chain, "delay_seconds", 0, 2592000, 0,
                "The next quest in the line would never be offered.");

            if (next.HasValue && self.HasValue && next.Value == self.Value)
            {
                r.Add("VE_S2-006", chain["next_quest"],
                    "These quests chain in a loop: " + self.Value.Name + " → " + self.Value.Name + ".",
                    "Players would be re-offered a quest they already finished, forever.",
                    "End the chain by removing \"chain\", or point it at a new quest.");
                return null;
            }

            return next;
        }

        /// <summary>
        /// Reads the optional "roll" block that makes this job a template: its kind, entries,
        /// notice wordings, pay currency and parcel cost. hasRoll reports whether the block was
        /// written at all. Returns null when it is absent or anything in it failed.
        /// </summary>
        private static JobRoll ReadRoll(FieldReader r, JObject root, JobInfo job, out bool hasRoll)
        {
            hasRoll = root["roll"] != null && root["roll"].Type != JTokenType.Null;
            if (!hasRoll) return null;

            JObject roll = r.OptionalObject(root, "roll",
                "\"roll\": { \"kind\": \"hunt\", \"list\": [ { \"target\": \"Greydwarf\", \"count\": [6, 10], \"coin_each\": 6 } ], \"notices\": [ \"%count% %target%, dead. %pay%.\" ] }");
            if (roll == null) return null;

            const string impact = "No job board would post this template.";
            int before = r.Report.ErrorCount;
            // A "job" block that was written but failed to read still counts as present, so only
            // its own problems are reported.
            if (job == null && (root["job"] == null || root["job"].Type == JTokenType.Null))
                r.Add("VE_S2-048", root["roll"], "This quest has a \"roll\" block but no \"job\" block, so no board posts it.",
                    impact,
                    "Add a \"job\" block with the boards that post it, for example \"job\": { \"boards\": [ \"alive:npc/village_notices\" ] }.");

            // Each field that the roll supplies is reported when the file writes it too.
            foreach (string own in TemplateHasNo)
            {
                JToken written = root[own];
                if (written != null && written.Type != JTokenType.Null)
                    r.Add("VE_S2-048", written,
                        "A template makes its one step from what it rolls, so it cannot have \"" + own + "\" of its own.",
                        impact,
                        "Remove \"" + own + "\", or take the \"roll\" block off to write the job's steps by hand.");
            }

            r.UnknownFields(roll, RollFields, "the \"roll\" block");
            string kind = r.Enum(roll, "kind", JobRoll.TemplateKinds, null, true, impact,
                "what the template asks for: hunt, bring, deliver or hunt_and_bring");

            AliveId? named = r.Ref(roll["currency"], "currency", AliveIdKind.Currency, "Its rolled pay would be in Coin instead.");
            // Without its own currency the rolled pay is in JobRoll.Coin.
            AliveId currency = named ?? JobRoll.Coin;

            long lostParcelCoin = 0;
            JToken lost = roll["lost_parcel_coin"];
            if (lost != null && lost.Type != JTokenType.Null)
            {
                // lost_parcel_coin applies only to "deliver", where it is 0 to 1000. With an
                // unknown kind it is still read.
                if (kind != null && kind != "deliver")
                    r.Add("VE_S1-014", lost, "\"lost_parcel_coin\" is what a new parcel costs, and only a delivery has a parcel.",
                        "It is not used.", "Remove \"lost_parcel_coin\".");
                else
                    lostParcelCoin = r.LongInRange(lost, "lost_parcel_coin", 0, 1000, "A new parcel would be free.", 0).GetValueOrDefault();
            }

            var entries = new List<JobRollEntry>();
            JArray list = r.Array(roll, "list", 1, 32, true, "what it can roll",
                "\"list\": [ { \"target\": \"Greydwarf\", \"land\": \"BlackForest\", \"count\": [6, 10], \"coin_each\": 6, \"weight\": 3 } ]",
                impact);
            // Entries are read only once the kind is known, because the kind picks the entry
            // shape. A bad entry is left out, and its reported error still rejects the roll.
            if (list != null && kind != null)
            {
                foreach (JToken t in list)
                {
                    JobRollEntry entry = kind == "deliver" ? ReadDeliverEntry(r, t) : ReadCountEntry(r, t, kind);
                    if (entry != null) entries.Add(entry);
                }
            }

            // Only a deliver roll with an entry that carries a parcel and a parcel cost of 0 or
            // less is reported.
            if (kind == "deliver" && lostParcelCoin <= 0 && entries.Any(e => e.Parcel.Length > 0))
                r.Add("VE_S2-049", root["roll"], "A new parcel is free.",
                    "A player who asks for a new one keeps the first parcel's goods and pays nothing.",
                    "Set \"lost_parcel_coin\" to what the parcel's goods are worth, or more.");

            var notices = new List<string>();
            JArray wordings = r.Array(roll, "notices", 1, 8, true, "the notice's wordings, one picked each posting",
                "\"notices\": [ \"Wanted: %count% %target%, dead. %pay%.\" ]", impact);
            if (wordings != null)
            {
                foreach (JToken t in wordings)
                {
                    if (t.Type != JTokenType.String)
                    {
                        r.WrongType(t, "notices", "a list of wordings in double quotes", "\"notices\": [ \"Wanted: %count% %target%. %pay%.\" ]");
                        continue;
                    }

                    string words = FieldReader.Str(t);
                    // A blank wording is reported. A wording that passes CheckText is kept and
                    // checked for %word% names its kind does not fill.
                    if (words.Trim().Length == 0)
                        r.Add("VE_S1-008", t, "One of the wordings is empty.", "The notice would say nothing.", "Write the wording, or remove it.");
                    else if (r.CheckText(t, "notices", words, MaxRollNotice, false))
                    {
                        notices.Add(words);
                        if (kind != null) WarnUnknownVariables(r, t, words, kind);
                    }
                }
            }

            if (r.Report.ErrorCount > before || kind == null || entries.Count == 0 || notices.Count == 0) return null;
            return new JobRoll(kind, entries, notices, currency, lostParcelCoin);
        }

        /// <summary>
        /// Reports each %word% in a wording that JobRoll.Variables does not list for the kind,
        /// naming the match with its percent signs.
        /// </summary>
        private static void WarnUnknownVariables(FieldReader r, JToken at, string words, string kind)
        {
            IReadOnlyList<string> known = JobRoll.Variables(kind);
            foreach (Match match in Variable.Matches(words))
            {
                if (!known.Contains(match.Value, StringComparer.Ordinal))
                    r.Add("VE_S2-049", at, "The wording uses " + match.Value + ", which a " + kind + " template does not fill.",
                        "Players would read \"" + match.Value + "\" on the notice.",
                        "Use one of " + string.Join(" ", known) + ".");
            }
        }

        /// <summary>
        /// Reads a hunt, bring or hunt_and_bring entry: a creature target for hunts and an item
        /// target for bring, an optional land, a count or a range of counts, coin per unit, and a
        /// weight. A hunt_and_bring entry goes on to ReadHuntAndBringItem for what it wants
        /// brought.
        /// </summary>
        private static JobRollEntry ReadCountEntry(FieldReader r, JToken t, string kind)
        {
            if (!(t is JObject entry))
            {
                r.WrongType(t, "list", "a list of entries", "{ \"target\": \"Greydwarf\", \"count\": [6, 10], \"coin_each\": 6 }");
                return null;
            }

            const string impact = "This entry would never be rolled.";
            int before = r.Report.ErrorCount;
            bool huntAndBring = kind == "hunt_and_bring";
            r.UnknownFields(entry, huntAndBring ? HuntAndBringEntryFields : CountEntryFields,
                huntAndBring ? "a hunt and bring entry" : kind == "hunt" ? "a hunt entry" : "a bring entry");
            string target = kind == "hunt" || huntAndBring
                ? r.GameName(entry["target"], "target", "a creature's prefab name", "Greydwarf", true, entry)
                : r.GameName(entry["target"], "target", "an item's prefab name", "DeerHide", true, entry);
            string land = r.Enum(entry, "land", ConditionReader.Biomes, null, false, impact, "the land it belongs to") ?? string.Empty;

            // A count is one number or [fewest, most], each 1 to 999. A bad number is reported and
            // taken as 1 here. Example: [6, 10] gives 6 and 10, while [10, 6] is reported with the
            // suggestion [6, 10].
            int least = 1, most = 1;
            JToken count = entry["count"];
            if (count == null || count.Type == JTokenType.Null)
                r.Missing(entry, "count", "how many: one number, or [fewest, most]");
            else if (count.Type == JTokenType.Integer)
                least = most = (int)r.LongInRange(count, "count", 1, 999, impact, null).GetValueOrDefault(1);
            else if (count is JArray pair && pair.Count == 2)
            {
                least = (int)r.LongInRange(pair[0], "count", 1, 999, impact, null).GetValueOrDefault(1);
                most = (int)r.LongInRange(pair[1], "count", 1, 999, impact, null).GetValueOrDefault(1);
                if (least > most)
                    r.Add("VE_S1-003", count, string.Format(CultureInfo.InvariantCulture,
                        "\"count\" is from {0} to {1}; the first number must be the smaller.", least, most),
                        impact, string.Format(CultureInfo.InvariantCulture, "Set \"count\": [{0}, {1}].", most, least));
            }
            else
                r.WrongType(count, "count", "one whole number, or two in square brackets", "\"count\": [6, 10]");

            // coin_each is 0 to 10000 with a default of 0; weight is 1 to 10 with a default of 3.
            long coinEach = r.OptionalLongInRange(entry, "coin_each", 0, 10000, 0, impact);
            int weight = r.OptionalIntInRange(entry, "weight", 1, 10, 3, impact);

            if (huntAndBring)
                return ReadHuntAndBringItem(r, entry, before, target, land, least, most, coinEach, weight, impact);
            if (r.Report.ErrorCount > before || target == null) return null;

            return new JobRollEntry { Target = target, Land = land, Min = least, Max = most, CoinEach = coinEach, Weight = weight };
        }

        /// <summary>
        /// Adds the item half of a hunt_and_bring entry: the item, how many (one number or a range,
        /// 1 to 999), and coin per item. errorsBefore comes from the caller, so problems in the
        /// hunt fields also reject the entry.
        /// </summary>
        private static JobRollEntry ReadHuntAndBringItem(FieldReader r, JObject o, int errorsBefore, string target,
            string land, int min, int max, long each, int weight, string impact)
        {
            string item = null;
            if (o["item"] == null || o["item"].Type == JTokenType.Null)
                r.Add("VE_S2-048", o, "This hunt and bring entry does not say what to bring.", impact,
                    "Add \"item\" with the item's prefab name, for example \"item\": \"RawMeat\", or make the template a hunt.");
            else
                item = r.GameName(o["item"], "item", "an item's prefab name", "RawMeat", false, null);

            int from = 1, to = 1;
            JToken itemCount = o["item_count"];
            if (itemCount == null || itemCount.Type == JTokenType.Null)
                r.Add("VE_S2-048", o, "This hunt and bring entry does not say how many to bring.", impact,
                    "Add \"item_count\": one number, or [fewest, most], for example \"item_count\": [15, 20].");
            else
                JobChecks.Range(r, itemCount, "item_count", 1, 999, impact, out from, out to);

            long itemCoinEach = JobChecks.WholeOr(r, o, "item_coin_each", 0, 10000, 0, impact);
            if (r.Report.ErrorCount > errorsBefore || target == null || item == null) return null;

            return new JobRollEntry
            {
                Target = target, Land = land, Min = min, Max = max, CoinEach = each, Weight = weight,
                Item = item, ItemCountFrom = from, ItemCountTo = to, ItemCoinEach = itemCoinEach
            };
        }

        /// <summary>
        /// Reads a deliver entry: the NPC it goes to, an optional parcel and count, fixed pay, pay
        /// per 100 m and a weight. The NPC may not be the board's own stand-for NPC. Target holds
        /// the NPC reference's text.
        /// </summary>
        private static JobRollEntry ReadDeliverEntry(FieldReader r, JToken t)
        {
            if (!(t is JObject entry))
            {
                r.WrongType(t, "list", "a list of entries",
                    "{ \"to\": \"alive:npc/gus\", \"parcel\": \"BronzeNails\", \"parcel_count\": 20, \"coin\": 15 }");
                return null;
            }

            const string impact = "This entry would never be rolled.";
            int before = r.Report.ErrorCount;
            r.UnknownFields(entry, DeliverEntryFields, "a deliver entry");
            AliveId? to = r.Ref(entry["to"], "to", AliveIdKind.Npc, impact, entry, "the NPC it goes to");
            if (to.HasValue && JobInfo.IsBoardNpc(to))
            {
                r.Add("VE_S2-048", entry["to"],
                    "A delivery goes to a named NPC; \"" + JobInfo.BoardNpc + "\" stands for whoever the job is handed in to.",
                    impact, "Name the NPC it goes to, for example \"to\": \"alive:npc/gus\".");
                to = null;
            }

            string parcel = r.GameName(entry["parcel"], "parcel", "an item's prefab name", "BronzeNails", false, null) ?? string.Empty;
            int parcelCount = 0;
            // An empty parcel makes the delivery a message. parcel_count is then reported as
            // unused, and ParcelCount stays 0.
            if (parcel.Length > 0)
                parcelCount = r.OptionalIntInRange(entry, "parcel_count", 1, 100, 1, "The parcel would be one.");
            else if (entry["parcel_count"] is JToken countToken && countToken.Type != JTokenType.Null)
                r.Add("VE_S1-014", countToken,
                    "\"parcel_count\" is set but there is no \"parcel\", so this delivery is a sealed message.",
                    "Nothing is carried; the player says the message to the NPC.",
                    "Name the \"parcel\" item, or remove \"parcel_count\".");

            long coin = r.OptionalLongInRange(entry, "coin", 0, 10000, 0, impact);
            long coinPer100m = r.OptionalLongInRange(entry, "coin_per_100m", 0, 1000, 0, impact);
            int weight = r.OptionalIntInRange(entry, "weight", 1, 10, 3, impact);
            if (r.Report.ErrorCount > before || !to.HasValue) return null;

            return new JobRollEntry
            {
                Target = to.Value.ToString(), Parcel = parcel, ParcelCount = parcelCount, Coin = coin,
                CoinPer100m = coinPer100m, Weight = weight
            };
        }

        /// <summary>
        /// Builds the objectives JSON for a rolled quest from its first entry, so Read can check it
        /// like a written step. A count step asks for the entry's largest count; for example [6,
        /// 10] gives a step wanting 10. A message delivery is given 1.
        /// </summary>
        private static JObject RollSteps(JobRoll roll)
        {
            JobRollEntry first = roll == null || roll.Entries.Count == 0 ? null : roll.Entries[0];
            // A hunt_and_bring roll becomes two steps, a hunt and a bring, and the bring step is
            // given the objective_id "job_bring".
            if (roll != null && first != null && roll.IsHuntAndBring)
            {
                JObject hunt = JobRolls.StepJson("hunt", first.Target, first.Max, string.Empty);
                JObject bring = JobRolls.StepJson("bring", first.Item, first.ItemCountTo, string.Empty);
                bring["objective_id"] = "job_bring";
                return new JObject { ["objectives"] = new JArray(hunt, bring) };
            }

            // When the roll or its first entry could not be read, a fixed one-step hunt is used so
            // the rest of the file is still checked. Read then returns null because the roll is
            // null.
            JObject step = roll == null || first == null
                ? JobRolls.StepJson("hunt", "Boar", 1, string.Empty)
                : JobRolls.StepJson(roll.Kind, first.Target, roll.IsDeliver ? Math.Max(1, first.ParcelCount) : first.Max, first.Parcel);
            return new JObject { ["objectives"] = new JArray(step) };
        }

        /// <summary>
        /// True for steps whose items are handed over: every deliver step, and a harvest step with
        /// "hand_in_to" that gathers items rather than nodes.
        /// </summary>
        internal static bool TakesItems(string type, IReadOnlyDictionary<string, object> args)
        {
            return type == "deliver"
                || (type == "harvest_node" && args != null && args.ContainsKey("hand_in_to") && !args.ContainsKey("node"));
        }

        /// <summary>
        /// Reads the optional "hand_in_talk" of a step that takes items. Its "some" and "last"
        /// replies are each optional, and a bad one is left null after being reported. On any other
        /// step the block is reported as ignored.
        /// </summary>
        private static HandInTalk ReadHandInTalk(FieldReader r, JObject o, string type, IReadOnlyDictionary<string, object> args)
        {
            JToken t = o["hand_in_talk"];
            if (t == null || t.Type == JTokenType.Null) return null;

            if (!TakesItems(type, args))
            {
                r.Add("VE_S1-005", t, "\"hand_in_talk\" is for a step whose items are handed in to someone, so it is ignored here.",
                    "Nothing is said; nothing is handed in at this step.",
                    "Remove \"hand_in_talk\", or make the step a delivery, or gathering handed in to someone.");
                return null;
            }

            if (!(t is JObject talk))
            {
                r.WrongType(t, "hand_in_talk", "an object with some and last",
                    "\"hand_in_talk\": { \"last\": { \"say\": \"That is all of it.\" } }");
                return null;
            }

            r.UnknownFields(talk, HandInTalkFields, "\"hand_in_talk\"");
            return new HandInTalk { Some = ReadReply(r, talk, "some"), Last = ReadReply(r, talk, "last") };
        }

        /// <summary>
        /// Reads an optional "turn_in_talk" for the quest or an ending. "ask" is up to 1000
        /// characters, trimmed, and empty when absent. A reply is read only when "say" or
        /// "conversation" is written.
        /// </summary>
        private static TurnInTalk ReadTurnInTalk(FieldReader r, JObject o)
        {
            JToken t = o["turn_in_talk"];
            if (t == null || t.Type == JTokenType.Null) return null;

            if (!(t is JObject talk))
            {
                r.WrongType(t, "turn_in_talk", "an object with ask and say (or conversation)",
                    "\"turn_in_talk\": { \"ask\": \"It is done.\", \"say\": \"Well done, %playername%.\" }");
                return null;
            }

            r.UnknownFields(talk, TurnInTalkFields, "\"turn_in_talk\"");
            string ask = r.OptionalText(talk, "ask", 1000, false) ?? string.Empty;
            TalkReply reply = talk["say"] == null && talk["conversation"] == null ? null : ReadReplyIn(r, talk, "turn_in_talk");
            return new TurnInTalk { Ask = ask.Trim(), Reply = reply };
        }

        /// <summary>
        /// Reads one named reply object, such as "some" or "last", after checking its fields.
        /// </summary>
        private static TalkReply ReadReply(FieldReader r, JObject parent, string field)
        {
            JToken t = parent[field];
            if (t == null || t.Type == JTokenType.Null) return null;

            if (!(t is JObject reply))
            {
                r.WrongType(t, field, "an object with say, or with conversation and line",
                    "\"" + field + "\": { \"say\": \"Good, %handed% more.\" }");
                return null;
            }

            r.UnknownFields(reply, ReplyFields, "\"" + field + "\"");
            return ReadReplyIn(r, reply, field);
        }

        /// <summary>
        /// A reply has exactly one of "say" or "conversation". A say line is up to 2000 characters,
        /// must not be blank, and is stored trimmed. A conversation is a dialogue reference with an
        /// optional start line of up to 48 characters. Returns null after any problem.
        /// </summary>
        private static TalkReply ReadReplyIn(FieldReader r, JObject reply, string field)
        {
            bool hasSay = reply["say"] != null && reply["say"].Type != JTokenType.Null;
            bool hasConversation = reply["conversation"] != null && reply["conversation"].Type != JTokenType.Null;
            if (hasSay == hasConversation)
            {
                r.Add(hasSay ? "VE_S1-010" : "VE_S1-001", reply,
                    hasSay ? "\"" + field + "\" has both \"say\" and \"conversation\"; it is one or the other."
                        : "\"" + field + "\" says nothing: it needs \"say\" or \"conversation\".",
                    TalkImpact,
                    "Write \"say\": \"…\" for a line, or \"conversation\": \"alive:dialogue/…\" to go on into a conversation.");
                return null;
            }

            if (hasSay)
            {
                string say = r.OptionalText(reply, "say", 2000, true);
                if (say == null) return null;
                if (say.Trim().Length == 0)
                {
                    r.Add("VE_S1-001", reply["say"], "\"say\" in \"" + field + "\" is empty.", TalkImpact,
                        "Write what is said, or leave \"" + field + "\" out for the usual.");
                    return null;
                }

                return new TalkReply { Say = say.Trim() };
            }

            AliveId? conversation = r.Ref(reply["conversation"], "conversation", AliveIdKind.Dialogue, TalkImpact);
            string line = r.OptionalText(reply, "line", 48, false) ?? string.Empty;
            return conversation.HasValue ? new TalkReply { Conversation = conversation, Line = line.Trim() } : null;
        }

        /// <summary>True when a reputation line of these rewards names a board's own NPC.</summary>
        internal static bool NamesBoardNpc(QuestRewards rewards)
        {
            // Only relationship lines are looked at; the other parts of the rewards are not.
            return rewards.Relationship.Any(p => JobInfo.IsBoardNpc(p.Key));
        }

        /// <summary>True when a reputation line of these rewards names the place a board belongs to.</summary>
        internal static bool NamesBoardPlace(QuestRewards rewards)
        {
            return rewards.Relationship.Any(p => JobInfo.IsBoardPlace(p.Key));
        }

        /// <summary>
        /// Every top-level field a quest may have beyond the shared envelope. Adding a field to the
        /// reader needs an entry here, or the file is told the field is unknown.
        /// </summary>
        private static readonly string[] KindFields = { "summary", "description", "category", "difficulty",
            "suggested_biome", "giver_npc", "turn_in_npc", "auto_offer", "prerequisites", "prerequisite_hint",
            "objectives", "objective_mode", "groups", "rewards", "failure", "repeatable", "time_window", "chain",
            "abandonable", "track_by_default", "migration_policy", "visible_when_locked", "remote_turn_in",
            "endings", "layout", "turn_in_talk", "job", "roll" };
        private static readonly string[] Difficulties = { "trivial", "easy", "normal", "hard", "deadly" };
        private static readonly string[] ObjectiveModes = { "parallel", "sequential" };
        private static readonly string[] MigrationPolicies = { "snapshot", "follow_live" };

        /// <summary>
        /// Fields any objective may have, whatever its type. ReadObjective adds the type's catalog
        /// parameters and CustomFields to these.
        /// </summary>
        private static readonly string[] CommonObjectiveFields = { "objective_id", "type", "description", "area",
            "optional", "hidden_until_active", "conditions", "on_complete", "progress_message", "verification",
            "after", "after_mode", "hand_in_talk" };
        private static readonly string[] AfterModes = { "all", "any" };

        private static readonly string[] AreaFields = { "center", "radius", "biome", "landmark" };
        /// <summary>
        /// The fields that choose an area's shape. "radius" is left out because it goes with center
        /// or landmark.
        /// </summary>
        private static readonly string[] AreaShapes = { "center", "biome", "landmark" };

        private static readonly string[] VerificationFields = { "tier", "fallback", "credit_radius", "contribution_floor",
            "plausibility" };
        /// <summary>
        /// Written tiers; ReadVerification maps each to a VerificationTier.
        /// </summary>
        private static readonly string[] Tiers = { "A", "B", "C", "ATTESTED" };
        private static readonly string[] Fallbacks = { "C", "none" };
        private static readonly string[] Plausibilities = { "strict", "normal", "off" };

        /// <summary>
        /// Shared by a kill step's "time_of_day" and a window's "daily_hours".
        /// </summary>
        private static readonly string[] HoursFields = { "from", "to" };

        private static readonly string[] LairFields = { "creature", "count", "at", "within", "spread",
            "again_after_seconds", "message" };

        private static readonly string[] PieceFields = { "prefab", "count" };
        private static readonly string[] GatherFields = { "item", "count" };
        private static readonly string[] JobsAtFields = { "board", "place" };
        private static readonly string[] JobFields = { "boards", "notice", "weight", "standing", "hand_in", "pool" };
        private static readonly string[] JobPoolFields = { "lands" };
        private static readonly string[] GroupFields = { "group_id", "mode", "required", "optional", "members", "requires_group" };
        private static readonly string[] GroupModes = { "all_of", "any_of", "sequence" };
        private static readonly string[] EndingFields = { "ending_id", "title", "after", "after_mode", "journal",
            "rewards", "turn_in_npc", "turn_in_talk" };
        internal static readonly string[] PovKillFields = { "rarity_at_least", "modifier", PovBossArg };
        private static readonly string[] PovXpFields = { "kind", "profession", "amount" };

        private static readonly string[] RewardFields = { "currency", "items", "choice_items", "xp", "flags_set",
            "flags_cleared", "counters", "relationship", "unlock_quests", "unlock_shop_entries", "overflow_policy",
            "tables", "pov_xp" };
        /// <summary>
        /// A failure penalty accepts only these reward parts.
        /// </summary>
        private static readonly string[] PenaltyFields = { "currency", "relationship", "flags_set", "flags_cleared" };
        private static readonly string[] CurrencyAmountFields = { "currency", "amount" };
        private static readonly string[] ItemFields = { "prefab", "count", "quality", "variant" };
        private static readonly string[] ChoiceFields = { "prefab", "count", "quality" };
        private static readonly string[] XpFields = { "skill", "amount" };
        private static readonly string[] CounterFields = { "counter", "delta" };
        private static readonly string[] RelationshipFields = { "npc", "delta", "place" };
        private static readonly string[] UnlockEntryFields = { "shop", "entry_id" };
        private static readonly string[] Overflow = { "mail", "drop", "block" };
        private static readonly string[] TableFields = { "table_id", "rolls", "replacement", "seed_scope", "entries" };
        private static readonly string[] SeedScopes = { "instance", "roll" };
        private static readonly string[] EntryFields = { "weight", "item", "pity_after", "title" };
        /// <summary>
        /// A table item has the same two fields as a building piece.
        /// </summary>
        private static readonly string[] TableItemFields = { PieceFields[0], PieceFields[1] };
        private static readonly string[] FailureFields = { "on", "penalty", "message", "retry_after_seconds" };
        private static readonly string[] RepeatFields = { "mode", "cooldown_seconds", "max_completions",
            "reward_scaling", "repeat_scope" };
        /// <summary>
        /// "posting" only makes sense for a job; ReadJob reports it on a quest without one.
        /// </summary>
        private static readonly string[] RepeatModes = { "once", "cooldown", "daily", "weekly", "unlimited", "posting" };
        private static readonly string[] RepeatScopes = { "player", "character" };
        private static readonly string[] ScalingFields = { "factor", "min_factor", "applies_to" };
        private static readonly string[] ScalingTargets = { "currency", "xp" };
        private static readonly string[] WindowFields = { "domain", "available_from", "available_to", "daily_hours",
            "deadline_seconds_after_accept", "deadline_domain", "offline_grace_seconds", "on_deadline" };
        private static readonly string[] WindowDomains = { "real", "world" };
        private static readonly string[] DeadlineDomains = { "online", "real", "world" };
        private static readonly string[] OnDeadline = { "pause", "fail", "abandon" };
        /// <summary>
        /// Fields that need "deadline_seconds_after_accept" and are reported as ignored without it.
        /// </summary>
        private static readonly string[] DeadlineOnlyFields = { "deadline_domain", "offline_grace_seconds", "on_deadline" };
        private static readonly string[] ChainFields = { "next_quest", "auto_offer", "delay_seconds" };

        /// <summary>
        /// The fields a "roll" block may have.
        /// </summary>
        private static readonly string[] RollFields = { "kind", "list", "notices", "currency", "lost_parcel_coin" };
        private static readonly string[] CountEntryFields = { "target", "land", "count", "coin_each", "weight" };
        /// <summary>A hunt and bring entry carries the hunt's own fields, and how much of what it wants.</summary>
        private static readonly string[] HuntAndBringEntryFields =
            { "target", "land", "count", "coin_each", "weight", "item", "item_count", "item_coin_each" };
        private static readonly string[] DeliverEntryFields = { "to", "parcel", "parcel_count", "coin", "coin_per_100m", "weight" };
        /// <summary>What a rolled quest must not write itself: the roll supplies it.</summary>
        private static readonly string[] TemplateHasNo = { "objectives", "groups", "endings" };
        /// <summary>
        /// A %word% in a notice's wording. Only lower-case letters and '_' between the percents
        /// count, so a bare percent sign is not mistaken for a word.
        /// </summary>
        private static readonly Regex Variable = new Regex("%([a-z_]+)%", RegexOptions.CultureInvariant);
        /// <summary>
        /// Fields of one reply object under hand_in_talk.
        /// </summary>
        private static readonly string[] ReplyFields = { "say", "conversation", "line" };
        private static readonly string[] HandInTalkFields = { "some", "last" };
        /// <summary>
        /// A turn-in talk holds its ask and, inline, one reply's fields.
        /// </summary>
        private static readonly string[] TurnInTalkFields = { "ask", "say", "conversation", "line" };
    }
}
