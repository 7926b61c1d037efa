// Part of the Unity stand-in: a prefab as a plain description in a .prefab.json file,
// {"name": "...", "active": true, "components": ["TypeName", ...], "children": [ ... ]}.
// The loaded prefab is an asset: it is never live, and Instantiate makes live copies of it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    internal static class PrefabLoader
    {
        private static readonly Dictionary<string, GameObject> s_cache = new Dictionary<string, GameObject>();

        internal static GameObject Load(string file, string name)
        {
            if (s_cache.TryGetValue(file, out GameObject cached) && cached) return cached;
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file)))
            {
                GameObject go = Build(doc.RootElement, name);
                s_cache[file] = go;
                return go;
            }
        }

        private static GameObject Build(JsonElement e, string defaultName)
        {
            string name = e.TryGetProperty("name", out JsonElement n) ? n.GetString() : defaultName;
            var go = new GameObject(name, true);
            Player.RootsChanged(go.transform, false);
            if (e.TryGetProperty("active", out JsonElement a) && a.ValueKind == JsonValueKind.False) go.SetActive(false);
            if (e.TryGetProperty("components", out JsonElement comps))
                foreach (JsonElement c in comps.EnumerateArray())
                    go.AddComponent(FindType(c.GetString()));
            if (e.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement c in children.EnumerateArray())
                    Build(c, "GameObject").transform.SetParentSilently(go.transform, false);
            return go;
        }

        internal static Type FindType(string typeName)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(typeName, false);
                if (t != null) return t;
            }
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                try { t = asm.GetTypes().FirstOrDefault(x => x.Name == typeName && typeof(Component).IsAssignableFrom(x)); }
                catch (System.Reflection.ReflectionTypeLoadException) { continue; }
                if (t != null) return t;
            }
            // An unknown type stops the whole load with an exception. Unity instead loads the
            // prefab, keeps a missing-script placeholder and logs a warning.
            throw new InvalidOperationException("Unknown component type in prefab: " + typeName);
        }
    }
}
