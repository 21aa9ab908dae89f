using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ALIVE.Core.Client
{
    /// <summary>
    /// The words a delivery Action Menu option carries, and how a client marks the one it cannot
    /// carry out.
    ///
    /// <para>
    /// A delivery line has the form <c>Here: [[id]] ×need</c>; this class rewrites it with what the
    /// player carries and says whether the option is usable. The options themselves stay addressed
    /// by the same ids.
    /// </para>
    /// </summary>
    public static class DeliveryWords
    {
        /// <summary>
        /// What a delivery option's id starts with.
        /// </summary>
        public const string OptionPrefix = "alive_deliver_";

        /// <summary>The shape of every delivery line: <c>Here: [[&lt;item-id&gt;]] ×&lt;need&gt;</c>, possibly more.</summary>
        private static readonly Regex Shape = new Regex(
            @"^Here: \[\[(?<item>[^\]]{1,128})\]\] ×(?<need>\d{1,9})(?<rest>.*)$",
            RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));

        /// <summary>
        /// The presentation rule: <c>Here: [[id]] ×need</c>, marked with what the player carries, and
        /// <paramref name="usable"/> false at zero — disabled, never hidden.
        ///
        /// <para>A label that is not the shape, an option that is not a delivery, or a missing
        /// <paramref name="carried"/> callback comes back <b>unchanged and usable</b>.</para>
        /// </summary>
        public static string Label(
            string optionId,
            string label,
            Func<string, int> carried,
            out bool usable)
        {
            // Set first so every early return leaves the option enabled.
            usable = true;
            if (carried is null || optionId is null || label is null
                || !optionId.StartsWith(OptionPrefix, StringComparison.Ordinal))
            {
                return label ?? string.Empty;
            }
            Match match;
            // The 50 ms limit bounds matching time on a long label. On timeout the label comes
            // back unchanged.
            try { match = Shape.Match(label); } catch (RegexMatchTimeoutException) { return label; }
            // Nine digits always fit a long. A need of 0 leaves the label as it is.
            if (!match.Success
                || !long.TryParse(match.Groups["need"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var need)
                || need <= 0)
            {
                return label;
            }
            var itemId = match.Groups["item"].Value;
            // A negative count from the callback is treated as 0.
            var have = Math.Max(0, carried(itemId));
            if (have >= need)
            {
                return label; // nothing the player needs to be told
            }
            var head = $"Here: [[{itemId}]] ×";
            if (have == 0)
            {
                usable = false;
                // Example: "Here: [[ore]] ×5" with none carried becomes "Here: [[ore]] ×5 — you
                // carry none".
                return head + need.ToString(CultureInfo.InvariantCulture) + match.Groups["rest"].Value + " — you carry none";
            }
            var remaining = (need - have).ToString(CultureInfo.InvariantCulture);
            // Example: need 5 with 2 carried becomes "Here: [[ore]] ×2 (3 more needed)", followed
            // by any rest of the line.
            return head + have.ToString(CultureInfo.InvariantCulture) + " (" + remaining + " more needed)" + match.Groups["rest"].Value;
        }
    }
}
