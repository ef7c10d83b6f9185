// Stand-in for BepInEx.Bootstrap.Chainloader's state: the manager GameObject that carries the plugins and
// the loaded plugins by GUID. The host that plays the chainloader fills both.
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; set; }
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
