using UnityEngine;

/// <summary>
/// The front of the part panel: a long press on a part, the hint popup and the build gizmo open,
/// close and query the panel through here. It keeps one <see cref="HintPartMenu"/> on the HUD
/// and forwards to it.
/// </summary>
public static class HintPartMenuUI
{
    private static HintPartMenu s_menu;
    private static BasePart s_target;

    /// <summary>Logs who closes an open panel (HintButtonPopup prints the call stack).</summary>
    public static bool TraceOpen;

    public static bool IsOpen => HintPartMenu.IsMenuOpen;

    public static bool IsTyping => HintPartMenu.IsTyping;

    /// <summary>The part the open panel edits; null while it is closed.</summary>
    public static BasePart TargetPart => IsOpen ? s_target : null;

    public static void OpenFor(BasePart part)
    {
        HintPartMenu menu = Menu();
        if (part == null || menu == null) return;
        if (TraceOpen) Debug.Log("[HintPartMenuUI] 打开 " + part.name);
        s_target = part;
        menu.Show(part);
    }

    public static void CloseMenu()
    {
        if (s_menu != null) s_menu.Hide();
        s_target = null;
    }

    /// <summary>The pointer is the mouse, so the panel tests the mouse position.</summary>
    public static bool IsPointerOnMenu(Vector3 screenPosition) => HintPartMenu.IsPointerOverMenu;

    /// <summary>A gizmo drag or key edit changed the part: the open panel shows its new values.</summary>
    public static void NotifyGestureEdit()
    {
        if (IsOpen && s_target != null) s_menu.RefreshValues();
    }

    private static HintPartMenu Menu()
    {
        if (s_menu != null) return s_menu;
        Camera hud = WPFMonoBehaviour.hudCamera;
        if (hud == null) return null;
        GameObject go = new GameObject("HintPartMenu");
        go.transform.SetParent(hud.transform, false);
        go.SetActive(false);
        s_menu = go.AddComponent<HintPartMenu>();
        return s_menu;
    }
}
