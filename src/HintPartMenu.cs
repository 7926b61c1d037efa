using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using UnityEngine;

/// <summary>
/// A world-space config panel that opens on the selected construction block,
/// in its own panel on the left side. Every tuneable member of the block is
/// listed in an eight-row scrollable viewport and can be stepped with -/+,
/// typed into its box, or toggled. A click on a blank spot of the panel
/// saves the contraption.
/// </summary>
public class HintPartMenu : MonoBehaviour
{
    private const string CjkFontName = "SourceHanSansCN-Regular";
    private const string PopupSortingLayer = "Popup";

    private const float PanelWidth = 9.6f;

    private const float ViewportMargin = 0.15f;
    private const float MinAutoScale = 0.55f;
    private const float SaveFlashDuration = 1.2f;
    /// <summary>
    /// Draw order within the Popup layer: highlight 1, background 2, buttons 3, text 4, so text
    /// always sits over buttons and buttons over the panel.
    /// </summary>
    private const int BackgroundSortingOrder = 2;
    private const int ButtonSortingOrder = 3;
    private const int TextSortingOrder = 4;
    private const int HighlightSortingOrder = 1;
    private const float HighlightDepth = 0.5f;
    private const float HighlightSize = 0.4f;
    private static readonly Color PanelColor = new Color(0.07f, 0.09f, 0.13f, 0.92f);
    private static readonly Color ButtonColor = new Color(0.20f, 0.27f, 0.38f, 0.95f);
    private static readonly Color ResetColor = new Color(0.30f, 0.30f, 0.34f, 0.95f);
    private static readonly Color SaveColor = new Color(0.16f, 0.46f, 0.22f, 0.95f);
    private static readonly Color HighlightColor = new Color(1f, 0.85f, 0.2f, 0.45f);
    private static readonly Color ValueColor = new Color(1f, 0.95f, 0.62f);
    private static readonly Color OnColor = new Color(0.55f, 1f, 0.6f);
    private static readonly Color OffColor = new Color(1f, 0.58f, 0.5f);
    private static readonly Color ScrollHintColor = new Color(0.75f, 0.8f, 0.9f, 0.85f);
    // The panel sits on the left half of the screen. Height is derived from
    // the visible row count + tuner section, see ApplyLayout.
    private static readonly Vector3 BaseLocalPosition = new Vector3(-5.4f, -4f, 0.5f);

    private static Font s_font;
    private static bool s_fontResolved;
    private static bool s_chinese;

    private BasePart m_target;
    private bool m_built;
    private bool m_wasTyping;
    private readonly List<GameObject> m_visibleRows = new List<GameObject>(6);

    private const int TunerVisibleRows = 8;

    private readonly List<PartMemberTuner.Member> m_tunerMembers =
        new List<PartMemberTuner.Member>();
    private readonly List<GameObject> m_tunerRows = new List<GameObject>();
    private readonly List<TextMesh> m_tunerValueTexts = new List<TextMesh>();
    private readonly List<TextMesh> m_tunerLabelTexts = new List<TextMesh>();
    private readonly List<HintMenuField> m_tunerFields = new List<HintMenuField>();

    private GameObject m_tunerViewport;
    private int m_tunerScroll;
    private TextMesh m_tunerUpText;
    private TextMesh m_tunerDownText;

    private TextMesh m_titleText;
    private TextMesh m_saveText;
    private string m_saveLabel;
    private string m_savedLabel;
    private float m_saveFlashUntil;
    private GameObject m_background;
    private BoxCollider m_blocker;
    private float m_lastPanelHeight;
    private Material m_panelMaterial;
    private Material m_buttonMaterial;
    private Material m_resetMaterial;
    private Material m_saveMaterial;
    private Material m_highlightMaterial;
    private GameObject m_highlight;
    private Transform m_highlightParent;

    public static bool IsBuildingTuner { get; private set; }

    // True for the whole life of the open panel.
    public bool IsOpen => gameObject.activeSelf;

    // True while a number box is in text entry. Menu key handling uses it to
    // stop typed digits and ⌫/Esc/Enter from driving the panel chrome.
    public static bool IsEditingValue => HintMenuField.Active != null;

    public static bool IsTyping => HintMenuField.Active != null;

    public static bool DebugInput;

    private static void LogDebug(string message)
    {
        if (DebugInput) Debug.Log("[HintPartMenu] " + message);
    }

    // Registered in Show and cleared on destroy, so "is the mouse over the
    // panel" is a plain property the Hinter hover code can read.
    private static HintPartMenu s_activeMenu;

    public static bool IsMenuOpen
    {
        get
        {
            HintPartMenu menu = s_activeMenu;
            // activeInHierarchy is also false when a parent is inactive, unlike IsOpen, which
            // reads only this object's own flag.
            return menu != null && menu.gameObject.activeInHierarchy;
        }
    }

    public static bool IsPointerOverMenu
    {
        get
        {
            HintPartMenu menu = s_activeMenu;
            if (menu == null || !menu.gameObject.activeInHierarchy) return false;
            return menu.ComputePointerOverPanel();
        }
    }

    // One line describing what the panel thinks the screen is doing; from a
    // saved log it shows whether the rect was computed against the right
    // camera and whether the mouse is really inside it.
    private string DescribePanelRect()
    {
        Camera cam = WPFMonoBehaviour.hudCamera;
        string label = "hudCamera=" + (cam != null ? cam.name : "<null>");
        Vector2 min;
        Vector2 max;
        if (TryGetPanelScreenRect(out min, out max))
        {
            label += " rect=[" + min.x.ToString("0") + "," + min.y.ToString("0")
                + "]-[" + max.x.ToString("0") + "," + max.y.ToString("0") + "]";
        }
        else
        {
            label += " rect=<取不到>";
        }
        label += " mouse=" + Input.mousePosition.x.ToString("0")
            + "," + Input.mousePosition.y.ToString("0");
        return label;
    }

    // Polled every frame; ignored while a number box is being typed.
    private void HandleScrollWheel()
    {
        float wheel = Input.GetAxis("Mouse ScrollWheel");
        // Small axis noise below 0.01 is ignored. The wheel scrolls the list wherever the pointer
        // is while the panel is open.
        if (Mathf.Abs(wheel) < 0.01f) return;

        LogDebug("滚轮 axis=" + wheel.ToString()
            + " IsTyping=" + IsTyping.ToString()
            + " 成员数=" + m_tunerMembers.Count.ToString()
            + " 滚动=" + m_tunerScroll.ToString()
            + "  " + DescribePanelRect());

        // Axis is +1 per detent up; each detent moves two rows, which is a
        // noticeable step in an eight-row list without skipping rows.
        if (IsTyping) return;
        TunerScrollBy(wheel > 0f ? -ScrollWheelRows : ScrollWheelRows);
    }

