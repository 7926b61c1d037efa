// Stand-in for the game's EventManager and the events the mod sends: the game's listeners are not
// here, so a sent event reaches no one.
using UnityEngine;

public static class EventManager
{
    public static void Send<T>(T data) { }
}

public struct PartPlacedEvent
{
    public BasePart.PartType partType;
    public BasePart.PartTier partTier;
    public Vector3 position;

    public PartPlacedEvent(BasePart.PartType partType, BasePart.PartTier partTier, Vector3 position)
    {
        this.partType = partType;
        this.partTier = partTier;
        this.position = position;
    }
}

public struct PartRemovedEvent
{
    public BasePart.PartType partType;
    public Vector3 position;

    public PartRemovedEvent(BasePart.PartType partType, Vector3 position)
    {
        this.partType = partType;
        this.position = position;
    }
}

public struct PartCountChanged
{
    public BasePart.PartType partType;
    public int count;

    public PartCountChanged(BasePart.PartType partType, int count)
    {
        this.partType = partType;
        this.count = count;
    }
}
