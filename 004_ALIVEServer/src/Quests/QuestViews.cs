using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALIVE.Core.Client;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Runtime;

namespace ALIVE.Server.Quests
{
    /// <summary>
    /// Server state rendered into the client's views: what an accept, a
    /// progress request or a replay returns. A view is a read of the instance,
    /// never a second copy.
    /// </summary>
    public sealed partial class QuestViews
    {
        private readonly ContentService _content;
        private readonly QuestCatalog _catalog;

        public QuestViews(ContentService content)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
            _catalog = new QuestCatalog(_content);
        }

        /// <summary>The quest layer (<see cref="QuestLifecycle"/>), injected.</summary>
        public QuestLifecycle? Lifecycle { get; set; }

        /// <summary>How much of an item a character is carrying (the gather progress line counts the hand).</summary>
        public Func<string, string, long>? Counter { get; set; }

        /// <summary>An item's display name for words the player reads (the item step); null falls back to the prefab.</summary>
        public Func<string, string>? ItemName { get; set; }

        /// <summary>Whether Path of Valheiman is deployed; its words show only then.</summary>
        public Func<bool>? PovOn { get; set; }

        /// <summary>Whether a character levels in Path of Valheiman; otherwise a PoV XP reward notes that it needs the mod.</summary>
        public Func<string, bool>? PovXpTo { get; set; }

        /// <summary>The board's covering sentence for a rolled job, or null when none is authored.</summary>
        public Func<QuestInstanceRecord, QuestDefinition, string>? JobNotice { get; set; }

        /// <summary>The authored <c>roll.messages.step</c> for one of a rolled job's obligations, or null when let be.</summary>
        public Func<QuestInstanceRecord, string, string>? JobStep { get; set; }

        /// <summary>The authored name of a placed board (its <c>display_name</c> setting), or empty when let be.</summary>
        public Func<long, string>? PlacedBoardName { get; set; }

        /// <summary>What a player should do on a job-source objective (<c>complete_jobs</c>); empty falls back to the step's own line.</summary>
        public Func<Objective, string>? JobsStep { get; set; }

        /// <summary>A rolled job's own authored reward override, or null to let the path's rewards stand.</summary>
        public Func<QuestDefinition, QuestInstanceRecord, QuestRewards, QuestRewards>? JobRewards { get; set; }

        /// <summary>The sentence the board gives a taker once the job has left it. Null when the job is gone and nothing is let be.</summary>
        public Func<QuestInstanceRecord, string>? JobStatus { get; set; }

        /// <summary>A job's own authored coin reward, as its currency and the words it is spoken in. Null when there is none.</summary>
        public Func<QuestDefinition, QuestInstanceRecord, QuestRewards, KeyValuePair<AliveId, string>?>? JobCoin { get; set; }

        /// <summary>Turns instances into quest views for a response or a sync, at most 100 of them.</summary>
        public IReadOnlyList<QuestView> Render(IEnumerable<QuestInstanceRecord> instances)
        {
            if (instances is null) throw new ArgumentNullException(nameof(instances));
            // A null sequence throws. Anything past the first 100 instances is left out of the
            // result without notice.
            return instances.Take(100).Select(Render).ToList();
        }

        private QuestDefinition? Definition(string questId) => _catalog.Find(questId);

        /// <summary>
        /// A placed board's name as a job taker reads it: its authored
        /// <c>display_name</c>, else the name of the NPC the board is,
        /// else "the job board" — never the placement's raw id.
        /// </summary>
        private string BoardName(JobTake job)
        {
            // The authored board name comes first, then the NPC named by the board id. A board id
            // that does not parse skips straight to the fixed wording.
            string named = PlacedBoardName?.Invoke(job.PlacedId) ?? string.Empty;
            if (named.Length > 0) return named;
            string fromGiver = AliveId.TryParse(job.Board, out AliveId npcId, out _) ? Npc(npcId) : string.Empty;
            return fromGiver.Length > 0 ? fromGiver : "the job board";
        }

        /// <summary>A character's display name, or empty when unknown to the pack.</summary>
        private string Npc(AliveId? npcId)
        {
            PackLoadResult? pack = _content.Current;
            // Empty when there is no id, no loaded pack, no published definition or a definition
            // that is not an NPC; callers test Length for the fallback.
            return npcId is { } id && pack is not null
                && pack.Published.TryGetValue(id, out LoadedDefinition? loaded)
                && loaded.Definition is NpcDefinition npc
                    ? npc.Envelope.DisplayName
                    : string.Empty;
        }

