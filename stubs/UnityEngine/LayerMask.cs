// Stand-in for Unity's LayerMask: the game's layers by name (Unity's built-in ones and the game's own that the
// mod asks for; the numbers are this stand-in's project settings).
namespace UnityEngine
{
    public partial struct LayerMask
    {
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "effect", "item", "piece", "piece_nonsolid", "Default_small", "character", "vehicle", "static_solid",
            "blocker", "InstanceRenderer", "", "", "", "", "", "",
            "", "", "", "", "", "", "", "",
        };

        private int m_Mask;

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

        /// <summary>The layer with this name, or -1.</summary>
        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            return System.Array.IndexOf(s_names, layerName);
        }

        /// <summary>The mask of the named layers (unknown names add nothing).</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        /// <summary>The name of layer 0..31, "" for an unnamed layer.</summary>
        public static string LayerToName(int layer)
        {
            return (uint)layer < (uint)s_names.Length ? s_names[layer] : "";
        }
    }
}
