// Stand-in for Valheim's ZDOID: a ZDO's id, the session that made it and a running number.
using System;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() { return UserID == 0L && ID == 0u; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public bool Equals(ZDOID other) { return this == other; }
    public override bool Equals(object obj) { return obj is ZDOID other && this == other; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID * 397; }
    public override string ToString() { return UserID + ":" + ID; }
}
