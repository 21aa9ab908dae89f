using System;
using System.Collections.Generic;
using System.Linq;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Json;

namespace ALIVE.Core.Content.Npcs {
    /// <summary>Reads npcs/ files (schema/npc.schema.md) the same way QuestReader reads quests: every problem is a reported finding, and nothing here touches the game.</summary>
    public static class NpcReader {
        /// <summary>A person is offered no more quests than this (schema/npc.schema.md); more is an error, reported where they are written.</summary>
        public const int MaxQuests=32;

        /// <summary>A person keeps at most this many spots to walk between (schema/npc.schema.md).</summary>
        public const int MaxPatrolPoints=24;

        /// <summary>How far one patrol point may be from where the NPC is placed, in metres (schema/npc.schema.md).</summary>
        public const double MaxPatrolDistance=200;

        /// <summary>Most lines one NPC can say (schema/npc.schema.md).</summary>
        public const int MaxChatter=24;

        /// <summary>How far one NPC may wander from where it is placed, in metres (schema/npc.schema.md).</summary>
        public const double MaxWander=60;

        /// <summary>How often an NPC's on-use happens when it has on_use_repeat "wait" but no cooldown_seconds (schema/npc.schema.md).</summary>
        internal const int DefaultUseWaitSeconds=600;

        /// <summary>
        /// Every top-level field that Read and its helpers look up on the root is in this list,
        /// which goes to EnvelopeReader with the root. A field added to a block reader must also be
        /// added here, or the envelope check will not accept it.
        /// </summary>
        static readonly string[] KindFields={"npc_kind", "subtitle", "appearance", "prefab", "behavior", "interaction", "dialogue_root",
            "shop", "quests_offered", "quests_turned_in", "relationship", "nameplate", "respawn", "flags", "mailbox", "banker", "use_placed_object",
            "sentry", "board"};
        static readonly string[] SentryFields={"engages_within", "gives_up_beyond", "health", "damage", "back_after_minutes"};
        static readonly string[] NpcKinds={"humanoid", "interactable"};
        static readonly string[] AppearanceFields={"base", "custom_prefab", "hair", "beard", "hair_color", "skin_tone", "scale", "equipment", "equipment_hidden", "equipment_colors"};
        static readonly string[] Bases={"player_male", "player_female", "dvergr", "custom_prefab"};
        /// <summary>
        /// Shared by ReadEquipment, ReadEquipmentColors and ReadHidden, so all three accept exactly
        /// the same slot names. Its length also caps how many entries "equipment_hidden" may list.
        /// </summary>
        internal static readonly string[] Slots={"helmet", "chest", "legs", "shoulder", "utility", "right_hand", "left_hand"};
        static readonly string[] BehaviorFields={"ai_profile", "activation_radius", "wander_radius", "patrol_route", "idle_emotes",
            "idle_emote_interval", "face_player_range", "stay", "day", "chatter", "chatter_when", "chatter_every",
            "chatter_heard", "stop_for_players"};
        /// <summary>
        /// The order matters: ReadDay uses Skip(1).Take(4) to mean the four quarters of the day, so
        /// "all" must stay first and "times" last.
        /// </summary>
        static readonly string[] DayKeys={"all", "morning", "afternoon", "evening", "night", "times"};
        static readonly string[] DayEntryFields={"do", "at", "wander", "by"};
        static readonly string[] TimeFields={"from", "do", "at", "wander", "by"};
        static readonly string[] ChatterWhen={"near", "gather", "always"};
        static readonly string[] LineFields={"say", "gesture"};
        static readonly string[] AiProfiles={"stationary", "look_at_player", "wander", "patrol", "sit"};
        static readonly string[] InteractionFields={"prompt", "range", "requires", "denied_message", "cooldown_seconds", "greeting", "enabled", "hover_text", "on_use",
            "on_use_repeat"};
        static readonly string[] OnUseRepeats={"first", "every", "wait"};
        /// <summary>
        /// Effect type names that OnUseChecks flags when they appear in an object's "on_use".
        /// </summary>
        internal static readonly string[] NotOnUse={"play_emote", "open_shop", "take_item"};
        static readonly string[] RelationshipFields={"enabled", "initial", "min", "max"};
        static readonly string[] NameplateFields={"show", "range", "text", "subtitle", "color", "subtitle_color", "size", "height", "bold", "italic", "outline"};
        static readonly string[] RespawnFields={"mode"};
        static readonly string[] RespawnModes={"persistent", "on_server_start", "never"};
        static readonly string[] FlagFields={"invulnerable", "invulnerable_to_players", "invulnerable_to_creatures", "hostile", "pushable", "blocks_projectiles", "show_in_admin_map"};
        static readonly string[] BoardFields={"notices", "new_notices", "lean_to_newest_land", "every_job_also", "pay_with_reputation", "hand_in_default",
            "pool", "pay"};
        static readonly string[] BoardPoolFields={"enabled", "notices", "kinds", "made_up_weight", "wordings", "titles", "hand_in", "thanks"};
        static readonly string[] AlsoRelationshipFields={"npc", "delta", "place"};
        static readonly string[] NewNoticeFields={"every", "days", "hour"};
        static readonly string[] BoardEvery={"morning", "real_day"};
        static readonly string[] BoardLeans={"off", "a_little", "strongly"};
        static readonly string[] AlsoFields={"relationship", "counters", "currency"};
        static readonly string[] PayRiseFields={"enabled", "npc", "per", "add_percent", "most_percent", "with"};

        /// <summary>One npcs/*.json file: its envelope, appearance, behaviour and interaction, or null where it cannot be used.</summary>
        public static NpcDefinition Read(string pack, string file, string json, Validation.ValidationReport report) {
            // The four arguments are checked before any parsing, so a null is a programming error
            // that throws rather than a finding on the report.
            if (pack==null) throw new ArgumentNullException(nameof(pack));
            if (file==null) throw new ArgumentNullException(nameof(file));
            if (json==null) throw new ArgumentNullException(nameof(json));
            if (report==null) throw new ArgumentNullException(nameof(report));
            // Errors filed by any block reader from here on make Read return null at the end, even
            // when that reader still returned a value.
            int before=report.ErrorCount;

            // When ContentJson.Parse gives back null, Read stops here, and no further findings are
            // filed for this file.
            var root=ContentJson.Parse(json, pack, file, report);
            if (root==null) return null;
            var r=new Schema.FieldReader(pack, file, "NPC", report, "they would never appear in the world",
                "This NPC would fail to load and would never appear in the world.");

            // A null envelope does not stop reading: the other blocks are still checked so their
            // findings reach the report, and the null only counts at the final test.
            var env=Schema.EnvelopeReader.Read(r, root, AliveIdKind.Npc, KindFields);

            // With a null default and required set, a missing or unknown kind leaves kind null. No
            // appearance or prefab branch below runs then, and the final test rejects the NPC.
            string kind=r.Enum(root, "npc_kind", NpcKinds, null, required:true,
                impact:"ALIVE could not tell whether to build a person or an object.",
                what:"whether it is a humanoid or an interactable");
            string subtitle=r.OptionalText(root, "subtitle", 48) ?? "";

            // A person is dressed from an appearance; an object stands at a prefab.
            NpcAppearance appearance=null;
            string prefab=null;
            // Starts true so an object built from use_placed_object, which has neither appearance
            // nor prefab, still counts as having a look. Only the humanoid branch and the
            // plain-object branch set it from what they read.
            bool haveLook=true;
            // use_placed_object only applies to an object (schema/npc.schema.md): a person is always built.
            bool usePlaced=r.OptionalBool(root, "use_placed_object", false);
            // A person always gets an appearance read, even when the block is missing, so defaults
            // and their findings apply. Both "prefab" and a true use_placed_object are reported as
            // ignored, and usePlaced is then forced false so the definition never marks a person
            // as already placed.
            if (kind=="humanoid") {
                if (root["appearance"]==null) r.Missing(root, "appearance", "how this person looks");
                appearance=ReadAppearance(r, root);
                haveLook=appearance!=null;
                Ignored(r, root, "prefab", "an interactable", "\"npc_kind\": \"interactable\"");
                if (usePlaced) Ignored(r, root, "use_placed_object", "an interactable", "\"npc_kind\": \"interactable\"");
                usePlaced=false;
            } else if (kind=="interactable" && usePlaced) {
                // ALIVE never builds this object, so its prefab would be ignored in silence (schema/validation-messages.md VE_S1-005).
                if (root["prefab"] is Newtonsoft.Json.Linq.JToken prefabUsed && prefabUsed.Type!=Newtonsoft.Json.Linq.JTokenType.Null) r.Add("VE_S1-005", prefabUsed,
                    what:"\"prefab\" is not used: this object is something already built in the world (\"use_placed_object\"), and looks like what it is built as.",
                    impact:"ALIVE never puts this object down, so the prefab would never be seen.",
                    fix:"Remove \"prefab\", or remove \"use_placed_object\" to have ALIVE put it down looking like the prefab.");
                Ignored(r, root, "appearance", "a humanoid", "\"npc_kind\": \"humanoid\"");
            } else if (kind=="interactable") {
                // Only a plain object needs a prefab: it is required here, and a null result
                // leaves haveLook false, which rejects the NPC at the final test.
                prefab=r.GameName(root["prefab"], "prefab", "the prefab name of the object", "sign", required:true, parent:root);
                haveLook=prefab!=null;
                Ignored(r, root, "appearance", "a humanoid", "\"npc_kind\": \"humanoid\"");
            }

            // Behaviour and interaction are read for both kinds; person-only settings inside them
            // are judged later, for example "on_use" on a person.
            var behavior=ReadBehavior(r, root);
            var interaction=ReadInteraction(r, root);

            AliveId? dialogue=r.Ref(root["dialogue_root"], "dialogue_root", AliveIdKind.Dialogue,
                "This NPC would have nothing to say.");
            AliveId? shop=r.Ref(root["shop"], "shop", AliveIdKind.Shop,
                "This NPC would not offer to trade.");
            // Both quest lists share the MaxQuests cap of 32 each, so one NPC can offer 32 quests
            // and separately take 32 hand-ins.
            var offered=r.RefList(root, "quests_offered", AliveIdKind.Quest, MaxQuests,
                "Quests you meant this NPC to hand out would never be offered.");
            var turnedIn=r.RefList(root, "quests_turned_in", AliveIdKind.Quest, MaxQuests,
                "Players could not hand quests in to this NPC.");

            var relationship=ReadRelationship(r, root);
            var nameplate=ReadNameplate(r, root);
            var respawn=ReadRespawn(r, root);
            var flags=ReadFlags(r, root);

            bool mailbox=r.OptionalBool(root, "mailbox", false);
            bool banker=r.OptionalBool(root, "banker", false);
            // The sentry check needs the kind word and the appearance already read above, so this
            // call must stay after the appearance branch.
            var sentry=ReadSentry(r, root, kind, appearance);
            var board=ReadBoard(r, root);

            // The first test catches any error filed during reading. The second catches required
            // pieces that came back null without a new error, such as an appearance that was
            // missing.
            if (report.ErrorCount>before) return null;
            if (env==null || kind==null || !haveLook || behavior==null || interaction==null || relationship==null) return null;
            // Run only for a definition that would be built. behavior cannot be null here, because
            // the line above returned in that case.
            if (sentry!=null) SentryDay(r, root, behavior);
            // interaction is non-null here. A person's on_use is read and kept on the definition,
            // and this finding only reports that nothing happens with it.
            if (kind=="humanoid" && interaction.OnUse.Count>0) r.Add("VE_S1-014", root["interaction"]?["on_use"],
                what:"Only objects do something when they are used; a person's \"on_use\" is not used.",
                impact:"Nothing in it happens when players talk to them.",
                fix:"Put it on an answer of their conversation, or make this an object (\"npc_kind\": \"interactable\").");
            // Usable is the "enabled" setting of interaction. The list gathers only features that
            // are actually set, so a disabled NPC with none of them files nothing.
            if (!interaction.Usable) {
                var kept=new List<string>();
                if (dialogue!=null) kept.Add("its conversation");
                if (offered.Count>0) kept.Add("the quests it gives");
                if (turnedIn.Count>0) kept.Add("the quests handed in to it");
                if (shop!=null) kept.Add("its shop");
                if (banker) kept.Add("its purses");
                if (mailbox) kept.Add("its mail");
                if (kept.Count>0) r.Add("VE_S1-014", root["interaction"]?["enabled"],
                    what:"Players cannot talk to it or use it, so "+string.Join(", ", kept)+" cannot be reached.",
                    impact:"They are kept for when it is turned on again, but nobody meets them now.",
                    fix:"Turn \"Players can talk to them\" back on, or take them off this NPC.");
            }
            // kind is one of the two NpcKinds words by this point, so every value that is not
            // "humanoid" becomes an interactable. Nameplate show and range go to the constructor
            // and the whole nameplate also goes in the initializer.
            return new NpcDefinition(env, kind=="humanoid" ? NpcKind.Humanoid : NpcKind.Interactable, subtitle, appearance,
                prefab, behavior, interaction, dialogue, shop, offered, turnedIn, relationship, nameplate.Show, nameplate.Range, respawn, flags)
                { Mailbox=mailbox, Banker=banker, Nameplate=nameplate, UsePlacedObject=usePlaced, Sentry=sentry, Board=board };
        }

