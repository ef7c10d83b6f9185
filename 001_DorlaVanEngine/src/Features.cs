/*
 * Keeps a registry of named on/off flags that live in memory until a config file is attached, and
 * then mirror entries in its "Engine" section. Once attached, config edits and calls to Set both
 * go through Feature.Switch. Switch keeps the config entry and On in step, and fires the feature's
 * Switched event and then the global Changed event, but only when the value actually changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace DorlaVan
{
    public static class Features
    {
        /// <summary>
        /// Names ignore case, so "Foo" and "foo" are the same flag.
        /// </summary>
        private static readonly Dictionary<string, Feature> s_byName =
            new Dictionary<string, Feature>(StringComparer.OrdinalIgnoreCase);
        private static ConfigFile s_config;

        public static event Action<Feature> Changed;


        public static IEnumerable<Feature> All { get { return s_byName.Values; } }
        public static ConfigFile Config        { get { return s_config; } }

        public static Feature Register(string name, bool defaultOn, string description)
        {
            Feature existing;
            // A repeated name returns the first registration, and the new default and description
            // are ignored.
            if (s_byName.TryGetValue(name, out existing))
                return existing;

            var f = new Feature(name, defaultOn, description);
            s_byName.Add(name, f);
            if (s_config != null)
                f.Bind(s_config);
            return f;
        }

        public static bool Get(string name)
        {
            Feature f;
            // An unknown name reads as off.
            return s_byName.TryGetValue(name, out f) && f.On;
        }

        public static bool Set(string name, bool on)
        {
            Feature f;
            // Set never creates a flag; it returns false for an unknown name.
            if (!s_byName.TryGetValue(name, out f))
                return false;
            f.Switch(on);
            return true;
        }


        internal static void BindConfig(ConfigFile config)
        {
            s_config = config;
            foreach (var f in s_byName.Values)
                f.Bind(config);
        }

        internal static void Raise(Feature f)
        {
            if (Changed != null)
                Changed(f);
        }
    }


    public sealed class Feature
    {
        public readonly string Name;
        public readonly string Description;

        /// <summary>
        /// Writing On directly skips the config entry and both events.
        /// </summary>
        public bool On;
        public event Action<bool> Switched;

        private ConfigEntry<bool> _entry;


        internal Feature(string name, bool on, string description)
        {
            Name = name;
            On = on;
            Description = description;
        }

        internal void Bind(ConfigFile config)
        {
            // A feature binds at most once, so later calls do nothing.
            if (_entry != null) return;
            _entry = config.Bind("Engine", Name, On, Description);
            // A value already stored in the config overrides the registered default, and if the
            // two differ the events fire here.
            Switch(_entry.Value);
            _entry.SettingChanged += (_, __) => Switch(_entry.Value);
        }

        internal void Switch(bool on)
        {
            // BepInEx raises SettingChanged from this assignment, so the handler's nested Switch
            // updates On and fires the events once. When control returns here, On already equals
            // on and the method exits.
            if (_entry != null && _entry.Value != on)
                _entry.Value = on;

            if (On == on)
                return;
            On = on;
            if (Switched != null)
                Switched(on);
            Features.Raise(this);
        }

        public override string ToString() { return Name + "=" + (On ? "on" : "off"); }
    }
}
