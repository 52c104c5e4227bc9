using UnityEngine;

namespace GC.Client.Fields;

/// <summary>
/// Stored and synced by ordinal, so the order of members must not change.
/// </summary>
public enum FieldColor
{
    Yellow,
    Orange,
    Red,
    Green,
    Turquoise,
    Blue,
    Purple,
    White
}

// a neighbouring field: its position, radius and body
internal struct Neighbour
{
    public Vector3 Position;
    public float Radius;
    public float Body;
}
