// The host example's screen: the active hierarchy, each object with its components.
using System.Text;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Print and Write build the listing in one StringBuilder, one line per object, indented two
    /// spaces per depth.
    /// </summary>
    public static class Tree
    {
        public static string Print(string path)
        {
            var sb = new StringBuilder();
            if (path != null)
            {
                // With a path, the listing starts at the object Paths.Find resolves, at depth
                // zero.
                GameObject go = Paths.Find(path);
                // The message ends with a newline, as every listed line does.
                if (go == null) return "not found: " + path + "\n";
                Write(go.transform, 0, sb);
                return sb.ToString();
            }
            // Without a path, roots that are inactive or flagged HideInHierarchy are left out.
            foreach (GameObject root in Player.Roots())
                if (root.activeSelf && (root.hideFlags & HideFlags.HideInHierarchy) == 0) Write(root.transform, 0, sb);
            return sb.ToString();
        }

        private static void Write(Transform t, int depth, StringBuilder sb)
        {
            sb.Append(' ', depth * 2).Append(t.name);
            var componentNames = new StringBuilder();
            foreach (Component c in t.GetComponents<Component>())
            {
                // Every object has a Transform, so it is not listed.
                if (c is Transform) continue;
                componentNames.Append(componentNames.Length > 0 ? ", " : "").Append(c.GetType().Name);
            }
            if (componentNames.Length > 0) sb.Append(" [").Append(componentNames).Append(']');
            TMPro.TMP_Text text = t.GetComponent<TMPro.TMP_Text>();
            // Newlines in the text are escaped so each object stays on one line.
            if (text != null) sb.Append(" \"").Append(text.text.Replace("\n", "\\n")).Append('"');
            TMPro.TMP_InputField input = t.GetComponent<TMPro.TMP_InputField>();
            if (input != null && input.textComponent != null) sb.Append(" value \"").Append(input.textComponent.text).Append('"');
            UnityEngine.UI.Toggle toggle = t.GetComponent<UnityEngine.UI.Toggle>();
            if (toggle != null) sb.Append(toggle.isOn ? " [on]" : " [off]");
            TextMesh textMesh = t.GetComponent<TextMesh>();
            if (textMesh != null) sb.Append(" \"").Append(textMesh.text).Append('"');
            MeshFilter filter = t.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) sb.Append(" mesh ").Append(filter.sharedMesh.vertexCount).Append(" vertices");
            BasePart part = t.GetComponent<BasePart>();
            // Parts add their grid cell and layer, their world position to two decimals and their
            // z rotation in whole degrees.
            if (part != null)
                sb.Append(" cell (").Append(part.m_coordX).Append(", ").Append(part.m_coordY).Append(") layer ").Append(part.LayerIndex)
                  .Append(" at ").Append(t.position.ToString("F2")).Append(" turned ").Append(t.eulerAngles.z.ToString("0"));
            sb.Append('\n');
            // Inactive children and their subtrees are skipped; only activeSelf is checked, since
            // the parent's own state was checked before it was written.
            for (int i = 0; i < t.childCount; i++)
                if (t.GetChild(i).gameObject.activeSelf) Write(t.GetChild(i), depth + 1, sb);
        }
    }
}
