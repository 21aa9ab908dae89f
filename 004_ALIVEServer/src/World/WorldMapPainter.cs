using ALIVE.Server.Util;

namespace ALIVE.Server.World;

/// <summary>One sample of the world: its biome, where it stands, and whether it is forest.</summary>
public readonly struct MapSample
{
    public MapSample(int biome, float height, bool forest)
    {
        Biome = biome;
        Height = height;
        Forest = forest;
    }

    /// <summary>A biome flag, as the world says it.</summary>
    public int Biome { get; }
    /// <summary>Where it stands, in metres.</summary>
    public float Height { get; }
    /// <summary>True where Valheim's forest mask says the land is forest.</summary>
    public bool Forest { get; }
}

/// <summary>
/// Paints the world map as a picture of colours and the shading of slopes.
/// </summary>
public static class WorldMapPainter
{
    public const float SeaLevel = 30;

    static readonly byte[] Outside = { 6, 9, 11 };

    /// <param name="progress">How far it has got, a fraction of the whole; called every 64 rows and at the end.</param>
    /// <param name="stop">Asked, between rows, whether to give up; when it answers yes the picture is abandoned.</param>
    /// <returns>True when it was painted, false when it was stopped.</returns>
    public static bool Paint(Stream output, int size, double radius, Func<double, double, MapSample> sample, Action<double>? progress = null, Func<bool>? stop = null)
    {
        if (output is null) { throw new ArgumentNullException(nameof(output)); }
        if (sample is null) { throw new ArgumentNullException(nameof(sample)); }
        if (size is < 2 or > 8192) { throw new ArgumentOutOfRangeException(nameof(size)); }
        if (radius <= 0) { throw new ArgumentOutOfRangeException(nameof(radius)); }
        // This is metres per pixel. For example size 1024 and radius 10 500 give about 20.5 m.
        var cell = radius * 2 / size;
        var last = new float[size];
        var now = new float[size];
        var row = new byte[size * 3];
        using (var png = new PngWriter(output, size, size, true))
        {
            for (var py = 0; py < size; py++)
            {
                // Stop is checked before each row, so it takes effect only at a row boundary.
                if (stop is not null && stop()) { return false; }
                // Row 0 is the north edge, and the +0.5 samples each pixel's centre.
                var z = radius - (py + 0.5) * cell;
                for (var i = 0; i < size; i++)
                {
                    var x = -radius + (i + 0.5) * cell;
                    var o = i * 3;
                    // Pixels outside the disc get a fixed colour and height −20, so the slope of a
                    // neighbour still has a value to compare.
                    if (x * x + z * z > radius * radius) { now[i] = -20; row[o] = Outside[0]; row[o + 1] = Outside[1]; row[o + 2] = Outside[2]; continue; }
                    var s = sample(x, z);
                    // A height that is not finite is treated as sea level.
                    var h = float.IsNaN(s.Height) || float.IsInfinity(s.Height) ? SeaLevel : s.Height;
                    now[i] = h;
                    // the slope from the neighbours to the west and to the north
                    var left = i > 0 ? now[i - 1] : h;
                    var up = py > 0 ? last[i] : h;
                    Colour(s, h, h - left + (h - up), out var r, out var g, out var b);
                    row[o] = r; row[o + 1] = g; row[o + 2] = b;
                }
                png.WriteRow(row);
                // The buffers are swapped so last holds this row as the next row's north
                // neighbour, with no new arrays per row.
                var t = last; last = now; now = t;
                // Progress is reported at rows 0, 64, 128 and so on, and the final 1 comes only
                // after Finish.
                if ((py & 63) == 0) { progress?.Invoke((double)py / size); }
            }
            png.Finish();
        }
        progress?.Invoke(1);
        return true;
    }

    /// <summary>The colour of a spot: how high it lies, which biome it is, and how the land slopes there.</summary>
    public static void Colour(MapSample s, float h, float rise, out byte red, out byte green, out byte blue)
    {
        float r, g, b;
        if (h < SeaLevel)
        {
            // under water: darker the deeper it is
            var depth = MathF.Min(1, (SeaLevel - h) / 40);
            r = Mix(0.34f, 0.07f, depth); g = Mix(0.58f, 0.17f, depth); b = Mix(0.7f, 0.29f, depth);
        }
        else
        {
            switch (s.Biome)
            {
                case 0x0001: r = 0.57f; g = 0.66f; b = 0.36f; break;
                case 0x0002: r = 0.55f; g = 0.42f; b = 0.33f; break;
                case 0x0004: r = 0.93f; g = 0.94f; b = 0.96f; break;
                case 0x0008: r = 0.36f; g = 0.42f; b = 0.24f; break;
                case 0x0010: r = 0.86f; g = 0.78f; b = 0.47f; break;
                case 0x0020: r = 0.62f; g = 0.2f; b = 0.15f; break;
                case 0x0040: r = 0.86f; g = 0.91f; b = 0.97f; break;
                case 0x0200: r = 0.36f; g = 0.33f; b = 0.38f; break;
                default: r = 0.6f; g = 0.6f; b = 0.55f; break;
            }
            // Forest darkening is skipped for biomes 0x0004 and 0x0040.
            if (s.Forest && s.Biome is not 0x0004 and not 0x0040) { r *= 0.82f; g *= 0.86f; b *= 0.8f; }
            // a pale shore just above the sea
            if (h < 31.2f && s.Biome != 0x0004) { r = Mix(r, 0.8f, 0.5f); g = Mix(g, 0.74f, 0.5f); b = Mix(b, 0.56f, 0.5f); }
            // Brightness changes by at most ±38%. For example a rise of 4 gives 1 + 0.18 = 1.18.
            var shade = 1 + Math.Max(-0.38f, Math.Min(0.38f, rise * 0.045f));
            r *= shade; g *= shade; b *= shade;
        }
        red = Byte(r); green = Byte(g); blue = Byte(b);
    }

    static float Mix(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// This rounds to nearest and clamps, since shading can push a channel past 1.
    /// </summary>
    static byte Byte(float v) => (byte)Math.Max(0, Math.Min(255, (int)(v * 255 + 0.5f)));
}
