// The example's arguments: "--name value" pairs and "--flag" switches.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DorlaVan.Example
{
    public sealed class Options
    {
        /// <summary>
        /// Each name maps to its values in the order given, so a present name always has at least
        /// one value.
        /// </summary>
        private readonly Dictionary<string, List<string>> _values = new Dictionary<string, List<string>>();

        public Options(params string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string name = args[i];
                // Every argument in name position must start with "--", so "--frames 5 6" throws
                // on "6".
                if (!name.StartsWith("--")) throw new UsageException("expected --name, got " + name);
                // A name that is followed by another "--" argument, or that ends the list, is a
                // switch with the value "true". For example, "--server --frames 5" gives --server
                // "true" and --frames "5".
                string value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
                if (!_values.TryGetValue(name, out List<string> list)) _values[name] = list = new List<string>();
                list.Add(value);
            }
        }

        public bool Has(string name) { return _values.ContainsKey(name); }

        public string Get(string name, string fallback)
        {
            // When a name repeats, the last value given wins.
            return _values.TryGetValue(name, out List<string> list) ? list[list.Count - 1] : fallback;
        }

        /// <summary>Every value given for a name that may repeat (--portal a --portal b).</summary>
        public IReadOnlyList<string> All(string name)
        {
            return _values.TryGetValue(name, out List<string> list) ? list : (IReadOnlyList<string>)new string[0];
        }

        /// <summary>
        /// The fallback goes through the same invariant-culture text path, and a value that is not
        /// a number makes int.Parse throw FormatException.
        /// </summary>
        public int Int(string name, int fallback) { return int.Parse(Get(name, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture); }
        public float Float(string name, float fallback) { return float.Parse(Get(name, fallback.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture); }

        /// <summary>"x,y,z" (or "x,z" on the ground plane, y = 0).</summary>
        public static Vector3 ParseVector(string text)
        {
            string[] p = text.Split(',');
            float F(int i) { return float.Parse(p[i], CultureInfo.InvariantCulture); }
            // Two parts give a ground point, so "3,5" becomes (3, 0, 5).
            return p.Length == 2 ? new Vector3(F(0), 0f, F(1)) : new Vector3(F(0), F(1), F(2));
        }

        /// <summary>
        /// The empty fallback is never used, because Has has already found the name.
        /// </summary>
        public Vector3 Vector(string name, Vector3 fallback) { return Has(name) ? ParseVector(Get(name, "")) : fallback; }
    }

    /// <summary>An argument the example cannot take: the run ends with its message.</summary>
    public sealed class UsageException : Exception
    {
        public UsageException(string message) : base(message) { }
    }
}
