/*
 * Turns the internal keys for quest and NPC effects, conditions, comparison operators and quest
 * states into plain English labels and hover help for world builders. Each lookup method reads one
 * static table, and when the key is null or missing it returns something displayable instead of
 * throwing: the key itself, the key with spaces for underscores, "at least", or an empty string.
 * ForEditors copies every table, plus the "not" help, into one nested map keyed by group name. No
 * method here changes the tables after type initialization, so calls can come in any order.
 */
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// The everyday words for the things a quest or an NPC can do,
    /// so a world builder sees "Has a flag" and not <c>player_flag</c>,
    /// and hovering over a condition says what it means and which
    /// place it is kept in.
    /// </summary>
    public static class EditorWords
    {
        /// <summary>Turns a test round: "Not has a flag" is met when they do NOT have it.</summary>
        public const string NotHelp =
            "Turns the test round: it is met when the test is not. "
            + "For example, “not” with “Has a flag” means they do not have it.";

        /// <summary>
        /// Labels for effect keys, read by Effect and sent under "effect" by ForEditors. The
        /// collection initializer adds entries one at a time, so a repeated key throws while the
        /// type initializes, and every member of this class then fails. Lookups use the default
        /// case-sensitive comparer, so "Set_Flag" finds nothing and is shown unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> EffectNames = new Dictionary<string, string>
        {
            { "start_quest", "Give a quest" },
            { "offer_quest", "Offer a quest" },
            { "complete_quest", "Hand in a quest" },
            { "fail_quest", "Fail a quest" },
            { "advance_objective", "Move a step on" },
            { "open_shop", "Open a shop" },
            { "send_message", "Show a message" },
            { "play_emote", "Make a gesture" },
            { "set_flag", "Set a flag" },
            { "clear_flag", "Clear a flag" },
            { "add_counter", "Add to a counter" },
            { "adjust_relationship", "Change reputation" },
            { "adjust_place_relationship", "Change reputation with a place" },
            { "grant_currency", "Give money" },
            { "take_currency", "Take money" },
            { "grant_item", "Give items" },
            { "take_item", "Ask for items" },
            { "teleport", "Send them to" },
            { "spawn_creature", "Spawn a creature" },
            { "set_var", "Set a story variable" },
            { "start_npc_talk", "Start a talk between NPCs" },
        };

        /// <summary>
        /// Labels for condition keys, read by Condition. The help table below also has entries for
        /// is_admin and real_time_window, which have no label here. Condition returns those two
        /// keys unchanged, while ConditionHelp still finds their text.
        /// </summary>
        private static readonly Dictionary<string, string> ConditionNames = new Dictionary<string, string>
        {
            { "quest_state", "Quest is" },
            { "quest_objective_done", "Quest step done" },
            { "quest_ending", "Quest ended as" },
            { "player_flag", "Has a flag" },
            { "npc_relationship_at_least", "Reputation with" },
            { "place_relationship_at_least", "Reputation with a place" },
            { "jobs_done_at_board", "Jobs done from a board" },
            { "jobs_done_in_place", "Jobs done in a place" },
            { "player_counter", "Counter" },
            { "currency_at_least", "Has money" },
            { "world_key", "World key" },
            { "in_biome", "In a biome" },
            { "time_of_day", "Hour of the day" },
            { "random", "Chance" },
            { "server_switch", "Server switch is on" },
            { "npc_visits", "Times spoken to an NPC" },
            { "first_meeting", "First time they speak" },
            { "heard_line", "Has heard a line" },
            { "chose_answer", "Has chosen an answer" },
            { "creature_alive", "A creature lives" },
            { "in_place", "They are in a place" },
            { "var_is", "A story variable is" },
        };

        // What each condition means and where the game keeps what it asks about.
        private static readonly Dictionary<string, string> ConditionHelps = new Dictionary<string, string>
        {
            { "quest_state", "Where the player is with a quest, on their latest run of it: one they can take now, in progress, ready to hand in, completed or failed. A quest they were never offered is not in any of these." },
            { "quest_objective_done", "One step of a quest is done on the player's latest run of it. A step done on an earlier run does not count once the quest has been reset or taken again." },
            { "quest_ending", "The player's latest run of a quest ended with this ending. Only for quests that have endings." },
            { "player_flag", "The player holds this flag. Flags are yes-or-no marks kept for each player: quests and conversations give and take them, and an admin can clear them. Story memory says what each one is for." },
            { "npc_relationship_at_least", "The player's reputation with this NPC is at least this number. It starts at 0 and moves with “Change reputation” in quests and conversations." },
            { "place_relationship_at_least", "The player's reputation with this place is at least this number. It starts at 0, and only a place that keeps reputation has any." },
            { "jobs_done_at_board", "They have done at least this many jobs from this board: jobs taken from it, handed in and paid, for all time." },
            { "jobs_done_in_place", "They have done at least this many jobs from the boards that stand in this place now, for all time." },
            { "player_counter", "A number kept for each player, compared with a value (at least, above, exactly, not, at most, below). “Add to a counter” in quests and conversations changes it; a player who never had it counts as 0." },
            { "currency_at_least", "The player has at least this much of a currency in the balance the server keeps for them (their bank). Coins carried in their pack do not count. A currency held only as items cannot be checked this way, so for one of those it is never met." },
            { "world_key", "A key is set for the whole world. The game sets keys as bosses fall (defeated_eikthyr, defeated_gdking …) and at some other milestones; an ALIVE creature can set its own defeat key. It is the same for every player." },
            { "in_biome", "The player is standing in this biome at the moment it is asked. When the server cannot tell where they are, it is not met." },
            { "time_of_day", "The world's clock is between these hours (0 to 24): from the first hour, up to but not including the second. A range like 20 to 4 runs past midnight. It is the game's time, not real time." },
            { "random", "A chance, in percent. Each player gets one roll for each place it is asked, each day (UTC): asking again the same day gives the same answer, so it cannot be re-asked for a better one." },
            { "server_switch", "A server switch is on. A switch is one on/off for everyone on the server, switched from Story memory or the game's test tools; one never switched on is off." },
            { "npc_visits", "How many times the player had spoken to this NPC before. Asked in that NPC's own conversation, it counts the talks before this one began, so it reads the same on every line." },
            { "first_meeting", "The player has never spoken to this NPC before this conversation. With no NPC named, it means the NPC they are speaking to, and it only works inside a conversation." },
            { "heard_line", "The player has reached this line of a conversation at least this many times (once, unless a number is given)." },
            { "chose_answer", "The player has picked this answer in a conversation at least once." },
            { "creature_alive", "A creature made in the browser editor is alive in the world. “Spawned for them” counts only ones a quest or conversation spawned for this player; “anywhere” counts any of that creature." },
            { "is_admin", "The player is an admin of this server." },
            { "real_time_window", "The real date and time (UTC) is inside this window: from the first moment, up to but not including the second." },
            { "in_place", "The player is standing inside this place at the moment it is asked: a place drawn on the World map, named by its id, so it works on any server whose world has a place of that name. A world without it never meets it." },
            { "var_is", "What a story variable says for this player now, compared without caring for capitals. It is set with “Set a story variable”, for each player on their own; one never set says what Story memory says it says at first." },
        };

        /// <summary>
        /// Hover text for five quest states, read by QuestStateHelp. StateNames lists ten states,
        /// so the other five, such as paused or cooldown, get an empty help string.
        /// </summary>
        private static readonly Dictionary<string, string> StateHelps = new Dictionary<string, string>
        {
            { "available", "They could take it right now: it is offered to them and they meet who it is for." },
            { "active", "They have taken it and it is in progress." },
            { "ready_to_turn_in", "Every step is done and it is waiting to be handed in." },
            { "completed", "They finished it, on their latest run of it." },
            { "failed", "It failed, on their latest run of it." },
        };

        /// <summary>
        /// Words for comparison keys. They match, in order, the list of comparisons in the
        /// player_counter help text above. An unknown key falls back in Op to the same words as
        /// gte.
        /// </summary>
        private static readonly Dictionary<string, string> OpNames = new Dictionary<string, string>
        {
            { "gte", "at least" },
            { "gt", "above" },
            { "eq", "exactly" },
            { "ne", "not" },
            { "lte", "at most" },
            { "lt", "below" },
        };

        /// <summary>
        /// Display words for quest states, including several that have no help text. A state
        /// missing here is still shown by QuestState, with its underscores turned into spaces.
        /// </summary>
        private static readonly Dictionary<string, string> StateNames = new Dictionary<string, string>
        {
            { "available", "can take it" },
            { "offered", "offered" },
            { "active", "in progress" },
            { "ready_to_turn_in", "ready to hand in" },
            { "completed", "completed" },
            { "failed", "failed" },
            { "abandoned", "abandoned" },
            { "paused", "on hold" },
            { "cooldown", "waiting again" },
            { "not_offered", "not offered yet" },
        };

        /// <summary>
        /// Returns the label for an effect key through Find. For example, "grant_item" gives "Give
        /// items", an unknown key comes back as written, and null gives an empty string.
        /// </summary>
        public static string Effect(string type)
        {
            return Find(EffectNames, type);
        }

        /// <summary>
        /// Uses the same fallback as Effect, over the condition table: "player_flag" gives "Has a
        /// flag" and "is_admin" gives "is_admin".
        /// </summary>
        public static string Condition(string type)
        {
            return Find(ConditionNames, type);
        }

        /// <summary>
        /// Returns hover text for a condition, or an empty string for a null or unknown key, so the
        /// result is never null. A caller can treat empty as "no help to show".
        /// </summary>
        public static string ConditionHelp(string type)
        {
            string h;
            // The null test has to come first, because Dictionary.TryGetValue throws
            // ArgumentNullException on a null key.
            return type != null && ConditionHelps.TryGetValue(type, out h) ? h : string.Empty;
        }

        /// <summary>
        /// Works like ConditionHelp over StateHelps: "active" gives its sentence, while "paused",
        /// "offered" and null all give an empty string.
        /// </summary>
        public static string QuestStateHelp(string state)
        {
            string h;
            return state != null && StateHelps.TryGetValue(state, out h) ? h : string.Empty;
        }

        /// <summary>
        /// Returns the words for a comparison key. A null or unknown key reads as "at least":
        /// Op("lt") gives "below" and Op("between") gives "at least". A typo in stored data
        /// therefore shows as a plausible comparison rather than as an error.
        /// </summary>
        public static string Op(string op)
        {
            string w;
            return op != null && OpNames.TryGetValue(op, out w) ? w : "at least";
        }

        /// <summary>
        /// Returns the display words for a state. A known state uses StateNames. Otherwise
        /// underscores become spaces, so "awaiting_reply" reads "awaiting reply". The ?? turns null
        /// into an empty string before Replace, so null gives an empty string and no exception.
        /// </summary>
        public static string QuestState(string state)
        {
            string w;
            return state != null && StateNames.TryGetValue(state, out w)
                ? w
                : (state ?? string.Empty).Replace('_', ' ');
        }

        /// <summary>
        /// The whole vocabulary in one map of maps, so the server can hand it to every
        /// browser.
        /// </summary>
        public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ForEditors()
        {
            // Builds the whole vocabulary as one map. ToDictionary makes a fresh dictionary for
            // each group on every call, so whoever receives the map cannot change the static
            // tables, even by casting the read-only views back to Dictionary. NotHelp is wrapped
            // in a one-entry map under "not" so that every group has the same string-to-string
            // shape. The group keys here ("effect", "condition", "op", "quest_state",
            // "condition_help", "quest_state_help", "not_help") are the names the receiving side
            // looks groups up by, so renaming one changes what is sent.
            return new Dictionary<string, IReadOnlyDictionary<string, string>>
            {
                { "effect", EffectNames.ToDictionary(p => p.Key, p => p.Value) },
                { "condition", ConditionNames.ToDictionary(p => p.Key, p => p.Value) },
                { "op", OpNames.ToDictionary(p => p.Key, p => p.Value) },
                { "quest_state", StateNames.ToDictionary(p => p.Key, p => p.Value) },
                { "condition_help", ConditionHelps.ToDictionary(p => p.Key, p => p.Value) },
                { "quest_state_help", StateHelps.ToDictionary(p => p.Key, p => p.Value) },
                { "not_help", new Dictionary<string, string> { { "not", NotHelp } } },
            };
        }

        /// <summary>
        /// Shared lookup for the label tables. A known key gives its label. An unknown key comes
        /// back as its raw text, so a type with no label is still visible in the editor. Null
        /// becomes an empty string, so callers never receive null.
        /// </summary>
        private static string Find(Dictionary<string, string> names, string key)
        {
            string w;
            // The key != null test guards TryGetValue against an ArgumentNullException. The
            // trailing key ?? string.Empty only matters when key is null, because otherwise the
            // key itself is returned.
            return key != null && names.TryGetValue(key, out w) ? w : key ?? string.Empty;
        }
    }
}
