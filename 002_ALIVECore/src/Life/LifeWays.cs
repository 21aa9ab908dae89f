/*
 * Cuts from a route the stretch between the route point nearest where a creature stands and
 * whichever route end lies nearer its goal, walking the route forward or backward as needed.
 */
using System;
using System.Collections.Generic;

namespace ALIVE.Core.Life;

/// <summary>
/// The part of a station's route worth going: from the point nearest
/// where a creature stands to the end nearest its goal.
/// </summary>
public static class LifeWays
{
    public static IReadOnlyList<(double X, double Z)> Along(IReadOnlyList<(double X, double Z)> route, (double X, double Z) from, (double X, double Z) to)
    {
        if (route == null || route.Count < 2)
        {
            return Array.Empty<(double, double)>();
        }

        var start = 0;
        // The nearest point wins by squared distance; on a tie the earlier index stays.
        for (var i = 1; i < route.Count; i++)
        {
            if (Sq(route[i], from) < Sq(route[start], from))
            {
                start = i;
            }
        }
        // On a tie the first end is taken.
        var end = Sq(route[0], to) <= Sq(route[route.Count - 1], to) ? 0 : route.Count - 1;
        var ok = new List<(double X, double Z)>();
        if (start <= end)
        {
            for (var i = start; i <= end; i++) ok.Add(route[i]);
        }
        else
        {
            // Start past end walks backward: with five points, start 3 and end 0 give points 3, 2,
            // 1, 0.
            for (var i = start; i >= end; i--) ok.Add(route[i]);
        }
        // Start on the chosen end leaves one point, so no way.
        return ok.Count < 2 ? Array.Empty<(double, double)>() : ok;
    }

    private static double Sq((double X, double Z) a, (double X, double Z) b)
    {
        var dx = a.X - b.X;
        var dz = a.Z - b.Z;
        return dx * dx + dz * dz;
    }
}
