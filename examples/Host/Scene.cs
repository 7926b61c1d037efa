// The host example's construction scene, as the game builds it: the game manager with its data
// (part prefabs), the GUI manager, the game and HUD cameras, and the level in Building with its
// construction screen and an empty contraption.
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
            AddPart<MotorWheel>(data, prefabs, BasePart.PartType.MotorWheel, 1f);
            AddPart<OffRoadWheel>(data, prefabs, BasePart.PartType.OffRoadWheel, 1.2f);
            AddPart<StickyWheel>(data, prefabs, BasePart.PartType.StickyWheel, 1f);
            AddPart<Rocket>(data, prefabs, BasePart.PartType.Rocket, 0.5f);
            AddPart<Umbrella>(data, prefabs, BasePart.PartType.Umbrella, 0.5f);
            AddPart<Spring>(data, prefabs, BasePart.PartType.Spring, 0.5f);
            AddPart<FanPropeller>(data, prefabs, BasePart.PartType.FanPropeller, 0.5f);
            AddPart<SuperMagnet>(data, prefabs, BasePart.PartType.SuperMagnet, 1f);
            AddPart<BasePart>(data, prefabs, BasePart.PartType.Egg, 0.5f);

            new GameObject("GameManager").AddComponent<GameManager>().m_gameData = data;
            new GameObject("GuiManager").AddComponent<GuiManager>();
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
            ui.transform.SetParent(hud.transform, false);
            ui.transform.localPosition = new Vector3(0f, 0f, 15f);
            foreach (GameObject prefab in data.m_parts)
                ui.PartDescriptors.Add(new ConstructionUI.PartDesc { part = prefab.GetComponent<BasePart>() });
            Level.ConstructionUI = ui;
            Level.ContraptionProto = new GameObject("Contraption").AddComponent<Contraption>();
        }

        /// <summary>A part prefab: a unit cube (mesh, renderer, box collider) with the part's script.</summary>
        private static void AddPart<T>(GameData data, GameObject holder, BasePart.PartType type, float mass) where T : BasePart
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Part_" + type;
            go.transform.SetParent(holder.transform, false);
            go.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Unlit/Texture")) { name = type.ToString() };
            T part = go.AddComponent<T>();
            part.m_partType = type;
            part.m_mass = mass;
            data.m_parts.Add(go);
        }

        public static BasePart.PartType ParsePartType(string name)
            => (BasePart.PartType)Enum.Parse(typeof(BasePart.PartType), name, true);
    }
}
