// Stand-in for BepInEx's plugin base class and attributes: a plugin is a MonoBehaviour with its own
// log source and its own config file, <config>/<GUID>.cfg.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        /// <summary>
        /// The minimum version argument is ignored in this stub, so no minimum version is kept;
        /// BepInEx parses it into the dependency's MinimumVersion.
        /// </summary>
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion)
        {
            this.DependencyGUID = DependencyGUID;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public IEnumerable<BepInDependency> Dependencies { get; set; } = new BepInDependency[0];
        public string Location { get; set; }
        public string TypeName { get; set; }
        public BaseUnityPlugin Instance { get; set; }

        public override string ToString() { return Metadata.Name + " " + Metadata.Version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (metadata == null)
                throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + ": it has no BepInPlugin attribute.");
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
                Chainloader.PluginInfos[metadata.GUID] = info = new PluginInfo { Metadata = metadata, TypeName = GetType().FullName };
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? ".", metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
