/*
 * Holds one sampled map point: a biome code, a terrain height and whether it is forested.
 */
namespace ALIVE.Server.World
{
    public readonly struct MapSample
    {
        public MapSample(int biome, float height, bool forest)
        {
            Biome = biome;
            Height = height;
            Forest = forest;
        }

        public int Biome { get; }

        public float Height { get; }

        public bool Forest { get; }
    }
}
