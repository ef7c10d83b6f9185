/*
 * Scans this plugin's own assembly for classes marked with EngineModuleAttribute and calls a
 * static Install(Harmony) on each, passing one shared Harmony instance. A module that throws is
 * logged and skipped, and the loop goes on to the next. Only after every module has run are the
 * registered feature flags bound to this plugin's config.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;


namespace DorlaVan.Engine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EngineModuleAttribute : Attribute { }


    // Installs every engine module and binds the registered feature flags to
    // this plugin's config, so a mechanic can ship switchable without owning its config.
    [BepInPlugin(Guid, Name, Version)]
    public class EnginePlugin : BaseUnityPlugin
    {
        public const string Guid    = "valheim.dorlavan.engine";
        public const string Name    = "DorlaVan Engine";
        public const string Version = "0.1.1";

        internal static ManualLogSource Log;
        internal static Harmony         Harmony;


        private void Awake()
        {
            Log = Logger;
            Harmony = new Harmony(Guid);

            // Sorting by type name gives a fixed install order whatever order reflection returns
            // the types in.
            var found = typeof(EnginePlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttribute<EngineModuleAttribute>() != null)
                .OrderBy(t => t.Name);

            foreach (var module in found)
            {
                // Install may be public or not. A marked class with no static Install is still
                // logged as installed.
                MethodInfo install = module.GetMethod("Install",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                try
                {
                    if (install != null)
                        install.Invoke(null, new object[] { Harmony });
                    Log.LogInfo("module " + module.Name + " installed");
                }
                catch (Exception e)
                {
                    // MethodInfo.Invoke wraps a thrown exception in TargetInvocationException, so
                    // the inner exception is logged when there is one.
                    Log.LogError(string.Format("module {0} failed to install, left out: {1}",
                        module.Name, e.InnerException ?? e));
                }
            }

            // Flags registered by modules during Install are bound here. Flags registered later
            // are bound at once inside Features.Register.
            Features.BindConfig(Config);
            Log.LogInfo("features: " + string.Join(", ", Features.All.Select(f => f.ToString())));
        }
    }
}
