// Stand-in for Unity's Input System keyboard (UnityEngine.InputSystem): keys the host holds down; written for this plug-in.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        Space, Enter, Escape, Tab, LeftShift, LeftCtrl,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Backquote
    }

    public class KeyControl
    {
        internal KeyControl()
        {
        }

        public bool isPressed { get; internal set; }
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// Always a non-null instance here, unlike Unity, where current is null when no keyboard
        /// device exists.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out var control)) keys[key] = control = new KeyControl();
                return control;
            }
        }

        public void Hold(Key key, bool down) => this[key].isPressed = down;
    }
}
