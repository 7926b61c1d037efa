// The host example's commands: each reads its arguments, does what the player or the game would
// do, and prints what happened.
using System;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Host
{
    public static class Commands
    {
        /// <summary>Runs one command line; false ends the host.</summary>
        public static bool Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "frames":
                    int n = words.Length > 1 ? int.Parse(words[1]) : 1;
                    for (int i = 0; i < n && !Player.QuitRequested; i++) Player.Frame();
                    Console.WriteLine("frame " + Time.frameCount + ", time " + Time.time.ToString("0.00"));
                    return true;
                case "wait":
                    Program.Wait(Program.ParseFloat(words[1]));
                    Console.WriteLine("frame " + Time.frameCount + ", time " + Time.time.ToString("0.00"));
                    return true;
                case "tree":
                    Console.Write(Tree.Print(words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1) : null));
                    return true;
                case "key":
                    // KEY or a chord such as LeftControl+RightArrow: all go down together for one frame.
                    var keys = Array.ConvertAll(words[1].Split('+'), k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true));
                    foreach (KeyCode key in keys) Input.TapKey(key);
                    Player.Frame();
                    Player.Frame();
                    Console.WriteLine("pressed " + string.Join("+", keys));
                    return true;
                case "place":
                    Place(words);
                    return true;
                case "play":
                    Scene.Level.SetGameState(LevelManager.GameState.Running);
                    Console.WriteLine("running: " + Scene.Level.ContraptionRunning.Parts.Count + " parts");
                    return true;
                case "build":
                    Scene.Level.SetGameState(LevelManager.GameState.Building);
                    Console.WriteLine("building: " + Scene.Level.ContraptionProto.Parts.Count + " parts");
                    return true;
                case "pointer":
                    Pointer(words[1], Program.ParseFloat(words[2]), Program.ParseFloat(words[3]));
                    return true;
                case "save":
                    INContraption.SaveContraption();
                    Console.WriteLine("saved " + Scene.Level.ContraptionProto.Parts.Count + " parts to " + Scene.Level.ContraptionPath);
                    return true;
                case "load":
                    Console.WriteLine(Scene.Level.LoadContraption()
                        ? "loaded " + Scene.Level.ContraptionProto.Parts.Count + " parts"
                        : "nothing to load");
                    return true;
                case "omni":
                    PartTools.Omni(words, line);
                    return true;
                case "click":
                    // A game widget is pressed and released; anything else gets the event system's click.
                    if (!GameWidgets.Click(words[1])) Click(line.Substring(line.IndexOf(' ') + 1).Trim());
                    return true;
                case "type":
                    // A game widget gets the keys typed; a UI input field gets the text.
                    string typed = words.Length > 2 ? line.Substring(line.IndexOf(words[1], line.IndexOf(' ')) + words[1].Length + 1) : "";
                    if (!GameWidgets.Type(words[1], typed)) UiWidgets.Type(words[1], typed);
                    return true;
                case "submit":
                    UiWidgets.Submit(words[1]);
                    return true;
                case "workshop":
                    // The game's menu opens the workshop window.
                    Innovation.Workshop.WorkshopUI.Open();
                    Player.Frame();
                    Console.WriteLine("workshop opened");
                    return true;
                case "gui":
                    GameWidgets.Gui(words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : null);
                    return true;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("unknown command: " + words[0]);
                    return true;
            }
        }

        /// <summary>click PATH: the event system sends a pointer click to the object's handlers, then a frame runs.</summary>
        private static void Click(string path)
        {
            GameObject go = Paths.Find(path);
            if (go == null)
            {
                Console.WriteLine("not found: " + path);
                return;
            }
            int handled = 0;
            foreach (IPointerClickHandler handler in go.GetComponents<IPointerClickHandler>())
            {
                if (handler is Behaviour b && !b.isActiveAndEnabled) continue;
                handler.OnPointerClick(new PointerEventData(null));
                handled++;
            }
            Player.Frame();
            Console.WriteLine(handled > 0 ? "clicked " + path : "nothing to click at " + path);
        }

        /// <summary>pointer down|move|up X Y: the mouse at that screen pixel, pressed, moved or released; one frame runs.</summary>
        private static void Pointer(string action, float x, float y)
        {
            Input.mousePosition = new Vector3(x, y, 0f);
            if (action == "down") Input.PressKey(KeyCode.Mouse0);
            else if (action == "up") Input.ReleaseKey(KeyCode.Mouse0);
            Player.Frame();
            GuiManager.Pointer p = GuiManager.GetPointer();
            Console.WriteLine("pointer " + action + " at (" + x + ", " + y + ")" + (p.widget != null ? " on " + p.widget.name : ""));
        }

        /// <summary>place PARTTYPE[:CUSTOMINDEX] X Y [LAYER]: the build screen drops a part of its palette on a cell.</summary>
        private static void Place(string[] words)
        {
            string[] kind = words[1].Split(':');
            BasePart.PartType type = Scene.ParsePartType(kind[0]);
            int custom = kind.Length > 1 ? int.Parse(kind[1]) : 0;
            int x = int.Parse(words[2]), y = int.Parse(words[3]);
            Contraption contraption = Scene.Level.ContraptionProto;
            if (words.Length > 4) contraption.ActiveLayer = int.Parse(words[4]);
            BasePart part = Scene.Level.ConstructionUI.PlacePart(type, x, y, custom);
            Console.WriteLine(part != null
                ? "placed " + type + " at (" + x + ", " + y + ") layer " + part.LayerIndex
                : "cannot place " + type + " at (" + x + ", " + y + ")");
        }
    }
}
