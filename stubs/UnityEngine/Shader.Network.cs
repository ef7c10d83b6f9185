// Stand-in for Unity's Shader, the part WearNTearUpdater uses: property ids and global textures.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, Texture> s_globalTextures = new Dictionary<int, Texture>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static void SetGlobalTexture(int nameID, Texture value) { s_globalTextures[nameID] = value; }
    }
}
