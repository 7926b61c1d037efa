using System;
using UnityEngine;

namespace Innovation.Tests.Editing
{
    /// <summary>The construction scene of a freshly started program, driven by the mouse and keys as the player does.</summary>
    internal static class EditingWorld
    {
        internal const string Menu = "HUDCamera/HintPartMenu";
        internal const string HintButton = "HUDCamera/HintButton";

        internal static LevelManager Level => WPFMonoBehaviour.levelManager;

        internal static BasePart Place(BasePart.PartType type, int x, int y) => Level.ConstructionUI.PlacePart(type, x, y);

        /// <summary>The screen pixel of a point of the build grid: 54 px a cell, cell (0, 0) at 960, 540.</summary>
        internal static Vector3 Cell(float x, float y) => new Vector3(960f + 54f * x, 540f + 54f * y, 0f);

        /// <summary>The screen pixel of a HUD object, through the HUD camera.</summary>
        internal static Vector3 Hud(string path) => WPFMonoBehaviour.hudCamera.WorldToScreenPoint(GameObject.Find("/" + path).transform.position);

        internal static void Down(Vector3 at) { Input.mousePosition = at; Input.PressKey(KeyCode.Mouse0); HostRun.Frames(1); }

        internal static void Up(Vector3 at) { Input.mousePosition = at; Input.ReleaseKey(KeyCode.Mouse0); HostRun.Frames(1); }

        internal static void Drag(Vector3 from, Vector3 to)
        {
            Down(from);
            Input.mousePosition = Vector3.Lerp(from, to, 0.5f);
            HostRun.Frames(1);
            Input.mousePosition = to;
            HostRun.Frames(1);
            Up(to);
        }

        internal static void Hold(Vector3 at, int frames)
        {
            Down(at);
            HostRun.Frames(frames);
            Up(at);
        }

        internal static void Click(string path) => Hold(Hud(path), 0);

        /// <summary>A drag up on the open panel's title: the list scrolls three rows.</summary>
        internal static void ScrollDown()
        {
            Vector3 title = Hud(Menu + "/Title");
            Drag(title, title + new Vector3(0f, 120f, 0f));
        }

        internal static void OpenMenu(BasePart part) => Hold(Cell(part.m_coordX, part.m_coordY), 25);

        internal static void Tap(KeyCode key)
        {
            Input.TapKey(key);
            HostRun.Frames(2);
        }

        /// <summary>Clicks the row's number box and types the text in one frame.</summary>
        internal static void Type(string label, string text)
        {
            Click(Row(label) + "ValueBox");
            Input.inputString = text;
            HostRun.Frames(1);
        }

        /// <summary>The path of the shown row with that label, less the child's suffix (Up, Down, Value, ValueBox).</summary>
        internal static string Row(string label)
        {
            for (int i = 0; i < 8; i++)
            {
                string row = Menu + "/TunerList/TunerRow" + i + "/TunerRow" + i;
                GameObject text = GameObject.Find("/" + row + "Label");
                if (text != null && text.GetComponent<TextMesh>().text == label) return row;
            }
            throw new InvalidOperationException("no row " + label);
        }

        internal static string Value(string label) => GameObject.Find("/" + Row(label) + "Value").GetComponent<TextMesh>().text;

        /// <summary>One OnGUI frame that clicks the immediate-mode button with that text; returns what was logged.</summary>
        internal static string Gui(string text)
        {
            GUI.Click(text);
            return HostRun.Frames(1);
        }
    }
}
