// The host's part: what BepInEx and the game do around the DorlaVan plugins. It makes a BepInEx folder
// under a work folder, loads the game assembly (through the preloader's patch when there is one), loads
// the plugins like the chainloader, and steps the game's frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace DorlaVan.Example
{
    public static class GameHost
    {
        private static readonly ManualLogSource s_unityLog = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
        private static readonly ManualLogSource s_chainLog = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        private static byte[] s_gameAssembly;

        /// <summary>The game as built: game/assembly_valheim.dll and game/plugins/.</summary>
        public static string GameDir { get { return Path.Combine(AppContext.BaseDirectory, "game"); } }

        public static bool Started { get; private set; }

        /// <summary>The plugins, in the order the chainloader started them.</summary>
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>
        /// Everything up to the game's first frame: the BepInEx folder under <paramref name="work"/>, the game
        /// assembly, then the plugins on the manager object (their Awake runs).
        /// </summary>
        public static void Start(string work)
        {
            if (Started) throw new InvalidOperationException("the host starts once per process");
            Started = true;
            Paths.SetRoot(Path.Combine(work, "BepInEx"));
            File.Delete(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            Application.logMessageReceived += (text, trace, type) => s_unityLog.Log(Level(type), text);
            AssemblyLoadContext.Default.Resolving += Resolve;

            foreach (string file in Directory.GetFiles(Path.Combine(GameDir, "plugins")))
                File.Copy(file, Path.Combine(Paths.PluginPath, Path.GetFileName(file)), true);
            s_gameAssembly = File.ReadAllBytes(Path.Combine(GameDir, "assembly_valheim.dll"));
            AssemblyLoadContext.Default.LoadFromStream(new MemoryStream(s_gameAssembly));

            LoadPlugins();
        }

        private static Assembly Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            string path = Path.Combine(Paths.PluginPath, name.Name + ".dll");
            return File.Exists(path) ? context.LoadFromAssemblyPath(path) : null;
        }

        // like the chainloader: every plugin class in plugins/, dependencies first, each added to the manager object
        private static void LoadPlugins()
        {
            var infos = new List<(PluginInfo Info, Type Type)>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll"))
            {
                Assembly asm = Assembly.LoadFrom(dll);
                foreach (Type type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    infos.Add((new PluginInfo
                    {
                        Metadata = meta,
                        Location = dll,
                        TypeName = type.FullName,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray()
                    }, type));
                }
            }
            s_chainLog.LogInfo(infos.Count + " plugins to load");
            Chainloader.ManagerObject = new GameObject("BepInEx_Manager");
            var done = new HashSet<string>();
            while (infos.Count > 0)
            {
                var next = infos.FirstOrDefault(p => p.Info.Dependencies.All(d => done.Contains(d.DependencyGUID)));
                if (next.Info == null)
                {
                    foreach (var p in infos)
                        s_chainLog.LogError("Could not load [" + p.Info + "] because it has missing dependencies");
                    break;
                }
                infos.Remove(next);
                Chainloader.PluginInfos[next.Info.Metadata.GUID] = next.Info;
                s_chainLog.LogInfo("Loading [" + next.Info + "]");
                Plugins.Add((BaseUnityPlugin)Chainloader.ManagerObject.AddComponent(next.Type));
                done.Add(next.Info.Metadata.GUID);
            }
            s_chainLog.LogMessage("Chainloader startup complete");
        }

        /// <summary>Runs <paramref name="count"/> frames of the game, <paramref name="deltaTime"/> seconds each.</summary>
        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Host.Frame(deltaTime);
        }

        private static LogLevel Level(LogType type)
        {
            switch (type)
            {
                case LogType.Error:
                case LogType.Exception:
                case LogType.Assert:
                    return LogLevel.Error;
                case LogType.Warning:
                    return LogLevel.Warning;
                default:
                    return LogLevel.Info;
            }
        }
    }
}
