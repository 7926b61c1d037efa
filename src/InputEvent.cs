/*
 * A value type that pairs the kind of input event with the position where it happened.
 */
using UnityEngine;

public struct InputEvent
{
    public enum EventType
    {
        Press,
        Release,
        MouseEnter,
        MouseLeave,
        MouseReturn,
        Drag
    }
    public InputEvent(EventType type, Vector3 position) { this.type = type; this.position = position; }
    public EventType type;
    public Vector3 position;
}
