/*
 * Holds two immutable results for quest handlers: a set of requested content ids grouped into five
 * categories, with a version number and a structures flag, and a summed health paired with its
 * piece count.
 */
namespace ALIVE.Server.Quests;

/// <summary>Handler <c>required-*</c> config: content ids, plus the
/// <c>structures</c> boolean toggle.</summary>
public sealed class WorkWanted
{
    /// <summary>
    /// Internal, so only code in this assembly can build one; every property is set here once and
    /// never changes.
    /// </summary>
    internal WorkWanted(int version,
        System.Collections.Generic.IReadOnlyCollection<string> items,
        System.Collections.Generic.IReadOnlyCollection<string> nodes,
        System.Collections.Generic.IReadOnlyCollection<string> pieces,
        System.Collections.Generic.IReadOnlyCollection<string> creatures,
        System.Collections.Generic.IReadOnlyCollection<string> stations,
        bool structures)
    {
        Version = version;
        Items = items;
        Nodes = nodes;
        Pieces = pieces;
        Creatures = creatures;
        Stations = stations;
        Structures = structures;
    }

    public int Version { get; }
    public System.Collections.Generic.IReadOnlyCollection<string> Items { get; }
    /// <summary>
    /// True when any of the five collections has an element or Structures is set; Version plays no
    /// part. For example, five empty collections with Structures false give false.
    /// </summary>
    public bool Any => Items.Count > 0 || Nodes.Count > 0 || Pieces.Count > 0 || Creatures.Count > 0 || Stations.Count > 0 || Structures;
    public System.Collections.Generic.IReadOnlyCollection<string> Nodes { get; }
    public System.Collections.Generic.IReadOnlyCollection<string> Pieces { get; }
    public System.Collections.Generic.IReadOnlyCollection<string> Creatures { get; }
    public System.Collections.Generic.IReadOnlyCollection<string> Stations { get; }
    public bool Structures { get; }
}

/// <summary>Handler <c>structure-health</c> aggregate: summed health
/// + piece count.</summary>
public sealed class StructureHealth
{
    /// <summary>
    /// Stores both values as passed, with no range check, so zero pieces or a negative health are
    /// kept unchanged.
    /// </summary>
    public StructureHealth(double current, int pieces)
    {
        Current = current;
        Pieces = pieces;
    }

    public double Current { get; }
    public int Pieces { get; }
}
