// The host's hand on the game's own GUI: clicks on its widgets (a Widget or Button seen by the
// HUD camera), typing into the part panel's number boxes, and the buttons of the immediate-mode
// GUI (found by their text).
using System;
using System.Linq;
using UnityEngine;

namespace Host
{
    public static class GameWidgets
    {
        /// <summary>click PATH: the mouse presses and releases on the game widget at PATH, at its place on the screen through the HUD camera; false when PATH is no game widget.</summary>
        public static bool Click(string path)
        {
            GameObject go = Paths.Find(path);
            if (go == null || go.GetComponent<Widget>() == null) return false;
            Vector3 screen = WPFMonoBehaviour.hudCamera.WorldToScreenPoint(go.transform.position);
            Input.mousePosition = new Vector3(Mathf.Round(screen.x), Mathf.Round(screen.y), 0f);
            Input.PressKey(KeyCode.Mouse0);
            Player.Frame();
            Widget hit = GuiManager.WidgetAt(Input.mousePosition);
            Input.ReleaseKey(KeyCode.Mouse0);
            Player.Frame();
            Console.WriteLine("clicked " + path + " at (" + Input.mousePosition.x + ", " + Input.mousePosition.y + ")"
                + (hit != null && hit.gameObject != go ? " (" + hit.name + " took it)" : ""));
            return true;
        }

        /// <summary>type PATH TEXT: clicks the number box at PATH, then the text is typed in one frame.</summary>
        public static bool Type(string path, string text)
        {
            if (!Click(path)) return false;
            Input.inputString = text;
            Player.Frame();
            Console.WriteLine("typed " + text + (HintMenuField.Active != null ? " into " + HintMenuField.Active.name : ""));
            return true;
        }

        /// <summary>gui [TEXT]: one frame; lists the immediate-mode buttons shown, or clicks the one with that text.</summary>
        public static void Gui(string text)
        {
            if (text != null) GUI.Click(text);
            Player.Frame();
            var shown = GUI.Shown;
            if (text == null)
            {
                foreach (var b in shown) Console.WriteLine("  " + b.Text + (b.Enabled ? "" : " (disabled)"));
                return;
            }
            var button = shown.FirstOrDefault(b => b.Text == text);
            Console.WriteLine(button.Text == null ? "no button " + text : button.Enabled ? "clicked " + text : text + " is disabled");
        }
    }
}
