using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ALIVE.Core.Client.Editing
{
    /// <summary>
    /// The editable shape of an ending: the requirement names named quest
    /// objectives, so the same cross-references as a quest apply.
    /// </summary>
    public sealed class EndingForm : JsonForm
    {
        public EndingForm(JObject root)
            : base(root) { }

        public string EndingId => Text(Root, "ending_id");
        public string Title => Text(Root, "title");
        public IReadOnlyList<string> After => Strings(Root, "after");
        /// <summary>
        /// Only the exact value "any" counts; an absent after_mode or any other value reads as
        /// false.
        /// </summary>
        public bool AfterAny => Text(Root, "after_mode") == "any";
        public string Journal => Text(Root, "journal");
        public string TurnInNpc => Text(Root, "turn_in_npc");

        /// <summary>
        /// Rewards are looked up with make off, so describing the pay never adds an empty rewards
        /// object to the document.
        /// </summary>
        public IReadOnlyList<string> PayWords(System.Func<string, string> name, System.Func<string, string>? item = null) =>
            QuestForm.Pay(Child(Root, "rewards", false), name, item);
    }
}