        // "board" turns this NPC's board into a job board (schema/npc.schema.md).
        static NpcBoard ReadBoard(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root) {
            // An absent or JSON-null "board" means this NPC has no job board, and the definition
            // gets a null Board.
            if (root["board"]==null || root["board"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return null;
            var o=r.OptionalObject(root, "board", "\"board\": { \"notices\": 4 }");
            if (o==null) return null;
            r.UnknownFields(o, BoardFields, "\"board\"");

            // Defaults to 4 notices; the pool's own "notices" below is compared against this
            // number.
            int notices=r.OptionalIntInRange(o, "notices", 1, 12, 4, "This job board would post differently from what you meant.");
            // These three match the defaults used inside "new_notices", so leaving the block out
            // and writing it empty give the same schedule: every morning, every 1 day, at hour 6.
            string every="morning";
            int days=1;
            int hour=6;
            var fresh=r.OptionalObject(o, "new_notices", "\"new_notices\": { \"every\": \"morning\", \"days\": 1 }");
            if (fresh!=null) {
                r.UnknownFields(fresh, NewNoticeFields, "\"new_notices\"");
                // The ?? keeps "morning" even when Enum returns null for a rejected word, so every
                // is never null on the board.
                every=r.Enum(fresh, "every", BoardEvery, BoardEvery[0], false, "This job board would post differently from what you meant.",
                    "when new notices go up") ?? BoardEvery[0];
                days=r.OptionalIntInRange(fresh, "days", 1, 7, 1, "This job board would post differently from what you meant.");
                hour=r.OptionalIntInRange(fresh, "hour", 0, 23, 6, "This job board would post differently from what you meant.");
            }
            string lean=r.Enum(o, "lean_to_newest_land", BoardLeans, "a_little", false,
                "This job board would post differently from what you meant.", "the lean to the newest land") ?? "a_little";

            // also may be null; AlsoRelationship and Deltas both return an empty list for a null
            // object, so they are always called.
            var also=r.OptionalObject(o, "every_job_also", "\"every_job_also\": { \"relationship\": [ { \"npc\": \"alive:npc/boards_own_npc\", \"delta\": 1 } ] }");
            if (also!=null) r.UnknownFields(also, AlsoFields, "\"every_job_also\"");
            var aRel=AlsoRelationship(r, also, "This job board would post differently from what you meant.");
            // Counter deltas may be negative, -1,000,000 to 1,000,000, while currency amounts
            // below must be at least 1, so a job can only add currency.
            var aCount=Deltas(r, also, "counters", "counter", AliveIdKind.Counter, "delta", -1000000, 1000000,
                "This job board would post differently from what you meant.");
            var aCoin=Deltas(r, also, "currency", "currency", AliveIdKind.Currency, "amount", 1, 1000000,
                "This job board would post differently from what you meant.");

            NpcBoardPayRise rise=null;
            var pay=r.OptionalObject(o, "pay_with_reputation", "\"pay_with_reputation\": { \"npc\": \"alive:npc/boards_own_npc\", \"per\": 20, \"add_percent\": 10, \"most_percent\": 50 }");
            if (pay!=null) {
                r.UnknownFields(pay, PayRiseFields, "\"pay_with_reputation\"");
                bool payOn=r.OptionalBool(pay, "enabled", true);
                // The older "npc" field is used if present and resolves; otherwise, or if it is
                // absent, reputation is counted with the board's own NPC, JobInfo.BoardNpc.
                AliveId withNpc=pay["npc"] is Newtonsoft.Json.Linq.JToken withToken && withToken.Type!=Newtonsoft.Json.Linq.JTokenType.Null
                    ? r.Ref(withToken, "npc", AliveIdKind.Npc, "This job board would post differently from what you meant.")
                        ?? Quests.JobInfo.BoardNpc
                    : Quests.JobInfo.BoardNpc;
                var withNew=pay["with"];
                // "with" replaces anything taken from "npc". Problems in it are filed as VE_S2-048
                // through the callback, and a null result falls back to the board's own NPC. When
                // both are given, "npc" gets its own finding.
                if (withNew!=null && withNew.Type!=Newtonsoft.Json.Linq.JTokenType.Null) {
                    withNpc=Npcs.NpcBoardPay.ReputationWith(withNew, "with",
                            (at, what, fix) => r.Add("VE_S2-048", at, what,
                                "This job board would post differently from what you meant.", fix))
                        ?? Quests.JobInfo.BoardNpc;
                    if (pay["npc"] is Newtonsoft.Json.Linq.JToken legacy && legacy.Type!=Newtonsoft.Json.Linq.JTokenType.Null)
                        r.Add("VE_S1-014", legacy, "\"pay_with_reputation\" has both \"with\" and the older \"npc\"; \"with\" is the one used.",
                            "Reputation with \"npc\" does not raise pay.", "Remove \"npc\".");
                }
                // per, add and most are range-checked even when the rise is turned off, so wrong
                // values are reported either way.
                int per=r.OptionalIntInRange(pay, "per", 1, 100, 20, "This job board would post differently from what you meant.");
                int add=r.OptionalIntInRange(pay, "add_percent", 1, 100, 10, "This job board would post differently from what you meant.");
                int most=r.OptionalIntInRange(pay, "most_percent", 1, 200, 50, "This job board would post differently from what you meant.");
                // With "enabled": false the block is read and checked but no rise is kept, so
                // PayRise stays null.
                if (payOn) rise=new NpcBoardPayRise { With=withNpc, Per=per, AddPercent=add, MostPercent=most };
            }

            var pool=ReadBoardPool(r, o, notices, "This job board would post differently from what you meant.");
            var pays=ReadBoardPay(r, o);
            // Both raise what a job pays, but as two separate numbers: the percent is on the job's Coin, so a trusted
            // player would get it twice.
            if (rise!=null && pays?.CoinPerReputation!=null) r.Add("VE_S2-049", o["pay"]?["coin_per_reputation"] ?? o["pay"],
                what:"This board raises pay for reputation twice: by percent and by Coin per point.",
                impact:"A trusted player gets both: the percent on the job's Coin, then the Coin per point on top.",
                fix:"Keep one of the two: remove \"pay_with_reputation\", or remove \"coin_per_reputation\" from \"pay\".");
            // A pool that is present but disabled needs no pay, so only an enabled pool without
            // "pay" is reported.
            if (pool!=null && pool.Enabled) {
                if (o["pay"]==null || o["pay"].Type==Newtonsoft.Json.Linq.JTokenType.Null)
                    r.Add("VE_S2-049", o["pool"],
                        what:"This board uses the job pool but has no pay set. Its made-up jobs will pay 20 to 40 Coin.",
                        impact:"Every job ALIVE makes up for it pays 20 to 40 Coin, unless a placed board has its own pay.",
                        fix:"Add \"pay\" to the board, for example \"pay\": { \"pays\": \"coin\", \"coin\": [20, 60] }.");
            }
            // A hand_in_default that names the board's own NPC is reported and then dropped to
            // null, so the board keeps taking hand-ins itself.
            var handInDefault=r.Ref(o["hand_in_default"], "hand_in_default", AliveIdKind.Npc, "A newly placed board would take hand-ins itself.");
            if (Quests.JobInfo.IsBoardNpc(handInDefault)) {
                r.Add("VE_S2-048", o["hand_in_default"],
                    what:"\"hand_in_default\" names the board's own NPC, which is what it sets.",
                    impact:"A newly placed board would send hand-ins nowhere.",
                    fix:"Name an NPC, for example \"alive:npc/hakon\", or leave it out to take hand-ins at the board.");
                handInDefault=null;
            }
            return new NpcBoard { Notices=notices, Every=every, Days=days, Hour=hour, Lean=lean, AlsoRelationship=aRel,
                AlsoCounters=aCount, AlsoCurrency=aCoin, PayRise=rise, HandInDefault=handInDefault, Pool=pool, Pay=pays };
        }

        static NpcBoardPool ReadBoardPool(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject board, int notices, string impact) {
            var token=board["pool"];
            // An absent or JSON-null pool gives a null Pool, which the pay warning in ReadBoard
            // treats as no pool.
            if (token==null || token.Type==Newtonsoft.Json.Linq.JTokenType.Null) return null;
            var p=token as Newtonsoft.Json.Linq.JObject;
            if (p==null) {
                r.Add("VE_S2-048", token, "\"pool\" must be an object that says how this board uses the job pool, but the file has "
                    +Schema.FieldReader.Describe(token)+".", impact, "Write it like this: \"pool\": { \"enabled\": true, \"notices\": 2, "
                    +"\"kinds\": [ \"hunt\", \"collect\", \"hunt_and_bring\" ], \"made_up_weight\": 10 }.");
                return null;
            }
            r.UnknownFields(p, BoardPoolFields, "a board's \"pool\" block");

            bool on=r.OptionalBool(p, "enabled", false);
            // WholeOr's value is cast to int: pool notices run 1 to 12 (default 2) and
            // made_up_weight 0 to 100 (default 10), so the casts fit.
            int slots=(int)Quests.JobChecks.WholeOr(r, p, "notices", 1, 12, 2, impact);
            int weight=(int)Quests.JobChecks.WholeOr(r, p, "made_up_weight", 0, 100, 10, impact);

            // Leaving "kinds" out keeps every kind in AllKinds. Writing it starts from an empty
            // list, so an empty or non-array "kinds" leaves the pool with no kinds at all besides
            // the finding.
            var kinds=new List<string>(NpcBoardPool.AllKinds);
            if (p["kinds"] is Newtonsoft.Json.Linq.JToken kt && kt.Type!=Newtonsoft.Json.Linq.JTokenType.Null) {
                kinds=new List<string>();
                string available=string.Join(", ", NpcBoardPool.AllKinds);
                if (!(kt is Newtonsoft.Json.Linq.JArray arr) || arr.Count==0) {
                    r.Add("VE_S2-048", kt, "\"kinds\" lists no kind of job ALIVE may make up for this board.", impact,
                        "List one or more of "+available+" in square brackets, or leave \"kinds\" out for all three.");
                } else {
                    foreach (var item in arr) {
                        // A non-string item becomes "", which no kind matches, so it falls to the
                        // error branch and gets the "word in double quotes" message instead of a
                        // name.
                        string s=item.Type==Newtonsoft.Json.Linq.JTokenType.String ? Schema.FieldReader.Str(item) : "";
                        if (NpcBoardPool.AllKinds.Contains(s, StringComparer.Ordinal)) {
                            // Duplicates are dropped silently: if "hunt" is a kind, ["hunt",
                            // "hunt"] keeps one entry.
                            if (!kinds.Contains(s)) kinds.Add(s);
                        } else {
                            r.Add("VE_S2-048", item, (item.Type==Newtonsoft.Json.Linq.JTokenType.String
                                    ? "\""+Schema.FieldReader.Clip(s)+"\" is not a kind of job ALIVE makes up."
                                    : "A kind is a word in double quotes.")+" The kinds are: "+available+"."
                                +Schema.FieldReader.DidYouMean(s, NpcBoardPool.AllKinds), impact, "Use one or more of "+available+".");
                        }
                    }
                }
            }

            // Only an enabled pool is compared. For example, pool notices 5 against board notices
            // 4 files this finding, but the values are kept as written.
            if (on && slots>notices) r.Add("VE_S2-049", p["notices"] ?? p,
                what:$"The pool is to fill {slots} of this board's notices, but the board puts up only {notices}.",
                impact:"Every notice comes from the pool, and the board's own jobs are never drawn.",
                fix:$"Set \"notices\" in \"pool\" to {notices} or less, or raise the board's own \"notices\".");

            var words=Economy.JobPoolWordsReader.Read(r, p, true, "The jobs ALIVE makes up for this board would not read as you meant.");

            // The pool is returned even after findings about kinds or notices; the caller decides
            // through the report's error count.
            return new NpcBoardPool { Enabled=on, Notices=slots, Kinds=kinds, MadeUpWeight=weight, Words=words };
        }

        static NpcBoardPay ReadBoardPay(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject board) {
            var token=board["pay"];
            // Absent or JSON-null "pay" means no pay block; ReadBoard then warns if an enabled
            // pool relies on it.
            if (token==null || token.Type==Newtonsoft.Json.Linq.JTokenType.Null) return null;
            var p=token as Newtonsoft.Json.Linq.JObject;
            if (p==null) {
                r.Add("VE_S2-048", token, "\"pay\" must be an object that says what this board's made-up jobs pay, but the file has "
                    +Schema.FieldReader.Describe(token)+".", "The jobs ALIVE makes up for this board would pay something other than what you meant.",
                    "Write it like this: \"pay\": { \"pays\": \"coin\", \"coin\": [20, 60] }.");
                return null;
            }
            // Unknown-field checks for the nested coin_per_reputation object and each item object
            // happen here, because NpcBoardPay.Read only reports through the callback.
            r.UnknownFields(p, NpcBoardPay.Fields, "a board's \"pay\" block");
            var per=p["coin_per_reputation"] as Newtonsoft.Json.Linq.JObject;
            if (per!=null) r.UnknownFields(per, NpcBoardPay.PerRepFields, "\"coin_per_reputation\"");
            var items=p["items"] as Newtonsoft.Json.Linq.JArray;
            if (items!=null) foreach (var it in items.OfType<Newtonsoft.Json.Linq.JObject>()) r.UnknownFields(it, NpcBoardPay.ItemFields, "a pay item line");
            // Every problem NpcBoardPay.Read raises is filed as VE_S2-048 with one shared impact
            // sentence.
            return NpcBoardPay.Read(p, (at, what, fix) => r.Add("VE_S2-048", at, what,
                "The jobs ALIVE makes up for this board would pay something other than what you meant.", fix));
        }

        static List<KeyValuePair<AliveId, long>> AlsoRelationship(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string impact) {
            var list=new List<KeyValuePair<AliveId, long>>();
            // No object, no field, or JSON null all give an empty list, never null, so the board
            // always has a list.
            if (o==null || o["relationship"]==null || o["relationship"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return list;
            // At most 8 relationship entries. If Array gives back null, the list is empty and
            // nothing is added.
            var entries=r.Array(o, "relationship", 0, 8, false, "relationship", "\"relationship\": [ { \"npc\": \"...\", \"delta\": 1 } ]", impact);
            if (entries==null) return list;
            foreach (var e in entries) {
                // A non-object entry is reported and skipped; the remaining entries are still
                // read.
                if (!(e is Newtonsoft.Json.Linq.JObject entry)) { r.WrongType(e, "relationship", "a list of objects with \"npc\" (or \"place\") and \"delta\"", "{ \"npc\": \"...\", \"delta\": 1 }"); continue; }
                r.UnknownFields(entry, AlsoRelationshipFields, "a \"relationship\" entry");
                var who=Quests.QuestReader.RelationshipWith(r, entry, impact);
                long? d=r.RequiredLongInRange(entry, "delta", -200, 200, "the delta", impact);
                // An entry is kept only when both its NPC (or place) and its delta in -200 to 200
                // resolved; a half-valid entry is dropped after its finding.
                if (who.HasValue && d.HasValue) list.Add(new KeyValuePair<AliveId, long>(who.Value, d.Value));
            }
            return list;
        }

        static List<KeyValuePair<AliveId, long>> Deltas(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string field, string key, AliveIdKind kind,
                string value, long min, long max, string impact) {
            var list=new List<KeyValuePair<AliveId, long>>();
            // Shared by counters and currency: field names the list, key names the id field, and
            // value names the number field with its own range.
            if (o==null || o[field]==null || o[field].Type==Newtonsoft.Json.Linq.JTokenType.Null) return list;
            var entries=r.Array(o, field, 0, 8, false, field, "\""+field+"\": [ { \""+key+"\": \"...\", \""+value+"\": 1 } ]", impact);
            if (entries==null) return list;
            foreach (var e in entries) {
                if (!(e is Newtonsoft.Json.Linq.JObject entry)) { r.WrongType(e, field, "a list of objects with \""+key+"\" and \""+value+"\"", "{ \""+key+"\": \"...\", \""+value+"\": 1 }"); continue; }
                // Each entry may hold only the two names this call was given, for example
                // "counter" and "delta".
                r.UnknownFields(entry, new[]{key, value}, "a \""+field+"\" entry");
                var id=r.Ref(entry[key], key, kind, impact, entry);
                long? d=r.RequiredLongInRange(entry, value, min, max, "the "+value, impact);
                if (id.HasValue && d.HasValue) list.Add(new KeyValuePair<AliveId, long>(id.Value, d.Value));
            }
            return list;
        }

        // A sentry fights in a person's body: only a person (VE_S1-003) with a man's or a woman's body can be one.
        static NpcSentry ReadSentry(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root, string kindWord, NpcAppearance appearance) {
            // No sentry block gives a null sentry, and Read then skips the sentry day check.
            if (root["sentry"]==null || root["sentry"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return null;
            var o=r.OptionalObject(root, "sentry", "\"sentry\": { \"engages_within\": 20 }");
            if (o==null) return null;
            r.UnknownFields(o, SentryFields, "\"sentry\"");
            // The count is taken here so that only errors filed while reading this block make it
            // return null.
            int errors=r.Report.ErrorCount;

            // Object and body checks come first. When appearance is null, for a person whose look
            // could not be read, the body check is skipped and the missing look rejects the NPC
            // elsewhere.
            if (kindWord=="interactable")
                r.Add("VE_S1-003", root["sentry"],
                    what:"An object cannot be a sentry; only a person can.", impact:"It would never fight.",
                    fix:"Remove \"sentry\", or make it a person (\"npc_kind\": \"humanoid\").");
            else if (appearance!=null && appearance.Base!="player_male" && appearance.Base!="player_female")
                r.Add("VE_S1-003", root["sentry"],
                    what:"A sentry fights in a person's body, but this NPC's body is \""+appearance.Base+"\".",
                    impact:"They would never fight.",
                    fix:"Give them a man's or a woman's body (\"base\": \"player_male\" or \"player_female\"), or remove \"sentry\".");

            // engages_within runs 5 to MaxWander (60) metres, default 20, and it is the lower
            // bound for gives_up_beyond, so a sentry never gives up nearer than it engages.
            double engages=Num(r, o, "engages_within", 5, MaxWander, 20,
                "This sentry would fight differently from what you meant.");
            double? gives=null;
            var g=o["gives_up_beyond"];
            if (g!=null && g.Type!=Newtonsoft.Json.Linq.JTokenType.Null)
                gives=r.NumberInRange(g, "gives_up_beyond", engages, 120, false,
                    "This sentry would fight differently from what you meant.");
            double health=Num(r, o, "health", 50, 10000, 300,
                "This sentry would fight differently from what you meant.");
            double damage=Num(r, o, "damage", 0.1, 10, 1,
                "This sentry would fight differently from what you meant.");
            int back=r.OptionalIntInRange(o, "back_after_minutes",
                1, 120, 5,
                "This sentry would fight differently from what you meant.");

            // Any error filed since the snapshot, including from the body checks, drops the whole
            // sentry rather than keeping a half-read one.
            if (r.Report.ErrorCount>errors) return null;
            return new NpcSentry(engages, gives, health, damage, back);
        }

        // A sentry only stands or walks a route: says which parts of its day it does not keep (VE_S1-014, schema/npc.schema.md).
        static void SentryDay(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root, NpcBehavior behavior) {
            // Each unsupported activity word is listed once, however many parts of the day use it.
            var ignored=new List<string>();
            foreach (var part in behavior.Timetable()) {
                if (NpcSentry.Does(part.Plan.Do)) continue;
                string word=DayParts.Word(part.Plan.Do);
                if (!ignored.Contains(word)) ignored.Add(word);
            }
            // A sentry with "stay" does not move, so its day is not reported even when that day
            // holds other activities.
            if (ignored.Count==0 || behavior.Stay) return;
            // The finding points at behavior.day, or at behavior when there is no day, with the
            // cast only there to type the ?? expression.
            r.Add("VE_S1-014", root["behavior"]?["day"] ?? (Newtonsoft.Json.Linq.JToken)root["behavior"],
                what:"A sentry only stands or walks a route, but their day has them "+string.Join(", ", ignored)+".",
                impact:"Where their day says so, they stand at that spot instead.",
                fix:"Give those parts of their day \"stand\" or \"walk\", or remove \"sentry\".");
        }

        // A setting that does not apply to the NPC's body is a finding, not a silence (schema/validation-messages.md VE_S1-005).
        static void Ignored(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string field, string forWhat, string fix) {
            var token=o[field];
            // Absent and JSON-null settings are silent; only a written value counts as a setting
            // that gets ignored.
            if (token==null || token.Type==Newtonsoft.Json.Linq.JTokenType.Null) return;
            r.Add("VE_S1-005", token, "\""+field+"\" only applies to "+forWhat+", and is being ignored here.",
                "The NPC would not look the way this setting suggests, and nothing else would tell you so.",
                "Remove \""+field+"\", or set " +fix+" if that is what you meant.");
        }

        static NpcAppearance ReadAppearance(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root) {
            var o=r.OptionalObject(root, "appearance", "\"appearance\": { \"base\": \"player_female\", \"hair\": \"Hair3\" }");
            // A missing or unusable appearance gives null; for a person, Read turns that into
            // haveLook false.
            if (o==null) return null;
            r.UnknownFields(o, AppearanceFields, "\"appearance\"");

            // The body type defaults to player_male when left out.
            string baseWord=r.Enum(o, "base", Bases, "player_male", false,
                "The NPC would look different from what you intended, or fail to appear.", "the body type");

            string customPrefab=null;
            // custom_prefab is required only for that base and reported as ignored under any
            // other.
            if (baseWord=="custom_prefab")
                customPrefab=r.GameName(o["custom_prefab"], "custom_prefab", "the prefab name of the creature",
                    "Dverger", required:true, parent:o);
            else Ignored(r, o, "custom_prefab", "\"base\": \"custom_prefab\"", "\"base\": \"custom_prefab\"");

            // A missing or unusable hair or beard name falls back to Hair1 and BeardNone; any
            // error GameName files still counts at Read's error test.
            string hair=r.GameName(o["hair"], "hair", "a hair item name", "Hair3") ?? "Hair1";
            string beard=r.GameName(o["beard"], "beard", "a beard item name", "BeardNone") ?? "BeardNone";
            var hairColor=ReadRgb(r, o, "hair_color", new Rgb(0.4, 0.3, 0.2),
                "The NPC would look different from what you intended, or fail to appear.");
            var skin=ReadRgb(r, o, "skin_tone", new Rgb(1, 1, 1),
                "The NPC would look different from what you intended, or fail to appear.");

            // NaN marks a scale that was written but out of range (0.7 to 1.4), so the test below
            // can reject it, while an absent scale stays 1.
            double scale=1;
            var sc=o["scale"];
            if (sc!=null && sc.Type!=Newtonsoft.Json.Linq.JTokenType.Null)
                scale=r.NumberInRange(sc, "scale", 0.7, 1.4, false,
                    "The NPC would clip through buildings and their nameplate would float far above their head.")
                    .GetValueOrDefault(double.NaN);

            // Equipment, hidden slots and equipment colours each return an empty collection when
            // absent and null when any entry is wrong, so null here always means a fault.
            var equipment=ReadEquipment(r, o, "The NPC would look different from what you intended, or fail to appear.");
            var hidden=ReadHidden(r, o, "The NPC would look different from what you intended, or fail to appear.");
            var equipmentColors=ReadEquipmentColors(r, o, "The NPC would look different from what you intended, or fail to appear.");

            // One bad part drops the whole appearance, not just that part.
            if (baseWord==null || (baseWord=="custom_prefab" && customPrefab==null) || hairColor==null
                || skin==null || double.IsNaN(scale) || equipment==null || hidden==null || equipmentColors==null) return null;
            return new NpcAppearance(baseWord, customPrefab, hair, beard, hairColor, skin, scale, equipment, hidden, equipmentColors);
        }

        static Rgb ReadRgb(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string field, Rgb fallback, string impact) {
            var t=o[field];
            // Absent or JSON null returns the caller's fallback; an array of the wrong shape
            // returns null after WrongType.
            if (t==null || t.Type==Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            if (!(t is Newtonsoft.Json.Linq.JArray a) || a.Count!=3 || a.Any(c =>
                    c.Type!=Newtonsoft.Json.Linq.JTokenType.Float && c.Type!=Newtonsoft.Json.Linq.JTokenType.Integer)) {
                r.WrongType(t, field, "three numbers from 0 to 1 for red, green and blue", "\""+field+"\": [0.72, 0.58, 0.31]");
                return null;
            }
            var parts=new List<double?>();
            // Each component is checked separately, so [0.72, 0.58, 1.2] reports the third one and
            // the colour comes back null.
            foreach (var c in a) parts.Add(r.NumberInRange(c, field, 0, 1, false, impact));
            if (parts.Exists(v => !v.HasValue)) return null;
            return new Rgb(parts[0].Value, parts[1].Value, parts[2].Value);
        }

        static Dictionary<string, string> ReadEquipment(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string impact) {
            var gear=new Dictionary<string, string>(StringComparer.Ordinal);
            // OptionalObject runs before the absence test, so a non-object "equipment" is reported
            // there and then returns null at the next check but one.
            var g=r.OptionalObject(o, "equipment", "\"equipment\": { \"chest\": \"ArmorLeatherChest\" }");
            if (o["equipment"]==null || o["equipment"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return gear;
            if (g==null) return null;
            bool ok=true;
            // Scanning goes on after a bad slot or item so every problem is reported in one pass;
            // ok then discards the whole map.
            foreach (var p in g.Properties()) {
                if (Array.IndexOf(Slots, p.Name)<0) {
                    string near=Validation.Suggest.Nearest(p.Name, Slots);
                    // Nearest may find no close slot, and then the message and the suggestion
                    // leave out the "Did you mean" part.
                    r.Add("VE_S1-006", p, "\""+Schema.FieldReader.Clip(p.Name)+"\" is not an equipment slot. The slots are: "
                        +string.Join(", ", Slots)+"."+(near==null ? "" : " Did you mean \""+near+"\"?"), impact,
                        "Rename it to one of the slots"+(near==null ? "." : ", probably \""+near+"\"."), near);
                    ok=false;
                    continue;
                }
                var item=r.GameName(p.Value, p.Name, "an item's prefab name", "ArmorLeatherChest", true);
                if (item==null) { ok=false; continue; }
                gear.Add(p.Name, item);
            }
            if (!ok) return null;
            return gear;
        }

        static Dictionary<string, Rgb> ReadEquipmentColors(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string impact) {
            var colors=new Dictionary<string, Rgb>(StringComparer.Ordinal);
            // Unlike ReadEquipment, the absence test comes before OptionalObject.
            if (o["equipment_colors"]==null || o["equipment_colors"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return colors;
            var c=r.OptionalObject(o, "equipment_colors", "\"equipment_colors\": { \"chest\": [0.6, 0.2, 0.2] }");
            if (c==null) return null;
            bool ok=true;
            foreach (var p in c.Properties()) {
                if (Array.IndexOf(Slots, p.Name)<0) {
                    string near=Validation.Suggest.Nearest(p.Name, Slots);
                    r.Add("VE_S1-006", p, "\""+Schema.FieldReader.Clip(p.Name)+"\" is not an equipment slot. The slots are: "
                        +string.Join(", ", Slots)+"."+(near==null ? "" : " Did you mean \""+near+"\"?"), impact,
                        "Rename it to one of the slots"+(near==null ? "." : ", probably \""+near+"\"."), near);
                    ok=false; continue;
                }
                // Each slot's colour goes through ReadRgb, so "chest": null gives white, while a
                // bad array makes the map null.
                var rgb=ReadRgb(r, c, p.Name, Rgb.White, impact);
                if (rgb==null) { ok=false; continue; }
                colors.Add(p.Name, rgb);
            }
            if (!ok) return null;
            return colors;
        }

        static List<string> ReadHidden(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string impact) {
            var hidden=new List<string>();
            // At most Slots.Length entries, so each slot can be hidden only once.
            var h=r.Array(o, "equipment_hidden", 0, Slots.Length, false, "slots to hide",
                "\"equipment_hidden\": [\"right_hand\"]", impact);
            if (o["equipment_hidden"]==null || o["equipment_hidden"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return hidden;
            if (h==null) return null;
            bool ok=true;
            foreach (var item in h) {
                string slot=r.EnumValue(item, "equipment_hidden", Slots, impact);
                if (slot==null) { ok=false; continue; }
                // Repeated slots are dropped silently, so ["right_hand", "right_hand"] hides one
                // slot.
                if (!hidden.Contains(slot)) hidden.Add(slot);
            }
            if (!ok) return null;
            return hidden;
        }

        static NpcBehavior ReadBehavior(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root) {
            var o=r.OptionalObject(root, "behavior", "\"behavior\": { \"ai_profile\": \"look_at_player\" }");
            // A missing behaviour block gives NpcBehavior.Default; a non-object block gives null,
            // which rejects the NPC.
            if (root["behavior"]==null || root["behavior"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return NpcBehavior.Default;
            if (o==null) return null;
            r.UnknownFields(o, BehaviorFields, "\"behavior\"");
            // Used at the end: any error filed while reading this block makes the behaviour null.
            int before=r.Report.ErrorCount;

            string profile=r.Enum(o, "ai_profile", AiProfiles, "stationary", false,
                "The NPC would move, or stay still, differently from what you intended.", "how the NPC moves");
            // activation_radius runs 5 to 120 metres, default 40.
            double activation=Num(r, o, "activation_radius", 5, 120, 40,
                "The NPC would wake too late for players to see it arrive, or cost the server when nobody is near.");
            double wander=Num(r, o, "wander_radius", 0, 30, 0, "The NPC would move, or stay still, differently from what you intended.");
            // Only a written, positive radius is reported: "wander_radius": 0 with another profile
            // is accepted.
            if (profile!="wander" && o["wander_radius"] is Newtonsoft.Json.Linq.JToken wanderTokenIgnored
                    && wanderTokenIgnored.Type!=Newtonsoft.Json.Linq.JTokenType.Null && wander>0)
                r.Add("VE_S1-003", wanderTokenIgnored,
                    what:"\"wander_radius\" is "+wanderTokenIgnored+", but it must be 0 unless \"ai_profile\" is \"wander\".",
                    impact:"The NPC would move, or stay still, differently from what you intended.",
                    fix:"Set \"ai_profile\": \"wander\", or remove \"wander_radius\".");

            // ReadPatrol needs the profile word: anything other than "patrol" gives an empty
            // route.
            var patrol=ReadPatrol(r, o, profile, "The NPC would move, or stay still, differently from what you intended.");
            var emotes=ReadEmotes(r, o, "The NPC would move, or stay still, differently from what you intended.");
            var (from, to)=ReadEmoteInterval(r, o, "The NPC would move, or stay still, differently from what you intended.");
            double face=Num(r, o, "face_player_range", 0, 20, 6, "The NPC would move, or stay still, differently from what you intended.");

            bool stay=r.OptionalBool(o, "stay", false);
            // ReadDay gets the root too, because it looks at npc_kind and appearance.base.
            var (plans, allDay, times)=ReadDay(r, root, o, "The NPC would move, or stay still, differently from what you intended.");
            var lines=ReadChatter(r, o);
            string when=r.Enum(o, "chatter_when", ChatterWhen, "near", false,
                "They would say their lines at other times than you meant.", "when they say their lines");
            // chatter_every runs 10 to DefaultUseWaitSeconds (600) seconds, default 45.
            int every=r.OptionalIntInRange(o, "chatter_every", 10, DefaultUseWaitSeconds, 45,
                "They would talk over each other, or hardly ever speak.");
            int heard=r.OptionalIntInRange(o, "chatter_heard", 10, 60, 20,
                "Players would see their lines from further away, or nearer, than you meant.");
            bool stopForPlayers=r.OptionalBool(o, "stop_for_players", false);
            bool profileGiven=o["ai_profile"]!=null && o["ai_profile"].Type!=Newtonsoft.Json.Linq.JTokenType.Null;
            // An explicit profile decides alone: anything but "stationary" faces players. With no
            // profile written, the NPC faces players when it stays or has a day. For example, no
            // profile plus a "morning" plan faces; "stationary" with the same plan does not.
            bool faces=profileGiven ? profile!="stationary" : (stay || plans!=null || times!=null);
            bool atGather=when=="gather";
            // When "times" was read, only times count, matching ReadDay, where times win over
            // quarters.
            bool doesGather=times!=null ? times.Exists(t => t.Plan.Do==DayActivity.Gather)
                : plans!=null && plans.Exists(d => d.Do==DayActivity.Gather);

            // Reported only when there are lines. With "stay" the message blames not moving, even
            // if a day part gathers.
            if (atGather && lines.Count>0 && (stay || !doesGather)) r.Add("VE_S1-014", o["chatter_when"],
                what:"Their lines are said only when they gather, but "+(stay ? "they do not move" : "no part of their day gathers")+", so they never say them.",
                impact:"Players would never hear these lines.",
                fix:"Give a part of their day \"gather\", or set \"chatter_when\": \"near\" to have them said now and then when a player is near.");

            // profile, patrol and emotes can be null without a new error from this block, so they
            // are tested too; the day and chatter results are never tested here.
            if (r.Report.ErrorCount>before || profile==null || patrol==null || emotes==null) return null;
            return new NpcBehavior(ParseProfile(profile), activation, wander, patrol, emotes, from, to, face)
                { Stay=stay, Day=plans, AllDay=allDay, Times=times, StopForPlayers=stopForPlayers, FacesPlayers=faces,
                    Lines=lines, ChatterOnlyGathering=atGather, ChatterAlways=when=="always", ChatterEvery=every, ChatterHeard=heard };
        }

        // Where and when each day part lands: a quarter of the day ("day": { "morning": {...} }), or hour by hour
        // ("day": { "times": [ { "from": 17, "do": "sleep" }, ... ] }).
        static (List<NpcDayPlan> plans, bool allDay, List<NpcDayTime> times) ReadDay(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root,
                Newtonsoft.Json.Linq.JObject o, string impact) {
            var t=o["day"];
            // An absent or JSON-null day gives no plans and no times, which Timetable and the
            // facing rule treat as no day.
            if (t==null || t.Type==Newtonsoft.Json.Linq.JTokenType.Null) return (null, false, null);
            var d=r.OptionalObject(o, "day", "\"day\": { \"all\": { \"do\": \"wander\", \"wander\": 10 } }");
            if (d==null) return (null, false, null);
            r.UnknownFields(d, DayKeys, "\"day\"");

            // npc_kind and appearance.base are read raw from the root here, because this runs
            // before Read has checked them; a missing or non-string value counts as "".
            string kind=root["npc_kind"] is Newtonsoft.Json.Linq.JToken kindToken && kindToken.Type==Newtonsoft.Json.Linq.JTokenType.String
                ? (string)kindToken : "";
            var look=root["appearance"] as Newtonsoft.Json.Linq.JObject;
            string baseLook=look!=null && look["base"] is Newtonsoft.Json.Linq.JToken baseToken && baseToken.Type==Newtonsoft.Json.Linq.JTokenType.String
                ? (string)baseToken : "";
            // The day is still read after this finding, so its own errors are still reported.
            if (kind=="interactable" || baseLook=="custom_prefab" || baseLook=="dvergr")
                r.Add("VE_S1-014", t, kind=="interactable"
                        ? "An object has no day: \"day\" is ignored."
                        : "An NPC that looks like a creature or a thing keeps standing where it is placed: \"day\" is ignored in this version.",
                    "It would stand where it is placed all day, whatever this says.", "Remove \"day\".");

            // "times" wins over "all" and the quarters: the others only get a finding and are
            // never read.
            if (d["times"] is Newtonsoft.Json.Linq.JToken timesNow && timesNow.Type!=Newtonsoft.Json.Linq.JTokenType.Null) {
                if (Array.Exists(DayKeys, k => k!="times" && d[k] is Newtonsoft.Json.Linq.JToken ignored && ignored.Type!=Newtonsoft.Json.Linq.JTokenType.Null))
                    r.Add("VE_S1-014", d, what:"\"day\" has \"times\" and \"all\" or parts of the day: only \"times\" is used.",
                        impact:"They would go by their times, whatever the rest says.", fix:"Remove \"all\" and the parts, or remove \"times\".");
                return (null, false, ReadTimes(r, d, impact));
            }

            bool allDay=d["all"] is Newtonsoft.Json.Linq.JToken all && all.Type!=Newtonsoft.Json.Linq.JTokenType.Null;
            // Skip(1).Take(4) are the four quarter names in DayKeys.
            if (allDay && DayKeys.Skip(1).Take(4).Any(k => d[k] is Newtonsoft.Json.Linq.JToken part
                    && part.Type!=Newtonsoft.Json.Linq.JTokenType.Null))
                r.Add("VE_S1-014", d, what:"\"day\" has \"all\" and parts of the day: the parts are ignored, as \"all\" is the same all day.",
                    impact:"They would do the same all day, whatever the parts say.",
                    fix:"Remove \"all\" to have their day by its parts, or remove the parts.");

            var plans=new List<NpcDayPlan>();
            bool ok=true;
            if (allDay) {
                // A bad "all" entry drops the whole day, returning no plans and no times.
                var whole=ReadDayEntry(r, d, "all", impact);
                if (whole==null) return (null, false, null);
                // The one plan object is added four times, once per quarter, so all four entries
                // share the same instance.
                for (int i=0; i<4; i++) plans.Add(whole);
                return (plans, true, null);
            }
            foreach (var p in DayParts.All) {
                string name=DayParts.Word(p);
                // A written quarter is read; a bad one clears ok but the loop goes on, so the
                // other quarters still report their problems.
                if (d[name] is Newtonsoft.Json.Linq.JToken part && part.Type!=Newtonsoft.Json.Linq.JTokenType.Null) {
                    var plan=ReadDayEntry(r, d, name, impact);
                    if (plan==null) ok=false; else plans.Add(plan);
                    continue;
                }
                // A missing quarter only gets a finding and a standing plan, so a day with just
                // "morning" still loads and stands at its placement the rest of the time.
                r.Add("VE_S2-045", d, what:"\"day\" says nothing for the "+name+", so they stand where they are placed then.",
                    impact:"They would stand still at their placement for that part of the day.",
                    fix:"Add \""+name+"\": { \"do\": \"stand\" } (or what they should do), or write \"all\" for the same all day.");
                plans.Add(NpcDayPlan.StandWherePlaced);
            }
            return ok ? (plans, false, null) : (null, false, null);
        }

        // "day": { "times": [ { "from": 6, "do": "work", "at": "alive:spot/the_forge" }, ... ] } — one entry per time of day, sorted
        // and at least 15 minutes apart (VE_S1-003).
        static List<NpcDayTime> ReadTimes(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject day, string impact) {
            // Between 1 and 24 entries, and the field is required once "times" was seen.
            var a=r.Array(day, "times", 1, 24, true, "their times",
                "\"times\": [ { \"from\": 6, \"do\": \"work\", \"at\": \"alive:spot/the_forge\" } ]", impact);
            if (a==null) return null;
            var list=new List<NpcDayTime>();
            bool ok=true;
            for (int i=0; i<a.Count; i++) {
                if (!(a[i] is Newtonsoft.Json.Linq.JObject o)) { r.WrongType(a[i], "times", "a list of times, each an object",
                    "{ \"from\": 6, \"do\": \"work\", \"at\": \"alive:spot/the_forge\" }"); ok=false; continue; }
                r.UnknownFields(o, TimeFields, "a time of \"day\"");
                // from runs 0 to 23.99 hours, with 11.5 meaning 11:30.
                double? from=o["from"] is Newtonsoft.Json.Linq.JToken ft && ft.Type!=Newtonsoft.Json.Linq.JTokenType.Null
                    ? r.NumberInRange(ft, "from", 0, 23.99, false, impact, parent:o, purpose:"the hour it starts") : null;
                if (o["from"]==null || o["from"].Type==Newtonsoft.Json.Linq.JTokenType.Null) {
                    r.Missing(o, "from", "the hour it starts (0 to 23.99; 11.5 is 11:30)"); ok=false; continue;
                }
                // The entry is read even when from was out of range, to report its other problems.
                // from.GetValueOrDefault then gives 0, so its messages say "from 00:00".
                var p=ReadDayEntryIn(r, o, "from "+Clock(from.GetValueOrDefault()), impact);
                if (p==null || !from.HasValue) { ok=false; continue; }
                // from is rounded to two decimals away from zero, so 6.004 becomes 6 before
                // sorting and gap checks.
                list.Add(new NpcDayTime(Math.Round(from.Value*100, MidpointRounding.AwayFromZero)/100, p));
            }
            if (!ok) return null;
            // The entries are sorted by start time, so they may be written in any order.
            list.Sort((x, y) => x.From.CompareTo(y.From));
            // The limit is 0.249 h, not 0.25, so a gap of exactly a quarter hour, such as 6.25
            // after 6, passes despite floating-point error. 6 and 6.2 fail. Only the first close
            // pair is reported and the whole list is dropped.
            for (int i=1; i<list.Count; i++) if (list[i].From-list[i-1].From < 0.249) {
                r.Add("VE_S1-003", day["times"], what:"Two of their times, "+Clock(list[i-1].From)+" and "+Clock(list[i].From)+", are less than 15 minutes apart.",
                    impact:"The first would hardly start before the next took over.", fix:"Move one of them, or take one out.");
                return null;
            }
            return list;
        }

        static string Clock(double hour) {
            // Adding 0.5 before Floor rounds to the nearest minute: 11.5 gives 690 and "11:30",
            // 23.99 gives 1439 and "23:59". The %24 wraps a result of 24:00 back to 00.
            int minutes=(int)Math.Floor(hour*60+0.5);
            return (minutes/60%24).ToString("00", System.Globalization.CultureInfo.InvariantCulture)+":"
                +(minutes%60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        // One part of their day: what they do there, where, whether they wander, and whose route they follow.
        static NpcDayPlan ReadDayEntry(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject day, string key, string impact) {
            // A quarter that is not an object gives null, which ReadDay counts as a bad entry.
            var e=r.OptionalObject(day, key, "\""+key+"\": { \"do\": \"work\", \"at\": \"alive:spot/the_forge\" }");
            if (e==null) return null;
            r.UnknownFields(e, DayEntryFields, "\"day\" / \""+key+"\"");
            // "all" shows in messages as "whole day", each quarter by its own word.
            return ReadDayEntryIn(r, e, key=="all" ? "whole day" : key, impact);
        }

        // A part of the day as it appears in the message: a word for a quarter of the day, "from 17" for a time of "day".
        static NpcDayPlan ReadDayEntryIn(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject e, string when, string impact) {
            // Only errors filed from here on decide whether this one entry is kept.
            int errors=r.Report.ErrorCount;

            // "do" is required and must be one of DayParts.Activities; act stays null when it is
            // not.
            string doWord=r.Enum(e, "do", DayParts.Activities, null, required:true, impact, "what they do then");
            AliveId? at=r.Ref(e["at"], "at", AliveIdKind.Spot, requiredIn:null,
                impact:"They would stay where they are placed instead of going there.");
            AliveId? route=r.Ref(e["by"], "by", AliveIdKind.Spot, requiredIn:null,
                impact:"They would find the way there themselves instead of walking the route.");
            DayActivity? act=DayParts.Activity(doWord);

            double wander=0;
            // wander runs 1 to MaxWander (60) metres, default 10, and is read only for wandering.
            // Any other activity reports a written "wander" as ignored and keeps 0.
            if (act==DayActivity.Wander) wander=Num(r, e, "wander", 1, MaxWander, 10, impact);
            else Ignored(r, e, "wander", "wandering", "\"do\": \"wander\"");

            // They see what they are for at their post (VE_S2-045): sleeping where they are placed is no bed; working, no place of
            // work; walking, no route. Stand and wander need no place: where they are placed is as good as anywhere.
            if (act!=null && at==null && (act==DayActivity.Sleep || act==DayActivity.Work || act==DayActivity.Walk)) {
                // Only "at" is tested, even for walking, where the message asks for a route.
                // Substring(2) drops the "a " from need, so the text reads "no bed", "no place of
                // work" or "no route".
                string need=act==DayActivity.Sleep ? "a bed" : act==DayActivity.Work ? "a place of work" : "a route";
                // when comes from ReadTimes as "from HH:MM", which becomes "From HH:MM", or from
                // ReadDayEntry as a quarter name, which becomes "In the morning".
                r.Add("VE_S2-045", e, what:(when.StartsWith("from ", StringComparison.Ordinal) ? "From "+when.Substring(5) : "In the "+when)
                        +" they "+(act==DayActivity.Walk ? "walk a route" : DayParts.Word(act.Value))
                        +", but no "+need.Substring(2)+" is named, so they stand where they are placed then.",
                    impact:"They would not do what this says.",
                    fix:"Name "+need+" in \"at\" (alive:spot/…): make one in game with the ALIVE Admin Tool, or on the World map.");
            }

            if (r.Report.ErrorCount>errors || act==null) return null;
            return new NpcDayPlan(act.Value, at, wander, route);
        }

        // "chatter" is what they say among themselves: their own speech bubble when players are near, said on their own
        // (schema/npc.schema.md). A line is a word or two of their own, or the storyteller's (VE_S1-016).
        static List<NpcLine> ReadChatter(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o) {
            var lines=new List<NpcLine>();
            // An absent or JSON-null chatter gives an empty list; this reader never returns null,
            // and a bad line is dropped on its own.
            if (o["chatter"]==null || o["chatter"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return lines;
            // At most MaxChatter (24) lines.
            var arr=r.Array(o, "chatter", 0, MaxChatter, false, "the lines they say",
                "\"chatter\": [\"The boar have been at the fences again.\"]", "Some of their lines would not be said.");
            if (arr==null) return lines;
            foreach (var item in arr) {
                var node=(Newtonsoft.Json.Linq.JToken)item;
                string gesture="";
                if (item is Newtonsoft.Json.Linq.JObject lineObj) {
                    r.UnknownFields(lineObj, LineFields, "a line of \"chatter\"");
                    var say=lineObj["say"];
                    // An object line without "say" is reported and skipped.
                    if (say==null || say.Type==Newtonsoft.Json.Linq.JTokenType.Null) { r.Missing(lineObj, "say", "the line's words"); continue; }
                    node=say;
                    var tagToken=lineObj["gesture"];
                    // An empty-string gesture counts as no gesture, the same as leaving it out. A
                    // gesture that ReadEmoteValue rejects drops the whole line.
                    if (tagToken!=null && tagToken.Type!=Newtonsoft.Json.Linq.JTokenType.Null
                            && !(tagToken.Type==Newtonsoft.Json.Linq.JTokenType.String && Schema.FieldReader.Str(tagToken).Length==0)) {
                        string tag=Schema.Param.ReadEmoteValue(r, tagToken, "gesture", "They would say the line without it.");
                        if (tag==null) continue;
                        gesture=tag;
                    }
                }
                // node is the "say" value for object lines and the item itself for plain ones, so
                // a non-string in either place gets the same WrongType finding.
                if (node.Type!=Newtonsoft.Json.Linq.JTokenType.String) { r.WrongType(item, "chatter",
                    "a line in double quotes, or { \""+LineFields[0]+"\", \""+LineFields[1]+"\" }", "\"The boar have been at the fences again.\""); continue; }
                string text=Schema.FieldReader.Str(node);
                // Blank lines are skipped without a finding. Kept lines are trimmed only after
                // CheckText has checked the untrimmed text against its 250-character limit.
                if (text.Trim().Length==0) continue;
                if (!r.CheckText(node, "chatter", text, 250, false)) continue;
                lines.Add(new NpcLine(text.Trim(), gesture));
            }
            return lines;
        }

        /// <summary>
        /// ReadBehavior only calls this after profile passed its null test, so the default branch
        /// covers "stationary".
        /// </summary>
        static AiProfile ParseProfile(string s) {
            switch (s) {
                case "look_at_player": return AiProfile.LookAtPlayer;
                case "wander":         return AiProfile.Wander;
                case "patrol":         return AiProfile.Patrol;
                case "sit":            return AiProfile.Sit;
                default:               return AiProfile.Stationary;
            }
        }

        static List<Offset3> ReadPatrol(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string profile, string impact) {
            var list=new List<Offset3>();
            // For any profile but patrol, a written route only gets an "ignored" finding and the
            // behaviour gets an empty route, never null.
            if (profile!="patrol") { Ignored(r, o, "patrol_route", "\"ai_profile\": \"patrol\"",
                "\"ai_profile\": \"patrol\""); return list; }

            // A patrol needs 2 to MaxPatrolPoints (24) points, and the field is required for that
            // profile.
            var arr=r.Array(o, "patrol_route", 2, MaxPatrolPoints, true, "the points to walk between",
                "\"patrol_route\": [ [0, 0, 0], [12, 0, 4] ]", impact);
            if (arr==null) return null;
            bool ok=true;
            foreach (var p in arr) {
                if (!(p is Newtonsoft.Json.Linq.JArray xyz) || xyz.Count!=3
                        || xyz.Any(c => c.Type!=Newtonsoft.Json.Linq.JTokenType.Float && c.Type!=Newtonsoft.Json.Linq.JTokenType.Integer)) {
                    r.WrongType(p, "patrol_route", "a list of [x, y, z] points in metres from where the NPC is placed", "[12, 0, 4]");
                    ok=false; continue;
                }
                double x=(double)xyz[0], y=(double)xyz[1], z=(double)xyz[2];
                // Distance across the ground uses x and z only, while height is limited on its
                // own: [12, 0, 4] is about 12.6 m and passes, [150, 0, 150] is about 212 m and
                // exceeds MaxPatrolDistance (200).
                double ground=Math.Sqrt(x*x+z*z);
                if (ground>MaxPatrolDistance || Math.Abs(y)>50) {
                    r.Add("VE_S1-003", p, what:string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "The patrol point [{0}, {1}, {2}] is too far from where the NPC is placed. Points are offsets in metres: at most {3} m away across the ground and 50 m up or down.",
                            x, y, z, MaxPatrolDistance),
                        impact:"The NPC would walk off beyond where players expect to find them, and could leave loaded ground.",
                        fix:"Bring the point closer. Patrol points are measured from the NPC's placement, not from the centre of the world.");
                    ok=false; continue;
                }
                list.Add(new Offset3(x, y, z));
            }
            // Every point is checked before giving up, so one pass reports all bad points; any bad
            // point drops the whole route.
            return ok ? list : null;
        }

        static List<string> ReadEmotes(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string impact) {
            var list=new List<string>();
            // At most 16 idle emotes. As in ReadEquipment, Array runs before the absence test.
            var arr=r.Array(o, "idle_emotes", 0, 16, false, "emotes", "\"idle_emotes\": [\"wave\", \"point\"]", impact);
            if (o["idle_emotes"]==null || o["idle_emotes"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return list;
            if (arr==null) return null;
            bool ok=true;
            foreach (var item in arr) {
                string emote=Schema.Param.ReadEmoteValue(r, item, "idle_emotes", impact);
                if (emote==null) { ok=false; continue; }
                list.Add(emote);
            }
            return ok ? list : null;
        }

        static (int from, int to) ReadEmoteInterval(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string impact) {
            var t=o["idle_emote_interval"];
            // The interval never makes the behaviour fail: absent, wrong-shaped or out-of-range
            // values all give back the default 20 to 60 seconds.
            if (t==null || t.Type==Newtonsoft.Json.Linq.JTokenType.Null) return (20, 60);
            // Only integer tokens pass, so [20.5, 60] is the wrong type.
            if (!(t is Newtonsoft.Json.Linq.JArray a) || a.Count!=2 || a.Any(c => c.Type!=Newtonsoft.Json.Linq.JTokenType.Integer)) {
                r.WrongType(t, "idle_emote_interval", "two whole numbers of seconds, shortest then longest", "\"idle_emote_interval\": [20, 60]");
                return (20, 60);
            }
            long from=(long)a[0], to=(long)a[1];
            // Example: [3, 10] fails because 3 is under 5, and [30, 20] fails because the longest
            // is shorter. Once this passes, both values are at most 3600, so the int casts below
            // fit.
            if (from<5 || to<from || to>3600) {
                r.Add("VE_S1-003", t, what:"\"idle_emote_interval\" is [" +from+", "+to+"], but the shortest gap must be at least "
                        +"5 seconds, the longest at least the shortest, and at most 3600.",
                    impact:"Emotes played too often make an NPC look broken rather than alive.",
                    fix:"Write it like this: \"idle_emote_interval\": [20, 60].");
                return (20, 60);
            }
            return ((int)from, (int)to);
        }

        static NpcInteraction ReadInteraction(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root) {
            var o=r.OptionalObject(root, "interaction", "\"interaction\": { \"prompt\": \"Talk\" }");
            // Absent interaction gives NpcInteraction.Default; a non-object block gives null and
            // rejects the NPC.
            if (root["interaction"]==null || root["interaction"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return NpcInteraction.Default;
            if (o==null) return null;
            r.UnknownFields(o, InteractionFields, "\"interaction\"");
            int before=r.Report.ErrorCount;

            string prompt=r.OptionalText(o, "prompt", 24) ?? "Talk";
            // Talk range runs 1 to 8 metres, default 3.
            double rangeDist=Num(r, o, "range", 1, 8, 3,
                "Players would have to stand uncomfortably close, or could talk from across the room.");
            var requires=Conditions.ConditionReader.ReadOptional(r, o, "requires", "Players could not talk to this NPC the way you intended.");
            string deniedWritten=r.OptionalText(o, "denied_message", 2000, true);
            // DeniedMessageWritten below records whether the text was written or is this default.
            string denied=deniedWritten ?? "They ignore you.";
            // cooldown runs 0 to 86400 seconds (one day), default 0; OnUseChecks may replace a 0
            // through ref.
            int cooldown=r.OptionalIntInRange(o, "cooldown_seconds", 0, 86400, 0, "Players could not talk to this NPC the way you intended.");
            string greeting=r.OptionalText(o, "greeting", 2000, true);
            bool enabled=r.OptionalBool(o, "enabled", true);
            string hover=r.OptionalText(o, "hover_text", 300, true) ?? "";

            var onUse=Effects.EffectReader.ReadList(r, o, "on_use", "Players would not be given what you meant when they use it.");
            string repeatWord=r.Enum(o, "on_use_repeat", OnUseRepeats, "first", false,
                "What happens when it is used would happen more or less often than you meant.", "how often what happens on use happens")
                ?? "first";
            var repeat=repeatWord=="every" ? OnUseRepeat.Every : repeatWord=="wait" ? OnUseRepeat.Wait : OnUseRepeat.First;
            // The repeat checks run only when on_use could be read; a null on_use then makes the
            // interaction null below.
            if (onUse!=null) OnUseChecks(r, o, onUse, repeat, ref cooldown);

            if (r.Report.ErrorCount>before || onUse==null) return null;
            return new NpcInteraction(prompt, rangeDist, requires, denied, cooldown) { Greeting=greeting, DeniedMessageWritten=deniedWritten!=null,
                Usable=enabled, HoverText=hover, OnUse=onUse, OnUseRepeat=repeat };
        }

        // What only an object can do when it is used (VE_S1-014, schema/npc.schema.md): a dialogue effect is ignored there, and an
        // "on_use_repeat" with nothing for it to repeat, or "wait" with no time given, is a mistake worth a warning. "cooldown" is
        // filled in when a "wait" gave no seconds, so each player waits the default time.
        static void OnUseChecks(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, List<Effects.Effect> onUse, OnUseRepeat repeat,
                ref int cooldown) {
            // Raw array items and read effects are paired by position, stopping at the shorter of
            // the two, so each finding points at the matching item in the file.
            var items=o["on_use"] as Newtonsoft.Json.Linq.JArray;
            if (items!=null) for (int i=0; i<items.Count && i<onUse.Count; i++) if (Array.IndexOf(NotOnUse, onUse[i].Type)>=0)
                r.Add("VE_S1-014", items[i],
                    what:"\""+onUse[i].Type+"\" only happens in a conversation, so it is skipped when the object is used.",
                    impact:"There is nobody to gesture, keep a shop or be handed items when an object is used.",
                    fix:"Remove it from \"on_use\", or put it on an answer of the object's conversation.");

            bool asked=o["on_use_repeat"]!=null && o["on_use_repeat"].Type!=Newtonsoft.Json.Linq.JTokenType.Null;
            // With nothing to repeat, only a written on_use_repeat is reported, and the cooldown
            // is left as written.
            if (onUse.Count==0) {
                if (asked) r.Add("VE_S1-014", o["on_use_repeat"],
                    what:"\"on_use_repeat\" says how often \"on_use\" happens, and there is nothing in \"on_use\".",
                    impact:"Nothing happens when the object is used, however often.", fix:"Add what happens to \"on_use\", or remove \"on_use_repeat\".");
                return;
            }
            // A "wait" with no seconds waits DefaultUseWaitSeconds; 600 / 60 puts "10 minutes" in
            // the messages.
            if (repeat==OnUseRepeat.Wait && cooldown==0) {
                r.Add("VE_S1-014", o["on_use_repeat"],
                    what:"\"on_use_repeat\" is \"wait\" and \"cooldown_seconds\" does not say how long, so it waits "
                        +(DefaultUseWaitSeconds/60)+" minutes.",
                    impact:"Each player can make it happen again after "+(DefaultUseWaitSeconds/60)+" minutes.",
                    fix:"Add \"cooldown_seconds\": the seconds each player waits, such as 600.");
                cooldown=DefaultUseWaitSeconds;
            } else if (repeat!=OnUseRepeat.Wait && cooldown>0) {
                r.Add("VE_S1-014", o["cooldown_seconds"],
                    what:"\"cooldown_seconds\" only counts when \"on_use_repeat\" is \"wait\".",
                    impact:repeat==OnUseRepeat.First ? "It happens only the first time each player uses it." : "It happens every time it is used.",
                    fix:"Set \"on_use_repeat\": \"wait\", or remove \"cooldown_seconds\".");
            }
        }

        static NpcRelationship ReadRelationship(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root) {
            var o=r.OptionalObject(root, "relationship", "\"relationship\": { \"enabled\": true, \"initial\": 0 }");
            // A missing block turns relationships off; a non-object block gives null and rejects
            // the NPC.
            if (root["relationship"]==null || root["relationship"].Type==Newtonsoft.Json.Linq.JTokenType.Null) return NpcRelationship.Off;
            if (o==null) return null;
            r.UnknownFields(o, RelationshipFields, "\"relationship\"");

            bool enabled=r.OptionalBool(o, "enabled", false);
            // min may be no higher than 0 and max no lower than 0, so the default initial of 0
            // always lies inside them.
            int min=r.OptionalIntInRange(o, "min", -100, 0, -100,
                "The NPC would warm to players faster or slower than you intended.");
            int max=r.OptionalIntInRange(o, "max", 0, 100, 100,
                "The NPC would warm to players faster or slower than you intended.");
            int initial=r.OptionalIntInRange(o, "initial", -100, 100, 0,
                "The NPC would warm to players faster or slower than you intended.");
            // Example: min -20 with initial -50 is rejected; the relationship is null and the NPC
            // with it.
            if (initial<min || initial>max) {
                r.Add("VE_S1-003", o["initial"] ?? (Newtonsoft.Json.Linq.JToken)o,
                    what:"\"initial\" is " +initial+", which is outside this NPC's range of "+min+" to "+max+".",
                    impact:"The NPC would warm to players faster or slower than you intended.",
                    fix:"Set \"initial\" to a value between "+min+" and "+max+".");
                return null;
            }
            return new NpcRelationship(enabled, initial, min, max);
        }

        static NpcNameplate ReadNameplate(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root) {
            var o=r.OptionalObject(root, "nameplate", "\"nameplate\": { \"show\": true, \"range\": 20 }");
            // A null from OptionalObject falls back to the default nameplate, so a nameplate never
            // makes the NPC fail.
            if (o==null) return NpcNameplate.Default;
            r.UnknownFields(o, NameplateFields, "\"nameplate\"");

            bool show=r.OptionalBool(o, "show", true);
            // The nameplate range shares MaxWander's 60 m limit, 1 to 60 m, default 20.
            double range=Num(r, o, "range", 1, MaxWander, 20,
                "Players would see the name from too far away, or not until they were on top of the NPC.");
            string text=r.OptionalText(o, "text", 48);
            // Blank text becomes null, so a label of only spaces is treated as no text at all.
            if (text!=null && text.Trim().Length==0) text=null;
            bool sub=r.OptionalBool(o, "subtitle", true);
            // Unlike the appearance colours, a bad nameplate colour falls back to the default
            // instead of failing.
            var color=ReadRgb(r, o, "color", NpcNameplate.DefaultColor, "The label over the NPC's head would not look the way you intended.")
                ?? NpcNameplate.DefaultColor;
            var subtitleColor=ReadRgb(r, o, "subtitle_color", NpcNameplate.DefaultSubtitleColor, "The label over the NPC's head would not look the way you intended.")
                ?? NpcNameplate.DefaultSubtitleColor;
            double size=Num(r, o, "size", 0.5, 3, 1,
                "The label over the NPC's head would not look the way you intended.");
            // height may be negative, down to -1, to lower the label; size runs 0.5 to 3.
            double height=Num(r, o, "height", -1, 3, 0,
                "The label over the NPC's head would not look the way you intended.");
            return new NpcNameplate(show, text?.Trim(), sub, color, subtitleColor, size, height, range,
                r.OptionalBool(o, "bold", false), r.OptionalBool(o, "italic", false), r.OptionalBool(o, "outline", true));
        }

        static RespawnMode ReadRespawn(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root) {
            var o=r.OptionalObject(root, "respawn", "\"respawn\": { \"mode\": \"persistent\" }");
            // A null from OptionalObject gives Persistent, and so does any word Enum does not
            // return, through the default branch.
            if (o==null) return RespawnMode.Persistent;
            r.UnknownFields(o, RespawnFields, "\"respawn\"");
            string word=r.Enum(o, "mode", RespawnModes, "persistent", false,
                "The NPC could vanish after a restart, or reappear when it should not.", "the respawn mode");
            switch (word) {
                case "persistent":      return RespawnMode.Persistent;
                case "on_server_start": return RespawnMode.OnServerStart;
                case "never":           return RespawnMode.Never;
                default:                return RespawnMode.Persistent;
            }
        }

        static NpcFlags ReadFlags(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject root) {
            var o=r.OptionalObject(root, "flags", "\"flags\": { \"invulnerable\": true }");
            if (o==null) return NpcFlags.Default;
            r.UnknownFields(o, FlagFields, "\"flags\"");
            // hostile is kept as written on the flags but only draws a finding.
            bool hostile=r.OptionalBool(o, "hostile", false);
            if (hostile) r.Add("VE_S1-005", o["hostile"],
                what:"\"hostile\": true is reserved for a later version of ALIVE and is being ignored.",
                impact:"The NPC will not turn on players, whatever this says.", fix:"Remove \"hostile\", or set it to false.");
            // "invulnerable" defaults to true and becomes the default for both specific flags: {
            // "invulnerable": false, "invulnerable_to_creatures": true } leaves players able to
            // harm it but not creatures.
            bool invuln=r.OptionalBool(o, "invulnerable", true);
            return new NpcFlags(r.OptionalBool(o, "invulnerable_to_players", invuln),
                r.OptionalBool(o, "invulnerable_to_creatures", invuln), hostile,
                r.OptionalBool(o, "pushable", false), r.OptionalBool(o, "blocks_projectiles", false),
                r.OptionalBool(o, "show_in_admin_map", true));
        }

        /// <summary>
        /// Always gives a number: absent or JSON null returns the fallback, and so does a value
        /// NumberInRange rejects, so callers never see null or NaN from it.
        /// </summary>
        static double Num(Schema.FieldReader r, Newtonsoft.Json.Linq.JObject o, string field, double min, double max, double fallback, string impact) {
            var t=o[field];
            if (t==null || t.Type==Newtonsoft.Json.Linq.JTokenType.Null) return fallback;
            return r.NumberInRange(t, field, min, max, false, impact).GetValueOrDefault(fallback);
        }
    }
}
