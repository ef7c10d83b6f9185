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
using Mono.Cecil;
using UnityEngine;

namespace DorlaVan.Example
{
    public static class GameHost
    {
        private static readonly ManualLogSource s_unityLog = BepInEx.Logging.Logger.CreateLogSource("Unity Log");
        private static readonly ManualLogSource s_chainLog = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        private static readonly ManualLogSource s_preloadLog = BepInEx.Logging.Logger.CreateLogSource("Preloader");
        private static byte[] s_gameAssembly;

        /// <summary>The game as built: game/assembly_valheim.dll and game/plugins/.</summary>
        public static string GameDir { get { return Path.Combine(AppContext.BaseDirectory, "game"); } }

        public static bool Started { get; private set; }

        /// <summary>The lines of each .cfg file in the work folder before this start (what a user left there), by file name.</summary>
        public static Dictionary<string, string[]> ConfigBefore { get; } = new Dictionary<string, string[]>();

        /// <summary>The plugins, in the order the chainloader started them.</summary>
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();

        /// <summary>
        /// Everything up to the game's first frame: the BepInEx folder under <paramref name="work"/>, the game
        /// assembly, then the plugins on the manager object (their Awake runs).
        /// </summary>
        public static void Start(string work) { Start(work, true, null); }

        /// <param name="preloader">false skips the preloader, as a game without BepInEx's patchers runs</param>
        /// <param name="valheim">the game assembly to load, game/assembly_valheim.dll when null</param>
        public static void Start(string work, bool preloader, string valheim)
        {
            if (Started) throw new InvalidOperationException("the host starts once per process");
            Started = true;
            Paths.SetRoot(Path.Combine(work, "BepInEx"));
            File.Delete(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            foreach (string cfg in Directory.GetFiles(Paths.ConfigPath, "*.cfg")) ConfigBefore[Path.GetFileName(cfg)] = File.ReadAllLines(cfg);
            Application.logMessageReceived += (text, trace, type) => s_unityLog.Log(Level(type), text);
            AssemblyLoadContext.Default.Resolving += Resolve;

            foreach (string folder in new[] { "plugins", "patchers" })
                foreach (string file in Directory.GetFiles(Path.Combine(GameDir, folder)))
                    File.Copy(file, Path.Combine(Paths.BepInExRootPath, folder, Path.GetFileName(file)), true);
            s_gameAssembly = Preload(valheim ?? Path.Combine(GameDir, "assembly_valheim.dll"), preloader);
            AssemblyLoadContext.Default.LoadFromStream(new MemoryStream(s_gameAssembly));

            LoadPlugins();
        }

        // like BepInEx's preloader: every patcher in patchers/ that targets the game assembly patches it before
        // anything loads it; the result is loaded, and dumped to BepInEx/DumpedAssemblies
        private static byte[] Preload(string path, bool run)
        {
            byte[] bytes = File.ReadAllBytes(path);
            if (!run)
            {
                s_preloadLog.LogInfo("Preloader skipped: " + Path.GetFileName(path) + " is loaded as it is");
                return bytes;
            }
            string name = Path.GetFileName(path);
            foreach (string dll in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll"))
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
                {
                    PropertyInfo targets = type.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static);
                    MethodInfo patch = type.GetMethod("Patch", BindingFlags.Public | BindingFlags.Static, null,
                        new[] { typeof(AssemblyDefinition) }, null);
                    if (targets == null || patch == null) continue;
                    if (!((IEnumerable<string>)targets.GetValue(null)).Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
                    s_preloadLog.LogInfo("Patching [" + name + "] with [" + type.FullName + "]");
                    var resolver = new DefaultAssemblyResolver();
                    resolver.AddSearchDirectory(Path.GetDirectoryName(path));
                    resolver.AddSearchDirectory(AppContext.BaseDirectory);
                    using (var asm = AssemblyDefinition.ReadAssembly(new MemoryStream(bytes), new ReaderParameters { AssemblyResolver = resolver }))
                    {
                        patch.Invoke(null, new object[] { asm });
                        var patched = new MemoryStream();
                        asm.Write(patched);
                        bytes = patched.ToArray();
                    }
                }
            string dump = Path.Combine(Paths.BepInExRootPath, "DumpedAssemblies");
            Directory.CreateDirectory(dump);
            File.WriteAllBytes(Path.Combine(dump, name), bytes);
            return bytes;
        }

        private static Assembly Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            foreach (string folder in new[] { Paths.PluginPath, Paths.PatcherPluginPath })
            {
                string path = Path.Combine(folder, name.Name + ".dll");
                if (File.Exists(path)) return context.LoadFromAssemblyPath(path);
            }
            return null;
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
