using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Client
{
    /// <summary>
    /// Counting and taking a pack's items by name. Worn stacks are kept, and so, where items
    /// are checked, are stacks that are not plain.
    /// </summary>
    internal static class PackItems
    {
        /// <summary>How many of an item the pack holds, the kept stacks left out of the count.</summary>
        internal static int Count(Inventory pack, string name)
        {
            // Kept stacks are subtracted from the game's count: 12 in the pack, 5 of them kept,
            // gives 7; the floor keeps it from going below 0.
            return Math.Max(0, pack.CountItems(name, -1, true) - Kept(pack, name).Sum(i => i.m_stack));
        }

        /// <summary>The item's stacks that are kept: worn, or, where items are checked, not plain.</summary>
        internal static List<ItemDrop.ItemData> Kept(Inventory pack, string name)
        {
            // Not-plain stacks are kept only while PovLink checks items; worn stacks always are.
            return pack.GetAllItems().Where(i => i.m_shared.m_name == name && (i.m_equipped || (PovLink.ChecksItems && !PovLink.Plain(i)))).ToList();
        }

        /// <summary>
        /// What was kept, in words: the worn copy first, which is the case a player must take
        /// off; the first other kept stack is described.
        /// </summary>
        internal static string KeptWords(Inventory pack, string name, bool worn = true)
        {
            var kept = Kept(pack, name);
            if (kept.Count == 0) return string.Empty;
            var leave = kept.Where(i => !i.m_equipped).ToList();
            string worth = string.Empty;
            // The take-it-off line is added only when a kept stack is worn and the caller asks for
            // it.
            if (worn && leave.Count < kept.Count)
            {
                string the = Localization.instance != null ? Localization.instance.Localize(name) : name;
                worth = "Your equipped " + the + " is kept: take it off first.";
            }
            if (leave.Count == 0) return worth;
            string leaving = PovLink.Describe(leave[0]);
            // Three unworn kept stacks read "Your <first> and 2 more are kept".
            return (worth.Length > 0 ? worth + " " : string.Empty) + "Your " + leaving
                + (leave.Count > 1 ? " and " + (leave.Count - 1) + " more are" : " is")
                + " kept: only plain ones are taken.";
        }

        /// <summary>
        /// Removes up to count plain, unworn items, marked stacks first: returns how many of
        /// those removed were marked, and gives how many are still owed.
        /// </summary>
        internal static int Take(Inventory pack, string name, int count, Func<ItemDrop.ItemData, bool> marked, out int left)
        {
            int shown = 0, taken = count;
            // Here plain is required whether or not items are checked; worn stacks are never
            // taken.
            var stacks = pack.GetAllItems().Where(i => i.m_shared.m_name == name && !i.m_equipped && PovLink.Plain(i)).ToList();
            // The marked stacks first, whatever order the pack keeps them in.
            stacks.Sort((a, b) => marked(b).CompareTo(marked(a)));
            foreach (var item in stacks)
            {
                if (taken <= 0) break;
                // At most one whole stack comes off at a time.
                int off = Math.Min(taken, item.m_stack);
                bool worth = marked(item);
                // A removal that fails is skipped, and its amount stays owed.
                if (!pack.RemoveItem(item, off)) continue;
                if (worth) shown += off;
                taken -= off;
            }
            // Count 10 against a marked 4 and an unmarked 3 returns 4, with 3 left.
            left = taken;
            return shown;
        }

        /// <summary>A message in the middle of the local player's screen.</summary>
        internal static void Say(string words)
        {
            if (string.IsNullOrEmpty(words) || Player.m_localPlayer == null) return;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, words);
        }
    }
}
