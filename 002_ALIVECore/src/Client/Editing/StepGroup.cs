/*
 * Holds one step group's settings exactly as passed, without checks or copying, and turns its mode
 * into words for display.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// A quest's step-group lock over its branch steps.
    /// </summary>
    public sealed class StepGroup
    {
        public StepGroup(string groupId, string mode, long required, IReadOnlyList<string> members, string requiresGroup, bool optional)
        {
            GroupId = groupId;
            Mode = mode;
            Required = required;
            Members = members;
            RequiresGroup = requiresGroup;
            Optional = optional;
        }

        public string GroupId { get; }
        public string Mode { get; }
        /// <summary>
        /// Only HowWords reads this, and only for "any_of": Required 2 gives "any 2 of these",
        /// formatted invariantly. Any other mode besides "sequence", null included, reads as all in
        /// any order.
        /// </summary>
        public long Required { get; }
        public IReadOnlyList<string> Members { get; }
        public string RequiresGroup { get; }
        public bool Optional { get; }

        /// <summary>How the group is worked, in words.</summary>
        public string HowWords => Mode switch
        {
            "sequence" => "in order",
            "any_of" => $"any {Required.ToString(CultureInfo.InvariantCulture)} of these",
            _ => "all of these, in any order",
        };
    }
}
