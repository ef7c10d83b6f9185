// Stand-in for Valheim's ZoneSystem, the Play area's part: the size of a zone, whether a global key is set, and
// whether a zone lies within a round radius of another (the non-classic simulation areas are round: a zone
// counts when its centre is within the radius plus half a zone, the distant ring a quarter zone more).
public partial class ZoneSystem
{
    public float m_zoneSize = ZoneSize;

    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key, out float _); }

    public bool ZonesWithinRadius(Vector2s center, Vector2s zone, int radius, bool distant)
    {
        float r = radius + (distant ? 0.75f : 0.5f);
        int dx = zone.x - center.x, dy = zone.y - center.y;
        return dx * dx + dy * dy <= r * r;
    }
}
