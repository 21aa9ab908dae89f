using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// Turns the event names a ledger entry carries into the words a player reads.
    ///
    /// The ledger stores event names: a name is contract, a phrase in someone's menu is copy,
    /// and the two move at different speeds. Language is a client concern, so the table lives here.
    ///
    /// Each known name is phrased as the event being true - "Deposit", "Bought" - rather than as a
    /// toast. An unknown name falls back to itself honestly prettified, so a name the table does
    /// not know still reads as words instead of as a question.
    /// </summary>
    public static class ActivityWords
    {
        /// <summary>
        /// Names match ordinally, so "Kill.Credited" is not found here and is prettified as "Kill
        /// Credited".
        /// </summary>
        static readonly Dictionary<string, (string Title, string Meaning)> Known =
            new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            { "kill.credited",             ("Kill credited",              "A creature died near the player and the server believed the fight, so it counted toward their kill quests.") },
            { "kill.refused",              ("Kill not credited",          "A creature the player was hunting died, but the server did not believe the fight (the detail says why), so it did not count.") },
            { "kill.rate_ceiling",         ("Kill over the limit",        "The player killed more of one creature in a minute than the server counts; this one did not count.") },
            { "kill.not_yours",            ("Kill not theirs",            "A creature the player was hunting died near them, but they did not hurt it, so it did not count for them.") },
            { "kill.tame_unclear",         ("Tame's kill unclear",        "A tame hurt a creature, but the name of the player it follows fits no player near, or more than one, so it counted for nobody's job.") },
            { "kill.test",                 ("Test kill",                  "An admin in test mode killed a creature; it counted for their own quests without the usual wait.") },
            { "quest.gather_test",         ("Test gathering",             "An admin in test mode picked something up; it counted for their own gathering step wherever it came from.") },
            { "quest.offered",             ("Quest offered",              "An NPC offered the player a quest.") },
            { "quest.accepted",            ("Quest accepted",             "The player took a quest.") },
            { "quest.progress",            ("Quest progress",             "A step of the player's quest moved on.") },
            { "quest.objective_done",      ("Quest step done",            "One step of the player's quest was finished.") },
            { "quest.ready",               ("Quest ready to hand in",     "Every step is done; the quest waits to be handed in.") },
            { "quest.completed",           ("Quest completed",            "The quest was finished and its rewards paid.") },
            { "quest.failed",              ("Quest failed",               "The quest failed.") },
            { "quest.abandoned",           ("Quest given up",             "The quest was given up.") },
            { "quest.admin_adjusted",      ("Quest changed by an admin",  "An admin reset, cancelled or otherwise changed this quest.") },
            { "quest.delivered",           ("Items delivered",            "The player handed over items a quest asked for.") },
            { "quest.paused",              ("Quest on hold",              "The quest went on hold: its time ran out, its season ended, or a step waits for an admin.") },
            { "quest.resumed",             ("Quest resumed",              "The quest carried on after being on hold.") },
            { "shop.open",                 ("Shop opened",                "The player opened a merchant's shop.") },
            { "shop.buy",                  ("Bought",                     "The player bought something from a merchant.") },
            { "shop.buy.refused",          ("Purchase refused",           "A merchant would not sell; the detail says why.") },
            { "shop.sell",                 ("Sold",                       "The player sold goods to a merchant.") },
            { "shop.sell.refused",         ("Sale refused",               "A merchant would not buy; the detail says why.") },
            { "shop.barter",               ("Traded",                     "The player made one of a merchant's trades.") },
            { "shop.barter.refused",       ("Trade refused",              "A merchant would not make the trade; the detail says why.") },
            { "bank.deposit",              ("Deposit",                    "The player put money into their bank at a banker.") },
            { "bank.withdraw",             ("Withdrawal",                 "The player took money out of their bank at a banker.") },
            { "dialogue.open",             ("Conversation started",       "The player started talking to an NPC.") },
            { "dialogue.choice",           ("Conversation choice",        "The player picked a line in a conversation.") },
            { "dialogue.end",              ("Conversation ended",         "A conversation ended.") },
            { "dialogue.resumed",          ("Conversation resumed",       "The player answered a conversation left on screen long enough to go idle, and it carried on.") },
            { "dialogue.refused",          ("Conversation refused",       "The NPC would not talk; the detail says why.") },
            { "session.ready",             ("Joined",                     "The player joined with ALIVE and was let in.") },
            { "session.denied",            ("Refused at the door",        "The player's game was refused by ALIVE's checks; the detail says which.") },
            { "session.disconnected",      ("Left",                       "The player left the game.") },
            { "session.closed",            ("Session closed",             "The server closed the player's ALIVE session.") },
            { "session.no_client",         ("No ALIVE client",            "The player joined without ALIVE.") },
            { "session.super_admin",       ("Now a SuperAdmin",           "The server's adminlist.txt now names the player; their game was told while they played.") },
            { "session.super_admin_ended", ("No longer a SuperAdmin",     "The server's adminlist.txt no longer names the player; their game was told while they played.") },
            { "signal.hard",               ("Security signal",            "The player's game sent something an honest ALIVE client never would. Worth a look.") }
        };

        /// <summary>A title for the event: a known one in plain words, anything else prettified, never empty.</summary>
        public static string Title(string eventName)
        {
            // A null name is treated as empty, which ends up as "(unnamed)".
            string e = eventName ?? string.Empty;
            if (Known.TryGetValue(e, out var known)) return known.Title;

            // Money has a family of names of its own: the rest of the name is the currency.
            if (e.StartsWith("ledger.", StringComparison.Ordinal)) return "Money: " + Words(e.Substring("ledger.".Length));

            // Words drops empty pieces, so a name made only of dots and underscores comes out
            // empty. For example, "npc.trade_done" becomes "npc trade done" and then "Npc trade
            // done".
            string pretty = Words(e);
            // Only the first character is upper-cased; the rest keep their case as written.
            return pretty.Length == 0 ? "(unnamed)" : char.ToUpperInvariant(pretty[0]) + pretty.Substring(1);
        }

        /// <summary>What the event means, for a tooltip; empty when it is not one it knows.</summary>
        public static string Meaning(string eventName)
        {
            string e = eventName ?? string.Empty;
            // The table is checked first, so a name listed there wins over the "ledger." family
            // even if it starts with that prefix.
            if (Known.TryGetValue(e, out var known)) return known.Meaning;
            if (e.StartsWith("ledger.", StringComparison.Ordinal)) return "Money moved in or out of the player's bank; the subject is the currency.";
            // Unknown names get an empty meaning rather than a prettified one, so a tooltip can be
            // left out.
            return string.Empty;
        }

        /// <summary>The category a LEDR event code belongs to, in words.</summary>
        public static string Category(byte category)
        {
            // Every code from 8 to 255 reads as "Other".
            switch (category)
            {
                case 0:  return "Session";
                case 1:  return "Shop";
                case 2:  return "Quest";
                case 3:  return "Conversation";
                case 4:  return "Money";
                case 5:  return "Admin";
                case 6:  return "Security";
                case 7:  return "NPC";
                default: return "Other";
            }
        }

        /// <summary>How worth noticing the server thought it was.</summary>
        public static string Severity(byte severity)
        {
            // Every value from 3 to 255 reads as "Error".
            switch (severity)
            {
                case 0:  return "Information";
                case 1:  return "Notice";
                case 2:  return "Warning";
                default: return "Error";
            }
        }

        /// <summary>
        /// Milliseconds-since-epoch written in the SERVER's own clock, not the viewer's.
        ///
        /// A ledger row says when something happened on the server, so that is the clock the
        /// admin watching it needs: comparing a report's timestamp against a log line another
        /// admin is reading only works if both were written in the same timezone. The offset
        /// travels in the payload precisely so this can be rendered honestly.
        /// </summary>
        public static string ServerTime(ulong atUnixMs, int offsetMinutes, bool withDate)
        {
            // 253402128000000 is two days short of DateTimeOffset.MaxValue in ms, leaving room for
            // the offset; an entry stamped beyond it is corrupt, and FromUnixTimeMilliseconds would
            // throw on it rather than clamp.
            var local = DateTimeOffset.FromUnixTimeMilliseconds(checked((long)Math.Min(atUnixMs, 253402128000000UL)))
                                      .ToOffset(TimeSpan.FromMinutes(offsetMinutes));
            // Invariant culture, deliberately: this is timestamp display, not translated UI copy
            // ("dd MMM HH:mm" would come out in French or German under those cultures).
            return local.ToString(withDate ? "d MMM yyyy HH:mm:ss" : "d MMM HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The server's UTC offset as words: "UTC" or "UTC+01:00" / "UTC−05:00".
        /// Minutes only - a half-hour zone writes itself (+05:30), nothing rounds.
        /// </summary>
        public static string Zone(int offsetMinutes)
        {
            // Zero gives a bare "UTC", never "UTC+00:00".
            if (offsetMinutes == 0) return "UTC";
            int a = Math.Abs(offsetMinutes);
            // The negative sign is U+2212 MINUS SIGN, not the ASCII hyphen, so a text search for
            // "UTC-" will not match. For example, -330 gives a = 330, which is 5 hours and 30
            // minutes, written "UTC−05:30".
            return "UTC" + (offsetMinutes < 0 ? "−" : "+")
                 + (a / 60).ToString("00", CultureInfo.InvariantCulture) + ":"
                 + (a % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>"kill.credited" -> "kill credited"; the odd name falls back to this.</summary>
        static string Words(string name) => string.Join(" ",
            (name ?? string.Empty).Split(new[] { '.', '_' }).Where(p => p.Length > 0));
    }
}
