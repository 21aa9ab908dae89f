using System;
using HarmonyLib;
using ALIVE.Server.World;

namespace ALIVE.Client
{
    /// <summary>
    /// The map's source of biomes and heights, taken from the game's WorldGenerator.
    /// </summary>
    internal static class MapSampling
    {
        /// <summary>The sampler: biome and height at a point, and whether trees grow there judged by the forest factor. Without a forest factor there are no trees.</summary>
        internal static Func<double, double, MapSample> Sampler(WorldGenerator generator)
        {
            return (x, z) =>
            {
                // The double coordinates are narrowed to float, so very large values lose
                // precision.
                var at     = new UnityEngine.Vector3((float)x, 0f, (float)z);
                var biome  = generator.GetBiome(at);
                var height = generator.GetHeight((float)x, (float)z);
                // The short-circuit means a missing forest method is never called, and every point
                // reports no trees.
                var trees  = ForestFactor != null && Trees(biome, ForestFactor(at));
                return new MapSample((int)biome, height, trees);
            };
        }

        // The black forest is always wooded; meadows, plains and mistlands only below their forest-factor threshold.
        private static bool Trees(Heightmap.Biome biome, float factor)
            => biome == Heightmap.Biome.BlackForest ? true
             : biome == Heightmap.Biome.Meadows     ? factor < 1.15f
             : biome == Heightmap.Biome.Plains      ? factor < 0.8f
             : biome == Heightmap.Biome.Mistlands   ? factor < 1.1f
             : false;

        // Reflected once; null if the method cannot be found.
        private static Func<UnityEngine.Vector3, float> ForestMethod()
        {
            try
            {
                var method = AccessTools.Method(typeof(WorldGenerator), "GetForestFactor", new[] { typeof(UnityEngine.Vector3) });
                return method == null ? null : AccessTools.MethodDelegate<Func<UnityEngine.Vector3, float>>(method);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Built once when the type is first used, so a failed lookup stays null for the whole
        /// session.
        /// </summary>
        private static readonly Func<UnityEngine.Vector3, float> ForestFactor = ForestMethod();
    }
}
