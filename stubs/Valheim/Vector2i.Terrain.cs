// Stand-in for Valheim's Vector2i, the Terrain area's part until the Network area's home file has these: a pair of
// grid coordinates (the world generator's river grid).
using System;

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) { return x == other.x && y == other.y; }
    public override bool Equals(object obj) { return obj is Vector2i other && Equals(other); }
    public override int GetHashCode() { return x * 73856093 ^ y; }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
}
