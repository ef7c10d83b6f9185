// Stand-in for Valheim's ZoneSystem, the Play area's part: whether a global key is set.
public partial class ZoneSystem
{
    public bool GetGlobalKey(GlobalKeys key) { return GetGlobalKey(key, out float _); }
}
