// Stand-in for Valheim's Minimap, the part the profile save uses: the explored map (one bit a pixel, the
// player's own and the shared), the pins, and the map data kept in the player's profile.
using System.Collections.Generic;
using UnityEngine;

public partial class Minimap : MonoBehaviour
{
    private const int MapDataVersion = 8;

    private System.Collections.BitArray m_exploredOthers;
    private List<PinData> m_pins = new List<PinData>();

    public enum PinType
    {
        Icon0,
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save = true;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
    }

    /// <summary>Version, then gzipped: texture size, a byte per explored pixel (own, then shared), the saved pins,
    /// and whether the player's position is public.</summary>
    public byte[] GetMapData()
    {
        var pkg = new ZPackage();
        pkg.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) pkg.Write(m_explored[i]);
        for (int i = 0; i < m_exploredOthers.Length; i++) pkg.Write(m_exploredOthers[i]);
        var saved = m_pins.FindAll(p => p.m_save);
        pkg.Write(saved.Count);
        foreach (PinData pin in saved)
        {
            pkg.Write(pin.m_name);
            pkg.Write(pin.m_pos);
            pkg.Write((int)pin.m_type);
            pkg.Write(pin.m_checked);
            pkg.Write(pin.m_ownerID);
            pkg.Write(pin.m_author.ToString());
        }
        pkg.Write(ZNet.instance.IsReferencePositionPublic());
        var data = new ZPackage();
        data.Write(MapDataVersion);
        data.WriteCompressed(pkg);
        ZLog.Log("Minimap: compressed mapData " + pkg.Size() + " => " + data.Size() + " bytes");
        return data.GetArray();
    }

    public void SaveMapData() { Game.instance.GetPlayerProfile().SetMapData(GetMapData()); }
}
