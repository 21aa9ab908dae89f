using System;
using System.Reflection;
using ALIVE.Server.World;
using HarmonyLib;
using JetBrains.Annotations;
using UnityEngine;

namespace ALIVE.Client
{
    /// <summary>
    /// What stands in a map point, asked of the world's own generator: its biome, its height, and whether a
    /// tree grows there.
    /// </summary>
    /// <remarks>
    /// The forest factor is read through reflection from WorldGenerator.GetForestFactor. When that member
    /// cannot be found, no point has trees.
    /// </remarks>
    internal static class MapSampling
    {
        /// <returns>The point's biome and height, and whether a tree grows in it.</returns>
        internal static Func<double, double, ALIVE.Server.World.MapSample> Sampler([NotNull] WorldGenerator generator)
        {
            // This lambda is called from the map painter's background thread.
            return (x, z) =>
            {
                Vector3 at = new Vector3((float)x, 0f, (float)z);
                Heightmap.Biome biome = generator.GetBiome(at);
                // The biome is asked at height 0. The height is asked from x and z alone.
                float height = generator.GetHeight((float)x, (float)z);
                return new ALIVE.Server.World.MapSample(
                    (int)biome, height,
                    ForestFactor != null && Trees(biome, ForestFactor(at)));
            };
        }

        /// <remarks>
        /// Black forest always has trees; meadows below a forest factor of 1.15, plains below 0.8, mistlands
        /// below 1.1; every other biome none.
        /// </remarks>
        private static bool Trees(Heightmap.Biome biome, float factor)
        {
            // The thresholds are compared as strictly less than, so a factor exactly at the limit
            // has no trees.
            return biome switch
            {
                Heightmap.Biome.BlackForest => true,
                Heightmap.Biome.Meadows => factor < 1.15f,
                Heightmap.Biome.Plains => factor < 0.8f,
                Heightmap.Biome.Mistlands => factor < 1.1f,
                _ => false
            };
        }

        /// <summary>Null when the game has no such member.</summary>
        [CanBeNull]
        private static Func<Vector3, float> ForestMethod()
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(WorldGenerator), "GetForestFactor", new[] { typeof(Vector3) });
                return method is null ? null : AccessTools.MethodDelegate<Func<Vector3, float>>(method);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolved once, when the type is first used. It stays null for the whole session when the
        /// method is absent.
        /// </summary>
        private static readonly Func<Vector3, float> ForestFactor = ForestMethod();
    }
}
