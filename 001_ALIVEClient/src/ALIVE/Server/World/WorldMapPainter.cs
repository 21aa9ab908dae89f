/*
 * Renders a circular world as a square top-down PNG. Each pixel centre is mapped to world X and Z.
 * Points outside the circle get a fixed colour, and points inside are sampled and coloured by
 * Colour, using the height difference to the left and upper neighbours as hill shading. Two height
 * arrays are swapped after each row, so only the current and previous rows are kept. Rows stream
 * straight into a PngWriter, a stop callback can abandon the picture, and progress is reported as
 * a fraction.
 */
using System;
using System.IO;
using ALIVE.Server.Util;

namespace ALIVE.Server.World
{
    /// <summary>Paints a round world, seen from above, as a square PNG with hill shading.</summary>
    public static class WorldMapPainter
    {
        /// <summary>
        /// Heights below this count as water in Colour, and this value also replaces NaN or
        /// infinite sample heights.
        /// </summary>
        public const float SeaLevel = 30f;

        private static readonly byte[] Outside = { 6, 9, 11 };

        public static bool Paint(Stream output, int size, double radius, Func<double, double, MapSample> sample,
            Action<double> progress, Func<bool> stop)
        {
            if (output == null)
            {
                throw new ArgumentNullException(nameof(output));
            }
            if (sample == null)
            {
                throw new ArgumentNullException(nameof(sample));
            }
            if (size < 2 || size > 8192)
            {
                throw new ArgumentOutOfRangeException(nameof(size));
            }
            if (radius <= 0d)
            {
                throw new ArgumentOutOfRangeException(nameof(radius));
            }

            // World units per pixel; for example, radius 1000 and size 500 give 4, which puts the
            // centre of pixel 0 at -998.
            double step = radius * 2d / size;
            float[] previousHeights = new float[size];
            float[] heights = new float[size];
            byte[] row = new byte[size * 3];
            using (PngWriter png = new PngWriter(output, size, size, true))
            {
                for (int y = 0; y < size; y++)
                {
                    if (stop != null && stop())
                    {
                        // Returning here disposes the PngWriter without calling Finish, so the
                        // output holds an incomplete PNG with no IEND.
                        return false;
                    }
                    // Row 0 lies on the +Z edge, so Z falls going down the picture while X rises
                    // going right.
                    double worldZ = radius - (y + 0.5) * step;
                    for (int x = 0; x < size; x++)
                    {
                        double worldX = -radius + (x + 0.5) * step;
                        int at = x * 3;
                        if (worldX * worldX + worldZ * worldZ > radius * radius)
                        {
                            // Outside pixels record a height of -20. Inside pixels next to the rim
                            // use that as their neighbour height and get a large rise, which the
                            // shade clamp in Colour bounds.
                            heights[x] = -20f;
                            row[at] = Outside[0];
                            row[at + 1] = Outside[1];
                            row[at + 2] = Outside[2];
                        }
                        else
                        {
                            MapSample point = sample(worldX, worldZ);
                            float height = float.IsNaN(point.Height) || float.IsInfinity(point.Height) ? SeaLevel : point.Height;
                            heights[x] = height;
                            // On the first row and column, the missing neighbour is taken as the
                            // pixel's own height, which gives zero slope from that side.
                            float left = x > 0 ? heights[x - 1] : height;
                            float above = y > 0 ? previousHeights[x] : height;
                            // rise adds the climb from the left to the climb from above; for
                            // example, height 50 with left 45 and above 48 gives 7.
                            Colour(point, height, height - left + (height - above), out byte red, out byte green, out byte blue);
                            row[at] = red;
                            row[at + 1] = green;
                            row[at + 2] = blue;
                        }
                    }
                    png.WriteRow(row);
                    // After the swap, previousHeights holds the row just written, and the other
                    // array is overwritten by the next row.
                    float[] swap = previousHeights;
                    previousHeights = heights;
                    heights = swap;
                    // Progress is reported on rows 0, 64, 128 and so on, and once more as 1 after
                    // Finish.
                    if ((y & 63) == 0 && progress != null)
                    {
                        progress((double)y / size);
                    }
                }
                png.Finish();
            }
            progress?.Invoke(1d);
            return true;
        }

        public static void Colour(MapSample s, float h, float rise, out byte red, out byte green, out byte blue)
        {
            float r, g, b;
            if (h < SeaLevel)
            {
                // Water darkens linearly with depth and reaches its deepest colour 40 units below
                // sea level; for example, height 10 gives depth 0.5 and red 0.205. Water gets no
                // hill shading.
                float depth = Math.Min(1f, (SeaLevel - h) / 40f);
                r = Mix(0.34f, 0.07f, depth);
                g = Mix(0.58f, 0.17f, depth);
                b = Mix(0.7f, 0.29f, depth);
            }
            else
            {
                // The listed biome codes get fixed base colours, and any other code gets the grey
                // default.
                switch (s.Biome)
                {
                    case 1:
                        r = 0.57f; g = 0.66f; b = 0.36f;
                        break;
                    case 2:
                        r = 0.55f; g = 0.42f; b = 0.33f;
                        break;
                    case 4:
                        r = 0.93f; g = 0.94f; b = 0.96f;
                        break;
                    case 8:
                        r = 0.36f; g = 0.42f; b = 0.24f;
                        break;
                    case 16:
                        r = 0.86f; g = 0.78f; b = 0.47f;
                        break;
                    case 32:
                        r = 0.62f; g = 0.2f; b = 0.15f;
                        break;
                    case 64:
                        r = 0.86f; g = 0.91f; b = 0.97f;
                        break;
                    case 512:
                        r = 0.36f; g = 0.33f; b = 0.38f;
                        break;
                    default:
                        r = 0.6f; g = 0.6f; b = 0.55f;
                        break;
                }
                // Forest darkens the base colour, except for biomes 4 and 64.
                if (s.Forest && s.Biome != 4 && s.Biome != 64)
                {
                    r *= 0.82f;
                    g *= 0.86f;
                    b *= 0.8f;
                }
                // Shoreline sand
                if (h < 31.2f && s.Biome != 4)
                {
                    // Land between sea level and 31.2 is blended halfway toward a sand colour,
                    // except for biome 4.
                    r = Mix(r, 0.8f, 0.5f);
                    g = Mix(g, 0.74f, 0.5f);
                    b = Mix(b, 0.56f, 0.5f);
                }
                // Shade is 1 plus 0.045 per unit of rise, limited to the range 0.62 to 1.38, whose
                // ends are reached once rise passes about 8.44; the rise of 7 above gives 1.315.
                float shade = 1f + Math.Max(-0.38f, Math.Min(0.38f, rise * 0.045f));
                r *= shade;
                g *= shade;
                b *= shade;
            }
            // Byte clamps its result, so channels pushed above 1 by shading saturate at 255.
            red = Byte(r);
            green = Byte(g);
            blue = Byte(b);
        }

        private static float Mix(float a, float b, float t)
        {
            // Linear blend: t of 0 gives a, and t of 1 gives b.
            return a + (b - a) * t;
        }

        private static byte Byte(float v)
        {
            // Rounds to the nearest value by adding 0.5 before truncation, then clamps to 0..255.
            return (byte)Math.Max(0, Math.Min(255, (int)(v * 255f + 0.5f)));
        }
    }
}
