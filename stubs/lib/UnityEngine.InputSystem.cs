// Stand-in for Unity's Input System (UnityEngine.InputSystem), which no registry here serves: the keyboard,
// whose keys the frame driver presses for one frame.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space, Enter, Tab, Backquote, Escape,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        internal readonly HashSet<Key> Pressed = new();

        public static Keyboard current { get; } = new();

        public KeyControl this[Key key] => new(Pressed.Contains(key));
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        internal KeyControl(bool pressed) => wasPressedThisFrame = pressed;

        public bool wasPressedThisFrame { get; }
    }
}
