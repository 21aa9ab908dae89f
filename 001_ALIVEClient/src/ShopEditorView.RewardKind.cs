namespace ALIVE.Client
{
    internal sealed partial class ShopEditorView
    {
        // What a reward can be.
        private enum RewardKind { Currency, Item, Skill, Npc }
    }
}
