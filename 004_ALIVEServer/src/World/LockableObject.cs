/*
 * A plain data holder for one object's prefab, kind, spot, X/Y/Z position and usable flag, each
 * settable only when the object is created.
 */
namespace ALIVE.Server.World;

public sealed class LockableObject
{
    public string Prefab { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;
    public string Spot { get; init; } = string.Empty;
    public double X { get; init; }
    public double Y { get; init; }
    public double Z { get; init; }
    public bool Usable { get; init; }
}
