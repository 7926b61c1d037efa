// Stand-in for the game's Contraption: its parts, the part map by cell, layer and slot, and,
// while running, the joints between neighbouring parts and their connected components. Members
// the mod added (StructureVersion, ActiveLayer, IsViewingAllLayers, RemovePartsAt,
// CanPlaceSpecificPartAt) are here too.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Contraption : WPFMonoBehaviour
{
    /// <summary>Physics layer of build layer 1; layer n uses this plus n - 1.</summary>
    public const int PartPhysicsLayer = 8;

    public class JointConnection
    {
        public BasePart partA;
        public BasePart partB;
        public Joint joint;
    }

    [SerializeField] private List<BasePart> m_parts = new List<BasePart>();
    [NonSerialized] private Dictionary<(int, int, int, int), BasePart> m_partMap;
    [NonSerialized] private readonly List<JointConnection> m_jointMap = new List<JointConnection>();
    [NonSerialized] private int m_componentCount;

    public List<BasePart> Parts => m_parts;
    public List<JointConnection> JointMap => m_jointMap;
    public bool IsRunning { get; private set; }
    /// <summary>Raised on every change of the parts or joints.</summary>
    public int StructureVersion { get; private set; }
    public int ActiveLayer { get; set; } = 1;
    /// <summary>Set while the build screen shows every layer at once (no single layer is edited).</summary>
    public static bool IsViewingAllLayers { get; set; }
    public int ConnectedComponentCount => m_componentCount;
    public event Action ConnectedComponentsChanged;

    private Dictionary<(int, int, int, int), BasePart> PartMap
    {
        get
        {
            if (m_partMap == null)
            {
                m_partMap = new Dictionary<(int, int, int, int), BasePart>();
                foreach (BasePart p in m_parts)
                    if (p != null) m_partMap[(p.m_coordX, p.m_coordY, p.GenerationIndex, p.LayerIndex)] = p;
            }
            return m_partMap;
        }
    }

    public void AddPart(BasePart part)
    {
        part.contraption = this;
        m_parts.Add(part);
        PartMap[(part.m_coordX, part.m_coordY, part.GenerationIndex, part.LayerIndex)] = part;
        StructureVersion++;
    }

    /// <summary>Takes the part out of the contraption (the caller destroys it).</summary>
    public void RemovePart(BasePart part)
    {
        m_parts.Remove(part);
        var key = (part.m_coordX, part.m_coordY, part.GenerationIndex, part.LayerIndex);
        if (PartMap.TryGetValue(key, out BasePart at) && at == part) PartMap.Remove(key);
        StructureVersion++;
    }

    /// <summary>
    /// Takes the part on that cell of the active layer, with the part enclosed in it, out of the
    /// contraption; returns the outer part (the caller destroys them).
    /// </summary>
    public BasePart RemovePartsAt(int x, int y)
    {
        BasePart part = FindPartAt(x, y, ActiveLayer);
        if (part == null) return null;
        if (part.enclosedPart != null) RemovePart(part.enclosedPart);
        RemovePart(part);
        return part;
    }

    /// <summary>The template may go on that cell of the active layer: it is free, or holds an empty box frame the template fits in.</summary>
    public bool CanPlaceSpecificPartAt(int x, int y, BasePart template)
    {
        BasePart box = FindPartAt(x, y, ActiveLayer);
        return box == null || (box is BoxFrame && box.enclosedPart == null && template.CanBeEnclosed());
    }

    public BasePart FindPartAt(int x, int y, int layer) => FindPartAt(x, y, 0, layer);

    public BasePart FindPartAt(int x, int y, int generationIndex, int layer)
    {
        PartMap.TryGetValue((x, y, generationIndex, layer), out BasePart part);
        return part != null ? part : null;
    }

    public void SetPartMap(int x, int y, int generationIndex, int layer, BasePart part)
    {
        if (part == null) PartMap.Remove((x, y, generationIndex, layer));
        else PartMap[(x, y, generationIndex, layer)] = part;
    }

    /// <summary>The parts in the four cells next to the part, on its layer.</summary>
    public List<BasePart> FindNeighbours(BasePart part, List<BasePart> result)
    {
        result.Clear();
        foreach (var d in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            BasePart n = FindPartAt(part.m_coordX + d.Item1, part.m_coordY + d.Item2, part.LayerIndex);
            if (n != null) result.Add(n);
        }
        return result;
    }

    public List<BasePart> GetConnectedParts(int componentId)
    {
        var list = new List<BasePart>();
        foreach (BasePart p in m_parts)
            if (p != null && p.ConnectedComponent == componentId) list.Add(p);
        return list;
    }

    /// <summary>Puts the part back on its cell.</summary>
    public void AutoAlign(BasePart part)
    {
        part.transform.localPosition = new Vector3(part.m_coordX, part.m_coordY, part.m_ZOffset);
    }

    /// <summary>The parts around a cell redraw their connections.</summary>
    public void RefreshNeighboursVisual(int x, int y) => RefreshNeighboursVisual(x, y, ActiveLayer);

    public void RefreshNeighboursVisual(int x, int y, int layer)
    {
        foreach (var d in new[] { (0, 0), (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            BasePart n = FindPartAt(x + d.Item1, y + d.Item2, layer);
            if (n != null) n.OnChangeConnections();
        }
    }

    /// <summary>Every part redraws its connections.</summary>
    public void RefreshConnections()
    {
        foreach (BasePart p in m_parts) if (p != null) p.OnChangeConnections();
    }

    /// <summary>The game counts the parts that fire once (per type and direction) for its own screens; nothing here shows that count.</summary>
    public void ChangeOneShotPartAmount(BasePart.PartType type, BasePart.Direction direction, int amount) { }

    // ------------------------------------------------------------ running

    /// <summary>The level starts: bodies, Initialize, joints between neighbours, PostInitialize, the optimiser.</summary>
    public void StartRunning()
    {
        IsRunning = true;
        m_parts.RemoveAll(p => p == null);
        foreach (BasePart p in m_parts)
        {
            p.EnsureRigidbody();
            // The copy is turned to its grid rotation again, which the mod's hook records as the game's turn.
            p.SetRotation(p.m_gridRotation);
            // The game, as the mod patched it, puts each part's overrides on its new body.
            PartPhysicsOverride.ApplyTo(p);
        }
        foreach (BasePart p in m_parts) p.Initialize();
        var neighbours = new List<BasePart>();
        foreach (BasePart p in m_parts)
            if (p.enclosedInto != null) Connect(p, p.enclosedInto);
        foreach (BasePart p in m_parts)
            foreach (BasePart n in FindNeighbours(p, neighbours))
                if (p.GetInstanceID() < n.GetInstanceID() && CanConnect(p, n)) Connect(p, n);
        RefreshConnectedComponents();
        foreach (BasePart p in m_parts) p.PostInitialize();
        // The game (as the mod patched it) hands the running contraption to the collision optimiser.
        gameObject.AddComponent<ContraptionPhysicsOptimizer>().Initialize(this);
        StructureVersion++;
    }

    private static bool CanConnect(BasePart a, BasePart b)
        => a.m_jointConnectionType != BasePart.JointConnectionType.None && b.m_jointConnectionType != BasePart.JointConnectionType.None
           && Allows(a, b.m_coordX - a.m_coordX, b.m_coordY - a.m_coordY) && Allows(b, a.m_coordX - b.m_coordX, a.m_coordY - b.m_coordY);

    private static bool Allows(BasePart part, int dx, int dy)
    {
        switch (part.m_jointConnectionDirection)
        {
            case BasePart.JointConnectionDirection.Any: return true;
            case BasePart.JointConnectionDirection.LeftAndRight: return dy == 0;
            case BasePart.JointConnectionDirection.UpAndDown: return dx == 0;
            case BasePart.JointConnectionDirection.Left: return dx < 0;
            case BasePart.JointConnectionDirection.Right: return dx > 0;
            case BasePart.JointConnectionDirection.Up: return dy > 0;
            case BasePart.JointConnectionDirection.Down: return dy < 0;
            default: return false;
        }
    }

    private void Connect(BasePart a, BasePart b)
    {
        var joint = a.gameObject.AddComponent<FixedJoint>();
        joint.connectedBody = b.rigidbody;
        m_jointMap.Add(new JointConnection { partA = a, partB = b, joint = joint });
    }

    /// <summary>Drops broken joints and numbers the joint-connected groups of parts.</summary>
    public void RefreshConnectedComponents()
    {
        m_jointMap.RemoveAll(c => c.joint == null || c.partA == null || c.partB == null);
        var parent = new Dictionary<BasePart, BasePart>();
        BasePart Find(BasePart p)
        {
            while (parent[p] != p) p = parent[p] = parent[parent[p]];
            return p;
        }
        foreach (BasePart p in m_parts) if (p != null) parent[p] = p;
        foreach (JointConnection c in m_jointMap) parent[Find(c.partA)] = Find(c.partB);
        var ids = new Dictionary<BasePart, int>();
        foreach (BasePart p in m_parts)
        {
            if (p == null) continue;
            BasePart root = Find(p);
            if (!ids.TryGetValue(root, out int id)) ids[root] = id = ids.Count;
            p.ConnectedComponent = id;
        }
        m_componentCount = ids.Count;
        StructureVersion++;
        ConnectedComponentsChanged?.Invoke();
    }
}
