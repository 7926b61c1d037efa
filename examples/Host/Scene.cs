// The host example's construction scene, as the game builds it: the game manager with its data
// (part prefabs), the GUI and audio managers, the game and HUD cameras, the level in Building with
// its construction screen (at the contraption's origin) and an empty contraption, and the build
// screen's hint button on the HUD.
using System;
using UnityEngine;

namespace Host
{
    public static class Scene
    {
        public static LevelManager Level { get; private set; }

        public static void Build()
        {
            GameData data = ScriptableObject.CreateInstance<GameData>();
            data.name = "GameData";
            var prefabs = new GameObject("PartPrefabs");
            prefabs.SetActive(false);
            AddPart<Frame>(data, prefabs, BasePart.PartType.WoodenFrame, 1f);
            AddPart<BoxFrame>(data, prefabs, BasePart.PartType.BoxFrame, 1.5f);
            AddFrameVisuals(data.GetPart(BasePart.PartType.WoodenFrame));
            AddFrameVisuals(data.GetPart(BasePart.PartType.BoxFrame));
            AddPart<MotorWheel>(data, prefabs, BasePart.PartType.MotorWheel, 1f, PrimitiveType.Sphere);
            AddPart<OffRoadWheel>(data, prefabs, BasePart.PartType.OffRoadWheel, 1.2f, PrimitiveType.Sphere);
            AddPart<StickyWheel>(data, prefabs, BasePart.PartType.StickyWheel, 1f, PrimitiveType.Sphere);
            AddPart<Rocket>(data, prefabs, BasePart.PartType.Rocket, 0.5f);
            AddPart<Umbrella>(data, prefabs, BasePart.PartType.Umbrella, 0.5f);
            AddPart<Spring>(data, prefabs, BasePart.PartType.Spring, 0.5f);
            AddPart<FanPropeller>(data, prefabs, BasePart.PartType.FanPropeller, 0.5f);
            AddPart<SuperMagnet>(data, prefabs, BasePart.PartType.SuperMagnet, 1f);
            GameObject balloon = AddPart<Balloon>(data, prefabs, BasePart.PartType.Balloon, 0.2f);
            SetSerialized(balloon.AddComponent<PartLevitation>(), ("force", 4f), ("enclosedForce", 8f));
            GameObject egg = AddPart<Egg>(data, prefabs, BasePart.PartType.Egg, 0.5f);
            // The special eggs are the egg's custom parts 1 to 4 (EggManager.EggType).
            var eggs = new CustomPartInfo(BasePart.PartType.Egg, new System.Collections.Generic.List<BasePart>());
            for (int i = 1; i <= 4; i++)
            {
                GameObject variant = UnityEngine.Object.Instantiate(egg, prefabs.transform);
                variant.name = "Part_Egg_" + (EggManager.EggType)i;
                variant.GetComponent<Egg>().customPartIndex = i;
                eggs.PartList.Add(variant.GetComponent<Egg>());
            }
            data.m_customParts.Add(eggs);

            new GameObject("GameManager").AddComponent<GameManager>().m_gameData = data;
            new GameObject("GuiManager").AddComponent<GuiManager>();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            Camera main = new GameObject("MainCamera").AddComponent<Camera>();
            main.tag = "MainCamera";
            main.orthographicSize = 10f;
            main.transform.position = new Vector3(0f, 0f, -15f);
            Camera hud = new GameObject("HUDCamera").AddComponent<Camera>();
            hud.orthographicSize = 10f;
            hud.depth = 1f;
            hud.transform.position = new Vector3(1000f, 0f, -15f);

            Level = new GameObject("LevelManager").AddComponent<LevelManager>();
            ConstructionUI ui = new GameObject("ConstructionUI").AddComponent<ConstructionUI>();
            foreach (GameObject prefab in data.m_parts)
                ui.PartDescriptors.Add(new ConstructionUI.PartDesc { part = prefab.GetComponent<BasePart>() });
            Level.ConstructionUI = ui;
            Level.ContraptionProto = new GameObject("Contraption").AddComponent<Contraption>();
            BuildHintButton(hud.transform);
        }

