using System;
using System.Globalization;

namespace ALIVE.Core.Content.Quests
{
    /// <summary>
    /// The id a made-up job wears: the board's placed id, the posting time and the job's slot, after a shared prefix.
    /// </summary>
    public static class MadeUpIds
    {
        /// <summary>The start every made-up job's id shares.</summary>
        public const string Prefix = "alive:quest/pool_";

        /// <summary>The id of a made-up job.</summary>
        /// <param name="placedId">The board's placed object id.</param>
        /// <param name="posting">The posting timestamp the lot was drawn for.</param>
        /// <param name="slot">The lot's position in its hand, 0 for the first.</param>
        public static string Make(long placedId, long posting, int slot)
        {
            // No part may be negative: a '-' would give an id that IsMadeUp rejects.
            if (placedId < 0) throw new ArgumentOutOfRangeException(nameof(placedId));
            if (posting < 0) throw new ArgumentOutOfRangeException(nameof(posting));
            if (slot < 0) throw new ArgumentOutOfRangeException(nameof(slot));
            // Worked numbers: Make(12, 345, 0) gives "alive:quest/pool_12_345_0".
            return Prefix
                + placedId.ToString(CultureInfo.InvariantCulture) + "_"
                + posting.ToString(CultureInfo.InvariantCulture) + "_"
                + slot.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Whether an id has the shape '<c>alive:quest/pool_&lt;placed&gt;_&lt;time&gt;_&lt;slot&gt;</c>'.</summary>
        public static bool IsMadeUp(string questId)
        {
            // An id that is only the prefix is rejected as well.
            if (questId == null || questId.Length <= Prefix.Length || !questId.StartsWith(Prefix, StringComparison.Ordinal))
                return false;
            // Three runs of digits, joined by exactly two separators.
            int separators = 0;
            int digits = 0;
            for (int i = Prefix.Length; i < questId.Length; i++)
            {
                char c = questId[i];
                // ASCII digits only; char.IsDigit would also let in other Unicode digits.
                if (c >= '0' && c <= '9')
                    digits++;
                else if (c == '_' && digits > 0)
                {
                    separators++;
                    digits = 0;
                }
                else
                    return false;
            }
            // Exactly three non-empty runs. "…_1_2_3" passes, while "…_1_2", "…_1__2_3" and
            // "…_1_2_3_" fail.
            return separators == 2 && digits > 0;
        }
    }
}
