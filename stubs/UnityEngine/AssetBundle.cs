// Stand-in for Unity's AssetBundle: missing art is a blank placeholder. A bundle file is a text file listing the
// names of the assets it holds, one a line; an asset loaded by a listed name is a blank asset of the asked type
// (the same one each time), by any other name null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly HashSet<string> m_Names;
        private readonly Dictionary<(string, Type), Object> m_Loaded = new Dictionary<(string, Type), Object>();

        private AssetBundle(IEnumerable<string> names) { m_Names = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase); }

        /// <summary>The bundle in that file, or null (with an error logged) when there is none.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            var bundle = new AssetBundle(File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")));
            bundle.name = Path.GetFileName(path);
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (name == null || !m_Names.Contains(name)) return null;
            if (m_Loaded.TryGetValue((name.ToLowerInvariant(), typeof(T)), out Object loaded)) return (T)loaded;
            Object blank = typeof(T) == typeof(Shader) ? new Shader(name)
                : typeof(T) == typeof(ComputeShader) ? new ComputeShader(name)
                : (Object)Activator.CreateInstance(typeof(T), true);
            blank.name = name;
            m_Loaded[(name.ToLowerInvariant(), typeof(T))] = blank;
            return (T)blank;
        }
    }
}