        /// <summary>
        /// True when the definition's <c>remote_turn_in</c> setting says the
        /// quest can be turned in without finding its giver. A definition
        /// without the setting still needs the NPC.
        /// </summary>
        public static bool RemoteTurnIn(QuestDefinition? quest) =>
            quest is not null
            && quest.Settings.TryGetValue("remote_turn_in", out object? value)
            && value is bool remote
            && remote;

        /// <summary>A definition's declared display setting, or empty when let be.</summary>
        private static string Text(QuestDefinition? quest, string setting) =>
            quest is not null && quest.Settings.TryGetValue(setting, out object? value) && value is string text
                ? text
                : string.Empty;

        /// <summary>
        /// Fills a definition's progress line with this instance's live counts.
        /// Authors write <c>{current}</c> / <c>{required}</c> where the number
        /// belongs, and <c>{quest.display_name}</c> for the quest's name.
        /// Authors who never use a placeholder get their line unchanged.
        /// </summary>
        private static string Fill(string text, QuestDefinition? quest, ObjectiveProgress progress)
        {
            // A line with no placeholders is returned as written, with no dictionary built.
            if (!DialogueText.HasPlaceholders(text)) return text;
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["current"] = progress.Current.ToString(CultureInfo.InvariantCulture),
                ["required"] = progress.Required.ToString(CultureInfo.InvariantCulture),
            };
            // The quest name is offered only when the definition is known.
            if (quest is not null) values["quest.display_name"] = quest.Envelope.DisplayName;
            return DialogueText.Fill(text, values);
        }

        /// <summary>
        /// The item counts appended to an item step: with several items each
        /// reads "name held/required", a hand-in step adds what has already
        /// been gathered, and an open hand-in names whom it goes to.
        /// </summary>
        private string Items(QuestDefinition? quest, QuestInstanceRecord instance, ObjectiveProgress progress)
        {
            Objective? objective = quest?.Objectives.FirstOrDefault(
                x => string.Equals(x.ObjectiveId, progress.ObjectiveId, StringComparison.Ordinal));
            if (objective is null) return string.Empty;
            // A hand-in step lists the wanted items; otherwise the items to gather.
            string to = QuestWork.HandInTo(objective, instance);
            // A non-empty hand-in target switches the list from the items to gather to the items
            // wanted.
            var items = to.Length > 0 ? QuestWork.WantedItems(objective) : QuestWork.GatherItems(objective);
            if (items.Count == 0) return string.Empty;

            Func<string, string, long>? count = Counter;
            var parts = new List<string>();
            foreach (KeyValuePair<string, long> item in items)
            {
                // A done step counts as complete; otherwise what is held, capped at the required count.
                long held = progress.IsDone
                    ? item.Value
                    : count is null
                        ? 0L
                        : Math.Min(item.Value, Math.Max(0, count(instance.PlatformId, QuestWork.GatherCounter(instance.InstanceId, progress.ObjectiveId, item.Key))));
                // With a single item no "name held/required" word is built, so only the gathered
                // token can show.
                string word = items.Count > 1 ? NameOfItem(item.Key) + " " + held.ToString(CultureInfo.InvariantCulture) + "/" + item.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
                if (to.Length > 0 && !progress.IsDone && count is not null)
                {
                    // Negative gathered counts are clamped to 0, so they add nothing.
                    long gathered = Math.Max(0, count(instance.PlatformId, QuestWork.GatheredCounter(instance.InstanceId, progress.ObjectiveId, item.Key)));
                    // What has already been gathered toward the hand-in.
                    if (gathered > 0) word += (word.Length > 0 ? " " : string.Empty) + GatherWords.Token(item.Key, gathered);
                }
                if (word.Length > 0) parts.Add(word);
            }
            // Several items are joined after a dash, as " — wood 3/5 · stone 0/2"; a single part
            // follows one space.
            string what = parts.Count == 0
                ? string.Empty
                : items.Count > 1 ? " — " + string.Join(" · ", parts) : " " + parts[0];
            // An open hand-in names whom it goes to.
            if (to.Length > 0 && !progress.IsDone
                && AliveId.TryParse(to, out AliveId toId, out _))
            {
                string toName = Npc(toId);
                what += " — hand in to " + (toName.Length > 0 ? toName : Readable(to));
            }
            return what;
        }

        /// <summary>An item prefab's display name, or the prefab itself when it is unknown or the lookup is not running.</summary>
        private string NameOfItem(string prefab)
        {
            // The prefab itself is the fallback when the lookup throws: the
            // quest still reads, just with the prefab's own name.
            try
            {
                string named = ItemName?.Invoke(prefab) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(named)) return named;
            }
            catch (Exception)
            {
                // Intentionally empty: the documented fallback is the prefab.
            }
            return prefab;
        }

        private string StepText(QuestDefinition? quest, QuestInstanceRecord instance, ObjectiveProgress o, JobRolled? rolled)
        {
            // A rolled job's own authored wording for the step comes first.
            if (quest?.Roll is not null && rolled is not null)
            {
                string authored = JobStep?.Invoke(instance, o.ObjectiveId) ?? string.Empty;
                if (authored.Length > 0) return authored;
            }
            // A complete_jobs step reads as its job source words it.
            Objective? objective = quest?.Objectives.FirstOrDefault(x => string.Equals(x.ObjectiveId, o.ObjectiveId, StringComparison.Ordinal));
            if (objective is not null && string.Equals(objective.Type, "complete_jobs", StringComparison.Ordinal))
            {
                string admitted = JobsStep?.Invoke(objective) ?? string.Empty;
                if (admitted.Length > 0) return admitted;
            }
            // Otherwise the filled description, then the kill filter and the item counts.
            return string.Concat(Fill(Describe(quest, o.ObjectiveId), quest, o), Filter(quest, o.ObjectiveId), Items(quest, instance, o));
        }

        private static string Describe(QuestDefinition? quest, string objectiveId)
        {
            Objective? objective = quest?.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
            // An objective with no description reads as its own id, made readable.
            return objective?.Description ?? Readable(objectiveId);
        }

        /// <summary>
        /// One line describing a quest's payout: items as counts, currency
        /// amounts with the currency's plural name, rolled tables and Path of
        /// Valheiman experience.
        /// </summary>
        private string Reward(QuestDefinition? quest, QuestEnding? ending, QuestInstanceRecord instance)
        {
            // The rewards for this ending.
            QuestRewards rewards = QuestPaths.RewardsFor(quest, ending);
            // A taken job may roll its own coin and override its rewards.
            KeyValuePair<AliveId, string>? coin = instance.Job is null ? null : JobCoin?.Invoke(quest!, instance, rewards);
            // The override runs after JobCoin, so the coin is chosen from the path's rewards, not
            // the overridden ones.
            if (instance.Job is not null && JobRewards is not null) rewards = JobRewards(quest!, instance, rewards);
            string text = Reward(rewards, instance.PlatformId, coin);
            // Without a chosen ending, say that the payout depends on how it ends.
            if (ending is null
                && quest!.Endings.Any(e => e.Rewards.Items.Count > 0 || e.Rewards.Currency.Count > 0 || e.Rewards.Tables.Count > 0))
                text = text.Length > 0 ? text + ", and more depending on how it ends" : "it depends on how it ends";
            // The final line is clipped to 128 characters, notes included.
            return WireText.Clip(text, 128);
        }

        /// <summary>The reward line over every kind: items spelled out, a currency balance in the words its currency speaks, and what also waits behind a roll.</summary>
        private string Reward(QuestRewards rewards, string platformId, KeyValuePair<AliveId, string>? coin)
        {
            var parts = new List<string>();
            // Up to three items.
            foreach (RewardItem? item in rewards.Items.Take(3))
                parts.Add(item.Count.ToString(CultureInfo.InvariantCulture) + " " + Readable(item.Prefab));
            // The authored balances, less the currency the rolled coin already speaks for.
            foreach (KeyValuePair<AliveId, long> currency in (coin is null
                    ? rewards.Currency : rewards.Currency.Where(p => p.Key != coin.Value.Key).ToList()).Take(3 - parts.Count))
                parts.Add(Money(currency.Key, currency.Value));
            // The table phrase is added only while fewer than three parts are listed.
            if (rewards.Tables.Count > 0 && parts.Count < 3)
                parts.Add("and what she can spare");
            if (rewards.PovXp.Count > 0)
            {
                if (PovOn?.Invoke() == true)
                {
                    bool you = PovXpTo?.Invoke(platformId) == true;
                    // At least one experience credit is always listed. With 3 parts listed, 1
                    // credit shows; with 1 part, up to 3.
                    foreach (PovXp credit in rewards.PovXp.Take(Math.Max(1, 4 - parts.Count)))
                        parts.Add(credit + (you ? string.Empty : " (needs Path of Valheiman in your game)"));
                }
            }
            string text = string.Join(", ", parts);
            if (coin is null) return text;
            string spoken = coin.Value.Value;
            // A spoken coin line that ends in '.' is followed by a space, otherwise by a comma:
            // "20 krona." then "2 wood" reads "20 krona. 2 wood".
            return text.Length == 0 ? spoken : spoken + (spoken.EndsWith('.') ? " " : ", ") + text;
        }

        /// <summary>
        /// The Path of Valheiman filter a kill objective names: a level floor,
        /// a PoV rarity, a modifier, and PoV bosses. Empty when the objective
        /// follows no filter, so the journal line is unchanged from the plain
        /// kill count.
        /// </summary>
        private string Filter(QuestDefinition? quest, string objectiveId)
        {
            Objective? objective = quest?.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, objectiveId, StringComparison.Ordinal));
            if (objective is null || !string.Equals(objective.Type, "kill", StringComparison.Ordinal)) return string.Empty;
            var bits = new List<string>();
            // Only a long above 1 adds stars: level_min 3 reads "★2 or more". A level of 1 or
            // below adds nothing.
            if (objective.Args.TryGetValue("level_min", out object? floor) && floor is long level && level > 1)
                // A level floor reads as stars: level 2 is one star.
                bits.Add("★" + (level - 1).ToString(CultureInfo.InvariantCulture) + " or more");
            // The Path of Valheiman words show only when it is deployed.
            if (PovOn?.Invoke() == true)
            {
                if (objective.Args.TryGetValue("pov_rarity", out object? rarity) && rarity is string name)
                {
                    int rank = PovTerms.RarityRank(name);
                    // Ranks below 4 get "or better"; rank 4 and above reads bare.
                    bits.Add(PovTerms.RarityTitle(rank) + (rank < 4 ? " or better" : string.Empty));
                }
                if (objective.Args.TryGetValue("pov_modifier", out object? modifier) && modifier is string word)
                    bits.Add(word);
                // Only a boxed boolean true marks a boss; "true" as a string does not.
                if (objective.Args.TryGetValue("pov_boss", out object? boss) && boss is true)
                    bits.Add("a PoV boss");
            }
            return bits.Count == 0 ? string.Empty : " (" + string.Join(" · ", bits) + ")";
        }

        /// <summary>
        /// A currency amount in words: the currency's singular or plural name
        /// (resolved from the AliveId through the loaded pack), or the id's
        /// last segment when the coin is unknown to the pack.
        /// </summary>
        private string Money(AliveId currencyId, long authored)
        {
            // "1 copper", not "1 coppers": the singular when there is one, plural otherwise.
            PackLoadResult? pack = _content.Current;
            string amount = authored.ToString(CultureInfo.InvariantCulture);
            if (pack is not null
                && pack.Published.TryGetValue(currencyId, out LoadedDefinition? loaded)
                && loaded.Definition is CurrencyDefinition currency)
            {
                // Only an amount of exactly 1 takes the singular. Zero and negative amounts use
                // the plural.
                return amount + " " + (authored == 1L ? currency.Envelope.DisplayName : currency.PluralName);
            }

            // A currency unknown to the pack falls back to its id's last segment.
            return amount + " " + Readable(currencyId.ToString());
        }

        /// <summary>The last segment of an id, underscores as spaces: <c>blackforest_a/old_krona</c> → "old krona".</summary>
        private static string Readable(string id)
        {
            if (string.IsNullOrEmpty(id)) return string.Empty;
            int cut = id.LastIndexOf('/');
            // With a trailing slash or no slash, the whole id is kept: "a/" stays "a/" before
            // underscores become spaces.
            string tail = cut >= 0 && cut + 1 < id.Length ? id.Substring(cut + 1) : id;
            return tail.Replace('_', ' ');
        }
    }
}
