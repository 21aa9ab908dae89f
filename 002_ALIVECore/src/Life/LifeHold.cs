using System;
using System.Collections.Generic;
using System.Linq;

namespace ALIVE.Core.Life;

using ALIVE.Core.Protocol.Messages;

/// <summary>
/// A creature the server told what to do, and until when.
/// </summary>
public sealed class LifeHold
{
    /// <summary>When the hold is spent.</summary>
    public double Until { get; init; }

    /// <summary>
    /// The turns, in the order the action is to be turned through, each
    /// with when it begins. Empty, it faces where it faced.
    /// </summary>
    public IReadOnlyList<(double At, string Face)> Faces { get; init; } = Array.Empty<(double, string)>();

    /// <summary>
    /// Times are tenths counted from now: ForTenths 25 at now 100 gives Until 102.5. OrderBy is
    /// stable, so equal starts keep message order.
    /// </summary>
    public static LifeHold From(NpcHold message, double now)
    {
        if (message == null)
        {
            throw new ArgumentNullException(nameof(message));
        }

        return new LifeHold
        {
            Until = now + message.ForTenths / 10.0,
            Faces = message.Faces.Select(f => (At: now + f.At / 10.0, f.Face)).OrderBy(f => f.At).ToList(),
        };
    }

    /// <summary>
    /// Strict, so at exactly Until the hold is spent.
    /// </summary>
    public bool HoldsAt(double now) => now < Until;

    /// <summary>What a creature meeting the hold faces, at a moment.</summary>
    public string FaceAt(double now)
    {
        // Before the first turn begins the first face still applies; no turns gives an empty face.
        // The loop relies on the sorted order.
        var face = Faces.Count > 0 ? Faces[0].Face : string.Empty;
        foreach (var turn in Faces)
        {
            if (turn.At > now)
            {
                break;
            }
            face = turn.Face;
        }
        return face;
    }

    /// <summary>A point to face, written as a face.</summary>
    public static string Point(double x, double z) =>
        "@" + Math.Round(x, 1, MidpointRounding.AwayFromZero).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "," +
        Math.Round(z, 1, MidpointRounding.AwayFromZero).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    public static bool TryPoint(string face, out double x, out double z)
    {
        x = z = 0;
        if (string.IsNullOrEmpty(face) || face[0] != '@')
        {
            return false;
        }
        var comma = face.IndexOf(',');
        // Reads back what Point writes, such as "@3.3,-1" for (3.25, -1); at least one character
        // must lie between '@' and the first comma.
        return comma > 1
            && double.TryParse(face.Substring(1, comma - 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)
            && double.TryParse(face.Substring(comma + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z);
    }
}
