// Stand-in for the game's ConstructionUI: the build screen, its palette of parts (PartDescriptors)
// and placing a part into the contraption at a cell of the active layer.
using System.Collections.Generic;
using UnityEngine;

public class ConstructionUI : WPFMonoBehaviour
{
    public class PartDesc
    {
        public BasePart part;
        public int useCount;
        public int maxCount = -1;

        /// <summary>How many of the part the contraption uses.</summary>
        public int CurrentCount => useCount;
    }

    public List<PartDesc> PartDescriptors { get; } = new List<PartDesc>();

    /// <summary>Set while another panel owns the pointer: the build screen then takes no input.</summary>
    public bool DisableFunctionality { get; set; }

    private LevelManager Level => levelManager;

    public PartDesc FindPartDesc(BasePart.PartType type)
    {
        foreach (PartDesc d in PartDescriptors)
            if (d.part != null && d.part.m_partType == type) return d;
        return null;
    }

    /// <summary>
    /// Instantiates the template into the contraption at that cell of the active layer; null
    /// while viewing all layers, outside the grid, or where the cell is taken (a part that can be
    /// enclosed goes into an empty box frame there).
    /// </summary>
    public BasePart SetPartAt(int x, int y, BasePart template, bool sendEvents)
    {
        Contraption contraption = Level.ContraptionProto;
        if (template == null || contraption == null || Contraption.IsViewingAllLayers || !Level.CanPlacePartAtGridCell(x, y)
            || !contraption.CanPlaceSpecificPartAt(x, y, template)) return null;
        BasePart box = contraption.FindPartAt(x, y, contraption.ActiveLayer);
        GameObject go = Instantiate(template.gameObject, contraption.transform);
        // A custom part's template is kept inactive; its copy in the contraption is live.
        go.SetActive(true);
        BasePart part = go.GetComponent<BasePart>();
        part.name = template.name;
        part.m_coordX = x;
        part.m_coordY = y;
        part.LayerIndex = contraption.ActiveLayer;
        if (box != null)
        {
            part.GenerationIndex = 1;
            part.enclosedInto = box;
            box.enclosedPart = part;
        }
        part.transform.localPosition = new Vector3(x, y, part.m_ZOffset);
        part.RefreshPhysicsLayer();
        contraption.AddPart(part);
        if (sendEvents) EventManager.Send(new PartPlacedEvent(part.m_partType, part.m_partTier, part.transform.position));
        return part;
    }

    /// <summary>
    /// The build screen's pointer handling, each frame in Building (GuiManager asks it before the
    /// widgets): as the mod patched it, the part gizmo takes the pointer first. True when taken.
    /// </summary>
    public bool HandleBuildPointer(GuiManager.Pointer pointer) => Innovation.PartEditGizmo.HandleBuildPointer(pointer);

    /// <summary>Drops the drag the build screen began on this press; the stand-in's begins none (parts are dropped with PlacePart).</summary>
    public void CancelPendingPartGesture() { }

    /// <summary>The contraption's move buttons follow whether it can shift; the stand-in's build screen has none.</summary>
    public void SetMoveButtonStates() { }

    /// <summary>A part on that cell changed: the parts around it redraw their connections.</summary>
    public void ContraptionPartChanged(int x, int y) => Level.ContraptionProto.RefreshNeighboursVisual(x, y);

    /// <summary>What the build screen does when the player drops a part of the palette (or one of its custom variants) on a cell.</summary>
    public BasePart PlacePart(BasePart.PartType type, int x, int y, int customPartIndex = 0)
    {
        PartDesc desc = FindPartDesc(type);
        if (desc == null || DisableFunctionality) return null;
        BasePart part = SetPartAt(x, y, gameData.GetCustomPart(type, customPartIndex), true);
        if (part == null) return null;
        desc.useCount++;
        part.OnPartPlaced();
        EventManager.Send(new PartCountChanged(type, desc.CurrentCount));
        return part;
    }
}
