// Stand-in for Valheim's Vector2s, the Terrain area's part until the Network area's home file has these: a zone's
// grid coordinates.
using System;

public partial struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2s other && Equals(other); }
    public override int GetHashCode() { return x << 16 | (ushort)y; }
    public static bool operator ==(Vector2s a, Vector2s b) { return a.Equals(b); }
    public static bool operator !=(Vector2s a, Vector2s b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}
