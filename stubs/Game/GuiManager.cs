// Stand-in for the game's GUI input: GuiManager turns the mouse (Input, fed by the host) into its
// Pointer each frame and sends InputEvents to the Widget under it, found through the HUD camera.
// In Building the construction screen handles the pointer first; what it takes reaches no widget.
// A plain Widget only blocks the pointer (onWidget); the pointer's widget is one that takes input.
using UnityEngine;

public class GuiManager : Singleton<GuiManager>
{
    public class Pointer
    {
        public Vector3 position;
        public bool down;
        public bool up;
        public bool touching;
        public bool dragging;
        public bool onWidget;
        public Widget widget;
    }

    /// <summary>Pixels the pointer moves while held before it counts as a drag.</summary>
    public const float DragThreshold = 8f;

    public AudioClip DefaultButtonAudio;

    private static readonly Pointer s_pointer = new Pointer();
    private Vector3 m_downPosition;
    private Widget m_pressed;
    private Widget m_hover;

    public static Pointer GetPointer() => s_pointer;

    private void Update()
    {
        Pointer p = s_pointer;
        p.position = Input.mousePosition;
        p.down = Input.GetMouseButtonDown(0);
        p.up = Input.GetMouseButtonUp(0);
        p.touching = Input.GetMouseButton(0);
        if (p.down) m_downPosition = p.position;
        p.dragging = (p.touching || p.up) && (p.position - m_downPosition).magnitude > DragThreshold;
        Widget w = WidgetAt(p.position);
        p.widget = w != null && w.GetType() != typeof(Widget) ? w : null;
        p.onWidget = w != null;

        if (w != m_hover)
        {
            if (m_hover != null) m_hover.SendInput(new InputEvent(InputEvent.EventType.MouseLeave, p.position));
            if (w != null) w.SendInput(new InputEvent(m_pressed == w ? InputEvent.EventType.MouseReturn : InputEvent.EventType.MouseEnter, p.position));
            m_hover = w;
        }
        LevelManager level = WPFMonoBehaviour.levelManager;
        if (level != null && level.gameState == LevelManager.GameState.Building && level.ConstructionUI != null
            && level.ConstructionUI.isActiveAndEnabled && level.ConstructionUI.HandleBuildPointer(p))
        {
            if (p.up) m_pressed = null;
            return;
        }
        if (p.down && w != null)
        {
            m_pressed = w;
            w.SendInput(new InputEvent(InputEvent.EventType.Press, p.position));
        }
        if (p.touching && p.dragging && m_pressed != null) m_pressed.SendInput(new InputEvent(InputEvent.EventType.Drag, p.position));
        if (p.up && m_pressed != null)
        {
            Widget pressed = m_pressed;
            m_pressed = null;
            pressed.SendInput(new InputEvent(InputEvent.EventType.Release, p.position));
        }
    }

    /// <summary>The nearest active widget whose collider is under the screen position.</summary>
    public static Widget WidgetAt(Vector3 screenPosition)
    {
        Camera cam = WPFMonoBehaviour.hudCamera;
        if (cam == null) return null;
        Widget best = null;
        float bestDistance = float.MaxValue;
        foreach (RaycastHit hit in Physics.RaycastAll(cam.ScreenPointToRay(screenPosition)))
        {
            Widget w = hit.collider.GetComponentInParent<Widget>();
            if (w != null && w.enabled && hit.distance < bestDistance) { best = w; bestDistance = hit.distance; }
        }
        return best;
    }
}

/// <summary>Stand-in for the game's Widget: a GUI element that takes the pointer's input.</summary>
public class Widget : MonoBehaviour
{
    public void SendInput(InputEvent input) => OnInput(input);

    protected virtual void OnInput(InputEvent input) { }
}

/// <summary>Stand-in for the game's Button: a widget that hands its input to delegates.</summary>
public class Button : Widget
{
    public delegate void InputDelegate(InputEvent input);

    private InputDelegate m_inputDelegate;

    public void SetInputDelegate(InputDelegate handler) => m_inputDelegate += handler;

    public void RemoveInputDelegate(InputDelegate handler) => m_inputDelegate -= handler;

    protected override void OnInput(InputEvent input) => m_inputDelegate?.Invoke(input);
}