    // True only while the pointer is over the panel, computed live from the
    // panel's projected screen rectangle.
    private bool ComputePointerOverPanel()
    {
        Vector2 min;
        Vector2 max;
        if (!TryGetPanelScreenRect(out min, out max)) return false;
        Vector3 mouse = Input.mousePosition;
        // Screen pixels with the origin at bottom-left, the same space as Input.mousePosition; the
        // edges count as inside.
        return mouse.x >= min.x && mouse.x <= max.x
            && mouse.y >= min.y && mouse.y <= max.y;
    }

    public void Show(BasePart part)
    {
        if (part == null) return;
        m_target = part;
        // Zero means no "Saved" flash is pending; Update restores the plain label once
        // unscaledTime passes a non-zero deadline.
        m_saveFlashUntil = 0f;
        // EnsureBuilt must come first, because ApplyLayout positions the objects Build creates.
        // DrawTuner resets the scroll and rediscovers members before RefreshValues captures the
        // new baseline.
        EnsureBuilt();
        ApplyLayout();
        if (!gameObject.activeSelf)
        {
            gameObject.SetActive(true);
        }
        // Registered only after activation, so IsMenuOpen and IsPointerOverMenu never report a
        // menu that is still inactive.
        s_activeMenu = this;
        DrawTuner();
        RefreshValues();
        UpdateHighlight();
        InitializeCommandUI();
    }

