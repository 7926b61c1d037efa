// The host example's object paths: names from a root joined by '/'; NAME#N is the N-th sibling
// (from 1) of that name, for rows and fields that share a name.
using UnityEngine;

namespace Host
{
    public static class Paths
    {
        public static GameObject Find(string path)
        {
            string[] parts = path.Trim('/').Split('/');
            Transform current = null;
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i];
                int nth = 1;
                int hashIndex = name.LastIndexOf('#');
                if (hashIndex > 0 && int.TryParse(name.Substring(hashIndex + 1), out nth)) name = name.Substring(0, hashIndex);
                else nth = 1;
                current = Nth(current, name, nth);
                if (current == null) return null;
            }
            return current.gameObject;
        }

        private static Transform Nth(Transform parent, string name, int nth)
        {
            if (parent == null)
            {
                foreach (GameObject root in Player.Roots())
                    if (root.activeInHierarchy && root.name == name && --nth == 0) return root.transform;
                return null;
            }
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.gameObject.activeInHierarchy && child.name == name && --nth == 0) return child;
            }
            return null;
        }
    }
}
