// Stand-in for BepInEx.Paths: the folders of a BepInEx install, set by the host that plays the chainloader.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }

        /// <summary>Points every path at a BepInEx folder under <paramref name="root"/> and makes the folders.</summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = Path.GetFullPath(root);
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
            Directory.CreateDirectory(PatcherPluginPath);
        }
    }
}