    public void Hide()
    {
        // Drops any half-typed number so a block re-opened on the next click
        // starts from its live value rather than a stale entry.
        CancelAllEdits();
        m_target = null;
        m_saveFlashUntil = 0f;
        HideHighlight();
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    // A click on a block re-hooks the target through Show even while the
    // menu stays open, which is how the panel follows the new selection.
    private void Update()
    {
        // This runs before the typing checks below, so a box destroyed while active does not leave
        // IsTyping stuck on.
        HintMenuField.ClearActiveIfDestroyed();

        if (m_target == null)
        {
            Hide();
            return;
        }
        // The title is rewritten only when typing starts or stops, not every frame.
        if (m_wasTyping != IsTyping)
        {
            m_wasTyping = IsTyping;
            ApplyTitleText();
        }
        // Unscaled time keeps the flash timing correct when the game's time scale is changed or
        // zero.
        if (m_saveFlashUntil > 0f && Time.unscaledTime >= m_saveFlashUntil)
        {
            m_saveFlashUntil = 0f;
            if (m_saveText != null) m_saveText.text = m_saveLabel;
        }
        HandleScrollWheel();
        HandlePointerInput();
    }

    // Saves the contraption; a failure is logged instead of thrown.
    private void AutoSave()
    {
        if (m_target == null) return;
        try
        {
            INContraption.SaveContraption();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[HintPartMenu] 自动保存载具存档失败: " + ex.Message);
        }
    }

    private void OnDestroy()
    {
        // Materials made with new Material are not freed when this object is destroyed, so each
        // one is destroyed here.
        if (s_activeMenu == this) s_activeMenu = null;
        DestroyMaterial(m_panelMaterial);
        DestroyMaterial(m_buttonMaterial);
        DestroyMaterial(m_resetMaterial);
        DestroyMaterial(m_saveMaterial);
        DestroyMaterial(m_highlightMaterial);
        m_panelMaterial = null;
        m_buttonMaterial = null;
        m_resetMaterial = null;
        m_saveMaterial = null;
        m_highlightMaterial = null;
        // The overlay parent lives under the construction UI, not under this panel, so it would
        // outlive the panel without this.
        if (m_highlightParent != null)
        {
            Destroy(m_highlightParent.gameObject);
            m_highlightParent = null;
        }
    }

    private readonly List<Transform> m_scrollItems = new List<Transform>();
    private readonly List<Vector3> m_scrollItemPositions = new List<Vector3>();
    private readonly List<Transform> m_headerItems = new List<Transform>();
    private readonly List<Vector3> m_headerItemPositions = new List<Vector3>();
    private readonly List<Transform> m_footerItems = new List<Transform>();
    private readonly List<Vector3> m_footerItemPositions = new List<Vector3>();

    /// <summary>
    /// Exactly eight rows of RowHeight (8 × 0.72 = 5.76), so the fixed viewport holds
    /// TunerVisibleRows with no gap or overlap.
    /// </summary>
    private const float TunerSectionHeight = 5.76f;
    private const float HeaderHeight = 0.95f;
    private const float RowHeight = 0.72f;
    private const float FooterHeight = 1f;

    private float m_tunerSectionTop;
    private float m_tunerSectionBottom;

    private void EnsureBuilt()
    {
        if (m_built) return;
        m_built = true;
        Build();
    }

    private void Build()
    {
        // Stamp the real UI layer on the root so visibility culling and the
        // colliders below find this object; it starts life on layer 0.
        Transform attachParent = transform.parent;
        if (attachParent != null)
        {
            gameObject.layer = attachParent.gameObject.layer;
        }

        ResolveFont();

        m_saveLabel = L("保存", "Save");
        m_savedLabel = L("已保存", "Saved");

        m_panelMaterial = CreateMaterial(PanelColor);
        m_buttonMaterial = CreateMaterial(ButtonColor);
        m_resetMaterial = CreateMaterial(ResetColor);
        m_saveMaterial = CreateMaterial(SaveColor);

        m_blocker = gameObject.AddComponent<BoxCollider>();
        // Flat collider on the root that catches presses on the panel. ApplyLayout later sets its
        // height to match the background.
        m_blocker.size = new Vector3(PanelWidth, 1f, 0f);
        gameObject.AddComponent<Widget>();

        m_background = CreateQuad(
            "Background", transform, Vector3.zero,
            new Vector2(PanelWidth, 1f), m_panelMaterial,
            BackgroundSortingOrder);

        m_titleText = CreateText(
            "Title", transform, Vector3.zero, string.Empty,
            TextAnchor.MiddleLeft, TextAlignment.Left, 0.42f,
            Color.white, TextSortingOrder);
        ApplyTitleText();
        // Header and footer slots are local to the root; their final
        // positions are computed in ApplyLayout.
        AddHeaderItem(m_titleText.transform, new Vector3(-3.3f, 0f, -0.03f));

        HintMenuButton closeButton = CreateButton(
            "CloseButton", transform, Vector3.zero, new Vector2(0.6f, 0.6f),
            m_resetMaterial, delegate { ClosePressed(); });
        AddHeaderItem(closeButton.transform, new Vector3(3f, 0f, -0.05f));

        TextMesh closeLabel = CreateText(
            "CloseLabel", transform, Vector3.zero, "X",
            TextAnchor.MiddleCenter, TextAlignment.Center, 0.3f,
            Color.white, TextSortingOrder);
        AddHeaderItem(closeLabel.transform, new Vector3(3f, 0f, -0.1f));

        // The box collider sits on the button's own GameObject, so every
        // button receives its own press.
        HintMenuButton resetButton = CreateButton(
            "ResetButton", transform, Vector3.zero, new Vector2(1.8f, 0.64f),
            m_resetMaterial, delegate { ResetPressed(); });
        AddFooterItem(resetButton.transform, new Vector3(0f, 0f, -0.05f));

        TextMesh resetLabel = CreateText(
            "ResetLabel", transform, Vector3.zero, L("重置", "Reset"),
            TextAnchor.MiddleCenter, TextAlignment.Center, 0.36f,
            Color.white, TextSortingOrder);
        AddFooterItem(resetLabel.transform, new Vector3(0f, 0f, -0.1f));

        m_tunerViewport = CreateRowRoot("TunerList");
        for (int i = 0; i < TunerVisibleRows; i++)
        {
            TextMesh rowValue;
            TextMesh rowLabel;
            HintMenuField field;
            GameObject row = CreateTunerRow(
                "TunerRow" + i, out rowValue, out rowLabel, out field);
            row.transform.SetParent(m_tunerViewport.transform, false);
            row.transform.localPosition = new Vector3(0f, 0f, 0f);
            // A C# for loop shares one i across all iterations, so each delegate needs its own
            // copy. Without it every row would see the final value 8 and hit no member.
            int rowIndex = i;
            // The row number is fixed when the row is built and mapped to a member only when the
            // commit runs, so a box commits to whatever member its row shows after scrolling.
            field.SetCommit(
                delegate(string text) { return TunerTypedAt(rowIndex, text); });
            AttachRowCallbacks(row, delegate { TunerStep(rowIndex, -1f); },
                delegate { TunerStep(rowIndex, 1f); });
            m_tunerRows.Add(row);
            m_tunerValueTexts.Add(rowValue);
            m_tunerLabelTexts.Add(rowLabel);
            m_tunerFields.Add(field);
        }
        BuildTunerPager();
    }

    // Wires the row's "-" button to `minus` and its "+" button to `plus`.
    private void AttachRowCallbacks(GameObject row, System.Action minus, System.Action plus)
    {
        // The children are walked by name rather than addressed by a fixed
        // index.
        Transform t = row.transform;
        for (int c = 0; c < t.childCount; c++)
        {
            Transform child = t.GetChild(c);
            // Only the two buttons match. Their text objects end in "Label", and the value text
            // and box end in "Value"/"ValueBox".
            if (child.name.EndsWith("Down", StringComparison.Ordinal))
            {
                SetButtonAction(child, minus);
            }
            else if (child.name.EndsWith("Up", StringComparison.Ordinal))
            {
                SetButtonAction(child, plus);
            }
        }
    }

    private static void SetButtonAction(Transform button, System.Action action)
    {
        if (button == null) return;
        HintMenuButton menuButton = button.GetComponent<HintMenuButton>();
        if (menuButton != null) menuButton.SetAction(action);
    }

    // Two arrow hints placed at the top and bottom of the tuner section;
    // RefreshTunerRows blanks whichever direction has nothing further.
    private void BuildTunerPager()
    {
        m_tunerUpText = CreateText("TunerMoreUp", transform, Vector3.zero, string.Empty,
            TextAnchor.MiddleCenter, TextAlignment.Center, 0.3f, ScrollHintColor,
            TextSortingOrder);
        AddScrollItem(m_tunerUpText.transform);

        m_tunerDownText = CreateText("TunerMoreDown", transform, Vector3.zero, string.Empty,
            TextAnchor.MiddleCenter, TextAlignment.Center, 0.3f, ScrollHintColor,
            TextSortingOrder);
        AddScrollItem(m_tunerDownText.transform);
    }

    private void AddScrollItem(Transform item)
    {
        m_scrollItems.Add(item);
        m_scrollItemPositions.Add(Vector3.zero);
    }

    // Recomputes the panel height, every row, and the background/blocker to
    // match the live row count. Called from Show().
    private void ApplyLayout()
    {
        m_visibleRows.Clear();

        // m_visibleRows was just cleared, so the height is 0.95 + 5.76 + 1 = 7.71 units, top is
        // 3.855, the header centre is at 3.38 (0.475 is half of HeaderHeight) and the footer
        // centre is at -3.355.
        float height = HeaderHeight
            + m_visibleRows.Count * RowHeight
            + TunerSectionHeight
            + FooterHeight;
        m_lastPanelHeight = height;
        float top = height * 0.5f;
        float headerCenterOffset = top - 0.475f;
        for (int i = 0; i < m_visibleRows.Count; i++)
        {
            m_visibleRows[i].transform.localPosition =
                new Vector3(0f, top - HeaderHeight - RowHeight * (i + 0.5f), 0f);
        }

        float tunerTop = top - HeaderHeight - m_visibleRows.Count * RowHeight;
        m_tunerSectionTop = tunerTop;
        m_tunerSectionBottom = tunerTop - TunerSectionHeight;
        PlaceTuner(m_tunerSectionTop, m_tunerSectionBottom);

        float footerCenterOffset = -top + FooterHeight * 0.5f;

        if (m_background != null)
        {
            m_background.transform.localScale = new Vector3(
                PanelWidth, height, 1f);
        }
        if (m_blocker != null)
        {
            m_blocker.size = new Vector3(PanelWidth, height, 0f);
        }
        for (int i = 0; i < m_headerItems.Count; i++)
        {
            Vector3 item = m_headerItemPositions[i];
            item.y += headerCenterOffset;
            m_headerItems[i].localPosition = item;
        }
        for (int i = 0; i < m_footerItems.Count; i++)
        {
            Vector3 item = m_footerItemPositions[i];
            item.y += footerCenterOffset;
            m_footerItems[i].localPosition = item;
        }
        ClampToViewport(height);
    }

    private void ClampToViewport(float height)
    {
        ApplyViewportFit(height);
    }

    // The HUD camera's viewport can change while the menu is up, so the
    // panel is refitted every frame while it is open.
    private void LateUpdate()
    {
        // Skipped once Hide has cleared the target, so a closed panel is not moved.
        if (!m_built || m_target == null) return;
        ApplyViewportFit(m_lastPanelHeight);
    }

    private void ApplyViewportFit(float height)
    {
        Camera hudCamera = WPFMonoBehaviour.hudCamera;
        if (hudCamera == null || height <= 0f) return;

        Transform t = transform;
        // Position and scale go back to the base values before every fit, so each frame clamps
        // from the same origin instead of from last frame's clamped result.
        t.localPosition = BaseLocalPosition;
        t.localScale = Vector3.one;
        Vector3 position = t.position;

        // viewHeight here is the full visible height in world units, and the width follows from the
        // screen aspect. For example, orthographicSize 4 at 1920x1080 gives 8 by 14.22 units.
        float viewHeight = hudCamera.orthographicSize * 2f;
        float viewWidth = viewHeight * (Screen.width / Mathf.Max(Screen.height, 1f));
        if (viewHeight <= 0.01f || viewWidth <= 0.01f) return;

        // Scale never goes above 1 or below MinAutoScale. With the 8-unit view above and a 7.71
        // panel, scaleForHeight is (8 - 0.3) / 7.71 ≈ 0.999 and scaleForWidth is 1. At the 0.55
        // floor the panel can exceed the view, and then min > max below and it is centred.
        float scaleForWidth = Mathf.Min(1f, Mathf.Max(MinAutoScale,
            (viewWidth - ViewportMargin * 2f) / PanelWidth));
        float scaleForHeight = Mathf.Min(1f, Mathf.Max(MinAutoScale,
            (viewHeight - ViewportMargin * 2f) / height));
        float scale = Mathf.Min(scaleForWidth, scaleForHeight);
        t.localScale = new Vector3(scale, scale, 1f);

        float halfWidth = PanelWidth * scale * 0.5f + ViewportMargin;
        float halfHeight = height * scale * 0.5f + ViewportMargin;

        // Clamped inside the camera's view; on an axis where the panel does
        // not fit, it is centred instead.
        Vector3 vCenter = hudCamera.ViewportToWorldPoint(
            new Vector3(0.5f, 0.5f, hudCamera.WorldToViewportPoint(position).z));

        float minX = vCenter.x - viewWidth * 0.5f + halfWidth;
        float maxX = vCenter.x + viewWidth * 0.5f - halfWidth;
        float minY = vCenter.y - viewHeight * 0.5f + halfHeight;
        float maxY = vCenter.y + viewHeight * 0.5f - halfHeight;

        Vector3 clamped = new Vector3(
            minX <= maxX ? Mathf.Clamp(position.x, minX, maxX) : vCenter.x,
            minY <= maxY ? Mathf.Clamp(position.y, minY, maxY) : vCenter.y,
            position.z);
        // The transform is written only when the clamp changed something.
        if (clamped != position)
        {
            t.position = clamped;
        }
    }

    internal void RefreshValues()
    {
        // While a box is being typed, even a successful commit leaves the other boxes and the
        // title untouched.
        if (m_target == null || !m_built) return;
        // Leaves the boxes alone while a number is being typed.
        if (IsTyping) return;

        // Step buttons add on top of whatever the engine already applies in
        // Up(), so every refresh must re-read that engine value as the new
        // baseline; otherwise tapping -/+ would compound.
        PartPhysicsOverride physics = PartPhysicsOverride.Find(m_target);
        if (physics != null) physics.CaptureDefault(m_target);

        if (m_saveFlashUntil <= 0f && m_saveText != null)
        {
            m_saveText.text = m_saveLabel;
        }
        RefreshTunerRows();
        ApplyTitleText();
    }

    // Dropping an open edit is enough - the boxes re-read their stored value from the target the
    // next time the panel shows it.
    private void CancelAllEdits()
    {
        for (int i = 0; i < m_tunerFields.Count; i++)
        {
            // Rows whose field is missing are skipped.
            if (m_tunerFields[i] != null) m_tunerFields[i].CancelEdit();
        }
    }

    private void ApplyTitleText()
    {
        if (m_titleText == null) return;
        if (IsTyping)
        {
            m_titleText.text = L(
                "输入即生效 · 点面板外结束",
                "Typing applies live · click outside to finish");
            return;
        }
        if (m_target != null) m_titleText.text = TitleOf(m_target);
    }

    private void ClosePressed()
    {
        Hide();
    }

    private void RefreshTunerMembers()
    {
        m_tunerMembers.Clear();
        if (m_target == null) return;
        // Opening the menu can itself write a part; tag the whole build pass
        // so none of it adds an undo step.
        IsBuildingTuner = true;
        // try/finally clears the flag even if discovery throws, so later edits elsewhere still
        // record undo steps.
        try
        {
            // Creates the overlay on the fly for a block that has not had
            // the panel open yet.
            PartPhysicsOverride.Ensure(m_target);
            List<PartMemberTuner.Member> members =
                PartMemberTuner.Discover(m_target);
            m_tunerMembers.AddRange(members);
        }
        finally
        {
            IsBuildingTuner = false;
        }
    }

    private void DrawTuner()
    {
        RefreshTunerMembers();
        // Always reopen at the top of the list and let the user scroll from
        // there, rather than remembering where the previous block ended.
        m_tunerScroll = 0;
        RefreshTunerRows();
    }

    private void RefreshTunerRows()
    {
        // The scroll is kept between 0 and Count minus the visible rows. With 11 members and 8
        // rows it stays in 0..3, and at 3 the rows show members 3..10; with 8 or fewer members it
        // is always 0.
        int scroll = Mathf.Clamp(m_tunerScroll, 0,
            Mathf.Max(0, m_tunerMembers.Count - m_tunerRows.Count));
        m_tunerScroll = scroll;
        for (int row = 0; row < m_tunerRows.Count; row++)
        {
            int index = scroll + row;
            bool show = index < m_tunerMembers.Count;
            m_tunerRows[row].SetActive(show);
            if (!show) continue;
            PartMemberTuner.Member member = m_tunerMembers[index];
            TextMesh label = m_tunerLabelTexts[row];
            if (label != null) label.text = TunerLabelOf(member);
            TextMesh value = m_tunerValueTexts[row];
            if (value != null)
            {
                string text = PartMemberTuner.Read(member);
                // The shape index is shown by name.
                if (member.Path == PartMemberTuner.FrameShapePath)
                {
                    text = ShapeNameOf(text);
                }
                if (member.Kind == PartMemberTuner.Kind.Toggle)
                {
                    // Only "1" reads as on; any other stored text shows as off.
                    bool on = text == "1";
                    value.text = L(on ? "开" : "关", on ? "ON" : "OFF");
                    value.color = on ? OnColor : OffColor;
                }
                else
                {
                    value.text = text;
                    value.color = ValueColor;
                }
            }
            if (row < m_tunerFields.Count && m_tunerFields[row] != null)
            {
                // A toggle box doubles as the switch itself, so a click on the number flips the
                // flag; numeric rows have no click action at all.
                if (member.Kind == PartMemberTuner.Kind.Toggle)
                {
                    int captured = row;
                    m_tunerFields[row].SetToggle(
                        delegate { TunerStep(captured, 1f); });
                }
                else
                {
                    // Rows are reused for different members as the list scrolls, so a numeric row
                    // must clear any toggle action left over from a toggle member it showed
                    // before.
                    m_tunerFields[row].SetToggle(null);
                }
            }
        }
        if (m_tunerUpText != null)
            m_tunerUpText.text = scroll > 0 ? "▲" : string.Empty;
        if (m_tunerDownText != null)
            m_tunerDownText.text =
                scroll + m_tunerRows.Count < m_tunerMembers.Count ? "▼" : string.Empty;
    }

    // Prefixes the component name for members that come from a sibling
    // component rather than the block itself, and shortens long labels.
    private string TunerLabelOf(PartMemberTuner.Member member)
    {
        string label = member.Label;
        if (member.Target != null && m_target != null
            && member.Target != m_target)
        {
            label = member.ComponentName + "." + label;
        }
        // The component prefix is added before the limit, so it counts toward the 16 characters.
        // Longer labels are cut to 15 characters plus an ellipsis.
        if (label.Length <= 16) return label;
        return label.Substring(0, 15) + "…";
    }

    private int TunerIndexAt(int row)
    {
        return m_tunerScroll + row;
    }

    // Also fires on a toggle box's own click, where `+`/`-` never applies -
    // a bool flag is the one value type whose whole edit is a single direction-agnostic flip.
    private void TunerStep(int row, float direction)
    {
        // The row is mapped through the current scroll at click time, and a row past the end of
        // the member list does nothing.
        int index = TunerIndexAt(row);
        if (index < 0 || index >= m_tunerMembers.Count) return;
        PartMemberTuner.Member member = m_tunerMembers[index];
        if (member.Kind == PartMemberTuner.Kind.Toggle)
        {
            string raw = PartMemberTuner.Read(member);
            // Writes the canonical "0"/"1" pair.
            TunerCommit(member, raw == "1" ? "0" : "1");
            return;
        }
        float value;
        if (!PartMemberTuner.TryParseNumber(PartMemberTuner.Read(member), out value)) return;
        // Rounding to three decimals keeps repeated steps from piling up float error. For example
        // 1.25 with Step 0.1 and direction -1 gives 1.15, and the invariant "0.###" format writes
        // "1.15" with a dot in every culture.
        float next = Mathf.Round((value + direction * member.Step) * 1000f) / 1000f;
        // The commit runs while the log text is built, and that text is built whether or not
        // DebugInput is set, so the step is written either way and the log only reports its
        // result.
        LogDebug("加减 " + member.Path + " " + value.ToString()
            + " -> " + next.ToString() + " 成功=" + TunerCommit(
                member, next.ToString("0.###",
                System.Globalization.NumberFormatInfo.InvariantInfo)));
    }

    private bool TunerCommit(PartMemberTuner.Member member, string text)
    {
        bool ok = false;
        // The flag is held only for the write itself, and the finally clears it on an exception as
        // well.
        IsBuildingTuner = true;
        try
        {
            PartPhysicsOverride physics = PartPhysicsOverride.Ensure(m_target);
            ok = physics != null
                && physics.SetMemberValue(m_target, member.Path, text);
        }
        finally
        {
            IsBuildingTuner = false;
        }
        // A successful write re-reads the engine baseline and redraws every row; a failed write
        // leaves the display as it was.
        if (ok) RefreshValues();
        return ok;
    }

    private bool TunerTypedAt(int row, string text)
    {
        int index = TunerIndexAt(row);
        if (index < 0 || index >= m_tunerMembers.Count) return false;
        return TunerCommit(m_tunerMembers[index], text);
    }

    private void PlaceTuner(float top, float bottom)
    {
        if (m_tunerViewport != null)
        {
            // Moving the viewport down half a row centres the first row inside the section. Rows
            // then step down 0.72 each, so the eighth centre sits half a row above the section
            // bottom.
            m_tunerViewport.transform.localPosition =
                new Vector3(0f, top - 0.36f, 0f);
            for (int i = 0; i < m_tunerRows.Count; i++)
                m_tunerRows[i].transform.localPosition =
                    new Vector3(0f, -RowHeight * i, 0f);
        }
        // The arrows sit 0.3 inside the right edge (the panel is 9.6 wide, so its half-width is
        // 4.8) and 0.2 inside the section's top and bottom. Index 0 is the up arrow and index 1
        // the down arrow, the order BuildTunerPager adds them.
        float hintX = 4.5f;
        if (m_scrollItems.Count >= 2)
        {
            m_scrollItems[0].localPosition = new Vector3(hintX, top - 0.2f, -0.1f);
            m_scrollItems[1].localPosition = new Vector3(hintX, bottom + 0.2f, -0.1f);
        }
    }

    // Projects the panel background's corners through the HUD camera, so
    // the panel's screen rectangle is always computed live.
    private bool TryGetPanelScreenRect(out Vector2 min, out Vector2 max)
    {
        min = Vector2.zero;
        max = Vector2.zero;
        Camera cam = WPFMonoBehaviour.hudCamera;
        if (cam == null || m_background == null) return false;
        Renderer renderer = m_background.GetComponent<Renderer>();
        if (renderer == null) return false;
        Bounds bounds = renderer.bounds;
        // z is set to 0. With the orthographic HUD camera this code assumes, depth does not change
        // the projected x/y.
        Vector3 cornerA = cam.WorldToScreenPoint(
            new Vector3(bounds.min.x, bounds.min.y, 0f));
        Vector3 cornerB = cam.WorldToScreenPoint(
            new Vector3(bounds.max.x, bounds.max.y, 0f));
        min = new Vector2(Mathf.Min(cornerA.x, cornerB.x),
                          Mathf.Min(cornerA.y, cornerB.y));
        max = new Vector2(Mathf.Max(cornerA.x, cornerB.x),
                          Mathf.Max(cornerA.y, cornerB.y));
        return true;
    }

    private const float DragDeadZone = 6f;

    // Pointer handling polls GuiManager every frame. The buttons and number
    // fields handle their own clicks; this only adds:
    //   a click on a blank spot of the panel, dragged less than the dead
    //     zone -> save the contraption
    //   a press on the panel dragged past the dead zone -> scroll the tuner
    //     viewport one row per RowHeight of vertical travel
    //   a click outside the panel while a box is being typed -> commit, save
    //     and close the panel
    private bool m_dragHeld;
    private bool m_dragFromPanel;
    private bool m_pressedBlank;
    private float m_dragMoved;
    private Vector3 m_dragLast;
    private float m_dragScrollUnits;

    private const int ScrollWheelRows = 2;
    private const float TunerPagerWidth = 0.5f;

    private void HandlePointerInput()
    {
        GuiManager.Pointer pointer = GuiManager.GetPointer();
        if (pointer == null) return;

        Vector3 now = pointer.position;

        if (pointer.down)
        {
            bool overPanel = ComputePointerOverPanel();
            // A press outside the panel while typing ends the edit. The return keeps that press
            // from also starting a drag.
            if (IsTyping && !overPanel)
            {
                // Commits the box being typed, saves and closes the panel.
                HintMenuField active = HintMenuField.Active;
                if (active != null) active.CommitEdit();
                AutoSave();
                Hide();
                return;
            }
            if (overPanel)
            {
                m_dragHeld = true;
                m_dragFromPanel = true;
                // No widget under the press means it landed on the panel background, not on a
                // button or number box.
                m_pressedBlank = pointer.widget == null;
                m_dragLast = now;
                m_dragMoved = 0f;
                LogDebug("拖动开始 pos=" + now.y.ToString("0")
                    + " 成员数=" + m_tunerMembers.Count.ToString()
                    + " 空白处=" + m_pressedBlank.ToString());
            }
        }

        if (m_dragHeld && pointer.dragging)
        {
            if (!IsTyping && m_dragFromPanel)
            {
                float deltaY = now.y - m_dragLast.y;
                m_dragMoved += deltaY;
                // The 6 px dead zone is measured on the net vertical travel since the press.
                // Movement before it is crossed never reaches m_dragScrollUnits, and the same
                // total decides on release whether the press counts as a blank click.
                if (Mathf.Abs(m_dragMoved) >= DragDeadZone)
                {
                    Camera cam = WPFMonoBehaviour.hudCamera;
                    if (cam != null)
                    {
                        // Converts screen pixels to HUD world units.
                        float pixelsPerUnit = Screen.height
                            / Mathf.Max(cam.orthographicSize * 2f, 0.01f);
                        float localDelta = deltaY / Mathf.Max(pixelsPerUnit, 0.01f);
                        m_dragScrollUnits += localDelta;
                        if (Mathf.Abs(m_dragScrollUnits) >= RowHeight)
                        {
                            // The cast truncates toward zero, so the leftover keeps its sign and
                            // carries into the next frame. Upward drags (positive screen y) move
                            // the list forward.
                            int rows = (int)(m_dragScrollUnits / RowHeight);
                            m_dragScrollUnits -= rows * RowHeight;
                            LogDebug("拖动滚动 " + rows
                                + " 行 (原始 滚动=" + m_tunerScroll + ")");
                            TunerScrollBy(rows);
                        }
                    }
                }
            }
            m_dragLast = now;
        }

        if (pointer.up)
        {
            // The release must also be over the panel, so a press that is dragged off the panel
            // and let go saves nothing.
            if (!IsTyping && m_pressedBlank
                && Mathf.Abs(m_dragMoved) < DragDeadZone
                && ComputePointerOverPanel())
            {
                LogDebug("点面板 -> 保存");
                AutoSave();
            }
            EndTunerDrag();
        }
    }

    private void EndTunerDrag()
    {
        m_dragHeld = false;
        m_dragFromPanel = false;
        m_pressedBlank = false;
        m_dragMoved = 0f;
        m_dragScrollUnits = 0f;
    }

    private void TunerScrollBy(int delta)
    {
        // This bound is looser than the one RefreshTunerRows applies. That method pulls
        // m_tunerScroll back to Count - 8, so with 11 members the scroll never rests past 3.
        int maxScroll = Mathf.Max(0, m_tunerMembers.Count - 1);
        int next = Mathf.Clamp(m_tunerScroll + delta, 0, maxScroll);
        if (next == m_tunerScroll) return;
        m_tunerScroll = next;
        RefreshTunerRows();
    }

    /// <summary>
    /// Only an existing overlay is reset; none is created here. RefreshValues then re-captures the
    /// baseline from the reset block.
    /// </summary>
    private void ResetPressed()
    {
        if (m_target == null) return;
        PartPhysicsOverride physics = PartPhysicsOverride.Find(m_target);
        if (physics != null) physics.ResetAll(m_target);
        RefreshValues();
    }

    private void SavePressed()
    {
        if (m_target == null) return;
        try
        {
            INContraption.SaveContraption();
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[HintPartMenu] 保存载具存档失败: " + ex.Message);
            return;
        }
        // The flash starts only after a save that did not throw, so "Saved" never shows for a
        // failed save.
        m_saveFlashUntil = Time.unscaledTime + SaveFlashDuration;
        if (m_saveText != null)
        {
            m_saveText.text = m_savedLabel;
        }
    }

    // Marks the selected block with a tinted quad placed at its grid
    // coordinates, under one shared overlay parent in the construction UI.
    private void UpdateHighlight()
    {
        if (m_target == null)
        {
            HideHighlight();
            return;
        }
        EnsureHighlight();
        if (m_highlight == null) return;
        // The overlay parent sits in the construction UI's local space, so the block's grid
        // coordinates are used directly as its position.
        m_highlight.transform.localPosition = new Vector3(
            m_target.m_coordX, m_target.m_coordY, HighlightDepth);
    }

    private void EnsureHighlight()
    {
        if (m_highlight != null) return;
        LevelManager level = WPFMonoBehaviour.levelManager;
        ConstructionUI ui = level != null ? level.ConstructionUI : null;
        // With no level or construction UI, no highlight is made and UpdateHighlight leaves it
        // absent.
        if (ui == null) return;

        if (m_highlightParent == null)
        {
            GameObject holder = new GameObject("HintPartMenuOverlay");
            holder.transform.SetParent(ui.transform, false);
            holder.transform.localPosition = Vector3.zero;
            m_highlightParent = holder.transform;
        }

        if (m_highlightMaterial == null)
            m_highlightMaterial = CreateMaterial(HighlightColor);

        m_highlight = CreateQuad(
            "TargetHighlight", m_highlightParent, Vector3.zero,
            new Vector2(HighlightSize, HighlightSize),
            m_highlightMaterial, HighlightSortingOrder);
    }

    private void HideHighlight()
    {
        if (m_highlight != null)
        {
            // Only the quad is destroyed. The overlay parent and material are kept for the next
            // block and freed in OnDestroy.
            Destroy(m_highlight);
            m_highlight = null;
        }
    }

    private void AddHeaderItem(Transform item, Vector3 basePosition)
    {
        m_headerItems.Add(item);
        m_headerItemPositions.Add(basePosition);
    }

    private void AddFooterItem(Transform item, Vector3 basePosition)
    {
        m_footerItems.Add(item);
        m_footerItemPositions.Add(basePosition);
    }

    private GameObject CreateTunerRow(string name,
        out TextMesh valueText, out TextMesh labelOut, out HintMenuField field)
    {
        GameObject row = CreateRowRoot(name);

        labelOut = CreateText(name + "Label", row.transform,
            new Vector3(-4.5f, 0f, -0.03f), string.Empty,
            TextAnchor.MiddleLeft, TextAlignment.Left, 0.38f, Color.white,
            TextSortingOrder);

        CreateButton(name + "Down", row.transform,
            new Vector3(HeaderHeight, 0f, -0.05f), new Vector2(0.62f, 0.62f),
            m_buttonMaterial, null);
        CreateText(name + "DownLabel", row.transform,
            new Vector3(HeaderHeight, 0.02f, -0.1f), "-",
            TextAnchor.MiddleCenter, TextAlignment.Center, 0.36f, Color.white,
            TextSortingOrder);

        valueText = CreateText(name + "Value", row.transform,
            new Vector3(2f, 0f, -0.11f), string.Empty,
            TextAnchor.MiddleCenter, TextAlignment.Center, 0.32f, ValueColor,
            TextSortingOrder);

        // The value box between the -/+ buttons takes typed numbers.
        field = CreateValueBox(name + "ValueBox", row.transform,
            valueText, 2f, 0.9f, -0.06f);

        CreateButton(name + "Up", row.transform,
            new Vector3(3.05f, 0f, -0.05f), new Vector2(0.62f, 0.62f),
            m_buttonMaterial, null);
        CreateText(name + "UpLabel", row.transform,
            new Vector3(3.05f, 0.02f, -0.1f), "+",
            TextAnchor.MiddleCenter, TextAlignment.Center, 0.36f,
            Color.white, TextSortingOrder);

        return row;
    }

    // The number box itself: a dark backing quad with a BoxCollider and a
    // HintMenuField, centered at `centerX`.
    private HintMenuField CreateValueBox(string name, Transform parent,
        TextMesh valueText, float centerX, float width, float z)
    {
        GameObject box = new GameObject(name);
        box.layer = parent.gameObject.layer;
        box.transform.SetParent(parent, false);
        box.transform.localPosition = new Vector3(centerX, 0f, z);
        box.transform.localRotation = Quaternion.identity;
        box.transform.localScale = new Vector3(width, 0.6f, 1f);

        AttachQuad(box, m_buttonMaterial, ButtonSortingOrder);
        BoxCollider collider = box.AddComponent<BoxCollider>();
        // A 1×1 collider on a scaled object matches the quad's scaled size; zero depth makes it a
        // flat hit plane.
        collider.size = new Vector3(1f, 1f, 0f);

        HintMenuField field = box.AddComponent<HintMenuField>();
        field.SetValueText(valueText);
        return field;
    }

    private GameObject CreateRowRoot(string name)
    {
        GameObject row = new GameObject(name);
        row.layer = gameObject.layer;
        row.transform.SetParent(transform, false);
        row.transform.localPosition = Vector3.zero;
        row.transform.localRotation = Quaternion.identity;
        row.transform.localScale = Vector3.one;
        return row;
    }

    private HintMenuButton CreateButton(string name, Transform parent,
        Vector3 localPosition, Vector2 size, Material material,
        System.Action action)
    {
        GameObject buttonObject = new GameObject(name);
        // Same layer as the parent, which is what mouse picking reads.
        buttonObject.layer = parent.gameObject.layer;
        buttonObject.transform.SetParent(parent, false);
        buttonObject.transform.localPosition = localPosition;
        buttonObject.transform.localRotation = Quaternion.identity;
        buttonObject.transform.localScale = new Vector3(size.x, size.y, 1.0f);

        AttachQuad(buttonObject, material, ButtonSortingOrder);
        BoxCollider collider = buttonObject.AddComponent<BoxCollider>();
        // As with the value box, the unit collider takes its size from the button's scale.
        collider.size = new Vector3(1.0f, 1.0f, 0.0f);

        HintMenuButton button = buttonObject.AddComponent<HintMenuButton>();
        // The button keeps its built scale as a reference, so anything it does with scale starts
        // from this size.
        button.SetBaseScale(buttonObject.transform.localScale);
        if (action != null) button.SetAction(action);
        return button;
    }

    private GameObject CreateQuad(string name, Transform parent,
        Vector3 localPosition, Vector2 size, Material material,
        int sortingOrder)
    {
        GameObject quad = new GameObject(name);
        quad.layer = parent.gameObject.layer;
        quad.transform.SetParent(parent, false);
        quad.transform.localPosition = localPosition;
        quad.transform.localRotation = Quaternion.identity;
        quad.transform.localScale = new Vector3(size.x, size.y, 1.0f);
        AttachQuad(quad, material, sortingOrder);
        return quad;
    }

    private static void AttachQuad(GameObject gameObject,
        Material material, int sortingOrder)
    {
        MeshFilter filter = gameObject.AddComponent<MeshFilter>();
        Mesh mesh = HintButtonPopup.GetSharedQuadMesh();
        if (mesh == null)
        {
            GameObject temp = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // A primitive's sharedMesh is a built-in asset, so it stays valid after the temporary
            // object (and its collider) is destroyed.
            mesh = temp.GetComponent<MeshFilter>().sharedMesh;
            Destroy(temp);
        }
        filter.sharedMesh = mesh;
        MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();
        if (material != null) renderer.sharedMaterial = material;
        renderer.sortingLayerName = PopupSortingLayer;
        renderer.sortingOrder = sortingOrder;
    }

    private TextMesh CreateText(string name, Transform parent,
        Vector3 localPosition, string text, TextAnchor anchor,
        TextAlignment alignment, float scale, Color color, int sortingOrder)
    {
        GameObject textObject = new GameObject(name);
        textObject.layer = parent.gameObject.layer;
        textObject.transform.SetParent(parent, false);
        textObject.transform.localPosition = localPosition;
        textObject.transform.localRotation = Quaternion.identity;
        textObject.transform.localScale = Vector3.one * scale;

        MeshRenderer renderer = textObject.AddComponent<MeshRenderer>();
        TextMesh textMesh = textObject.AddComponent<TextMesh>();
        if (s_font != null)
        {
            textMesh.font = s_font;
            // The font's own material carries the glyph texture; without it the text would render
            // with the renderer's default material.
            if (s_font.material != null)
                renderer.sharedMaterial = s_font.material;
        }
        textMesh.text = text;
        textMesh.anchor = anchor;
        textMesh.alignment = alignment;
        textMesh.color = color;
        renderer.sortingLayerName = PopupSortingLayer;
        renderer.sortingOrder = sortingOrder;
        return textMesh;
    }

    private static Material CreateMaterial(Color color)
    {
        Shader shader = null;
        try { shader = INUnity.LoadShader("Unlit_ColorTransparent"); }
        catch (Exception) { shader = null; }
        // Any failure to load the custom shader falls back to the built-in sprite shader.
        if (shader == null) shader = Shader.Find("Sprites/Default");
        return new Material(shader) { color = color };
    }

    private static void DestroyMaterial(Material material)
    {
        if (material != null) Destroy(material);
    }

    private static void ResolveFont()
    {
        // Resolved once per process and shared by every menu instance.
        if (s_fontResolved) return;
        s_fontResolved = true;
        if (INUnity.Language != SystemLanguage.ChineseSimplified)
        {
            s_font = INUnity.ArialFont;
            s_chinese = false;
            return;
        }
        try { s_font = INUnity.LoadFont(CjkFontName); }
        catch (Exception) { s_font = null; }
        // Chinese labels are used only when the CJK font actually loaded, so Chinese text is never
        // drawn with the Arial fallback.
        s_chinese = s_font != null;
        if (s_font == null) s_font = INUnity.ArialFont;
    }

    private static string L(string chinese, string english)
    {
        // Depends on ResolveFont having run; before that it always returns English.
        return s_chinese ? chinese : english;
    }

    // Shape: 方框 square (_shape 0), 三角 triangle (1), or 半圆 semicircle (2).
    private static string ShapeNameOf(string raw)
    {
        switch (raw)
        {
            case "1": return L("三角", "Triangle");
            case "2": return L("半圆", "Semicircle");
            // Any raw value other than "1" or "2" shows as square.
            default: return L("方框", "Square");
        }
    }

    private static string TitleOf(BasePart part)
    {
        if (part == null) return string.Empty;
        string title = part.m_partType.ToString();
        // The suffix is one-based and shown only for indices above 0, so index 2 reads "#3".
        if (part.customPartIndex > 0)
        {
            // Invariant culture keeps the digits the same in every locale.
            title += " #" + (part.customPartIndex + 1).ToString(
                CultureInfo.InvariantCulture);
        }
        return title;
    }

    // Function UI Framework 集成
    private PartCommandUI m_commandUI;
    private bool m_showCommandUI = true;
    private PartCommandUI.CommandSection m_activeCommandSection;
    private Vector2 m_commandScrollPosition;

    private void InitializeCommandUI()
    {
        if (m_target == null) return;
        m_commandUI = new PartCommandUI(m_target);
    }

    private void OnGUI()
    {
        RenderCommandUI();
    }

    private void RenderCommandUI()
    {
        // These GUILayout calls work only while IMGUI is handling an event, so this must be called
        // from OnGUI.
        if (m_commandUI == null) return;
        // Collapsed, only the button that expands the bar again is drawn.
        if (!m_showCommandUI)
        {
            DrawCommandToggle();
            return;
        }

        GUILayout.BeginHorizontal(GUILayout.Height(25));
        foreach (PartCommandUI.CommandSection section in Enum.GetValues(typeof(PartCommandUI.CommandSection)))
        {
            if (GUILayout.Button(GetSectionLabel(section), GUI.skin.button))
            {
                m_activeCommandSection = section;
            }
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginVertical(GUILayout.Height(120));
        m_commandScrollPosition = GUILayout.BeginScrollView(m_commandScrollPosition);

        List<PartCommandUI.CommandButton> buttons = m_commandUI.GetButtonsInSection(m_activeCommandSection);
        foreach (PartCommandUI.CommandButton button in buttons)
        {
            // GUI.enabled is global IMGUI state, so it is restored after each button to keep one
            // disabled command from greying out the rest.
            GUI.enabled = button.IsEnabled(m_target);
            if (GUILayout.Button(button.Label, GUILayout.Height(30)))
            {
                m_commandUI.ExecuteCommand(button.Label);
            }
            GUI.enabled = true;

            if (GUI.tooltip == button.Label)
            {
                GUI.Label(new Rect(Event.current.mousePosition, new Vector2(200, 50)), button.Tooltip, GUI.skin.box);
            }
        }
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        DrawCommandToggle();
    }

    private void DrawCommandToggle()
    {
        if (GUILayout.Button(m_showCommandUI ? "▼ 指令栏" : "▶ 指令栏", GUILayout.Height(20)))
        {
            m_showCommandUI = !m_showCommandUI;
        }
    }

    private string GetSectionLabel(PartCommandUI.CommandSection section)
    {
        switch (section)
        {
            case PartCommandUI.CommandSection.ParameterOps: return "参数操作";
            case PartCommandUI.CommandSection.PartEdit: return "部件编辑";
            case PartCommandUI.CommandSection.PartQuery: return "部件查询";
            case PartCommandUI.CommandSection.Advanced: return "高级操作";
            default: return "未知";
        }
    }
}
