// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event): nothing is
// laid out or drawn. Each OnGUI pass of the player loop records the buttons it shows, by their
// text and enabled state; a button the host has clicked (GUI.Click) answers true once, if enabled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUIStyle { }

    public sealed class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public sealed class Event
    {
        public static Event current { get; } = new Event();

        /// <summary>GUI coordinates: from the top left of the screen.</summary>
        public Vector2 mousePosition => new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
    }

    public static class GUI
    {
        private static string s_click;
        private static readonly List<(string Text, bool Enabled)> s_shown = new List<(string, bool)>();

        public static GUISkin skin { get; } = new GUISkin();
        public static bool enabled { get; set; } = true;
        public static string tooltip { get; set; } = "";

        public static void Label(Rect position, string text, GUIStyle style) { }

        /// <summary>The buttons the last OnGUI pass showed.</summary>
        public static IReadOnlyList<(string Text, bool Enabled)> Shown => s_shown.ToArray();

        /// <summary>Fed by the host: the next OnGUI pass clicks the button with that text.</summary>
        public static void Click(string text) => s_click = text;

        internal static bool Button(string text)
        {
            s_shown.Add((text, enabled));
            if (s_click != text || !enabled) return false;
            s_click = null;
            return true;
        }

        /// <summary>One OnGUI pass of the player loop.</summary>
        internal static void Pass(Action onGui)
        {
            s_shown.Clear();
            enabled = true;
            onGui();
            s_click = null;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text);
    }
}
