using System;
using UnityEngine;

/// <summary>
/// The part panel's number box. A click starts typing into it (or, on a toggle row, runs the
/// toggle); digits, '.', '-' and backspace edit the text, and each change is committed as typed.
/// Enter ends the edit; Esc cancels it and puts the value from before the edit back.
/// </summary>
public class HintMenuField : Widget
{
    private static HintMenuField s_active;

    private TextMesh m_valueText;
    private Func<string, bool> m_commit;
    private Action m_toggle;
    private string m_buffer = string.Empty;
    private string m_original;
    private string m_lastApplied;

    /// <summary>The box being typed into; null when none is.</summary>
    public static HintMenuField Active => s_active;

    /// <summary>Forgets a box that was destroyed while it was being typed into.</summary>
    public static void ClearActiveIfDestroyed()
    {
        if (!ReferenceEquals(s_active, null) && s_active == null) s_active = null;
    }

    public void SetValueText(TextMesh valueText)
    {
        m_valueText = valueText;
    }

    public void SetCommit(Func<string, bool> commit)
    {
        m_commit = commit;
    }

    /// <summary>With a toggle set, a click runs it instead of starting to type; null clears it.</summary>
    public void SetToggle(Action toggle)
    {
        m_toggle = toggle;
    }

    protected override void OnInput(InputEvent input)
    {
        // A click: the press released over the box.
        if (input.type != InputEvent.EventType.Release || GuiManager.GetPointer().widget != this) return;
        if (m_toggle != null)
        {
            m_toggle();
            return;
        }
        if (s_active == this) return;
        if (s_active != null) s_active.CommitEdit();
        s_active = this;
        m_original = m_valueText != null ? m_valueText.text : string.Empty;
        m_lastApplied = null;
        m_buffer = string.Empty;
        ShowText(m_buffer + "_");
    }

    private void Update()
    {
        if (s_active != this) return;
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            CancelEdit();
            return;
        }
        foreach (char c in Input.inputString)
        {
            if (c == '\b')
            {
                if (m_buffer.Length == 0) continue;
                m_buffer = m_buffer.Substring(0, m_buffer.Length - 1);
            }
            else if ((c >= '0' && c <= '9') || c == '.' || c == '-')
            {
                m_buffer += c;
            }
            else
            {
                continue;
            }
            ShowText(m_buffer + "_");
            // A text the member refuses ("-", "1.2.") is not applied; the last one it took stays.
            if (m_commit != null && m_commit(m_buffer)) m_lastApplied = m_buffer;
        }
        if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) CommitEdit();
    }

    /// <summary>Ends the edit, keeping the last value applied while typing.</summary>
    public void CommitEdit()
    {
        if (s_active != this) return;
        End(m_lastApplied);
    }

    /// <summary>Ends the edit, putting back the value from before it.</summary>
    public void CancelEdit()
    {
        if (s_active != this) return;
        End(m_lastApplied != null ? m_original : null);
    }

    private void End(string apply)
    {
        s_active = null;
        ShowText(m_original);
        // Committed once more outside typing, so the panel redraws its rows from the part.
        if (apply != null && m_commit != null) m_commit(apply);
    }

    private void ShowText(string text)
    {
        if (m_valueText != null) m_valueText.text = text;
    }
}
