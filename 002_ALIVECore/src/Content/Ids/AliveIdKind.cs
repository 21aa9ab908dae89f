namespace ALIVE.Core.Content.Ids;

/// <summary>
/// The kind of a content id, in the order <see cref="AliveId"/> lists the tokens. The value goes on
/// the wire as a byte, and "every kind up to PriceRule" is read from this order, so new kinds go last.
/// </summary>
public enum AliveIdKind
{
    Npc = 1,
    Dialogue,
    Shop,
    Quest,
    Currency,
    TradeRecipe,
    PriceRule,
    Flag,
    Counter,
    Landmark,
    Emote,
    Economy,
    Creature,
    Spawner,
    Var,
    Spot,
    NpcTalk,
    Board,

    /// <summary>The web editor's story kinds that no content id carries.</summary>
    Trigger,
    Encounter,
    Session,

    NonPlayerCharacter = Npc,
    Being = Npc,
    Conversation = Dialogue,
    Story = Dialogue,
    Trade = TradeRecipe,
    BarterRecipe = TradeRecipe,
    Place = Landmark,
    Relationship = Landmark,
    Species = Creature,
}
