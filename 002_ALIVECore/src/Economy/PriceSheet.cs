using System;
using System.Collections.Generic;

namespace ALIVE.Core.Economy
{
    /// <summary>
    /// The per-item price list, by item name.
    /// </summary>
    public static class PriceSheet
    {
        /// <summary>
        /// The prices shipped by default.
        /// </summary>
        public static IReadOnlyDictionary<string, long> Default { get; } = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            ["Wood"] = 1,
            ["Stone"] = 1,
            ["Flint"] = 3,
            ["LeatherScraps"] = 15,
            ["DeerHide"] = 18,
            ["CookedDeerMeat"] = 17,
            ["Honey"] = 2,
            ["FishingBait"] = 2,
            ["Resin"] = 4,
            ["GreydwarfEye"] = 4,
            ["CopperOre"] = 11,
            ["TinOre"] = 9,
            ["Copper"] = 15,
            ["Tin"] = 13,
            ["Bronze"] = 45,
            ["SurtlingCore"] = 88,
            ["TrollHide"] = 70,
            ["AxeBronze"] = 367,
            ["IronScrap"] = 23,
            ["Iron"] = 27,
            ["ElderBark"] = 16,
            ["Guck"] = 26,
            ["Chain"] = 236,
            ["SwordIron"] = 577,
            ["ArrowFire"] = 12,
            ["SilverOre"] = 30,
            ["Silver"] = 50,
            ["Obsidian"] = 17,
            ["WolfPelt"] = 69,
            ["FreezeGland"] = 77,
            ["BlackMetalScrap"] = 34,
            ["BlackMetal"] = 95,
            ["Flax"] = 17,
            ["LinenThread"] = 37,
            ["LoxMeat"] = 68,
            ["BlackMarble"] = 23,
            ["SoftTissue"] = 61,
            ["Carapace"] = 77,
            ["Sap"] = 46,
            ["Eitr"] = 112,
            ["BlackCore"] = 768,
            ["FlametalOre"] = 259,
            ["FlametalOreNew"] = 259,
            ["Flametal"] = 340,
            ["FlametalNew"] = 340,
            ["CharredBone"] = 65,
        };
    }
}