        /// <summary>
        /// The hint button as the game's prefab has it: a game Button with the HintButtonSlide clip
        /// and the popup, whose slots HintSlotC, HintSlotV and HintSlotD (copy, paste, delete) the
        /// clip fans out to its right. A click on the button calls the popup's OnPressed; a click
        /// on a slot, its action.
        /// </summary>
        private static void BuildHintButton(Transform hud)
        {
            GameObject button = HudQuad("HintButton", hud, new Vector3(7f, -8f, 5f));
            HintButtonPopup popup = null;
            var clip = new AnimationClip { name = "HintButtonSlide", legacy = true };
            string[] slots = { "HintSlotC", "HintSlotV", "HintSlotD" };
            Action[] actions = { () => popup.SaveSelectionToClipboard(), () => popup.PasteClipboardAtViewCenter(), () => popup.DeletePartsInRectangle() };
            for (int i = 0; i < slots.Length; i++)
            {
                OnClick(HudQuad(slots[i], button.transform, Vector3.zero).GetComponent<Button>(), actions[i]);
                clip.SetCurve(slots[i], typeof(Transform), "localPosition.x", AnimationCurve.Linear(0f, 0f, 0.25f, 1.5f * (i + 1)));
                clip.SetCurve(slots[i], typeof(Transform), "localEulerAngles.z", AnimationCurve.Linear(0f, 180f, 0.25f, 360f));
                foreach (string axis in new[] { "x", "y", "z" })
                    clip.SetCurve(slots[i], typeof(Transform), "localScale." + axis, AnimationCurve.Linear(0f, 0.1f, 0.25f, 1f));
            }
            button.AddComponent<Animation>().AddClip(clip, clip.name);
            popup = button.AddComponent<HintButtonPopup>();
            OnClick(button.GetComponent<Button>(), () => popup.OnPressed());
        }

        /// <summary>A HUD quad with its collider and a game Button.</summary>
        private static GameObject HudQuad(string name, Transform parent, Vector3 localPosition)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.AddComponent<Button>();
            return go;
        }

        /// <summary>The prefab's wiring: the action runs when the button is released with the pointer on it.</summary>
        private static void OnClick(Button button, Action action)
            => button.SetInputDelegate(e => { if (e.type == InputEvent.EventType.Release && GuiManager.GetPointer().widget == button) action(); });

        /// <summary>A part prefab: a unit cube (or a sphere for wheels) with its mesh, renderer and collider, and the part's script.</summary>
        private static GameObject AddPart<T>(GameData data, GameObject holder, BasePart.PartType type, float mass, PrimitiveType shape = PrimitiveType.Cube) where T : BasePart
        {
            GameObject go = GameObject.CreatePrimitive(shape);
            go.name = "Part_" + type;
            go.transform.SetParent(holder.transform, false);
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Texture")) { name = type.ToString() };
            T part = go.AddComponent<T>();
            part.m_partType = type;
            part.m_mass = mass;
            data.m_parts.Add(go);
            return go;
        }

        /// <summary>
        /// A frame prefab as the game's: its art a Sprite quad, the glass panels Foreground and
        /// Background, and the mod's FrameNineSlice and FrameShape.
        /// </summary>
        private static void AddFrameVisuals(GameObject frame)
        {
            Sprite sprite = frame.AddComponent<Sprite>();
            SetSerialized(sprite, ("m_id", frame.name));
            sprite.RebuildMesh();
            foreach (string panel in new[] { "Foreground", "Background" })
            {
                var glass = new GameObject(panel);
                glass.transform.SetParent(frame.transform, false);
                glass.transform.localPosition = new Vector3(0f, 0f, panel == "Foreground" ? -0.05f : 0.05f);
                glass.AddComponent<MeshFilter>().sharedMesh = frame.GetComponent<MeshFilter>().sharedMesh;
                glass.AddComponent<MeshRenderer>().sharedMaterial = frame.GetComponent<MeshRenderer>().sharedMaterial;
            }
            frame.AddComponent<Innovation.FrameNineSlice>();
            frame.AddComponent<Innovation.FrameShape>();
        }

        /// <summary>A prefab's serialized values, as the game's prefab holds them.</summary>
        private static void SetSerialized(Component component, params (string Field, object Value)[] values)
        {
            foreach (var v in values)
                component.GetType().GetField(v.Field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                    .SetValue(component, v.Value);
        }

        public static BasePart.PartType ParsePartType(string name)
            => (BasePart.PartType)Enum.Parse(typeof(BasePart.PartType), name, true);
    }
}
