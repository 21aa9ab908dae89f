/*
 * Holds players' conversations with NPCs in memory and turns each answer into the next line to
 * show or an end. OpenWith resolves the NPC from the current content pack, checks reach and the
 * interaction gate, and picks a tree. That tree is the one handed in, the NPC's own, or a stock
 * one built from the greeting. Walk then steps through nodes until one needs an answer, Options
 * builds that answer list, and Choose accepts an answer only against it before running its effects
 * through Run. Open conversations sit in one dictionary and idle ones in a second, which Sweep
 * fills and empties. Shops, bank, mail, jobs, reach and effects come from delegate properties set
 * by the host; where one is null the code falls back to a refusal line or does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ALIVE.Core.Abstractions;
using ALIVE.Core.Content;
using ALIVE.Core.Content.Conditions;
using ALIVE.Core.Content.Currencies;
using ALIVE.Core.Content.Dialogue;
using ALIVE.Core.Content.Effects;
using ALIVE.Core.Content.Ids;
using ALIVE.Core.Content.Loading;
using ALIVE.Core.Content.Mods;
using ALIVE.Core.Content.Npcs;
using ALIVE.Core.Content.Quests;
using ALIVE.Core.Protocol;
using ALIVE.Core.Protocol.Messages;
using ALIVE.Core.Storage;
using ALIVE.Server.Content;
using ALIVE.Server.Quests;

namespace ALIVE.Server.Runtime
{
    /// <summary>Runs NPC dialogue: opens, walks, evaluates answers, and expires.</summary>
    public sealed class DialogueRuntime
    {
        /// <summary>How many nodes one reply is allowed to pass through.</summary>
        public const int MaxWalk = 32;

        /// <summary>How long a conversation may sit unanswered, when the tree says nothing.</summary>
        public const int DefaultTimeoutSeconds = 120;

        /// <summary>How long a conversation left idle can still be resumed.</summary>
        public const long RestMs = 30 * 60 * 1000L;

        /// <summary>What is said when a quest hands in for the last time and the step has no words of its own.</summary>
        public const string LastHandedLine = "That is the last of it.";

        /// <summary>
        /// Current is read afresh on each open and hand-in, so a newly published pack shapes the
        /// next conversation, while one already open keeps the tree object it was built with.
        /// </summary>
        private readonly ContentService _content;
        /// <summary>
        /// Built over the same content service in the constructor; quest ids are resolved through
        /// it, and JobViews.ForJob turns the result into the view for a job instance where one
        /// applies.
        /// </summary>
        private readonly QuestCatalog _catalog;
        private readonly ConditionEvaluator _conditions;
        private readonly QuestEngine _quests;
        private readonly IAliveStore _store;
        private readonly IAliveLog _log;
        private readonly IClock _clock;

        /// <summary>
        /// Ids of the answers the server adds itself. Choose checks for them before looking in the
        /// tree, so an offered answer with the mail id or the deliver prefix is handled as the
        /// server's own whatever the tree says it does.
        /// </summary>
        public const string MailOption = "alive_mail";
        public const string ShopOption = "alive_shop";
        public const string ShopOpenLine = "Show me what you have.";
        public const string ShopClosedLine = "Shop is Closed";
        public const string BankOption = "alive_bank";
        public const string JobsOption = "alive_jobs";
        public const string JobsLine = "Any work?";
        /// <summary>
        /// Not a node of any tree: NodeId is set to it while a reward pick is on screen, and Choose
        /// sends answers on it to Chose.
        /// </summary>
        public const string ChoiceNode = "alive_reward_choice";
        /// <summary>
        /// The reward pick answers are this prefix plus the item's index in the pending choice,
        /// e.g. alive_choice_2 for the third item.
        /// </summary>
        public const string ChoicePrefix = "alive_choice_";
        public const string DeliverPrefix = "alive_deliver_";
        /// <summary>
        /// Used by Sweep when a tree sets no AbortOnDistance of its own. It is then raised to at
        /// least the NPC's talk range plus one.
        /// </summary>
        public const double DefaultAbortDistance = 8d;

        /// <summary>
        /// Keyed by conversation id, a new GUID per open. OpenWith removes a player's other entries
        /// before adding one, so each player has at most one open conversation after an open.
        /// </summary>
        private readonly Dictionary<string, Conversation> _open =
            new Dictionary<string, Conversation>(StringComparer.Ordinal);
        /// <summary>
        /// Conversations Sweep found idle, kept so Choose can resume them until RestMs has passed
        /// since their last activity. A new open for the player drops any of theirs.
        /// </summary>
        private readonly Dictionary<string, Conversation> _resting =
            new Dictionary<string, Conversation>(StringComparer.Ordinal);

        /// <summary>
        /// All six services are required and checked for null. Every delegate property starts null
        /// and must be set by the host for its feature to work.
        /// </summary>
        public DialogueRuntime(ContentService content, ConditionEvaluator conditions,
            QuestEngine quests, IAliveStore store, IAliveLog log, IClock clock)
        {
            if (content == null) throw new ArgumentNullException("content");
            if (conditions == null) throw new ArgumentNullException("conditions");
            if (quests == null) throw new ArgumentNullException("quests");
            if (store == null) throw new ArgumentNullException("store");
            if (log == null) throw new ArgumentNullException("log");
            if (clock == null) throw new ArgumentNullException("clock");

            _content = content;
            _catalog = new QuestCatalog(_content);
            _conditions = conditions;
            _quests = quests;
            _store = store;
            _log = log;
            _clock = clock;
        }

        /// <summary>How many conversations are open right now. For the dashboard and tests.</summary>
        public int OpenConversations { get { return _open.Count; } }

        /// <summary>Who each player is in conversation with.</summary>
        public IReadOnlyList<(string PlatformId, string NpcId)> Talking()
        {
            // Returns a new list, so later opens and closes do not change what the caller holds.
            return _open.Values.Select(c => (c.PlatformId, c.NpcId)).ToList();
        }

        /// <summary>Whether a player can reach an NPC. Null means nobody can.</summary>
        public Func<string, string, bool> Reach { get; set; }

        /// <summary>Whether a player may take a quest now.</summary>
        public Func<string, string, bool> QuestAvailable { get; set; }

        /// <summary>How many parcels wait for a player at a mailbox.</summary>
        public Func<string, int> MailWaiting { get; set; }

        /// <summary>The jobs a player can hand in at an NPC, with what the NPC waits for.</summary>
        public Func<string, string, IReadOnlyList<(QuestInstanceRecord Instance, QuestDefinition Quest, string Waits)>> JobHandIns { get; set; }

        /// <summary>The turn-in talk of a job instance. Null where none is set.</summary>
        public Func<QuestInstanceRecord, TurnInTalk> JobTalk { get; set; }

        /// <summary>Collect a player's parcels and name how many were moved.</summary>
        public Func<string, int> CollectMail { get; set; }

        /// <summary>The words of a shop's option, open or shut. Null or empty for the stock words.</summary>
        public Func<string, bool, string> ShopLine { get; set; }

        /// <summary>Whether a shop is shut.</summary>
        public Func<string, bool> ShopShut { get; set; }

        /// <summary>Open a shop for a player; returns words to say when it could not be opened, else empty.</summary>
        public Func<string, string, string, string, string> OpenShop { get; set; }

        /// <summary>Which shop an NPC keeps, or null.</summary>
        public Func<string, string> ShopOf { get; set; }

        /// <summary>Whether the NPC posts a board of jobs for this player.</summary>
        public Func<string, string, bool> PostsJobs { get; set; }

        /// <summary>Open an NPC's job board; returns words to say, or empty.</summary>
        public Func<string, string, string> OpenBoard { get; set; }

        /// <summary>Open a banker's purse; returns words to say, or empty.</summary>
        public Func<string, string, string> OpenBank { get; set; }

        /// <summary>Called when a player hears a node: platform, NPC, node, first time in this conversation, correlation.</summary>
        public Action<string, string, string, bool, string> Talked { get; set; }

        /// <summary>What can be handed over to an NPC right now. Null where the server has no quests.</summary>
        public Func<string, string, IReadOnlyList<DeliveryOffer>> Deliveries { get; set; }

        /// <summary>
        /// Hand one item to the NPC. Returns the words the client is to be told,
        /// or the empty string.
        /// </summary>
        public Func<string, string, long, string, string, string, string> Hand { get; set; }

        /// <summary>The quest lifecycle, when the server has one; quests are then taken through it.</summary>
        public QuestLifecycle Lifecycle { get; set; }

        /// <summary>Why a quest cannot be taken yet, or null when it can.</summary>
        public Func<string, string, string> QuestLockedHint { get; set; }

        /// <summary>Runs effects that the dialogue does not handle itself.</summary>
        public EffectRunner Effects { get; set; }

        /// <summary>
        /// Ask a player to hand over items; the callback runs when they do. Returns
        /// the words to close with.
        /// </summary>
        public Func<string, string, IReadOnlyDictionary<string, int>, string, Func<bool>, string> AskItems { get; set; }

        /// <summary>How far the player is from the NPC they are talking to, or null if one of them is not here.</summary>
        public Func<string, string, double?> DistanceTo { get; set; }

        /// <summary>How far an NPC can reach, taken from their placement.</summary>
        public Func<string, double> TalkRange { get; set; }

        /// <summary>Called when a conversation ends on its own, with who it ended for, so the server can tell them it is over.</summary>
        public Action<string, DialogueEnd> Ended { get; set; }

        /// <summary>How a player is addressed, for a line that uses <c>{player.name}</c>. Null where the server does not hold a name.</summary>
        public Func<string, string> PlayerName { get; set; }

        /// <summary>Null where the player made nothing: the <c>pov.*</c> tokens then expand to nothing.</summary>
        public Func<string, PovBuild> PovBuild { get; set; }

        /// <summary>Lookup of story words for lines that name them.</summary>
        public StoryWords Words { get; set; }

        /// <summary>Where a player stands and their reputation there, or null.</summary>
        public Func<string, (string, int)?> StandsIn { get; set; }

        /// <summary>The currency symbol for a line that uses <c>{currency.symbol}</c>.</summary>
        public Func<string> CurrencySymbol { get; set; }

        /// <summary>
        /// The counter that records how often a player has spoken with an NPC.
        /// </summary>
        public static string VisitsCounter(string npcId)
        {
            // The same key is read into the gate's TalkScope and increased by one on every
            // successful open, so conditions on it see talks before the current one.
            return StoryMemory.Talks(npcId);
        }

        /// <summary>
        /// Open a conversation with an NPC and play it to its first words.
        /// </summary>
        public DialogueStep Open(string platformId, string npcId, string correlationId)
        {
            // Passes no tree, line, hand-in or words, which is the only way a prop's on-use
            // effects run.
            return OpenWith(platformId, npcId, correlationId, null, null, null, null);
        }

        /// <summary>
        /// Open the NPC's tree, or another tree handed in to speak with them,
        /// optionally at a line of it other than its first.
        /// </summary>
        /// <param name="into">The tree to open, or null for the NPC's own.</param>
        /// <param name="line">Which line of it to start on.</param>
        /// <param name="handIn">Set when a quest's hand-in opens the conversation.</param>
        /// <param name="saying">Words to be said first, instead of the first line's.</param>
        private DialogueStep OpenWith(string platformId, string npcId, string correlationId,
            DialogueTree into, string line, HandInContext handIn, string saying)
        {
            NpcDefinition npc;
            LoadedDefinition loaded;
            AliveId npcIdValue;
            string parseError;
            // Read once so every lookup in this open uses the same pack, even if a new one is
            // published meanwhile.
            PackLoadResult current = _content.Current;
            if (current == null ||
                !AliveId.TryParse(npcId, out npcIdValue, out parseError) ||
                !current.Published.TryGetValue(npcIdValue, out loaded) ||
                (npc = loaded.Definition as NpcDefinition) == null)
            {
                // A missing pack, an id that does not parse, an id not published and a definition
                // that is not an NPC all end alike. No conversation exists yet, so the end carries
                // an empty conversation id.
                return Closed(string.Empty, DialogueEnd.NoDialogue,
                    "There is nobody here to talk to.");
            }

            // Reach is checked before usability and the gate, so a player out of range is told so
            // even where the NPC would have refused them anyway.
            if (!CanReach(platformId, npcId))
            {
                return Closed(string.Empty, DialogueEnd.OutOfRange,
                    "You are too far away to talk to them.");
            }

            // An NPC that is not usable still speaks when a tree is handed in, as when a quest's
            // hand-in carries on into its own conversation.
            if (!npc.Interaction.Usable && into == null)
            {
                return Closed(string.Empty, DialogueEnd.NoDialogue,
                    "They do not answer.", npc.Envelope.DisplayName);
            }

            // The visit count in this scope is the one before this talk, because the increment
            // comes later in the method. A player meeting the NPC for the first time is read with
            // 0.
            ConditionResult gate = _conditions.Evaluate(npc.Interaction.Requires, platformId,
                string.Empty, new TalkScope(npcId, _store.Counter(platformId, VisitsCounter(npcId))));
            if (!gate.Met)
            {
                // The written denial wins when it was authored or when the evaluator gives no
                // reason. Otherwise the evaluator's reason is shown.
                return Closed(string.Empty, DialogueEnd.NoDialogue,
                    npc.Interaction.DeniedMessageWritten || gate.Reason.Length == 0
                        ? npc.Interaction.DeniedMessage
                        : gate.Reason,
                    npc.Envelope.DisplayName);
            }

            // A prop does what it does when touched, and only when it is opened on its own.
            bool didUse = false;
            string notYet = string.Empty;
            // Only a plain open runs a prop's on-use effects; hand-ins, carried words and
            // handed-in trees skip them.
            if (into == null && handIn == null && saying == null && npc.NpcKind == NpcKind.Prop && npc.Interaction.OnUse.Count > 0)
            {
                // didUse and notYet only matter further down when the prop has nothing else to
                // offer: they choose between a silent Completed end and a NoDialogue end.
                didUse = Use(platformId, npcId, npc, correlationId, out notYet);
            }

            // The host is asked for the shop only when the definition has one; with ShopOf unset
            // the NPC counts as keeping no shop.
            string shopId = npc.Shop == null ? null : ShopOf?.Invoke(npcId);
            var handIns = JobHandIns?.Invoke(platformId, npcId)
                ?? Array.Empty<(QuestInstanceRecord, QuestDefinition, string)>();
            // A prop never posts a board, and an unset PostsJobs counts as no.
            bool posting = npc.Board != null && npc.NpcKind != NpcKind.Prop &&
                           (PostsJobs?.Invoke(platformId, npcId) ?? false);
            // && binds tighter than ||, so a shop or a banker alone does not count here, only both
            // together. A shop-only NPC with no greeting therefore goes straight to the shop at
            // the next branch, while an NPC that is shop and banker gets a stock conversation
            // offering both.
            bool hasSomething = npc.QuestsOffered.Count > 0 || npc.QuestsTurnedIn.Count > 0 ||
                                npc.Mailbox || shopId != null && npc.Banker ||
                                NamedByAStep(current, npcId) || handIns.Count > 0 || posting;

            DialogueTree tree;
            if (into != null)
            {
                tree = into;
            }
            else if (npc.DialogueRoot != null)
            {
                LoadedDefinition loadedTree;
                // The NPC's tree is looked up in the same pack; a missing or non-tree root is
                // logged and closed rather than falling back to the stock tree.
                if (!current.Published.TryGetValue(npc.DialogueRoot.Value, out loadedTree) ||
                    (tree = loadedTree.Definition as DialogueTree) == null)
                {
                    _log.Warning("ALIVE dialogue: " + npcId + " points at " + npc.DialogueRoot.Value + ", which is not loaded.");
                    return Closed(string.Empty, DialogueEnd.NoDialogue,
                        "They have nothing to say just now.", npc.Envelope.DisplayName);
                }
            }
            else
            {
                bool hasGreeting = !string.IsNullOrWhiteSpace(npc.Interaction.Greeting);
                // With nothing else to offer, a shopkeeper skips conversation and opens the shop;
                // no conversation is created, so the end carries an empty id.
                if (!hasSomething && shopId != null)
                {
                    return Trade(platformId, npcId, string.Empty, shopId, correlationId);
                }
                // A banker with nothing else to offer goes straight to their purse in the same
                // way.
                if (!hasSomething && npc.Banker)
                {
                    return Bank(platformId, npcId, string.Empty);
                }
                // Nothing to offer and nothing to say. A prop whose effects ran closes Completed
                // with no words. Otherwise the end is NoDialogue with the prop's refusal, or the
                // NPC's denial message when there was none.
                if (!hasSomething && !hasGreeting)
                {
                    return didUse
                        ? Closed(string.Empty, DialogueEnd.Completed, string.Empty, npc.Envelope.DisplayName)
                        : Closed(string.Empty, DialogueEnd.NoDialogue,
                            notYet.Length > 0 ? notYet : npc.Interaction.DeniedMessage,
                            npc.Envelope.DisplayName);
                }
                // Reached when there is a greeting, or when there is something to offer; the stock
                // tree is built from the NPC id and greeting.
                tree = StockConversation.Plain(npc.Envelope.Id, npc.Interaction.Greeting);
            }

            // One conversation at a time per player.
            foreach (string old in _open.Where(c => string.Equals(c.Value.PlatformId, platformId, StringComparison.Ordinal))
                .Select(c => c.Key).ToList())
            {
                // Earlier conversations are dropped without an end record or an Ended call. The
                // client only learns of it from a later answer to the old id, which Choose
                // refuses.
                _open.Remove(old);
            }
            foreach (string old in _resting.Where(c => string.Equals(c.Value.PlatformId, platformId, StringComparison.Ordinal))
                .Select(c => c.Key).ToList())
            {
                // Resting ones go too, so an older conversation cannot be resumed over the new
                // one.
                _resting.Remove(old);
            }

            var conversation = new Conversation(Guid.NewGuid().ToString("D"), platformId, npcId,
                tree, npc.Envelope.DisplayName, NowMs())
            {
                Subtitle = npc.Subtitle,
                HandIn = handIn,
                Saying = string.IsNullOrEmpty(saying) ? null : saying,
            };
            // A prop's stock farewell is swapped for the one StockConversation.Close gives.
            if (npc.NpcKind == NpcKind.Prop)
            {
                conversation.Farewell = StockConversation.Close();
            }
            // Visits is read before the write below, so it counts earlier talks only.
            conversation.Visits = _store.Counter(platformId, VisitsCounter(npcId));
            // Counts this talk. The group id is unique to the conversation, since each open makes
            // a new GUID.
            _store.ApplyPlayerState(new PlayerStateChange
            {
                GroupId = "talk-" + conversation.Id,
                PlatformId = platformId,
                Counters = new Dictionary<string, long>(StringComparer.Ordinal) { { VisitsCounter(npcId), 1 } },
                AtMs = NowMs(),
            });
            // The scope is fixed here for the rest of the conversation, so its visit count does
            // not change while it lasts.
            conversation.Scope = new TalkScope(npcId, conversation.Visits);

            // A conversation that opens in the middle of things speaks from where
            // the player has got to.
            DialogueOpening opening = tree.Openings.FirstOrDefault(rule =>
                conversation.Node(rule.Goto) != null &&
                _conditions.Evaluate(rule.When, platformId, tree.Envelope.Id + "/opening", conversation.Scope).Met);
            // Precedence: a matching opening, then the first-meeting node when Visits is 0 and
            // that node exists, then the root. For example, a returning player (Visits 3) with no
            // matching opening starts at the root.
            string start = opening != null ? opening.Goto
                : conversation.Visits == 0 && tree.OnFirstMeeting != null &&
                  conversation.Node(tree.OnFirstMeeting) != null
                    ? tree.OnFirstMeeting
                    : tree.RootNode;
            // A line given with a handed-in tree overrides every rule above, but only when the
            // tree has that node; otherwise a warning is logged and the chosen start stands.
            if (into != null && !string.IsNullOrEmpty(line))
            {
                if (conversation.Node(line) != null)
                {
                    start = line;
                }
                else
                {
                    _log.Warning("ALIVE dialogue: " + into.Envelope.Id + " has no line '" + line + "' to start on; it starts on its first line.");
                }
            }

            conversation.Mailbox = npc.Mailbox;
            // The shop is offered as a stock answer only when no node or answer of the tree opens
            // that same shop, so it is not offered twice.
            conversation.AutoShop = shopId != null && !Opens(tree, shopId) ? shopId : null;
            conversation.Banker = npc.Banker;
            conversation.Board = posting;
            // Only the stock tree offers its own farewell answer.
            conversation.Stock = into == null && npc.DialogueRoot == null;
            List<StockQuest> quests = StockQuests(npc, tree, current.Published);
            // A quest whose hand-in is due is offered too, never twice.
            foreach (var (_, quest, waits) in handIns)
            {
                // Hand-ins are matched by quest id, so a quest the NPC already lists keeps its
                // stock entry and gains no second one.
                if (quests.Any(q => q.Quest == quest.Envelope.Id)) continue;
                // A due hand-in is added as a quest the NPC takes, with the host's Waits text; it
                // gets no pitch and is not given.
                quests.Add(new StockQuest
                {
                    Quest = quest.Envelope.Id, Title = quest.Envelope.DisplayName,
                    Takes = true, Waits = waits,
                });
            }
            conversation.Quests = quests;
            // Registered before walking, because Walk and what it calls remove it by id when the
            // conversation closes.
            _open[conversation.Id] = conversation;
            // The open is recorded with the root node even when the walk starts elsewhere.
            Record(conversation, "dialogue.open", tree.RootNode, correlationId);

            return Walk(conversation, start, correlationId);
        }

        /// <summary>
        /// Use a prop. <paramref name="notYet"/> is the words that stand in for
        /// what would have happened. Empty when something happened.
        /// </summary>
        private bool Use(string platformId, string npcId, NpcDefinition npc, string correlationId,
            out string notYet)
        {
            notYet = string.Empty;
            NpcInteraction it = npc.Interaction;
            long now = NowMs();
            // Two counters per prop and player: how many times it was used and the time of the
            // last use in Unix ms.
            long used = _store.Counter(platformId, StoryMemory.Used(npcId));
            long usedAt = _store.Counter(platformId, StoryMemory.UsedAt(npcId));
            // With Once, any earlier use refuses.
            if (it.OnUseRepeat == OnUseRepeat.Once && used > 0)
            {
                notYet = "Nothing more happens.";
                return false;
            }
            // With Cooldown, the wait is at least one second. Example: used at 1,000,000 with a
            // 300 s cooldown, at 1,100,000 the wait is 200,000 ms, shown as "4 minutes". Other
            // repeat modes go on to run the effects.
            if (it.OnUseRepeat == OnUseRepeat.Cooldown && used > 0)
            {
                long waitMs = usedAt + Math.Max(1, it.CooldownSeconds) * 1000L - now;
                if (waitMs > 0)
                {
                    notYet = "Nothing happens yet. Try again in " + Minutes(waitMs) + ".";
                    return false;
                }
            }

            // With no runner the use fails with empty notYet, so OpenWith falls back to the NPC's
            // denial message.
            EffectRunner runner = Effects;
            if (runner == null)
            {
                _log.Warning("ALIVE dialogue: " + npcId + " does something when used, and this server does not run effects.");
                return false;
            }
            // The correlation id makes the key for this use; without one, the current ms stands
            // in. The same key groups the counter write below.
            string key = "use|" + npcId + "|" + (correlationId.Length > 0 ? correlationId : now.ToString(CultureInfo.InvariantCulture));
            EffectOutcome outcome = runner.Run(it.OnUse, new EffectContext
            {
                PlatformId = platformId, Key = key, NpcId = npcId,
                Label = npc.Envelope.DisplayName, Correlation = correlationId,
            });
            // The runner's refusal becomes the words shown to the player.
            if (!outcome.Ran)
            {
                notYet = outcome.Refusal;
                _log.Info("ALIVE dialogue: " + platformId + " used " + npcId + " and nothing happened: " + outcome.Refusal);
                return false;
            }

            // UsedAt is given now − usedAt, the step from its old value to now. For example, last
            // used at 1,000 and used again at 61,000 gives 60,000.
            _store.ApplyPlayerState(new PlayerStateChange
            {
                GroupId = key, PlatformId = platformId, AtMs = now,
                Counters = new Dictionary<string, long>(StringComparer.Ordinal)
                {
                    { StoryMemory.Used(npcId), 1L },
                    { StoryMemory.UsedAt(npcId), now - usedAt },
                },
            });
            // A failed write is logged and left: the use has already happened.
            try
            {
                // Detail is the new use count. checked makes an overflowing count throw, which the
                // catch below logs like any other failed write.
                _store.AppendActivity(new ActivityEntry
                {
                    AtUnixMs = now, PlatformId = platformId, Category = ActivityCategory.Dialogue,
                    Event = "object.used", SubjectId = npcId,
                    SubjectSub = string.Join(", ", it.OnUse.Select(e => e.Type)),
                    Detail = checked(used + 1).ToString(CultureInfo.InvariantCulture),
                    Correlation = correlationId ?? string.Empty,
                });
            }
            catch (Exception e)
            {
                _log.Failure("ALIVE dialogue: an event could not be recorded in the activity log.", e);
            }
            return true;
        }

        /// <summary>
        /// Rounds up to whole minutes, never below one. For example, 1 ms gives "a minute", 60,000
        /// ms gives "a minute", and 61,000 ms gives "2 minutes".
        /// </summary>
        private static string Minutes(long ms)
        {
            long minutes = Math.Max(1, (ms + 59999) / 60000);
            return minutes == 1 ? "a minute" : minutes.ToString(CultureInfo.InvariantCulture) + " minutes";
        }

        /// <summary>Open a conversation that starts with the given words, unless the player is already talking or cannot reach the NPC.</summary>
        public DialogueStep Carry(string platformId, string npcId, string saying, string correlationId)
        {
            // The public form carries no tree, line or hand-in: only the words to say first.
            return Carry(platformId, npcId, saying, correlationId, null, null, null);
        }

        /// <summary>
        /// Speak to somebody from afar. Never interrupts a conversation already
        /// open for the player; null when nothing was said.
        /// </summary>
        private DialogueStep Carry(string platformId, string npcId, string saying, string correlationId,
            DialogueTree into, string line, HandInContext handIn)
        {
            // Only open conversations block; a resting one does not, and OpenWith then drops it.
            if (_open.Values.Any(c => string.Equals(c.PlatformId, platformId, StringComparison.Ordinal)))
            {
                return null;
            }
            // Checked here as well as in OpenWith so that an unreachable player gets null, not an
            // out-of-range end.
            if (!CanReach(platformId, npcId))
            {
                return null;
            }
            DialogueStep step = OpenWith(platformId, npcId, correlationId, into, line, handIn, saying);
            // Any close, whatever its reason, becomes null, so the caller cannot tell a refusal
            // from nothing being said.
            return step.Node != null ? step : null;
        }

        /// <summary>
        /// What a quest's hand-in is said with afterwards. Null when nothing was said.
        /// </summary>
        public DialogueStep AfterHandIn(HandedIn handed)
        {
            if (handed == null) throw new ArgumentNullException("handed");
            PackLoadResult current = _content.Current;
            // The instance is read from the store by id; without it, or without a loaded quest for
            // it, nothing is said.
            QuestInstanceRecord instance = _store.QuestInstance(handed.InstanceId);
            QuestDefinition quest;
            if (current == null || instance == null ||
                (quest = JobViews.ForJob(_catalog.Find(instance.QuestId), instance)) == null)
            {
                return null;
            }
            // The step is matched by id; an unknown id leaves the objective null, which leads to
            // the no-words branch below.
            Objective objective = quest.Objectives.FirstOrDefault(o =>
                string.Equals(o.ObjectiveId, handed.ObjectiveId, StringComparison.Ordinal));
            // The last hand-in of a step uses its Last reply, any earlier one its Some reply.
            TalkReply useThis = handed.Last ? objective?.HandInTalk?.Last : objective?.HandInTalk?.Some;
            // Carried into the conversation, so Fill can expand handed, item and the step's
            // progress in what is said.
            var handInContext = new HandInContext(handed.Arrived, handed.Item, instance.InstanceId, handed.ObjectiveId);
            if (useThis == null)
            {
                // Nothing written: the shared line, only on the last hand-in and
                // only at the NPC the quest is handed in to.
                if (!handed.Last || instance.State != QuestState.ReadyToTurnIn) return null;
                // Which NPC the instance hands in to; a quest with none says nothing here.
                AliveId? was = QuestFlow.HandInNpc(quest, instance);
                if (!was.HasValue || !string.Equals(was.Value.ToString(), handed.NpcId, StringComparison.Ordinal)) return null;
                return Carry(handed.PlatformId, handed.NpcId, LastHandedLine, handed.Correlation, null, null, handInContext);
            }
            // A reply naming a conversation opens that tree at its Line, in place of saying words.
            if (useThis.Conversation != null)
            {
                AliveId turnTree = useThis.Conversation.Value;
                LoadedDefinition there;
                DialogueTree turnIn;
                if (!current.Published.TryGetValue(turnTree, out there) ||
                    (turnIn = there.Definition as DialogueTree) == null)
                {
                    _log.Warning("ALIVE dialogue: " + quest.Envelope.Id + " step " + handed.ObjectiveId + " goes on into " + turnTree + ", which is not loaded.");
                    return null;
                }
                // The NPC's usability is skipped because a tree is handed in, but reach and the
                // interaction gate still apply.
                return Carry(handed.PlatformId, handed.NpcId, null, handed.Correlation, turnIn, useThis.Line, handInContext);
            }
            // A reply with neither a conversation nor words passes null, which OpenWith treats as
            // no words to say first.
            return Carry(handed.PlatformId, handed.NpcId, useThis.Say, handed.Correlation, null, null, handInContext);
        }

        /// <summary>Whether a quest names the NPC through one of its steps or its delivery roll.</summary>
        private static bool NamedByAStep(PackLoadResult current, string npcId)
        {
            // Scans every published definition on each open, so the cost grows with the pack. All
            // ids are compared as strings, ordinal.
            foreach (LoadedDefinition l in current.Published.Values)
            {
                var quest = l.Definition as QuestDefinition;
                if (quest == null) continue;
                // A delivery roll names the NPC when any of its entries targets them.
                if (quest.Roll != null && quest.Roll.IsDeliver && quest.Roll.Entries.Any(e => string.Equals(e.Target, npcId, StringComparison.Ordinal)))
                {
                    return true;
                }
                foreach (Objective o in quest.Objectives)
                {
                    object target;
                    // A talk_to step names the NPC through its target argument, which must already
                    // be an AliveId.
                    if (string.Equals(o.Type, "talk_to", StringComparison.Ordinal) &&
                        o.Args.TryGetValue("target", out target) && target is AliveId &&
                        string.Equals(((AliveId)target).ToString(), npcId, StringComparison.Ordinal))
                    {
                        return true;
                    }
                    object any;
                    // A use_any step names the NPC when its targets list includes them.
                    if (string.Equals(o.Type, "use_any", StringComparison.Ordinal) &&
                        o.Args.TryGetValue("targets", out any) &&
                        any is IEnumerable<AliveId> targets &&
                        targets.Any(t => string.Equals(t.ToString(), npcId, StringComparison.Ordinal)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Answer a line. <paramref name="hardSignal"/> comes back true when the answer was not one the player was offered.</summary>
        public DialogueStep Choose(string platformId, string conversationId, string nodeId, string optionId, string correlationId, out bool hardSignal)
        {
            // Set true only where an answer was not among those offered, so the host can treat it
            // differently from a stale or lost one.
            hardSignal = false;

            // A conversation left idle is still theirs to come back to.
            Conversation conversation;
            // A null id is looked up as empty.
            if (!_open.TryGetValue(conversationId ?? string.Empty, out conversation))
            {
                Conversation resting;
                // Resumed only by the player it belongs to. LastMs is reset so the next Sweep does
                // not rest it again at once; NodeId is unchanged, so the answer must still be to
                // the line last shown.
                if (_resting.TryGetValue(conversationId ?? string.Empty, out resting) &&
                    string.Equals(resting.PlatformId, platformId, StringComparison.Ordinal))
                {
                    _resting.Remove(resting.Id);
                    _open[resting.Id] = resting;
                    resting.LastMs = NowMs();
                    conversation = resting;
                    Record(resting, "dialogue.resumed", resting.NodeId, correlationId);
                }
            }

            // An unknown id and another player's conversation both end with NoDialogue, using the
            // id they sent.
            if (conversation == null || !string.Equals(conversation.PlatformId, platformId, StringComparison.Ordinal))
            {
                _log.Info("ALIVE dialogue: " + platformId + " answered conversation " + (conversationId ?? "(none)") + " (" + nodeId + "/" + optionId + "), which " +
                    (conversation == null ? "the server no longer holds" : "is someone else's") + "; told them it is over.");
                return Closed(conversationId ?? string.Empty, DialogueEnd.NoDialogue, "That conversation is over.");
            }

            // Reach is checked on every answer, not only at open.
            if (!CanReach(platformId, conversation.NpcId))
            {
                _open.Remove(conversation.Id);
                Record(conversation, "dialogue.end", "out_of_range", correlationId);
                return Closed(conversation, DialogueEnd.OutOfRange, "You walked away.");
            }

            // An answer to a line that is no longer on screen is met with the line that is.
            if (!string.Equals(conversation.NodeId, nodeId, StringComparison.Ordinal))
            {
                // The current line is resent unchanged and the conversation stays open; this is
                // not counted as a hard signal.
                return new DialogueStep(View(conversation, 0), null);
            }

            DialogueOptionView offered = conversation.Offered
                .FirstOrDefault(o => string.Equals(o.OptionId, optionId, StringComparison.Ordinal));
            // An answer not offered, or offered but disabled, ends the conversation and is
            // recorded at severity 2.
            if (offered == null || !offered.Enabled)
            {
                hardSignal = true;
                _open.Remove(conversation.Id);
                Record(conversation, "dialogue.refused", optionId, correlationId, 2);
                return Closed(conversation, DialogueEnd.NoDialogue, "That is not something you can say.");
            }

            // On the pick screen every answer goes to Chose; the offered check above has already
            // limited them to the listed items.
            if (string.Equals(nodeId, ChoiceNode, StringComparison.Ordinal) && conversation.Choice != null)
            {
                return Chose(conversation, optionId, correlationId);
            }

            // Accepted only while a timed auto-advance is pending; AutoNext is cleared before
            // walking so a repeated answer cannot step twice.
            if (string.Equals(optionId, "alive_next", StringComparison.Ordinal) && conversation.AutoNext != null)
            {
                string next = conversation.AutoNext;
                conversation.AutoNext = null;
                conversation.LastMs = NowMs();
                return Walk(conversation, next, correlationId);
            }

            // Closes whether or not anything was moved; only the words differ. With CollectMail
            // unset, nothing is moved.
            if (string.Equals(optionId, MailOption, StringComparison.Ordinal))
            {
                Record(conversation, "dialogue.choice", nodeId + "/" + optionId, correlationId);
                _open.Remove(conversation.Id);
                int moved = CollectMail?.Invoke(platformId) ?? 0;
                Record(conversation, "dialogue.end", "mail", correlationId);
                return Closed(conversation, DialogueEnd.Completed, moved > 0
                    ? "Here you are. That is everything I was keeping for you."
                    : "I have nothing for you after all.");
            }

            // The suffix is an index into the deliveries computed the last time the hub was shown.
            // NumberStyles.None allows digits only, so alive_deliver_1 picks the second offer and
            // alive_deliver_-1 picks none.
            if (optionId.StartsWith(DeliverPrefix, StringComparison.Ordinal))
            {
                Record(conversation, "dialogue.choice", nodeId + "/" + optionId, correlationId);
                _open.Remove(conversation.Id);
                int parsed;
                int index = int.TryParse(optionId.AsSpan(DeliverPrefix.Length), NumberStyles.None,
                    CultureInfo.InvariantCulture, out parsed) ? parsed : -1;
                DeliveryOffer delivery = index >= 0 && index < conversation.Deliveries.Count
                    ? conversation.Deliveries[index] : null;
                string refused = delivery == null || Hand == null
                    ? "There is nothing more to hand over."
                    : Hand(platformId, conversation.NpcId, delivery.InstanceId,
                        delivery.ObjectiveId, delivery.Item, correlationId);
                Record(conversation, "dialogue.end", "deliver", correlationId);
                // An empty string from Hand means the hand-over went ahead; any other text is a
                // refusal shown as the end.
                return Closed(conversation, refused.Length == 0 ? DialogueEnd.Completed : DialogueEnd.NoDialogue,
                    refused.Length == 0 ? "Hand them over, then." : refused);
            }

            // Only when the NPC is a banker; otherwise the id falls through to the tree lookup
            // below.
            if (string.Equals(optionId, BankOption, StringComparison.Ordinal) && conversation.Banker)
            {
                Record(conversation, "dialogue.choice", nodeId + "/" + optionId, correlationId);
                _open.Remove(conversation.Id);
                return Bank(platformId, conversation.NpcId, conversation.Id);
            }

            if (string.Equals(optionId, JobsOption, StringComparison.Ordinal) && conversation.Board)
            {
                Record(conversation, "dialogue.choice", nodeId + "/" + optionId, correlationId);
                _open.Remove(conversation.Id);
                Func<string, string, string> board = OpenBoard;
                // A null from OpenBoard counts as success; with no board delegate the player is
                // told there is no work.
                string said = board != null
                    ? board(platformId, conversation.NpcId) ?? string.Empty
                    : "I have no work for you just now.";
                Record(conversation, "dialogue.end", "jobs", correlationId);
                return Closed(conversation, said.Length == 0 ? DialogueEnd.Completed : DialogueEnd.NoDialogue, said);
            }

            // Only when this conversation offers the stock shop answer; a tree's own shop answers
            // work through the open_shop effect.
            if (string.Equals(optionId, ShopOption, StringComparison.Ordinal) && conversation.AutoShop != null)
            {
                Record(conversation, "dialogue.choice", nodeId + "/" + optionId, correlationId);
                _open.Remove(conversation.Id);
                return Trade(platformId, conversation.NpcId, conversation.Id, conversation.AutoShop, correlationId);
            }

            // Tree answers are looked up through the node's menu; a server-added answer, the stock
            // farewell or a stock line, is found by Added.
            DialogueNode whereItWas = conversation.Node(nodeId);
            DialogueOption chosenOption = whereItWas == null
                ? null
                : conversation.AnswersOf(whereItWas).FirstOrDefault(o => string.Equals(o.OptionId, optionId, StringComparison.Ordinal));
            DialogueOption option = chosenOption ?? conversation.Added(optionId);
            // Both the node and the answer must exist, which a change of tree between showing and
            // answering can prevent.
            if (whereItWas == null || option == null)
            {
                _log.Info("ALIVE dialogue: " + platformId + " chose " + optionId + " on " + nodeId + " with " + conversation.NpcId + ", but " +
                    (whereItWas == null ? "that line" : "that answer") + " is not in the conversation; told them it is over.");
                return Closed(conversation, DialogueEnd.NoDialogue, "That conversation is over.");
            }

            conversation.LastMs = NowMs();
            Record(conversation, "dialogue.choice", nodeId + "/" + optionId, correlationId);
            // Only tree answers are remembered; stock answers leave no counter and no player
            // variable.
            if (chosenOption != null)
            {
                // Remembered against the line whose answers these are.
                string treeId = conversation.Tree.Envelope.Id.ToString();
                // Memory is kept against the menu node, so nodes that borrow the same answers
                // share it.
                string menuId = conversation.MenuOf(whereItWas).NodeId;
                // Feeds the OncePerTalk check in Offer, which lasts as long as this conversation.
                conversation.ChosenThisTalk.Add(menuId + "/" + chosenOption.OptionId);
                // Feeds the Once check in Offer, which lasts across conversations.
                _store.AddCounters(platformId,
                    new Dictionary<string, long>(StringComparer.Ordinal)
                    {
                        { StoryMemory.Chose(treeId, menuId, chosenOption.OptionId), 1 },
                    }, NowMs());
                // Keeps the answer's words, with placeholders expanded, in a player variable keyed
                // by tree and menu node.
                _store.SetPlayerVar(platformId, StoryWords.AnswerKey(treeId, menuId),
                    Fill(conversation, chosenOption.Text, chosenOption.Effects), NowMs());
            }
            // Only stock done lines carry a turn-in reply; a tree answer completing a quest
            // follows its own Goto.
            TalkReply turnInReply = chosenOption == null && optionId.StartsWith("alive_done_", StringComparison.Ordinal)
                ? TurnInTalkOf(conversation, option)?.Reply : null;
            // Effects run before any of the checks below, because they are what set ItemsAsked,
            // Moved, Choice and PendingShop.
            Run(option.Effects, conversation, correlationId);

            // take_item closes the conversation with what it asked.
            if (conversation.ItemsAsked != null)
            {
                // Empty from AskItems means the ask went out; other text is shown as a NoDialogue
                // end.
                string said = conversation.ItemsAsked;
                _open.Remove(conversation.Id);
                Record(conversation, "dialogue.end", "take_item", correlationId);
                return Closed(conversation,
                    said.Length == 0 ? DialogueEnd.Completed : DialogueEnd.NoDialogue,
                    said.Length == 0 ? "Hand them over, then." : said);
            }

            // A conversation interrupted by "teleport" is over.
            if (conversation.Moved)
            {
                _open.Remove(conversation.Id);
                Record(conversation, "dialogue.end", "teleport", correlationId);
                return Closed(conversation, DialogueEnd.Completed, string.Empty);
            }

            // The turn-in waits for the pick. The answer's next step and any turn-in reply are
            // kept on the choice for Chose to follow.
            if (conversation.Choice != null)
            {
                conversation.Choice.Then = option.Close ? null : option.Goto;
                conversation.Choice.Reply = turnInReply;
                return ChoiceStep(conversation);
            }

            // A reply replaces the answer's own Goto.
            if (turnInReply != null)
            {
                return ReplyStep(conversation, turnInReply, correlationId);
            }

            if (conversation.PendingShop != null)
            {
                _open.Remove(conversation.Id);
                return Trade(platformId, conversation.NpcId, conversation.Id, conversation.PendingShop, correlationId);
            }

            // An answer with Close set, or with nowhere to go, ends the conversation here.
            if (option.Close || option.Goto == null)
            {
                _open.Remove(conversation.Id);
                Record(conversation, "dialogue.end", "chosen", correlationId);
                return Closed(conversation, DialogueEnd.Completed, string.Empty);
            }

            return Walk(conversation, option.Goto, correlationId);
        }

        /// <summary>Whether the NPC can be reached by the player. A server with no way to tell will not say yes.</summary>
        private bool CanReach(string platformId, string npcId)
        {
            // Copied to a local first, so a property set to null between the check and the call
            // cannot throw.
            Func<string, string, bool> reach = Reach;
            if (reach == null)
            {
                return false;
            }
            // A throwing Reach delegate counts as unreachable, and is logged as a warning.
            try
            {
                return reach(platformId, npcId);
            }
            catch (Exception e)
            {
                _log.Warning("ALIVE dialogue: could not check whether " + platformId + " can reach " + npcId + ": " + e.Message);
                return false;
            }
        }

        /// <summary>Close a player's conversations, for leaving or going away.</summary>
        public void CloseFor(string platformId, byte reason)
        {
            // Recorded as idle only when the reason is IdleTimeout, else as closed. Ended is not
            // called, so the caller tells the player itself.
            foreach (KeyValuePair<string, Conversation> old in _open.Where(c => string.Equals(c.Value.PlatformId, platformId, StringComparison.Ordinal))
                .ToList())
            {
                _open.Remove(old.Key);
                Record(old.Value, "dialogue.end", reason == DialogueEnd.IdleTimeout ? "idle" : "closed", string.Empty);
            }
            foreach (string old in _resting.Where(c => string.Equals(c.Value.PlatformId, platformId, StringComparison.Ordinal))
                .Select(c => c.Key).ToList())
            {
                // Resting conversations are dropped without a record.
                _resting.Remove(old);
            }
        }

        /// <summary>
        /// Rest idle conversations, forget long-rested ones, and end those whose
        /// player walked away. Returns how many were ended.
        /// </summary>
        public int Sweep()
        {
            long now = NowMs();
            // Idle means more than TimeoutMs since the last activity. With the default 120 s, a
            // line shown at 0 is rested once a sweep runs after 120,000 ms.
            List<Conversation> idle = _open.Values.Where(c => checked(now - c.LastMs) > c.TimeoutMs).ToList();
            foreach (Conversation conversation in idle)
            {
                _open.Remove(conversation.Id);
                // Rested, not forgotten: recorded as an idle end, but Ended is not called, and
                // Choose can bring it back.
                _resting[conversation.Id] = conversation;
                Record(conversation, "dialogue.end", "idle", string.Empty);
            }
            // Measured from the last activity, not from when it was rested. A conversation last
            // active at 0 is forgotten by the first sweep after 1,800,000 ms.
            foreach (string key in _resting.Where(c => checked(now - c.Value.LastMs) > RestMs).Select(c => c.Key).ToList())
            {
                _resting.Remove(key);
            }
            // Without a distance source, only idle conversations are ended.
            Func<string, string, double?> distance = DistanceTo;
            if (distance == null)
            {
                return idle.Count;
            }
            var walkedAway = new List<Conversation>();
            foreach (Conversation conversation in _open.Values)
            {
                // Example: a tree with no abort distance and an NPC of talk range 10 gives max(8,
                // 11) = 11.
                double abort = conversation.Tree.AbortOnDistance > 0 ? conversation.Tree.AbortOnDistance : DefaultAbortDistance;
                abort = Math.Max(abort, (TalkRange?.Invoke(conversation.NpcId) ?? 0) + 1);
                double? gap = distance(conversation.PlatformId, conversation.NpcId);
                // A null distance, player or NPC not present, does not end the conversation.
                if (gap.HasValue && gap.Value > abort)
                {
                    walkedAway.Add(conversation);
                }
            }
            // Collected first and removed after, because removing from the dictionary while
            // enumerating its values would throw.
            foreach (Conversation conversation in walkedAway)
            {
                _open.Remove(conversation.Id);
                Record(conversation, "dialogue.end", "out_of_range", string.Empty);
                // Unlike idle ones, these are told through Ended, with the speaker of the tree or
                // NPC.
                Ended?.Invoke(conversation.PlatformId, new DialogueEnd
                {
                    ConversationId = conversation.Id, Reason = DialogueEnd.OutOfRange, Text = "You walked away.",
                    Speaker = Voice(conversation, null),
                });
            }
            return idle.Count + walkedAway.Count;
        }

        /// <summary>Walk the tree from a node until something is to be said or the conversation ends.</summary>
        private DialogueStep Walk(Conversation conversation, string nodeId, string correlationId)
        {
            // At most MaxWalk (32) nodes per call. A longer chain, a missing node or a null next
            // ends the loop and closes as no_node.
            string next = nodeId;
            for (int step = 0; step < MaxWalk && next != null; step++)
            {
                DialogueNode node = conversation.Node(next);
                if (node == null)
                {
                    _log.Warning("ALIVE dialogue: " + conversation.NpcId + " has no node '" + next + "'.");
                    break;
                }
                string treeId = conversation.Tree.Envelope.Id.ToString();
                // A node whose conditions fail is skipped to its ElseGoto, else the tree's
                // fallback; with neither the walk ends.
                if (!_conditions.Evaluate(node.Conditions, conversation.PlatformId, treeId + "/" + node.NodeId, conversation.Scope).Met)
                {
                    next = node.ElseGoto ?? conversation.Tree.FallbackNode;
                    continue;
                }

                // Counted before the line is chosen, so Sequence variants see this hearing: the
                // first time a node is heard the count is 1.
                _store.AddCounters(conversation.PlatformId,
                    new Dictionary<string, long>(StringComparer.Ordinal) { { StoryMemory.Heard(treeId, node.NodeId), 1L } },
                    NowMs());
                // OnEnter effects run before Talked is called and before any close check below.
                Run(node.OnEnter, conversation, correlationId);
                if (node.ActivityLog)
                {
                    Record(conversation, "dialogue.node", node.NodeId, correlationId);
                }
                // Called for every node entered, including action and pass-through nodes, not only
                // nodes shown to the player.
                Talk(conversation, node.NodeId, correlationId);

                // An open_shop effect ends the walk: the conversation closes into the shop.
                if (conversation.PendingShop != null)
                {
                    _open.Remove(conversation.Id);
                    return Trade(conversation.PlatformId, conversation.NpcId, conversation.Id, conversation.PendingShop, correlationId);
                }
                // A take_item effect ends the walk. When the ask went out, the node's own line
                // closes the conversation.
                if (conversation.ItemsAsked != null)
                {
                    string asked = conversation.ItemsAsked;
                    _open.Remove(conversation.Id);
                    Record(conversation, "dialogue.end", "take_item", correlationId);
                    return Closed(conversation, asked.Length == 0 ? DialogueEnd.Completed : DialogueEnd.NoDialogue,
                        asked.Length == 0 ? LineOf(conversation, node) : asked);
                }
                // An end node or a teleport closes with the node's line and speaker.
                if (node.NodeType == NodeType.End || conversation.Moved)
                {
                    _open.Remove(conversation.Id);
                    Record(conversation, "dialogue.end", conversation.Moved ? "teleport" : node.NodeId, correlationId);
                    return Closed(conversation, DialogueEnd.Completed, LineOf(conversation, node), node);
                }

                bool hasAnswers = conversation.AnswersOf(node).Count > 0;
                // A node with no answers and a delay pauses instead of stepping on: it shows one
                // "…" answer, and the client is told the delay. The delay is capped at 10,000 ms,
                // so 25,000 is sent as 10,000.
                if (node.NodeType != NodeType.Action && !hasAnswers && node.AutoAdvance != null && node.AutoAdvanceDelayMs > 0)
                {
                    conversation.NodeId = node.NodeId;
                    conversation.LastMs = NowMs();
                    conversation.AutoNext = node.AutoAdvance;
                    conversation.AutoMs = (uint)Math.Min(10000, node.AutoAdvanceDelayMs);
                    conversation.Offered = new List<DialogueOptionView>
                    {
                        new DialogueOptionView { OptionId = "alive_next", Label = "…", Enabled = true, Reason = string.Empty },
                    };
                    return new DialogueStep(View(conversation, 0), null);
                }
                // Action nodes, and answerless nodes with an undelayed auto-advance, pass straight
                // on. An action node with no AutoAdvance makes next null and ends the walk.
                if (node.NodeType == NodeType.Action || !hasAnswers && node.AutoAdvance != null)
                {
                    next = node.AutoAdvance;
                    continue;
                }

                // Set before the WhenNoAnswers check, because Offer reads NodeId to build each
                // answer's condition context.
                conversation.NodeId = node.NodeId;
                DialogueNode menu = conversation.MenuOf(node);
                // Only the tree's answers are counted here; stock lines and server answers are
                // not.
                if (menu.WhenNoAnswers != null &&
                    !conversation.AnswersOf(node).Any(o => Offer(o, conversation, menu.NodeId)?.Enabled ?? false))
                {
                    next = menu.WhenNoAnswers;
                    continue;
                }
                conversation.LastMs = NowMs();
                conversation.AutoNext = null;
                conversation.AutoMs = 0;
                // Greeted is set after Options, so the first menu shown becomes the hub.
                conversation.Offered = Options(node, conversation);
                conversation.Greeted = true;
                return new DialogueStep(View(conversation, 0), null);
            }

            _open.Remove(conversation.Id);
            // Recorded at severity 1, which sets it apart from a normal end.
            Record(conversation, "dialogue.end", "no_node", correlationId, 1);
            return Closed(conversation, DialogueEnd.Completed, string.Empty);
        }

        /// <summary>The answers offered at a node: the server's own first and last, the tree's between, twelve at most.</summary>
        private List<DialogueOptionView> Options(DialogueNode node, Conversation conversation)
        {
            // The first menu ever shown sets the hub and the node whose answers it shows.
            if (!conversation.Greeted)
            {
                conversation.Hub = node.NodeId;
                conversation.HubSource = conversation.MenuOf(node).NodeId;
            }
            DialogueNode menu = conversation.MenuOf(node);
            // Compared by menu source, so any node that borrows the hub's answers counts as the
            // hub too.
            bool atHub = string.Equals(menu.NodeId, conversation.HubSource, StringComparison.Ordinal);
            // Stock lines are built once per conversation, from its quests and the hub's node id;
            // later shows reuse them.
            if (atHub && conversation.Lines == null)
            {
                conversation.Add(StockConversation.Lines(conversation.Quests, node.NodeId));
            }

            var authored = new List<DialogueOptionView>();
            // Authored answers are sorted by Order; those Offer hides are left out.
            foreach (DialogueOption option in conversation.AnswersOf(node).OrderBy(o => o.Order))
            {
                DialogueOptionView view = Offer(option, conversation, menu.NodeId);
                if (view != null)
                {
                    authored.Add(view);
                }
            }

            var first = new List<DialogueOptionView>();
            var last = new List<DialogueOptionView>();
            if (atHub)
            {
                // Offered only when parcels wait; the count is added from two up, e.g. "(3)".
                int waiting = conversation.Mailbox ? MailWaiting?.Invoke(conversation.PlatformId) ?? 0 : 0;
                if (waiting > 0)
                {
                    first.Add(new DialogueOptionView
                    {
                        OptionId = MailOption,
                        Label = "I think you have something for me." +
                                (waiting > 1 ? " (" + waiting.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty),
                        Enabled = true, Reason = string.Empty,
                    });
                }
                if (Deliveries != null)
                {
                    // Recomputed each time the hub is shown and capped at six; the deliver index
                    // refers to positions in this list.
                    conversation.Deliveries = Deliveries(conversation.PlatformId, conversation.NpcId).Take(6).ToList();
                    for (int i = 0; i < conversation.Deliveries.Count; i++)
                    {
                        DeliveryOffer delivery = conversation.Deliveries[i];
                        first.Add(new DialogueOptionView
                        {
                            OptionId = DeliverPrefix + i.ToString(CultureInfo.InvariantCulture),
                            Label = "Here: [[" + delivery.Item + "]] ×" + delivery.Count.ToString(CultureInfo.InvariantCulture) +
                                    " (" + delivery.QuestTitle + ")",
                            Enabled = true, Reason = string.Empty,
                        });
                    }
                }
                // Stock lines come first after mail and deliveries; a done line's label is
                // replaced by its turn-in Ask when it has one.
                foreach (DialogueOption stock in conversation.Lines.Options)
                {
                    DialogueOptionView view = Offer(stock, conversation);
                    if (view == null) continue;
                    string ask = stock.OptionId.StartsWith("alive_done_", StringComparison.Ordinal)
                        ? TurnInTalkOf(conversation, stock)?.Ask ?? string.Empty
                        : string.Empty;
                    first.Add(ask.Length == 0 ? view : new DialogueOptionView
                    {
                        OptionId = view.OptionId,
                        Label = Fill(conversation, ask, stock.Effects),
                        Enabled = view.Enabled,
                        Reason = view.Reason,
                    });
                }
                // Jobs, bank, shop and farewell go at the end, in that order.
                if (conversation.Board)
                {
                    last.Add(new DialogueOptionView { OptionId = JobsOption, Label = JobsLine, Enabled = true, Reason = string.Empty });
                }
                if (conversation.Banker)
                {
                    last.Add(new DialogueOptionView { OptionId = BankOption, Label = "I'd like to see my purse.", Enabled = true, Reason = string.Empty });
                }
                if (conversation.AutoShop != null)
                {
                    bool shut = ShopShut?.Invoke(conversation.AutoShop) ?? false;
                    last.Add(new DialogueOptionView
                    {
                        OptionId = ShopOption, Label = ShopWords(conversation, conversation.AutoShop, shut),
                        Enabled = true, Reason = string.Empty,
                    });
                }
                if (conversation.Stock)
                {
                    last.Add(Offer(conversation.Farewell, conversation));
                }
            }

            // Authored answers fill the room left. Example: 3 first and 2 last leave 7. With 6
            // deliveries, 5 stock lines and 3 last there is no room, and Take(12) also drops the
            // last two of the end group.
            int room = Math.Max(0, 12 - first.Count - last.Count);
            return first.Concat(authored.Take(room)).Concat(last).Take(12).ToList();
        }

        private string ShopWords(Conversation conversation, string shopId, bool shut)
        {
            // The host's words are expanded with no effects in reach; null or empty gives the
            // stock open or closed words.
            string line = ShopLine?.Invoke(shopId, shut);
            if (!string.IsNullOrEmpty(line))
            {
                return Fill(conversation, line, Array.Empty<Effect>());
            }
            return shut ? ShopClosedLine : ShopOpenLine;
        }

        /// <summary>How an answer is offered, or null when it is not offered at all.</summary>
        private DialogueOptionView Offer(DialogueOption option, Conversation conversation, string owner = null)
        {
            // Owner is null for the server's own answers, so they skip both memory checks.
            if (owner != null && option.Once == AnswerRepeat.OncePerTalk &&
                conversation.ChosenThisTalk.Contains(owner + "/" + option.OptionId))
            {
                return null;
            }
            // A Once answer stays hidden after it has been chosen even once, in any conversation
            // in this tree.
            if (owner != null && option.Once == AnswerRepeat.Once &&
                _store.Counter(conversation.PlatformId, StoryMemory.Chose(conversation.Tree.Envelope.Id.ToString(), owner, option.OptionId)) > 0)
            {
                return null;
            }

            // A locked hint wins over every other check: the answer is shown disabled, with the
            // hint as its reason.
            string questId = QuestAbout(option);
            string locked = questId == null ? null : QuestLockedHint?.Invoke(conversation.PlatformId, questId);
            if (locked != null)
            {
                return new DialogueOptionView { OptionId = option.OptionId, Label = option.Text, Enabled = false, Reason = locked };
            }
            // An answer that starts or offers a quest the player cannot take is hidden.
            if (OffersUnavailableQuest(option, conversation.PlatformId))
            {
                return null;
            }

            // The context id is tree/current node/option, which is why Walk sets NodeId before
            // asking.
            ConditionResult met = _conditions.Evaluate(option.Conditions, conversation.PlatformId,
                conversation.Tree.Envelope.Id + "/" + conversation.NodeId + "/" + option.OptionId, conversation.Scope);
            // A failed condition hides the answer only when it is flagged to; otherwise it is
            // shown disabled.
            if (!met.Met && option.HiddenWhenUnavailable)
            {
                return null;
            }

            // An answer opening a shut shop keeps its enabled state but is relabelled with the
            // shop's closed words.
            string shutShop = option.Effects
                .Where(e => string.Equals(e.Type, "open_shop", StringComparison.Ordinal))
                .Select(e => e.Args.TryGetValue("shop", out object shop) && shop is AliveId id ? id.ToString() : null)
                .FirstOrDefault(s => s != null && (ShopShut?.Invoke(s) ?? false));
            return new DialogueOptionView
            {
                OptionId = option.OptionId,
                Label = shutShop != null ? ShopWords(conversation, shutShop, true) : Fill(conversation, option.Text, option.Effects),
                Enabled = met.Met,
                Reason = met.Met ? string.Empty : Fill(conversation, option.UnavailableText ?? met.Reason, option.Effects),
            };
        }

        /// <summary>The quests an NPC offers or takes in through the stock lines, where the tree does not already do it.</summary>
        private static List<StockQuest> StockQuests(NpcDefinition npc, DialogueTree tree,
            IReadOnlyDictionary<AliveId, LoadedDefinition> published)
        {
            // Every effect in the tree, on entering nodes and on answers, is gathered once for the
            // checks below.
            List<Effect> effects = tree.Nodes
                .SelectMany(n => n.OnEnter.Concat(n.Options.SelectMany(o => o.Effects)))
                .ToList();
            // True when any gathered effect of either type names the quest. complete_quest is
            // passed twice because only one type applies.
            Func<AliveId, string, string, bool> inTree = (quest, type, other) => effects.Any(e =>
                (string.Equals(e.Type, type, StringComparison.Ordinal) || string.Equals(e.Type, other, StringComparison.Ordinal)) &&
                e.Args.TryGetValue("quest", out object value) && value is AliveId id && id == quest);
            AliveId npcId = npc.Envelope.Id;

            var stock = new List<StockQuest>();
            var seen = new HashSet<AliveId>();
            // Quests with an ending turned in to this NPC, listed or not; evaluated lazily in the
            // loop below.
            IEnumerable<AliveId> endingHere = published.Values
                .Select(l => l.Definition)
                .OfType<QuestDefinition>()
                .Where(q => q.Endings.Any(e => e.TurnInNpc.HasValue && e.TurnInNpc.Value == npcId))
                .Select(q => q.Envelope.Id);

            // Order: offered, then turned in, then ending here. Duplicates and quests not
            // published are skipped.
            foreach (AliveId questId in npc.QuestsOffered.Concat(npc.QuestsTurnedIn).Concat(endingHere))
            {
                LoadedDefinition loaded;
                if (!seen.Add(questId) || !published.TryGetValue(questId, out loaded)) continue;
                var quest = loaded.Definition as QuestDefinition;
                if (quest == null) continue;

                List<AliveId> turnInNpcs = quest.Endings
                    .Where(e => e.TurnInNpc.HasValue)
                    .Select(e => e.TurnInNpc.Value)
                    .Distinct()
                    .ToList();
                List<string> endings = quest.Endings
                    .Where(e => e.TurnInNpc.HasValue && e.TurnInNpc.Value == npcId)
                    .Select(e => e.EndingId)
                    .ToList();
                // With no endings, the quest's turn-in NPC or else its giver. With endings, the
                // one NPC when all turn-in endings share them, else null.
                AliveId? turnIn = quest.Endings.Count == 0
                    ? quest.TurnInNpc ?? quest.GiverNpc
                    : turnInNpcs.Count == 1 ? turnInNpcs[0] : (AliveId?)null;
                // With endings, the NPC takes the quest in when one ending names them. Otherwise
                // they take it in when they are its turn-in NPC. When there is none, they take it
                // in when they list the quest at all.
                bool takesHere = quest.Endings.Count > 0
                    ? endings.Count > 0
                    : !turnIn.HasValue
                        ? npc.QuestsTurnedIn.Contains(questId) || npc.QuestsOffered.Contains(questId)
                        : turnIn.Value == npcId;
                // A quest the tree itself starts or completes is left to the tree, so the stock
                // lines do not duplicate it.
                bool gives = npc.QuestsOffered.Contains(questId) && !inTree(questId, "start_quest", "offer_quest");
                bool takes = takesHere && !inTree(questId, "complete_quest", "complete_quest");
                if (!gives && !takes) continue;

                // Example: a quest handed in to another NPC named Mara makes the accepted line
                // "Good. Tell Mara when it is done."
                stock.Add(new StockQuest
                {
                    Quest = questId,
                    Title = quest.Envelope.DisplayName,
                    Pitch = Pitch(quest, published),
                    Accepted = !turnIn.HasValue
                        ? (quest.Endings.Count > 0 ? string.Empty : "Good. Come back to me when it is done.")
                        : turnIn.Value == npcId
                            ? "Good. Come back to me when it is done."
                            : "Good. Tell " + NameOf(turnIn.Value, published) + " when it is done.",
                    Gives = gives,
                    Takes = takes,
                    Endings = endings,
                });
            }
            return stock;
        }

        /// <summary>How a quest is described when it is offered: what it is, its steps, and what it pays.</summary>
        private static string Pitch(QuestDefinition quest, IReadOnlyDictionary<AliveId, LoadedDefinition> published)
        {
            // The description is used unless it is empty or only repeats the name, case aside;
            // then the summary is used.
            string name = quest.Envelope.DisplayName;
            string description = Setting(quest, "description");
            string summary = Setting(quest, "summary");
            var pitch = new StringBuilder(description.Length > 0 && !string.Equals(description, name, StringComparison.OrdinalIgnoreCase)
                ? description : summary);
            // Hidden and empty steps are left out. A quest laid out as a map shows only the steps
            // with nothing before them. Nothing is done yet, so a step's count reads from zero.
            foreach (Objective objective in quest.Objectives.Where(o =>
                !o.HiddenUntilActive && o.Description.Length > 0 && (!quest.ByMap || o.After.Count == 0)))
            {
                // Each step is a "— " line with current set to 0 and required from the objective.
                pitch.Append(pitch.Length > 0 ? "\n" : string.Empty).Append("— ").Append(DialogueText.Fill(objective.Description,
                    new Dictionary<string, string> { ["current"] = "0", ["required"] = Required(objective).ToString(CultureInfo.InvariantCulture) }));
            }

            var pay = new List<string>();
            // A currency that is loaded gives its singular name for 1 and its plural otherwise; an
            // unloaded one falls back to the id's name.
            foreach (var amount in quest.Rewards.Currency)
            {
                LoadedDefinition loaded;
                CurrencyDefinition currency = published.TryGetValue(amount.Key, out loaded)
                    ? loaded.Definition as CurrencyDefinition : null;
                string unit = currency != null
                    ? (amount.Value == 1 ? currency.Envelope.DisplayName : currency.PluralName)
                    : amount.Key.Name ?? string.Empty;
                pay.Add(amount.Value.ToString(CultureInfo.InvariantCulture) + " " + unit);
            }
            foreach (RewardItem item in quest.Rewards.Items)
            {
                pay.Add("[[" + item.Prefab + "]]" + (item.Count > 1 ? " ×" + item.Count.ToString(CultureInfo.InvariantCulture) : string.Empty));
            }
            if (quest.Rewards.ChoiceItems.Count > 0)
            {
                pay.Add("your pick of " + string.Join(", ", quest.Rewards.ChoiceItems.Select(i => "[[" + i.Prefab + "]]")));
            }
            if (pay.Count > 0)
            {
                // Joined as a list in English: one item alone, or "a, b and c" for three.
                string all = pay.Count == 1 ? pay[0] : string.Join(", ", pay.Take(pay.Count - 1)) + " and " + pay[pay.Count - 1];
                pitch.Append(pitch.Length > 0 ? "\n\n" : string.Empty).Append("I can pay ").Append(all).Append('.');
            }
            // Only endings that pay something add this note, after the pay line or as its own
            // paragraph.
            if (quest.Endings.Any(e => e.Rewards.Currency.Count > 0 || e.Rewards.Items.Count > 0 ||
                                       e.Rewards.ChoiceItems.Count > 0 || e.Rewards.Tables.Count > 0))
            {
                pitch.Append(pitch.Length > 0 ? (pay.Count > 0 ? " " : "\n\n") : string.Empty)
                    .Append(pay.Count > 0 ? "More, depending on how it ends." : "What it pays depends on how it ends.");
            }
            return pitch.ToString();
        }

        private static string Setting(QuestDefinition quest, string name)
        {
            object value;
            // Only a string setting counts, trimmed; anything else reads as empty.
            return quest.Settings.TryGetValue(name, out value) && value is string text ? text.Trim() : string.Empty;
        }

        private static string NameOf(AliveId id, IReadOnlyDictionary<AliveId, LoadedDefinition> published)
        {
            LoadedDefinition loaded;
            // A loaded definition with a display name gives that; otherwise the id's name, or the
            // whole id.
            if (published.TryGetValue(id, out loaded) && loaded.Definition.Envelope.DisplayName.Length > 0)
            {
                return loaded.Definition.Envelope.DisplayName;
            }
            return id.Name ?? id.ToString();
        }

        private void Talk(Conversation conversation, string nodeId, string correlationId)
        {
            // first is true only for the first node of this conversation. A throwing callback is
            // logged and the walk goes on.
            bool first = !conversation.TalkedFirst;
            conversation.TalkedFirst = true;
            try
            {
                Talked?.Invoke(conversation.PlatformId, conversation.NpcId, nodeId, first, correlationId);
            }
            catch (Exception e)
            {
                _log.Failure("ALIVE dialogue: counting a talk objective failed.", e);
            }
        }

        private DialogueStep Trade(string platformId, string npcId, string conversationId, string shopId, string correlationId)
        {
            Func<string, string, string, string, string> open = OpenShop;
            // A null from the host counts as opened; text means it could not open and is shown as
            // a NoDialogue end.
            string said = open != null
                ? open(platformId, npcId, shopId, correlationId) ?? string.Empty
                : "They have nothing to sell just now.";
            return Closed(conversationId, said.Length == 0 ? DialogueEnd.Completed : DialogueEnd.NoDialogue, said);
        }

        private DialogueStep Bank(string platformId, string npcId, string conversationId)
        {
            Func<string, string, string> open = OpenBank;
            string said = open != null
                ? open(platformId, npcId) ?? string.Empty
                : "They do not keep purses.";
            return Closed(conversationId, said.Length == 0 ? DialogueEnd.Completed : DialogueEnd.NoDialogue, said);
        }

        /// <summary>Whether the tree opens the shop itself somewhere.</summary>
        private static bool Opens(DialogueTree tree, string shopId)
        {
            // Matches open_shop effects anywhere in the tree, on node entry or on answers, by shop
            // id string.
            return tree.Nodes
                .SelectMany(n => n.OnEnter.Concat(n.Options.SelectMany(o => o.Effects)))
                .Any(e => string.Equals(e.Type, "open_shop", StringComparison.Ordinal) &&
                          e.Args.TryGetValue("shop", out object shop) && shop is AliveId id &&
                          string.Equals(id.ToString(), shopId, StringComparison.Ordinal));
        }

        /// <summary>The quest an answer gives or asks after, or null.</summary>
        private static string QuestAbout(DialogueOption option)
        {
            // The first start or offer effect naming a quest decides.
            foreach (Effect effect in option.Effects)
            {
                if (string.Equals(effect.Type, "start_quest", StringComparison.Ordinal) ||
                    string.Equals(effect.Type, "offer_quest", StringComparison.Ordinal))
                {
                    object quest;
                    if (effect.Args.TryGetValue("quest", out quest) && quest is AliveId id)
                    {
                        return id.ToString();
                    }
                }
            }
            Condition condition = option.Conditions;
            object state, about;
            // Failing that, a condition that is a single quest_state test for "available" (any
            // case) names the quest; tests nested under other nodes do not count.
            if (condition != null && condition.NodeKind == ConditionNodeKind.Test &&
                string.Equals(condition.TestType, "quest_state", StringComparison.Ordinal) &&
                condition.Args.TryGetValue("state", out state) &&
                string.Equals(state as string, "available", StringComparison.OrdinalIgnoreCase) &&
                condition.Args.TryGetValue("quest", out about) && about is AliveId aboutId)
            {
                return aboutId.ToString();
            }
            return null;
        }

        private bool OffersUnavailableQuest(DialogueOption option, string platformId)
        {
            // Without the delegate, no answer is hidden for this reason.
            Func<string, string, bool> available = QuestAvailable;
            if (available == null)
            {
                return false;
            }
            foreach (Effect effect in option.Effects)
            {
                if (string.Equals(effect.Type, "start_quest", StringComparison.Ordinal) ||
                    string.Equals(effect.Type, "offer_quest", StringComparison.Ordinal))
                {
                    object quest;
                    if (effect.Args.TryGetValue("quest", out quest) && quest is AliveId id &&
                        !available(platformId, id.ToString()))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private DialogueNodeView View(Conversation conversation, uint inReplyTo)
        {
            DialogueNode node = conversation.Node(conversation.NodeId);
            // An emote set by an effect wins over the node's portrait and is sent only once, then
            // cleared.
            string emote = conversation.PendingEmote ?? node?.PortraitEmote ?? string.Empty;
            conversation.PendingEmote = null;
            // Effects in reach of the line give Fill a quest to expand quest placeholders against.
            List<Effect> near = node == null
                ? new List<Effect>()
                : node.OnEnter.Concat(conversation.AnswersOf(node).SelectMany(o => o.Effects)).ToList();
            string text = node == null ? string.Empty : LineOf(conversation, node);
            // Carried words replace the first line shown and are then cleared, so later lines use
            // the tree.
            if (conversation.Saying != null)
            {
                text = Fill(conversation, conversation.Saying, near);
                conversation.Saying = null;
            }
            // Speaker, text and emote are clipped to 64, 2048 and 32 for the wire.
            return new DialogueNodeView
            {
                InReplyToSeq = inReplyTo,
                ConversationId = conversation.Id,
                NodeId = conversation.NodeId,
                Speaker = WireText.Clip(Fill(conversation, node?.Speaker ?? conversation.Tree.DefaultSpeaker ?? conversation.NpcName, near), 64),
                Text = WireText.Clip(text, 2048),
                Options = conversation.Offered,
                Emote = WireText.Clip(emote, 32),
                AutoAdvanceMs = conversation.AutoMs,
            };
        }

        /// <summary>The words of a node, picking among its variants.</summary>
        private string LineOf(Conversation conversation, DialogueNode node)
        {
            // The main text is always variant 0; repeated variants are dropped.
            var variants = new List<string> { node.Text };
            foreach (string variant in node.TextVariants)
            {
                if (!variants.Contains(variant, StringComparer.Ordinal))
                {
                    variants.Add(variant);
                }
            }
            int index;
            switch (node.VariantsMode)
            {
                case VariantsMode.Random:
                    // Stable within one conversation. The uint casts keep the modulo non-negative,
                    // and runtimes that randomize string hashing can pick differently after a
                    // restart.
                    index = (int)((uint)StringComparer.Ordinal.GetHashCode(conversation.Id + "/" + node.NodeId) % (uint)variants.Count);
                    break;
                case VariantsMode.Sequence:
                    // Walk has already counted this hearing, so the first hearing gives index 0,
                    // the second 1, and later hearings stay on the last variant.
                    long heard = _store.Counter(conversation.PlatformId,
                        StoryMemory.Heard(conversation.Tree.Envelope.Id.ToString(), node.NodeId));
                    index = (int)Math.Min(Math.Max(0L, heard - 1), variants.Count - 1);
                    break;
                default:
                    // By earlier visits: with two variants, visits 0, 1 and 2 give variants 0, 1
                    // and 0.
                    index = (int)(Math.Max(0L, conversation.Visits) % variants.Count);
                    break;
            }
            return Fill(conversation, variants[index],
                node.OnEnter.Concat(conversation.AnswersOf(node).SelectMany(o => o.Effects)).ToList());
        }

        /// <summary>Expand a line's placeholders for this conversation.</summary>
        private string Fill(Conversation conversation, string text, IReadOnlyList<Effect> near)
        {
            // Text without placeholders is returned as is, with null as empty, and nothing is
            // looked up.
            if (!DialogueText.HasPlaceholders(text))
            {
                return text ?? string.Empty;
            }
            var values = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["npc.display_name"] = conversation.NpcName,
                ["npc.subtitle"] = conversation.Subtitle,
            };
            // player.name and currency.symbol are set only when the host gives a non-empty value.
            string playerName = PlayerName?.Invoke(conversation.PlatformId);
            if (!string.IsNullOrEmpty(playerName))
            {
                values["player.name"] = playerName;
            }
            PovBuild pov = PovBuild?.Invoke(conversation.PlatformId);
            values["pov.path"] = pov == null ? string.Empty : PovTerms.PathTitle(pov.Path);
            values["pov.level"] = pov == null ? string.Empty : pov.Level.ToString(CultureInfo.InvariantCulture);
            string symbol = CurrencySymbol?.Invoke();
            if (!string.IsNullOrEmpty(symbol))
            {
                values["currency.symbol"] = symbol;
            }
            // Reputation and place are looked up only when the text names either word, case aside.
            if (text.Contains("reputation", StringComparison.OrdinalIgnoreCase) || text.Contains("place", StringComparison.OrdinalIgnoreCase))
            {
                values["reputation"] = _store.Relationship(conversation.PlatformId, conversation.NpcId).ToString(CultureInfo.InvariantCulture);
                (string, int)? standing = StandsIn?.Invoke(conversation.PlatformId);
                values["place"] = standing.HasValue ? standing.Value.Item1 : string.Empty;
                values["placereputation"] = standing.HasValue ? standing.Value.Item2.ToString(CultureInfo.InvariantCulture) : string.Empty;
            }

            HandInContext handIn = conversation.HandIn;
            QuestInstanceRecord instance = handIn == null ? null : _store.QuestInstance(handIn.InstanceId);
            if (handIn != null)
            {
                values["handed"] = handIn.Arrived.ToString(CultureInfo.InvariantCulture);
                if (handIn.Item.Length > 0)
                {
                    values["item"] = "[[" + handIn.Item + "]]";
                }
            }

            AliveId parsed;
            string parseError;
            // The quest is taken from the hand-in's instance first, then from the first effect in
            // reach naming one, then from the conversation's first stock quest.
            AliveId? questId = instance != null && AliveId.TryParse(instance.QuestId, out parsed, out parseError)
                ? parsed
                : near.Select(e => e.Args.TryGetValue("quest", out object found) && found is AliveId id ? id : (AliveId?)null)
                      .FirstOrDefault(q => q.HasValue)
                  ?? conversation.Quests.Select(q => (AliveId?)q.Quest).FirstOrDefault();
            PackLoadResult current = _content.Current;
            QuestDefinition quest = questId.HasValue && current != null
                ? JobViews.ForJob(_catalog.Find(questId.Value), instance)
                : null;
            if (quest != null)
            {
                values["quest.display_name"] = quest.Envelope.DisplayName;
                // Progress comes from the hand-in's instance, else from the player's open instance
                // of that quest.
                QuestInstanceRecord record = instance ?? _store.OpenQuestInstance(conversation.PlatformId, questId.Value.ToString());
                // Without a hand-in, the first revealed step not done, else the last step. With
                // one, the step being handed in.
                ObjectiveProgress progress = record == null
                    ? null
                    : handIn == null
                        ? record.Objectives.FirstOrDefault(o => o.Revealed && !o.IsDone) ??
                          (record.Objectives.Count > 0 ? record.Objectives[record.Objectives.Count - 1] : null)
                        : record.Objectives.FirstOrDefault(o => string.Equals(o.ObjectiveId, handIn.ObjectiveId, StringComparison.Ordinal));
                if (progress != null)
                {
                    // Current is capped at required and left cannot go below zero; 7 of 5 reads as
                    // current 5, left 0.
                    values["current"] = Math.Min(progress.Current, progress.Required).ToString(CultureInfo.InvariantCulture);
                    values["required"] = progress.Required.ToString(CultureInfo.InvariantCulture);
                    values["left"] = Math.Max(0L, progress.Required - progress.Current).ToString(CultureInfo.InvariantCulture);
                }
            }

            StoryWords words = Words;
            string who = conversation.PlatformId;
            return words != null
                ? DialogueText.Fill(text, values, (kind, name) => words.Lookup(kind, name, who))
                : DialogueText.Fill(text, values);
        }

        /// <summary>Run a node's or an answer's effects: quest, shop and emote ones here, the rest through the effect runner.</summary>
        private void Run(IReadOnlyList<Effect> effects, Conversation conversation, string correlationId)
        {
            // Quest, shop and emote effects are handled here in order. Everything else, teleport
            // included, goes to the runner as one batch.
            var rest = new List<Effect>();
            foreach (Effect effect in effects)
            {
                switch (effect.Type)
                {
                    case "start_quest":
                    case "offer_quest":
                        StartQuest(effect, conversation, correlationId, effect.Type == "start_quest");
                        break;
                    case "complete_quest":
                        CompleteQuest(effect, conversation, correlationId);
                        break;
                    case "open_shop":
                        if (effect.Args.TryGetValue("shop", out object shop) && shop is AliveId shopId)
                        {
                            conversation.PendingShop = shopId.ToString();
                        }
                        break;
                    case "play_emote":
                        if (effect.Args.TryGetValue("emote", out object emote) && emote is string emoteName)
                        {
                            conversation.PendingEmote = emoteName;
                        }
                        break;
                    default:
                        if (string.Equals(effect.Type, "teleport", StringComparison.Ordinal))
                        {
                            conversation.Moved = true;
                        }
                        rest.Add(effect);
                        break;
                }
            }
            if (rest.Count == 0)
            {
                return;
            }

            // Any take_item turns the whole batch into an ask; the remaining effects run only once
            // the items are handed over.
            List<Effect> takes = rest.Where(e => string.Equals(e.Type, "take_item", StringComparison.Ordinal)).ToList();
            if (takes.Count > 0)
            {
                rest = rest.Where(e => !string.Equals(e.Type, "take_item", StringComparison.Ordinal)).ToList();
                AskFor(takes, rest, conversation, correlationId);
                return;
            }

            EffectRunner runner = Effects;
            if (runner == null)
            {
                _log.Warning("ALIVE dialogue: " + conversation.NpcId + " uses effects this server does not run: " +
                             string.Join(", ", rest.Select(e => e.Type)) + ".");
                return;
            }
            // Steps makes each run's key unique within a conversation and correlation; it is
            // raised after the run, whatever the outcome.
            EffectOutcome outcome = runner.Run(rest, new EffectContext
            {
                PlatformId = conversation.PlatformId,
                Key = "dlg|" + conversation.Id + "|" + correlationId + "|" + conversation.Steps.ToString(CultureInfo.InvariantCulture),
                NpcId = conversation.NpcId,
                Label = conversation.NpcName,
                Correlation = correlationId,
            });
            conversation.Steps++;
            if (!outcome.Ran)
            {
                _log.Info("ALIVE dialogue: " + conversation.PlatformId + " — " + conversation.NpcId + "'s effects did not run: " + outcome.Refusal);
            }
        }

        /// <summary>Ask the player for the items the effects take; the rest run once they are handed over.</summary>
        private void AskFor(List<Effect> takes, List<Effect> then, Conversation conversation, string correlationId)
        {
            Func<string, string, IReadOnlyDictionary<string, int>, string, Func<bool>, string> ask = AskItems;
            if (ask == null)
            {
                // Without the delegate, the refusal is stored and closes the conversation.
                conversation.ItemsAsked = "They cannot take anything from you just now.";
                return;
            }
            var items = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Effect take in takes)
            {
                // A missing prefab is skipped; a missing or non-long count is 1. Counts per prefab
                // are summed and capped at 9999.
                string prefab = take.Args.TryGetValue("prefab", out object named) ? named as string ?? string.Empty : string.Empty;
                long count = take.Args.TryGetValue("count", out object counted) && counted is long number ? number : 1L;
                if (prefab.Length == 0) continue;
                int already;
                items.TryGetValue(prefab, out already);
                items[prefab] = (int)Math.Min(9999L, already + count);
            }

            // The key is taken now, so the deferred run still uses this step's number.
            string key = "dlg|" + conversation.Id + "|" + correlationId + "|" + conversation.Steps.ToString(CultureInfo.InvariantCulture);
            conversation.Steps++;
            string platformId = conversation.PlatformId;
            string npcId = conversation.NpcId;
            string npcName = conversation.NpcName;
            // The callback runs when the player hands the items over; it records the hand-over and
            // runs the held effects. The delegate's return value is stored and closes the
            // conversation.
            conversation.ItemsAsked = ask(platformId, npcId, items, "For " + npcName, () =>
            {
                Record(conversation, "dialogue.items_taken",
                    string.Join(", ", items.Select(i => i.Key + " x" + i.Value.ToString(CultureInfo.InvariantCulture))), correlationId);
                if (then.Count > 0 && Effects != null)
                {
                    Effects.Run(then, new EffectContext
                    {
                        PlatformId = platformId, Key = key, NpcId = npcId, Label = npcName, Correlation = correlationId,
                    });
                }
                return true;
            });
        }

        private void StartQuest(Effect effect, Conversation conversation, string correlationId, bool active)
        {
            object value;
            if (!effect.Args.TryGetValue("quest", out value) || !(value is AliveId questId))
            {
                return;
            }
            // Only published quests can be given; others are logged.
            QuestDefinition quest = _catalog.Published(questId);
            if (quest == null)
            {
                _log.Warning("ALIVE dialogue: " + conversation.NpcId + " offers " + questId + ", which is not loaded.");
                return;
            }

            QuestLifecycle lifecycle = Lifecycle;
            if (lifecycle != null)
            {
                // With a lifecycle, it alone decides. An already open quest is not logged as a
                // failure.
                QuestResult taken = lifecycle.Take(conversation.PlatformId, questId.ToString(), active, correlationId);
                if (!taken.Ok && taken.Outcome != QuestOutcome.AlreadyOpen)
                {
                    _log.Info("ALIVE dialogue: " + conversation.PlatformId + " was not given " + questId + " (" + taken.Outcome + "): " + taken.Detail + ".");
                }
                return;
            }

            if (QuestAvailable != null && !QuestAvailable(conversation.PlatformId, questId.ToString()))
            {
                _log.Info("ALIVE dialogue: " + conversation.PlatformId + " cannot take " + questId + " now, so " + conversation.NpcId + " did not give it.");
                return;
            }

            // Each step is recorded with its position and required count, hidden steps unrevealed.
            var offer = new QuestOffer
            {
                PlatformId = conversation.PlatformId,
                QuestId = questId.ToString(),
                DefinitionVersion = quest.Envelope.ContentVersion,
                Objectives = quest.Objectives.Select((o, i) => new ObjectiveProgress
                {
                    ObjectiveId = o.ObjectiveId,
                    Required = Required(o),
                    Optional = o.Optional,
                    OrderIndex = i,
                    Revealed = !o.HiddenUntilActive,
                }).ToList(),
                HasTurnInNpc = quest.TurnInNpc.HasValue,
            };
            // start_quest starts the quest; offer_quest only offers it.
            QuestResult result = active ? _quests.Start(offer, correlationId) : _quests.Offer(offer, correlationId);
            if (!result.Ok && result.Outcome != QuestOutcome.AlreadyOpen)
            {
                _log.Info("ALIVE dialogue: " + conversation.PlatformId + " was not given " + questId + " (" + result.Outcome + "): " + result.Detail + ".");
            }
        }

        private void CompleteQuest(Effect effect, Conversation conversation, string correlationId)
        {
            object value;
            if (!effect.Args.TryGetValue("quest", out value) || !(value is AliveId questId))
            {
                return;
            }
            // Only the first ready instance of the quest is turned in.
            IReadOnlyList<QuestInstanceRecord> ready = _store.SearchQuestInstances(new QuestInstanceQuery
            {
                PlatformId = conversation.PlatformId,
                QuestId = questId.ToString(),
                States = new[] { QuestState.ReadyToTurnIn },
                Limit = 1,
            });
            if (ready.Count == 0)
            {
                _log.Info("ALIVE dialogue: " + conversation.PlatformId + " has nothing to turn in for " + questId + ".");
                return;
            }

            QuestInstanceRecord instance = ready[0];
            QuestDefinition quest = JobViews.ForJob(_catalog.Find(questId), instance);
            if (quest != null)
            {
                AliveId? handInNpc = QuestFlow.HandInNpc(quest, instance);
                // A quest handed in elsewhere is refused here and logged.
                if (handInNpc.HasValue && !string.Equals(handInNpc.Value.ToString(), conversation.NpcId, StringComparison.Ordinal))
                {
                    _log.Warning("ALIVE dialogue: " + conversation.NpcId + " tried to take in " + questId + ", which is handed in to " + handInNpc.Value + ".");
                    return;
                }
                IReadOnlyList<RewardItem> choices = QuestFlow.RewardsOf(quest, instance).ChoiceItems;
                // Reward items to pick, with no pick recorded, defer the turn-in: the choice is
                // stored, and Chose turns it in.
                if (choices.Count > 0 && !_store.RewardChoice(instance.InstanceId).HasValue)
                {
                    conversation.Choice = new PendingChoice(instance.InstanceId, questId.ToString(), quest.Envelope.DisplayName, choices);
                    return;
                }
            }

            // The key is built from the instance id, so every turn-in attempt for one instance
            // uses the same key.
            QuestResult result = _quests.TurnIn(instance.InstanceId,
                "dlg-" + instance.InstanceId.ToString(CultureInfo.InvariantCulture), correlationId);
            if (!result.Ok)
            {
                _log.Info("ALIVE dialogue: " + questId + " was not turned in (" + result.Outcome + "): " + result.Detail + ".");
            }
        }

        /// <summary>The turn-in talk for the quest an answer completes: the ending's, else the job's, else the quest's own.</summary>
        private TurnInTalk TurnInTalkOf(Conversation conversation, DialogueOption option)
        {
            // Only the first complete_quest effect of the answer is looked at.
            Effect complete = option.Effects.FirstOrDefault(e => string.Equals(e.Type, "complete_quest", StringComparison.Ordinal));
            object value;
            if (complete == null || !complete.Args.TryGetValue("quest", out value) || !(value is AliveId questId))
            {
                return null;
            }
            QuestDefinition quest = _catalog.Find(questId);
            if (quest == null)
            {
                return null;
            }
            IReadOnlyList<QuestInstanceRecord> ready = _store.SearchQuestInstances(new QuestInstanceQuery
            {
                PlatformId = conversation.PlatformId,
                QuestId = questId.ToString(),
                States = new[] { QuestState.ReadyToTurnIn },
                Limit = 1,
            });
            QuestEnding ending = ready.Count == 0 ? null : QuestFlow.EndingOf(quest, ready[0]);
            TurnInTalk jobTalk = ready.Count == 0 || ready[0].Job == null ? null : JobTalk?.Invoke(ready[0]);
            // The ready instance's ending talk wins, then a job's talk, then the quest's.
            return ending?.TurnInTalk ?? jobTalk ?? quest.TurnInTalk;
        }

        private DialogueStep ReplyStep(Conversation conversation, TalkReply reply, string correlationId)
        {
            // A reply naming a conversation ends this one and opens that tree as a new
            // conversation, with its own id and no hand-in context.
            if (reply.Conversation.HasValue)
            {
                AliveId treeId = reply.Conversation.Value;
                PackLoadResult current = _content.Current;
                LoadedDefinition loaded;
                DialogueTree tree;
                if (current != null && current.Published.TryGetValue(treeId, out loaded) &&
                    (tree = loaded.Definition as DialogueTree) != null)
                {
                    _open.Remove(conversation.Id);
                    Record(conversation, "dialogue.end", "turn_in_talk", correlationId);
                    return OpenWith(conversation.PlatformId, conversation.NpcId, correlationId, tree, reply.Line, null, null);
                }
                _log.Warning("ALIVE dialogue: a quest's hand-in goes on into " + treeId + ", which is not loaded; the usual thanks were said.");
                // When the tree is not loaded, the walk goes to the alive_thanks node of this
                // conversation; if that node is missing, Walk logs and closes.
                return Walk(conversation, "alive_thanks", correlationId);
            }
            _open.Remove(conversation.Id);
            Record(conversation, "dialogue.end", "turn_in_talk", correlationId);
            return Closed(conversation, DialogueEnd.Completed, Fill(conversation, reply.Say, Array.Empty<Effect>()));
        }

        /// <summary>Offer the reward items of a quest being turned in, one to pick.</summary>
        private DialogueStep ChoiceStep(Conversation conversation)
        {
            PendingChoice choice = conversation.Choice;
            // Set so the next answer matches the node check in Choose and is routed to Chose.
            conversation.NodeId = ChoiceNode;
            conversation.LastMs = NowMs();
            conversation.Offered = choice.Items.Select((item, i) => new DialogueOptionView
            {
                OptionId = ChoicePrefix + i.ToString(CultureInfo.InvariantCulture),
                Label = "[[" + item.Prefab + "]]" + (item.Count > 1 ? " ×" + item.Count.ToString(CultureInfo.InvariantCulture) : string.Empty),
                Enabled = true,
                Reason = string.Empty,
            }).Take(12).ToList();
            return new DialogueStep(new DialogueNodeView
            {
                ConversationId = conversation.Id,
                NodeId = ChoiceNode,
                Speaker = conversation.Tree.DefaultSpeaker ?? conversation.NpcName,
                Text = "For " + choice.QuestName + ", take your pick:",
                Options = conversation.Offered,
            }, null);
        }

        private DialogueStep Chose(Conversation conversation, string optionId, string correlationId)
        {
            PendingChoice choice = conversation.Choice;
            // Cleared first, so a bad pick ends the conversation without leaving the choice
            // pending.
            conversation.Choice = null;
            string pick = optionId.StartsWith(ChoicePrefix, StringComparison.Ordinal)
                ? optionId.Substring(ChoicePrefix.Length) : string.Empty;
            int index;
            if (!int.TryParse(pick, NumberStyles.None, CultureInfo.InvariantCulture, out index) ||
                index < 0 || index >= choice.Items.Count)
            {
                _open.Remove(conversation.Id);
                return Closed(conversation, DialogueEnd.NoDialogue, "That is not something you can say.");
            }

            Record(conversation, "dialogue.choice", ChoiceNode + "/" + optionId, correlationId);
            // The pick is stored before the turn-in, so TurnIn finds it.
            _store.SetRewardChoice(choice.InstanceId, conversation.PlatformId, index, NowMs());
            QuestResult result = _quests.TurnIn(choice.InstanceId,
                "dlg-" + choice.InstanceId.ToString(CultureInfo.InvariantCulture), correlationId);
            if (!result.Ok)
            {
                _log.Info("ALIVE dialogue: " + choice.QuestId + " was not turned in (" + result.Outcome + "): " + result.Detail + ".");
            }
            // A turn-in reply wins over the answer's Goto saved with the choice.
            if (choice.Reply != null)
            {
                return ReplyStep(conversation, choice.Reply, correlationId);
            }
            if (choice.Then == null)
            {
                _open.Remove(conversation.Id);
                Record(conversation, "dialogue.end", "chosen", correlationId);
                return Closed(conversation, DialogueEnd.Completed, string.Empty);
            }
            return Walk(conversation, choice.Then, correlationId);
        }

        private static long Required(Objective objective)
        {
            return ObjectiveSupport.Required(objective);
        }

        /// <summary>
        /// Used before a conversation exists too, with an empty id; null text becomes empty.
        /// </summary>
        private static DialogueStep Closed(string conversationId, byte reason, string text, string speaker = "")
        {
            return new DialogueStep(null, new DialogueEnd
            {
                ConversationId = conversationId,
                Reason = reason,
                Text = text ?? string.Empty,
                Speaker = WireText.Clip(speaker ?? string.Empty, 64),
            });
        }

        private DialogueStep Closed(Conversation conversation, byte reason, string text, DialogueNode node = null)
        {
            // The speaker comes from the given node, else the current one.
            return Closed(conversation.Id, reason, text, Voice(conversation, node ?? conversation.Node(conversation.NodeId)));
        }

        private string Voice(Conversation conversation, DialogueNode node)
        {
            return Fill(conversation, node?.Speaker ?? conversation.Tree.DefaultSpeaker ?? conversation.NpcName, Array.Empty<Effect>());
        }

        private void Record(Conversation conversation, string eventName, string subject, string correlationId, int severity = 0)
        {
            // A failed write is logged and swallowed, so recording never stops a conversation.
            try
            {
                _store.AppendActivity(new ActivityEntry
                {
                    AtUnixMs = NowMs(),
                    PlatformId = conversation.PlatformId,
                    Category = ActivityCategory.Dialogue,
                    Event = eventName,
                    SubjectId = conversation.NpcId,
                    SubjectSub = subject,
                    Detail = conversation.Id,
                    Correlation = correlationId ?? string.Empty,
                    Severity = severity,
                });
            }
            catch (Exception e)
            {
                _log.Failure("ALIVE dialogue: an event could not be recorded in the activity log.", e);
            }
        }

        private long NowMs()
        {
            // The clock's value is treated as UTC whatever its Kind, so a clock returning local
            // time would shift every timestamp.
            return new DateTimeOffset(DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        }

        /// <summary>A quest turn-in waiting for the player to pick a reward item.</summary>
        private sealed class PendingChoice
        {
            /// <summary>
            /// Holds a turn-in deferred by CompleteQuest until the player picks one of the items.
            /// </summary>
            internal PendingChoice(long instanceId, string questId, string questName, IReadOnlyList<RewardItem> items)
            {
                InstanceId = instanceId; QuestId = questId; QuestName = questName; Items = items;
            }

            internal long InstanceId { get; }
            internal string QuestId { get; }
            internal string QuestName { get; }
            internal IReadOnlyList<RewardItem> Items { get; }
            /// <summary>Where the conversation goes once the pick is made.</summary>
            internal string Then { get; set; }
            internal TalkReply Reply { get; set; }
        }

        /// <summary>
        /// One conversation with one player. Holds only what has to survive between
        /// answers; everything else is re-read from the tree.
        /// </summary>
        private sealed class Conversation
        {
            /// <summary>
            /// The tree's nodes by id; _added holds stock nodes whose ids the tree does not use.
            /// </summary>
            private readonly Dictionary<string, DialogueNode> _nodes;
            private readonly Dictionary<string, DialogueNode> _added = new Dictionary<string, DialogueNode>(StringComparer.Ordinal);

            public Conversation(string id, string platformId, string npcId, DialogueTree tree,
                string npcName, long nowMs)
            {
                Id = id;
                PlatformId = platformId;
                NpcId = npcId;
                Tree = tree;
                NpcName = npcName;
                LastMs = nowMs;
                NodeId = tree.RootNode;
                // Seconds from the tree, else 120, as ms: 0 gives 120,000.
                TimeoutMs = checked((tree.SessionTimeoutSeconds > 0 ? tree.SessionTimeoutSeconds
                    : DefaultTimeoutSeconds) * 1000L);
                // ToDictionary throws on duplicate node ids, so such a tree cannot be opened.
                _nodes = tree.Nodes.ToDictionary(n => n.NodeId, StringComparer.Ordinal);
            }

            public string Subtitle { get; set; } = string.Empty;

            /// <summary>Deliveries currently on offer for the speaking NPC, recomputed with the option list and answered by index.</summary>
            public List<DeliveryOffer> Deliveries { get; set; } = new List<DeliveryOffer>();

            public string Id { get; }
            public string PlatformId { get; }
            public string NpcId { get; }
            public string NpcName { get; }
            public DialogueTree Tree { get; }
            public string NodeId { get; set; }
            public long LastMs { get; set; }
            public long TimeoutMs { get; }
            /// <summary>The options the player was last offered. An answer is accepted only against these.</summary>
            public List<DialogueOptionView> Offered { get; set; } = new List<DialogueOptionView>();
            public IReadOnlyList<StockQuest> Quests { get; set; } = Array.Empty<StockQuest>();
            /// <summary>The node the player was first shown answers at.</summary>
            public string Hub { get; set; } = string.Empty;
            /// <summary>The node whose answers the hub shows.</summary>
            public string HubSource { get; set; } = string.Empty;
            public DialogueOption Farewell { get; set; } = StockConversation.Farewell();

            public bool Mailbox { get; set; }
            public string AutoShop { get; set; }
            public bool Banker { get; set; }
            public bool Board { get; set; }
            /// <summary>A shop an effect asked to open, opened once the answer has run.</summary>
            public string PendingShop { get; set; }
            public PendingChoice Choice { get; set; }

            public bool Greeted { get; set; }
            public bool TalkedFirst { get; set; }

            /// <summary>Times the player had spoken with the NPC before this conversation began.</summary>
            public long Visits { get; set; }

            /// <summary>How many effect runs this conversation has made; part of their keys.</summary>
            public int Steps { get; set; }

            /// <summary>The emote a line asked its NPC to play, to be sent with it.</summary>
            public string PendingEmote { get; set; }

            public string AutoNext { get; set; }
            public uint AutoMs { get; set; }
            /// <summary>Whether an effect moved the player.</summary>
            public bool Moved { get; set; }
            /// <summary>What asking for items said; the conversation closes on it.</summary>
            public string ItemsAsked { get; set; }

            /// <summary>Whether the conversation is the stock one, which offers a farewell of its own.</summary>
            public bool Stock { get; set; }

            public StockLines Lines { get; private set; }

            /// <summary>Set when a quest's hand-in opened this conversation.</summary>
            public HandInContext HandIn { get; set; }

            /// <summary>Words to say instead of the first line's. Null once said.</summary>
            public string Saying { get; set; }

            /// <summary>
            /// Tree nodes are looked up first, then stock ones; a null id is looked up as empty.
            /// </summary>
            public DialogueNode Node(string nodeId)
            {
                DialogueNode found;
                if (!_nodes.TryGetValue(nodeId ?? string.Empty, out found) &&
                    (!_added.TryGetValue(nodeId ?? string.Empty, out found)))
                {
                    return null;
                }
                return found;
            }

            /// <summary>Where a node's options live: the node itself, unless it borrows them from another node.</summary>
            public IReadOnlyList<DialogueOption> AnswersOf(DialogueNode node)
            {
                // A node whose AnswersFrom names a node that is not there shows its own options.
                DialogueNode from = node.AnswersFrom != null ? Node(node.AnswersFrom) : null;
                return from != null ? from.Options : node.Options;
            }

            /// <summary>The node whose options a given node shows.</summary>
            public DialogueNode MenuOf(DialogueNode node)
            {
                DialogueNode from = node.AnswersFrom != null ? Node(node.AnswersFrom) : null;
                return from ?? node;
            }

            /// <summary>The conditions this conversation is read against. Set once, when it opens.</summary>
            public TalkScope Scope { get; set; }

            /// <summary>An answer the server put up itself: the stock farewell or a stock line.</summary>
            public DialogueOption Added(string optionId)
            {
                // The farewell is found only in the stock conversation; otherwise the stock lines
                // are searched.
                if (string.Equals(optionId, Farewell.OptionId, StringComparison.Ordinal) && Stock)
                {
                    return Farewell;
                }
                return Lines?.Options.FirstOrDefault(o => string.Equals(o.OptionId, optionId, StringComparison.Ordinal));
            }

            /// <summary>Answers chosen earlier in this conversation, per line they were chosen from.</summary>
            public HashSet<string> ChosenThisTalk { get; } = new HashSet<string>(StringComparer.Ordinal);

            /// <summary>
            /// Tree nodes keep their ids: a stock node whose id the tree already uses is not added.
            /// </summary>
            public void Add(StockLines lines)
            {
                Lines = lines;
                foreach (DialogueNode whereItLeads in lines.Nodes)
                {
                    if (!_nodes.ContainsKey(whereItLeads.NodeId))
                    {
                        _added[whereItLeads.NodeId] = whereItLeads;
                    }
                }
            }
        }
    }
}
