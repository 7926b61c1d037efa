// Stand-in for UnityEngine.Input: keys, mouse buttons and the mouse position, fed by the host
// frame by frame (a key pressed by the host is down for one frame, held, then released).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Fewer members than Unity's KeyCode, which also names joystick buttons and keys such as
    /// LeftWindows; only the keys listed here can be fed or queried.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Delete = 127, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Ampersand = 38, Quote = 39, LeftParen = 40, RightParen = 41,
        Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Colon = 58, Semicolon = 59,
        Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64, LeftBracket = 91, Backslash = 92, RightBracket = 93,
        Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightCommand = 309, LeftCommand = 310,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_releaseNext = new HashSet<KeyCode>();

        /// <summary>
        /// Settable here so the host can feed them; in Unity both mousePosition and inputString are
        /// read-only.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        /// <summary>No axis is fed here: every axis reads 0.</summary>
        public static float GetAxis(string axisName) => 0f;

        // ------------------------------------------------------------ fed by the host

        /// <summary>The key goes down at the next frame and is held until ReleaseKey.</summary>
        public static void PressKey(KeyCode key)
        {
            if (s_held.Add(key)) s_down.Add(key);
        }

        public static void ReleaseKey(KeyCode key)
        {
            if (s_held.Remove(key)) s_up.Add(key);
        }

        /// <summary>Down this frame, released after the next (a tap).</summary>
        public static void TapKey(KeyCode key)
        {
            PressKey(key);
            s_releaseNext.Add(key);
        }

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            foreach (KeyCode k in s_releaseNext) ReleaseKey(k);
            s_releaseNext.Clear();
            inputString = "";
        }

        internal static void Clear()
        {
            s_held.Clear(); s_down.Clear(); s_up.Clear(); s_releaseNext.Clear();
            mousePosition = Vector3.zero;
            inputString = "";
        }
    }
}
