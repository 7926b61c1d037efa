// Stand-in for the game's EventManager and the events the mod sends: typed events handed to the
// listeners of their type.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class EventManager
{
    private static readonly Dictionary<Type, List<Delegate>> s_listeners = new Dictionary<Type, List<Delegate>>();

    public static void Connect<T>(Action<T> listener)
    {
        if (!s_listeners.TryGetValue(typeof(T), out List<Delegate> list)) s_listeners[typeof(T)] = list = new List<Delegate>();
        list.Add(listener);
    }

    public static void Disconnect<T>(Action<T> listener)
    {
        if (s_listeners.TryGetValue(typeof(T), out List<Delegate> list)) list.Remove(listener);
    }

    public static void Send<T>(T data)
    {
        if (!s_listeners.TryGetValue(typeof(T), out List<Delegate> list)) return;
        foreach (Delegate d in list.ToArray()) ((Action<T>)d)(data);
    }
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
