// Stand-in for Valheim's Vector2s: a zone (sector) coordinate, x east and y north, in shorts.
using System;
using UnityEngine;

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public static bool operator ==(Vector2s a, Vector2s b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2s a, Vector2s b) { return !(a == b); }
    public bool Equals(Vector2s other) { return this == other; }
    public override bool Equals(object obj) { return obj is Vector2s other && this == other; }
    public override int GetHashCode() { return (x << 16) ^ (ushort)y; }
    public override string ToString() { return x + "," + y; }
}
