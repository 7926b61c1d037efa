// Stand-in for UnityEngine.Resources: reads the Resources folder beside Innovation.dll. A file of
// a text-asset extension gives a TextAsset; art (fonts, shaders, textures, sprites) is a blank
// placeholder of the asked type when a file of that path exists; null when nothing is there.
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset() : this("") { }
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }

        public string text => Encoding.UTF8.GetString(m_Bytes);
        public override string ToString() => text;
    }

    public static class Resources
    {
        private static readonly string[] s_textExtensions = { ".txt", ".bytes", ".json", ".xml", ".csv", ".yaml", ".html", ".htm", ".fnt", ".md" };

        /// <summary>The Resources folder beside the mod's assembly (or the program).</summary>
        public static string Root
        {
            get
            {
                var mod = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Innovation" && !a.IsDynamic);
                string dir = mod != null && !string.IsNullOrEmpty(mod.Location) ? Path.GetDirectoryName(mod.Location) : AppContext.BaseDirectory;
                return Path.Combine(dir, "Resources");
            }
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type systemTypeInstance)
        {
            string dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? "");
            string name = Path.GetFileName(path);
            if (!Directory.Exists(dir)) return null;
            string[] files = Directory.GetFiles(dir, name + ".*").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            if (files.Length == 0) return null;
            if (typeof(GameObject).IsAssignableFrom(systemTypeInstance) || systemTypeInstance == typeof(Object))
            {
                string prefab = files.FirstOrDefault(f => f.EndsWith(".prefab.json", StringComparison.Ordinal));
                if (prefab != null) return PrefabLoader.Load(prefab, name);
                if (systemTypeInstance != typeof(Object)) return null;
            }
            // As in Unity, only files of the text-asset extensions are TextAssets.
            string text = files.FirstOrDefault(f => s_textExtensions.Contains(Path.GetExtension(f)));
            if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
                return text == null ? null : new TextAsset(File.ReadAllBytes(text)) { name = name };
            if (systemTypeInstance.IsAbstract) return null;
            // Missing art: a blank placeholder of the asked type.
            var placeholder = (Object)ObjectCloner.NewInstance(systemTypeInstance);
            placeholder.name = name;
            return placeholder;
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            var op = new AsyncOperation();
            GC.Collect();
            op.Complete();
            return op;
        }
    }
}
