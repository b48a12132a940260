/*
 * Stand-in for Unity's input package: the keyboard with the keys pressed this frame, which the
 * host program sets and Engine.Frame clears, and the keys held down.
 */
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Digit1 to Digit9 and then Digit0 run in that order, and Numpad0 to Numpad9 in theirs.
    /// </summary>
    public enum Key
    {
        None, Space, Escape, E, F, Q, R,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F2
    }

    public class KeyControl
    {
        private readonly Keyboard keyboard;
        private readonly Key key;
        internal KeyControl(Keyboard keyboard, Key key) { this.keyboard = keyboard; this.key = key; }
        public bool wasPressedThisFrame => keyboard.pressed.Contains(key);
        public bool isPressed => keyboard.held.Contains(key);
    }

    public class Keyboard
    {
        public static Keyboard current = new Keyboard();
        public readonly HashSet<Key> pressed = new HashSet<Key>(), held = new HashSet<Key>();
        public KeyControl this[Key key] => new KeyControl(this, key);
        public KeyControl f2Key => this[Key.F2];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl qKey => this[Key.Q];
        public KeyControl eKey => this[Key.E];
        public KeyControl rKey => this[Key.R];
        public KeyControl fKey => this[Key.F];
        public KeyControl spaceKey => this[Key.Space];
    }
}
