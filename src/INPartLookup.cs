/*
 * Maps each contraption part's rigidbody to its part, so code holding a rigidbody can find the
 * part it belongs to. Call EnsureFresh before TryGet or Get, because the static map reflects only
 * the contraption and structure version of its last rebuild.
 */
using System.Collections.Generic;
using UnityEngine;

// Rigidbody->BasePart dictionary, rebuilt only when Contraption.StructureVersion changes.
public static class INPartLookup
{
    private static readonly Dictionary<Rigidbody, BasePart> s_map = new Dictionary<Rigidbody, BasePart>();
    private static Contraption s_contraption;
    private static int s_version = -1;

    public static void EnsureFresh(Contraption contraption)
    {
        if (contraption == null)
        {
            // A null contraption clears the cache, so later lookups fail until a real contraption
            // is passed in.
            if (s_contraption != null) { s_contraption = null; s_version = -1; s_map.Clear(); }
            return;
        }
        if (s_contraption == contraption && s_version == contraption.StructureVersion) return;
        s_contraption = contraption;
        s_version = contraption.StructureVersion;
        s_map.Clear();
        List<BasePart> parts = contraption.Parts;
        // The version is already recorded here, so a missing parts list leaves the map empty until
        // StructureVersion changes.
        if (parts == null) return;
        for (int i = 0; i < parts.Count; i++)
        {
            BasePart part = parts[i];
            if (part == null) continue;
            Rigidbody rb = part.rigidbody;
            // If two parts share a rigidbody, the later part in the list wins.
            if (rb != null) s_map[rb] = part;
        }
    }

    public static bool TryGet(Rigidbody rigidbody, out BasePart part)
    {
        if (rigidbody == null) { part = null; return false; }
        return s_map.TryGetValue(rigidbody, out part);
    }

    public static BasePart Get(Rigidbody rigidbody)
    {
        BasePart part;
        TryGet(rigidbody, out part);
        return part;
    }
}
