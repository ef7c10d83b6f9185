// Stand-in for BepInEx.Configuration.KeyboardShortcut: a main key with modifiers, read from UnityEngine.Input.
using System;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _keys;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat(modifiers ?? new KeyCode[0]).ToArray();
        }

        public KeyCode MainKey { get { return _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None; } }
        public KeyCode[] Modifiers { get { return _keys == null ? new KeyCode[0] : _keys.Skip(1).ToArray(); } }

        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }

        private bool ModifiersHeld() { return Modifiers.All(Input.GetKey); }

        public string Serialize() { return string.Join(" + ", (_keys ?? new[] { KeyCode.None }).Select(k => k.ToString())); }

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name makes Enum.Parse throw here; BepInEx catches that error, logs it
            // and returns Empty.
            KeyCode[] keys = text.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() { return Serialize(); }
    }
}
