// Stand-in for Unity's AssetBundle: missing art is a blank placeholder. A bundle file is a text file listing the
// names of the assets it holds, one a line (a shader's with the names of its passes after a colon); an asset loaded
// by a listed name is a blank asset of the asked type (the same one each time), by any other name null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public partial class AssetBundle : Object
    {
        private readonly HashSet<string> m_Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string[]> m_Passes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(string, Type), Object> m_Loaded = new Dictionary<(string, Type), Object>();

        // each line: an asset's name, for a shader with the names of its passes after a colon
        private AssetBundle(IEnumerable<string> lines)
        {
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                string name = colon < 0 ? line : line.Substring(0, colon).Trim();
                m_Names.Add(name);
                if (colon >= 0) m_Passes[name] = line.Substring(colon + 1).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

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
            Object blank = typeof(T) == typeof(Shader) ? new Shader(name, m_Passes.TryGetValue(name, out string[] passes) ? passes : new string[0], new string[0])
                : typeof(T) == typeof(ComputeShader) ? new ComputeShader(name)
                : (Object)Activator.CreateInstance(typeof(T), true);
            blank.name = name;
            m_Loaded[(name.ToLowerInvariant(), typeof(T))] = blank;
            return (T)blank;
        }
    }
}
