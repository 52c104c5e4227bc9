// Stand-in for BepInEx: KeyboardShortcut, a main key with held modifier keys, read from UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        // Keys that count as modifiers: a shortcut fires only when none of them is held beyond its own.
        static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt,
        };

        readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // With MainKey None the modifiers are silently dropped here, where BepInEx throws
            // ArgumentException.
            this.modifiers = mainKey == KeyCode.None || modifiers == null
                ? Array.Empty<KeyCode>()
                : modifiers.Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        // Pressed this frame, held, or released this frame, each with exactly its modifiers held.
        public bool IsDown() { return MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersHeld(); }
        public bool IsPressed() { return MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersHeld(); }
        public bool IsUp() { return MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersHeld(); }

        bool ModifiersHeld()
        {
            KeyCode main = MainKey;
            IEnumerable<KeyCode> own = Modifiers;
            return own.All(Input.GetKey) && !ModifierKeys.Any(k => k != main && !own.Contains(k) && Input.GetKey(k));
        }

        // "LeftControl + F": modifiers first, the main key last; "None" when empty.
        public string Serialize() { return MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Append(MainKey)); }

        /// <summary>
        /// Here the last key read is the main key, and an unknown name throws FormatException;
        /// BepInEx writes and reads the main key first and, on a bad name, logs an error and
        /// returns Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] keys = (text ?? "").Split('+').Select(k => k.Trim()).Where(k => k.Length > 0)
                .Select(k => Enum.TryParse(k, true, out KeyCode key) ? key : throw new FormatException("Unknown key name " + k)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
        }

        public override string ToString() { return Serialize(); }

        public bool Equals(KeyboardShortcut other)
        {
            return MainKey == other.MainKey && Modifiers.Count() == other.Modifiers.Count() && !Modifiers.Except(other.Modifiers).Any();
        }

        public override bool Equals(object obj) { return obj is KeyboardShortcut other && Equals(other); }
        public override int GetHashCode() { return Modifiers.Aggregate((int)MainKey, (hash, key) => hash ^ ((int)key * 397)); }
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) { return a.Equals(b); }
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) { return !a.Equals(b); }
    }
}
