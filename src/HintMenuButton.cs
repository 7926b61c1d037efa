using System;
using UnityEngine;

/// <summary>
/// A button of the part panel: a press scales it down a little, and its action runs when the
/// pointer is released over it.
/// </summary>
public class HintMenuButton : Widget
{
    private const float PressedScale = 0.9f;

    private Vector3 m_baseScale = Vector3.one;
    private Action m_action;

    public void SetBaseScale(Vector3 scale)
    {
        m_baseScale = scale;
    }

    public void SetAction(Action action)
    {
        m_action = action;
    }

    protected override void OnInput(InputEvent input)
    {
        switch (input.type)
        {
            case InputEvent.EventType.Press:
                transform.localScale = m_baseScale * PressedScale;
                break;
            case InputEvent.EventType.MouseLeave:
                transform.localScale = m_baseScale;
                break;
            case InputEvent.EventType.Release:
                transform.localScale = m_baseScale;
                if (GuiManager.GetPointer().widget == this && m_action != null) m_action();
                break;
        }
    }
}
