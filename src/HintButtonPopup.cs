/*
 * Drives a pop-up hint button in the construction screen. Pressing it slides a list of plugin
 * buttons up out of view and plays the "HintButtonSlide" animation to fan out three slot buttons;
 * pressing again plays the animation backwards, and Update restores everything once the reverse
 * stops. While the pop-up is open and the slide is idle, pointer input on the grid either draws a
 * rectangle of translucent quads over placeable cells or, when it starts on an existing quad,
 * drags the selection: the quads are tinted green or red, and on release the covered parts are
 * removed and re-created at the offset. Public methods delete the covered parts, copy them to a
 * static clipboard, or paste them at the view centre, and a long press on the button toggles
 * PartGridOverlay instead of the pop-up. The static PopupOpen flag and
 * ConstructionUI.DisableFunctionality follow the open state, except that an open HintPartMenuUI
 * keeps functionality disabled.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// 提示按钮弹出菜单
// 行为机制：借鉴 ButtonEditor 的插件列表按钮模式（伸缩滑入滑出 + 子面板激活控制）
// 弹出布局：使用 HintC / HintV / HintD 三个按钮，水平排列依次从左到右弹出
// 网格前景：借鉴 PartGridOverlay 的 3D 前景思路，当弹出菜单打开时
//   通过射线检测屏幕位置转换为网格坐标，在对应位置生成半透明前景 Quad
//   拖拽可以移动框选的方块，单击方块打开方块信息面板
[RequireComponent(typeof(Animation))]
public class HintButtonPopup : MonoBehaviour
{
    // ==================== 序列化字段 ====================

    // 插件列表按钮（需要隐藏/显示的父物体或按钮列表）
    [SerializeField] private List<GameObject> toggleList = new List<GameObject>();

    // ==================== 公开静态成员 ====================

    // 全局弹出菜单开关状态（外部可以访问）
    public static bool PopupOpen { get; private set; }

    // ==================== 生命周期 ====================

    void OnEnable()
    {
        // Each enable starts from the collapsed state, so the slot children are hidden and the
        // plugin list is shown again regardless of what happened before the last disable.
        isButtonOut = false;
        EnsureVisualChild();
        EnsurePartMenu();
        m_isPressed = false;

        // This input handler only records press time, position and state for the long press and
        // the shrink effect; the open/close toggle itself arrives through OnPressed.
        var btn = GetComponent<Button>();
        if (btn != null)
        {
            btn.RemoveInputDelegate(OnButtonInput);
            btn.SetInputDelegate(OnButtonInput);
        }

        // The order matters: the slots are hidden (which also unbinds their handlers) before the
        // plugin list is reactivated, matching the closed state that isButtonOut = false
        // describes.
        SetPopupChildrenActive(false);
        ActivateToggleList(true);
    }

    void OnDisable()
    {
        var btn = GetComponent<Button>();
        if (btn != null)
        {
            btn.RemoveInputDelegate(OnButtonInput);
        }
        // The plugin slide coroutine is stopped first, so it cannot keep writing positions after
        // the originals are restored below.
        if (m_toggleSlideCoroutine != null)
        {
            StopCoroutine(m_toggleSlideCoroutine);
            m_toggleSlideCoroutine = null;
        }
        ResetPopupChildren();
        ActivateToggleList(true);
        // A slide stopped part-way can leave the plugin buttons offset by up to ToggleSlideOffset,
        // so they are put back at the world positions recorded when hiding began, pairing entries
        // by index.
        if (m_toggleOrigPositions != null)
        {
            for (int i = 0; i < toggleList.Count && i < m_toggleOrigPositions.Count; i++)
            {
                if (toggleList[i] != null) toggleList[i].transform.position = m_toggleOrigPositions[i];
            }
            m_toggleOrigPositions = null;
        }
        // PopupOpen and the construction UI lock are released only if the pop-up was out; a closed
        // pop-up never set them.
        if (isButtonOut)
        {
            PopupOpen = false;
            // 关闭菜单时恢复物体拖动检索栏状态
            WPFMonoBehaviour.levelManager.ConstructionUI.DisableFunctionality = false;
        }
        // The visible quads are hidden first, then the whole pool, including the
        // "ForegroundOverlays" parent object, is destroyed, so the next use rebuilds them under
        // ConstructionUI.
        ClearForegrounds();
        DisposeForegroundPool();
        // 只有 PartInfoUI 没有打开时才关闭
        if (!HintPartMenuUI.IsOpen)
        {
            HidePartMenu();
        }
        // 菜单未弹出但信息面板仍打开时，保持构建界面功能禁用
        if (!isButtonOut && HintPartMenuUI.IsOpen)
        {
            // An info panel that stays open after disable keeps the construction UI locked, even
            // though the pop-up itself is closed.
            WPFMonoBehaviour.levelManager.ConstructionUI.DisableFunctionality = true;
        }
        // 释放运行时生成的颜色材质
        if (m_greenMaterial != null) { Destroy(m_greenMaterial); m_greenMaterial = null; }
        if (m_redMaterial != null) { Destroy(m_redMaterial); m_redMaterial = null; }
        m_selectedPartIds = null;
    }

    // ==================== 按钮输入回调 ====================

    private void OnButtonInput(InputEvent input)
    {
        // A second Press while one is already tracked is ignored, so the recorded start time and
        // position of the first press stay in place for the long-press check.
        if (input.type == InputEvent.EventType.Press)
        {
            if (m_isPressed)
            {
                return;
            }
            GuiManager.Pointer pointer = GuiManager.GetPointer();
            // 若指针悬停在子按钮（菜单项）上，则忽略父按钮的按下事件
            if (pointer.widget != null && pointer.widget.transform.IsChildOf(transform) && pointer.widget.gameObject != gameObject)
            {
                return;
            }
            // The unscaled time and the pointer position are stored so that UpdateButtonLongPress
            // can measure both the hold duration and the drift.
            m_isPressed = true;
            m_buttonPressTime = Time.unscaledTime;
            m_buttonPressPosition = pointer.position;
            m_longPressConsumed = false;
        }
        else if (input.type == InputEvent.EventType.Release || input.type == InputEvent.EventType.MouseLeave)
        {
            m_isPressed = false;
        }
    }

    // 确保存在一个用于独立缩放的视觉子节点
    // HintButton 父节点保持原始大小，只对视觉部分做缩放动画
    private void EnsureVisualChild()
    {
        // Runs once: the cached transform short-circuits later calls, and an existing
        // "HintButtonVisual" child is reused rather than duplicated.
        if (m_visualChild != null)
        {
            return;
        }

        var existing = transform.Find("HintButtonVisual");
        if (existing != null)
        {
            m_visualChild = existing;
            return;
        }

        // 需要创建独立的视觉子节点
        var visualGO = new GameObject("HintButtonVisual");
        visualGO.layer = gameObject.layer;
        m_visualChild = visualGO.transform;
        m_visualChild.SetParent(transform, false);
        m_visualChild.localPosition = Vector3.zero;
        m_visualChild.localRotation = Quaternion.identity;
        m_visualChild.localScale = Vector3.one;

        // 复制父物体的 MeshRenderer 和 MeshFilter
        var origRenderer = GetComponent<MeshRenderer>();
        var origFilter = GetComponent<MeshFilter>();
        if (origFilter != null)
        {
            var newFilter = visualGO.AddComponent<MeshFilter>();
            newFilter.sharedMesh = origFilter.sharedMesh;
        }
        if (origRenderer != null)
        {
            var newRenderer = visualGO.AddComponent<MeshRenderer>();
            newRenderer.sharedMaterials = origRenderer.sharedMaterials;
            newRenderer.sortingLayerName = origRenderer.sortingLayerName;
            newRenderer.sortingOrder = origRenderer.sortingOrder;
            // The parent's renderer is turned off so the button is drawn only once, by the scaled
            // child.
            origRenderer.enabled = false;
        }
    }

    // 此处不再创建 m_partMenu，方块信息面板由 HintPartMenuUI 承担
    private void EnsurePartMenu()
    {
    }

    // ==================== 方块信息面板功能 ====================

    private void HidePartMenu()
    {
        // 菜单已打开且开启了追踪时输出调用栈
        if (HintPartMenuUI.IsOpen && HintPartMenuUI.TraceOpen)
        {
            // When tracing is enabled on HintPartMenuUI and the menu is open, the full call stack
            // is logged, so each caller that closes the panel can be identified.
            Debug.Log("[HintButtonPopup] HidePartMenu 被调用，调用栈:\n"
                + System.Environment.StackTrace);
        }
        HintPartMenuUI.CloseMenu();
    }

    private void ShowPartMenu(BasePart part)
    {
        // No panel opens while all layers are shown, the same mode in which Update stops grid
        // input entirely.
        if (part == null || Contraption.IsViewingAllLayers)
        {
            return;
        }
        HintPartMenuUI.OpenFor(part);
    }

    private static BasePart FindPartAt(Contraption contraption, int x, int y)
    {
        if (contraption == null)
        {
            return null;
        }
        // The contraption's own lookup is tried on the active layer. If it returns nothing, a
        // linear scan over Parts matches only a part's anchor coordinate (m_coordX, m_coordY) on
        // that layer, so the fallback never finds a part by one of its other covered cells.
        BasePart part = contraption.FindPartAt(x, y, contraption.ActiveLayer);
        if (part == null)
        {
            for (int i = 0; i < contraption.Parts.Count; i++)
            {
                BasePart p = contraption.Parts[i];
                if (p == null) continue;
                if (p.m_coordX == x && p.m_coordY == y && p.LayerIndex == contraption.ActiveLayer)
                {
                    part = p;
                    break;
                }
            }
        }
        return part;
    }

    private void TryOpenPartMenuAt(Vector2Int gridPos)
    {
        Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
        if (contraption != null)
        {
            BasePart part = FindPartAt(contraption, gridPos.x, gridPos.y);
            if (part != null)
            {
                // 如果点中的方块包裹了其他零件，改为打开被包裹的零件
                if (part.enclosedPart != null)
                {
                    part = part.enclosedPart;
                }
                ShowPartMenu(part);
            }
        }
    }

    // 动画是否正在播放：通过 AnimationState 的 enabled 判断
    private bool IsSlidePlaying()
    {
        // Returns false when the clip named AnimName is missing. Otherwise it relies on the clip's
        // AnimationState staying enabled while it plays.
        var anim = GetComponent<Animation>();
        AnimationState state = anim[AnimName];
        return state != null && state.enabled;
    }

    // ==================== 核心伸缩逻辑 ====================

    // 按钮点击时触发
    public void OnPressed()
    {
        // 点击的是子菜单按钮时不在此处处理
        GuiManager.Pointer pointer = GuiManager.GetPointer();
        // A click that lands on a slot button belongs to that slot, not to the toggle.
        if (pointer.widget != null && pointer.widget.transform.IsChildOf(transform) && pointer.widget.gameObject != gameObject)
        {
            return;
        }

        // 长按切换网格显示已触发，此处消费掉这次点击
        if (m_suppressNextToggle)
        {
            m_suppressNextToggle = false;
            return;
        }

        // 动画正在播放时忽略重复点击，避免快速连按造成 toggleList 状态与游戏对象位置不同步
        if (IsSlidePlaying())
        {
            return;
        }

        Singleton<AudioManager>.Instance.Play2dEffect(Singleton<GuiManager>.Instance.DefaultButtonAudio);
        // keepSlideTime is false here, so PlaySlideNextFrame restarts the clip from its start or
        // end rather than reversing from the current frame.
        TogglePopup(false);
    }

    // 切换弹出与收回
    private void TogglePopup(bool keepSlideTime)
    {
        // 切换时自动关闭信息面板
        HidePartMenu();

        // The slots are activated at the origin and the plugin list starts sliding away before the
        // flag flips, so they are in place by the time the animation begins next frame.
        if (!isButtonOut)
        {
            // 即将弹出：先激活子面板，初始位于父按钮原点
            SetPopupChildrenActive(true);
            SlideToggleList(true);
        }

        isButtonOut = !isButtonOut;

        // Only opening touches PopupOpen and the UI lock here; closing leaves both set until
        // Update sees the reverse animation finish.
        if (isButtonOut)
        {
            PopupOpen = true;
            // 打开菜单时禁用物体拖动检索栏
            WPFMonoBehaviour.levelManager.ConstructionUI.DisableFunctionality = true;
        }

        // The clip is started from a coroutine, one frame later, after the slots that were just
        // activated.
        StartCoroutine(PlaySlideNextFrame(keepSlideTime));
    }

    // 长按按钮时开关网格显示
    private void UpdateButtonLongPress()
    {
        // Runs every frame but does nothing unless a press is being tracked and has not already
        // been resolved one way or the other.
        if (!m_isPressed || m_longPressConsumed) return;
        GuiManager.Pointer pointer = GuiManager.GetPointer();
        if (pointer == null) return;
        // The drift limit of 400 is squared, so the radius is 20 units: a press at (100, 100) that
        // moves to (115, 115) has a squared distance of 450, so the press is resolved as
        // not-a-long-press.
        if ((pointer.position - m_buttonPressPosition).sqrMagnitude > ButtonLongPressMaxDistanceSqr)
        {
            m_longPressConsumed = true;
            return;
        }
        // The hold time is measured on unscaled time, so it still works when game time is paused
        // or slowed; it fires after 0.5 s.
        if (Time.unscaledTime - m_buttonPressTime < ButtonLongPressWindow) return;
        // Marking the press consumed stops it from firing again during the same hold, and setting
        // the suppress flag makes OnPressed swallow the release click.
        m_longPressConsumed = true;
        m_suppressNextToggle = true;
        PartGridOverlay.Toggle();
        Singleton<AudioManager>.Instance.Play2dEffect(Singleton<GuiManager>.Instance.DefaultButtonAudio);
    }

    // 激活子按钮后等一帧再播放动画
    private IEnumerator PlaySlideNextFrame(bool keepTime)
    {
        // Waits one frame before the clip is configured and played.
        yield return null;

        var anim = GetComponent<Animation>();
        // TogglePopup has already flipped isButtonOut, so the negation gives the state before the
        // toggle; if the pop-up was out, the clip is run backwards.
        bool wasOut = !isButtonOut;

        // 设置方向
        AnimationState state = anim[AnimName];
        if (state != null)
        {
            // With keepTime false, a close starts at the clip's length and runs at speed -1 back
            // to 0, and an open starts at 0 and runs forward.
            state.speed = wasOut ? -1f : 1f;
            if (!keepTime)
                state.time = wasOut ? state.length : 0f;
        }

        anim.Play(AnimName);
    }

    // ==================== Update ====================

    void Update()
    {
        // The long press is checked before anything else in the frame, so a suppress flag it sets
        // is already in place before a click on this frame reaches OnPressed.
        UpdateButtonLongPress();
        bool slideIsPlaying = IsSlidePlaying();

        // 检测动画刚刚从播放变为停止（收缩完毕）
        if (!slideIsPlaying && lastIsPlaying && !isButtonOut)
        {
            // 收缩完毕后隐藏子按钮并恢复插件列表
            SetPopupChildrenActive(false);
            SlideToggleList(false);
            PopupOpen = false;
            ClearForegrounds();
            // 信息面板未打开时才恢复物体拖动检索栏状态
            if (!HintPartMenuUI.IsOpen)
            {
                HidePartMenu();
                WPFMonoBehaviour.levelManager.ConstructionUI.DisableFunctionality = false;
            }
        }

        // The value is stored for next frame's edge check. It must be written after the check
        // above, and before the early return below in all-layers mode.
        lastIsPlaying = slideIsPlaying;

        // 缩放动画（保持原始大小，按下时略微缩小）
        if (m_visualChild != null)
        {
            // Scale eases toward its target by unscaledDeltaTime × 15 per frame: at 60 fps that
            // factor is 0.25, so a press takes the scale from 1 to 0.975, then 0.956, approaching
            // 0.9.
            Vector3 targetScale = m_isPressed ? Vector3.one * 0.9f : Vector3.one;
            m_visualChild.localScale = Vector3.Lerp(
                m_visualChild.localScale, targetScale, Time.unscaledDeltaTime * 15f);
        }

        // 子按钮（HintSlotC/V/D）按下动画缩小
        if (m_slotTransforms == null)
        {
            m_slotTransforms = new Transform[SlotNames.Length];
        }
        for (int i = 0; i < SlotNames.Length; i++)
        {
            Transform slotT = m_slotTransforms[i];
            if (slotT == null)
            {
                slotT = transform.Find(SlotNames[i]);
                m_slotTransforms[i] = slotT;
            }
            // Inactive slots are skipped, so the closed pop-up costs only the lookups.
            if (slotT == null || !slotT.gameObject.activeSelf)
            {
                continue;
            }

            // m_slotPressScale holds the slot's scale at the moment of the press; Vector3.zero
            // means no press is pending, so the slot is left to the slide animation.
            if (m_slotPressed[i] && m_slotPressScale[i] != Vector3.zero)
            {
                Vector3 targetScale = m_slotPressScale[i] * 0.9f;
                slotT.localScale = Vector3.Lerp(
                    slotT.localScale, targetScale, Time.unscaledDeltaTime * 15f);
            }
            else if (m_slotPressScale[i] != Vector3.zero)
            {
                slotT.localScale = Vector3.Lerp(
                    slotT.localScale, m_slotPressScale[i], Time.unscaledDeltaTime * 15f);
                // Once the scale is within 0.01 of the pressed-at value, it snaps there and the
                // stored value is cleared to zero, so Update stops writing this slot's scale until
                // the next press.
                if ((slotT.localScale - m_slotPressScale[i]).sqrMagnitude < 0.0001f)
                {
                    slotT.localScale = m_slotPressScale[i];
                    m_slotPressScale[i] = Vector3.zero;
                }
            }
        }

        // 弹出状态下，检测画笔绘制 / 点击选方块
        // 借鉴 PartGridOverlay.HandleBackgroundPointer + UpdateForegroundVisibility
        if (isButtonOut && !slideIsPlaying)
        {
            // 所有视图层模式下禁用前景绘制
            if (Contraption.IsViewingAllLayers)
            {
                // 如果正在拖动方块，强制取消防止显示冲突
                if (m_isDraggingParts)
                {
                    ResetForegroundColors();
                    m_isDraggingParts = false;
                    m_selectedPartIds = null;
                }
                m_isDrawing = false;
                m_hasDrawnRect = false;
                return;
            }

            GuiManager.Pointer pointer = GuiManager.GetPointer();

            // 只在鼠标按下且没有悬停在 UI 控件上、信息面板未打开时操作
            if (pointer.down && !pointer.onWidget && !HintPartMenuUI.IsOpen)
            {
                Vector2Int pointerGrid = ScreenToGridCoord(pointer.position);

                // 先关闭信息面板
                HidePartMenu();

                // A down press on a cell that already shows a quad starts a move of the whole
                // selection; a press anywhere else starts a new rectangle.
                if (HasForegroundAt(pointerGrid))
                {
                    // 起点在已有前景上 → 拖动已有前景（借鉴 ButtonPlacer 拖拽主体）
                    m_isDraggingParts = true;
                    m_dragStartGrid = pointerGrid;
                    m_dragOrigPositions = GetForegroundPositions();
                    // The ids of the selected parts, including the parts they enclose, let
                    // UpdateForegroundColors treat a target cell that holds one of the moving
                    // parts as free.
                    m_selectedPartIds = new HashSet<int>();
                    Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
                    foreach (Vector2Int origPos in m_dragOrigPositions)
                    {
                        BasePart part = FindPartAt(contraption, origPos.x, origPos.y);
                        if (part != null)
                        {
                            m_selectedPartIds.Add(part.gameObject.GetInstanceID());
                            // 包含被包裹子零件，防止重叠检查误判
                            if (part.enclosedPart != null)
                            {
                                m_selectedPartIds.Add(part.enclosedPart.gameObject.GetInstanceID());
                            }
                        }
                    }
                }
                else
                {
                    // 起点在空白处 → 开始绘制新前景（借鉴 PartGridOverlay.HandleBackgroundPointer）
                    m_isDrawing = true;
                    m_drawStartGrid = pointerGrid;
                    m_hasDrawnRect = false;
                    // Starting a rectangle discards the previous selection immediately, before any
                    // drag happens.
                    ClearForegrounds();
                }
            }

            // The offset is always measured from the cell where the drag started: starting at (2,
            // 3) with the pointer now over (4, 1) gives (2, -2), and every quad is shown at its
            // original cell plus (2, -2).
            if (m_isDraggingParts)
            {
                if (pointer.dragging)
                {
                    Vector2Int currentGrid = ScreenToGridCoord(pointer.position);
                    Vector2Int offset = currentGrid - m_dragStartGrid;
                    ApplyOffsetToForegrounds(offset);
                    UpdateForegroundColors(offset);
                }
                if (pointer.up)
                {
                    Vector2Int upGrid = ScreenToGridCoord(pointer.position);
                    Vector2Int offset = upGrid - m_dragStartGrid;
                    // If the pointer is released on the start cell, it counts as a click and opens
                    // the part panel; any other offset tries to move the parts.
                    if (offset == Vector2Int.zero && !pointer.onWidget)
                    {
                        // 单击（没拖动，也没点到 UI 按钮上）→ 打开零件属性面板
                        TryOpenPartMenuAt(upGrid);
                    }
                    else
                    {
                        CommitPartMove(offset);
                    }
                    // The drag state is cleared whatever the outcome, and the quads go back to
                    // white.
                    ResetForegroundColors();
                    m_isDraggingParts = false;
                    m_selectedPartIds = null;
                }
            }
            else if (m_isDrawing)
            {
                if (pointer.dragging)
                {
                    UpdateRectangle(ScreenToGridCoord(pointer.position));
                }
                if (pointer.up)
                {
                    // m_hasDrawnRect is read before it is reset; if the pointer never dragged, no
                    // rectangle exists, and the release counts as a click on that cell.
                    bool hadRect = m_hasDrawnRect;
                    Vector2Int upGrid = ScreenToGridCoord(pointer.position);
                    m_isDrawing = false;
                    m_hasDrawnRect = false;
                    if (!hadRect && !pointer.onWidget)
                    {
                        // 单击未形成矩形 → 打开零件属性面板
                        TryOpenPartMenuAt(upGrid);
                    }
                }
            }
        }
    }

    // ==================== 网格前景管理 ====================

    // 将屏幕坐标转换为网格坐标（借鉴 PartGridOverlay.ScreenToGridCoord）
    private Vector2Int ScreenToGridCoord(Vector3 screenPos)
    {
        // The screen point is projected to z = 0 and made relative to ConstructionUI's position,
        // with one world unit per cell: a local point of (3.4, -1.6) rounds to cell (3, -2).
        // RoundToInt sends exact halves to the even neighbour, so 2.5 gives 2.
        ConstructionUI constructionUI = WPFMonoBehaviour.levelManager.ConstructionUI;
        Vector3 localPos = WPFMonoBehaviour.ScreenToZ0(screenPos) - constructionUI.transform.position;
        int x = Mathf.RoundToInt(localPos.x);
        int y = Mathf.RoundToInt(localPos.y);
        return new Vector2Int(x, y);
    }

    // 判断指定网格位置是否已有活跃前景
    private bool HasForegroundAt(Vector2Int gridPos)
    {
        // The quads' parent sits at ConstructionUI's origin, so rounding a quad's local x and y
        // yields the same cell numbers that ScreenToGridCoord produces.
        for (int i = 0; i < m_foregrounds.Count; i++)
        {
            if (m_foregrounds[i] != null)
            {
                Vector3 localPos = m_foregrounds[i].transform.localPosition;
                int x = Mathf.RoundToInt(localPos.x);
                int y = Mathf.RoundToInt(localPos.y);
                if (x == gridPos.x && y == gridPos.y)
                {
                    return true;
                }
            }
        }
        return false;
    }

    // 收集当前所有活跃前景的网格位置
    private List<Vector2Int> GetForegroundPositions()
    {
        // The result is ordered like m_foregrounds, and the drag code pairs entry i of this list
        // with quad i.
        var positions = new List<Vector2Int>(m_foregrounds.Count);
        for (int i = 0; i < m_foregrounds.Count; i++)
        {
            if (m_foregrounds[i] != null)
            {
                Vector3 localPos = m_foregrounds[i].transform.localPosition;
                positions.Add(new Vector2Int(Mathf.RoundToInt(localPos.x), Mathf.RoundToInt(localPos.y)));
            }
        }
        return positions;
    }

    // 将当前拖动偏移量应用到所有前景的显示位置
    private void ApplyOffsetToForegrounds(Vector2Int offset)
    {
        // The loop is bounded by both lists, so a mismatch in length leaves the extra quads
        // untouched. z = 0.5 matches the depth the quads are created at.
        for (int i = 0; i < m_foregrounds.Count && i < m_dragOrigPositions.Count; i++)
        {
            if (m_foregrounds[i] != null)
            {
                Vector2Int orig = m_dragOrigPositions[i];
                Vector2Int target = orig + offset;
                m_foregrounds[i].transform.localPosition = new Vector3(target.x, target.y, 0.5f);
            }
        }
    }

    // 提交方块移动到 Contraption 数据中
    private void CommitPartMove(Vector2Int offset)
    {
        // A zero offset is a click, not a move, so nothing is removed or re-created.
        if (offset == Vector2Int.zero)
        {
            return;
        }

        ConstructionUI constructionUI = WPFMonoBehaviour.levelManager.ConstructionUI;
        Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
        LevelManager levelManager = WPFMonoBehaviour.levelManager;

        // 第一步：收集所有要移动的方块及其主体
        HashSet<int> processedInstanceIds = new HashSet<int>();
        var moveList = new List<PartMoveData>();
        var enclosedMoveList = new List<PartMoveData>();

        for (int i = 0; i < m_dragOrigPositions.Count; i++)
        {
            Vector2Int orig = m_dragOrigPositions[i];
            BasePart part = FindPartAt(contraption, orig.x, orig.y);
            if (part == null) continue;
            int instId = part.gameObject.GetInstanceID();
            // A part that covers several selected cells is found once for each cell, so instance
            // ids make sure it is recorded only once.
            if (processedInstanceIds.Contains(instId)) continue;

            processedInstanceIds.Add(instId);

            // 记录主体
            PartPhysicsOverride oldOvr = PartPhysicsOverride.Find(part);
            moveList.Add(new PartMoveData
            {
                partType = part.m_partType,
                customPartIndex = part.customPartIndex,
                rotation = part.m_gridRotation,
                flipped = part.m_flipped,
                oldX = part.m_coordX,
                oldY = part.m_coordY,
                oldLayer = part.LayerIndex,
                newX = part.m_coordX + offset.x,
                newY = part.m_coordY + offset.y,
                gridXmin = part.m_gridXmin,
                gridXmax = part.m_gridXmax,
                gridYmin = part.m_gridYmin,
                gridYmax = part.m_gridYmax,
                // 物体属性（移动落地后由 PartPhysicsOverride.Bind 重新绑定）
                massOverride = oldOvr != null ? oldOvr.MassOverride : -1f,
                gravityOverride = oldOvr != null ? oldOvr.GravityOverride : -1,
                dragOverride = oldOvr != null ? oldOvr.DragOverride : -1,
                sizeOverride = oldOvr != null ? oldOvr.SizeOverride : -1f,
                powerOverride = oldOvr != null ? oldOvr.PowerOverride : -1f,
                suctionOverride = oldOvr != null ? oldOvr.SuctionOverride : -1f,
                membersOverride = oldOvr != null ? oldOvr.EncodeMembers() : ""
            });

            // 记录被包裹子零件
            BasePart enclosed = part.enclosedPart;
            // An enclosed part is recorded in its own list, with the same offset, so it is
            // re-created after all main parts.
            if (enclosed != null)
            {
                int encInstId = enclosed.gameObject.GetInstanceID();
                if (!processedInstanceIds.Contains(encInstId))
                {
                    processedInstanceIds.Add(encInstId);
                    PartPhysicsOverride encOvr = PartPhysicsOverride.Find(enclosed);
                    enclosedMoveList.Add(new PartMoveData
                    {
                        partType = enclosed.m_partType,
                        customPartIndex = enclosed.customPartIndex,
                        rotation = enclosed.m_gridRotation,
                        flipped = enclosed.m_flipped,
                        oldX = enclosed.m_coordX,
                        oldY = enclosed.m_coordY,
                        oldLayer = enclosed.LayerIndex,
                        newX = enclosed.m_coordX + offset.x,
                        newY = enclosed.m_coordY + offset.y,
                        gridXmin = enclosed.m_gridXmin,
                        gridXmax = enclosed.m_gridXmax,
                        gridYmin = enclosed.m_gridYmin,
                        gridYmax = enclosed.m_gridYmax,
                        massOverride = encOvr != null ? encOvr.MassOverride : -1f,
                        gravityOverride = encOvr != null ? encOvr.GravityOverride : -1,
                        dragOverride = encOvr != null ? encOvr.DragOverride : -1,
                        sizeOverride = encOvr != null ? encOvr.SizeOverride : -1f,
                        powerOverride = encOvr != null ? encOvr.PowerOverride : -1f,
                        suctionOverride = encOvr != null ? encOvr.SuctionOverride : -1f,
                        membersOverride = encOvr != null ? encOvr.EncodeMembers() : ""
                    });
                }
            }
        }

        // When no quad covers a part, only the quads and the drag origins are shifted, so the next
        // drag starts from where they now sit.
        if (moveList.Count == 0)
        {
            // 没有方块需要移动，仅更新前景显示
            ApplyOffsetToForegrounds(offset);
            for (int i = 0; i < m_dragOrigPositions.Count; i++)
            {
                m_dragOrigPositions[i] = m_dragOrigPositions[i] + offset;
            }
            return;
        }

        // 第二步：检查目标位置是否可放置（跳过已处理的方块）
        for (int i = 0; i < moveList.Count; i++)
        {
            PartMoveData pd = moveList[i];
            for (int x = pd.gridXmin; x <= pd.gridXmax; x++)
            {
                for (int y = pd.gridYmin; y <= pd.gridYmax; y++)
                {
                    int tx = pd.newX + x;
                    int ty = pd.newY + y;
                    if (!levelManager.CanPlacePartAtGridCell(tx, ty))
                    {
                        return; // 目标位置不在放置区域内
                    }
                    BasePart occupant = FindPartAt(contraption, tx, ty);
                    if (occupant != null)
                    {
                        int occId = occupant.gameObject.GetInstanceID();
                        if (!processedInstanceIds.Contains(occId))
                        {
                            return; // 目标位置被非选中零件占据
                        }
                    }
                }
            }
        }

        // 第三步：先移除所有旧位置的方块（释放网格占用）
        HashSet<int> destroyedInstanceIds = new HashSet<int>();
        for (int i = 0; i < m_dragOrigPositions.Count; i++)
        {
            Vector2Int orig = m_dragOrigPositions[i];
            BasePart removed = contraption.RemovePartsAt(orig.x, orig.y);
            if (removed != null)
            {
                int instId = removed.gameObject.GetInstanceID();
                if (!destroyedInstanceIds.Contains(instId))
                {
                    destroyedInstanceIds.Add(instId);
                    // 先处理包裹的子零件（如果存在），再处理主体
                    BasePart encl = removed.enclosedPart;
                    if (encl != null)
                    {
                        // 解除引用，防止主体被销毁时递归销毁子零件
                        removed.enclosedPart = null;
                        encl.enclosedInto = null;
                        DestroyPartWithEvents(encl, constructionUI);
                    }
                    DestroyPartWithEvents(removed, constructionUI);
                }
            }
        }

        // 第四步：放置方块到新位置，并记录移动信息
        var movedParts = new List<PartPhysicsOverride.PartMoveRecord>(moveList.Count + enclosedMoveList.Count);

        // 先放置主体
        for (int i = 0; i < moveList.Count; i++)
        {
            PartMoveData pd = moveList[i];
            BasePart templatePart = WPFMonoBehaviour.gameData.GetCustomPart(
                pd.partType, pd.customPartIndex);
            if (templatePart == null) continue;

            BasePart newPart = constructionUI.SetPartAt(pd.newX, pd.newY, templatePart, false);
            if (newPart != null)
            {
                newPart.SetFlipped(pd.flipped);
                newPart.SetRotation(pd.rotation);
                newPart.OnChangeConnections();
                newPart.OnPartPlaced();
                // 重新绑定用户覆盖值
                PartPhysicsOverride.Bind(newPart, pd.massOverride, pd.gravityOverride,
                    pd.dragOverride, pd.sizeOverride, pd.powerOverride, pd.suctionOverride, pd.membersOverride);
                // Each record pairs the old coordinates and layer with the new instance; the whole
                // list is handed to NotifyPartsMoved after all parts are placed.
                movedParts.Add(new PartPhysicsOverride.PartMoveRecord
                {
                    oldX = pd.oldX,
                    oldY = pd.oldY,
                    oldLayer = pd.oldLayer,
                    moved = newPart
                });
                EventManager.Send(new PartPlacedEvent(newPart.m_partType, newPart.m_partTier, newPart.transform.position));
            }
        }

        // 再放置被包裹子零件
        for (int i = 0; i < enclosedMoveList.Count; i++)
        {
            PartMoveData pd = enclosedMoveList[i];
            BasePart templatePart = WPFMonoBehaviour.gameData.GetCustomPart(
                pd.partType, pd.customPartIndex);
            if (templatePart == null) continue;

            BasePart newPart = constructionUI.SetPartAt(pd.newX, pd.newY, templatePart, false);
            if (newPart != null)
            {
                newPart.SetFlipped(pd.flipped);
                newPart.SetRotation(pd.rotation);
                newPart.OnChangeConnections();
                newPart.OnPartPlaced();
                // 重新绑定用户覆盖值
                PartPhysicsOverride.Bind(newPart, pd.massOverride, pd.gravityOverride,
                    pd.dragOverride, pd.sizeOverride, pd.powerOverride, pd.suctionOverride, pd.membersOverride);
                movedParts.Add(new PartPhysicsOverride.PartMoveRecord
                {
                    oldX = pd.oldX,
                    oldY = pd.oldY,
                    oldLayer = pd.oldLayer,
                    moved = newPart
                });
                EventManager.Send(new PartPlacedEvent(newPart.m_partType, newPart.m_partTier, newPart.transform.position));
            }
        }

        // 通知移动完成
        PartPhysicsOverride.NotifyPartsMoved(movedParts);

        // 刷新相邻视觉
        for (int i = 0; i < moveList.Count; i++)
        {
            PartMoveData pd = moveList[i];
            contraption.RefreshNeighboursVisual(pd.newX, pd.newY);
        }

        // 刷新移动按钮状态
        constructionUI.SetMoveButtonStates();

        // 更新选择位置
        for (int i = 0; i < m_dragOrigPositions.Count; i++)
        {
            m_dragOrigPositions[i] = m_dragOrigPositions[i] + offset;
        }

        // 前景恢复到新位置
        for (int i = 0; i < m_foregrounds.Count && i < m_dragOrigPositions.Count; i++)
        {
            if (m_foregrounds[i] != null)
            {
                Vector2Int target = m_dragOrigPositions[i];
                m_foregrounds[i].transform.localPosition = new Vector3(target.x, target.y, 0.5f);
            }
        }
    }

    // 更新矩形前景（借鉴 PartGridOverlay.UpdateOverlayForeground）
    private void UpdateRectangle(Vector2Int currentGrid)
    {
        // The start and current cells are ordered into bounds: a start of (5, 2) and a current
        // cell of (3, 4) give x 3..5 and y 2..4, a 3 × 3 block.
        int minX = Mathf.Min(m_drawStartGrid.x, currentGrid.x);
        int maxX = Mathf.Max(m_drawStartGrid.x, currentGrid.x);
        int minY = Mathf.Min(m_drawStartGrid.y, currentGrid.y);
        int maxY = Mathf.Max(m_drawStartGrid.y, currentGrid.y);

        // 矩形未变化则跳过
        if (m_hasDrawnRect && minX == m_drawMinX && maxX == m_drawMaxX
            && minY == m_drawMinY && maxY == m_drawMaxY)
        {
            return;
        }

        m_hasDrawnRect = true;
        m_drawMinX = minX;
        m_drawMaxX = maxX;
        m_drawMinY = minY;
        m_drawMaxY = maxY;

        // 根据当前矩形范围创建/定位前景 Quad
        LevelManager levelManager = WPFMonoBehaviour.levelManager;
        int index = 0;
        // Only placeable cells get a quad, and index counts only those, so the active quads are
        // packed from 0 with no gaps for skipped cells.
        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                if (!levelManager.CanPlacePartAtGridCell(x, y))
                {
                    continue;
                }
                ShowForegroundAt(index, x, y);
                index++;
            }
        }
        // Quads left over from a larger previous rectangle are hidden and dropped from the active
        // list.
        HideForegroundsFrom(index);
    }

    // 在指定索引处显示一个前景 Quad（借鉴 PartGridOverlay.ShowForegroundAt）
    private void ShowForegroundAt(int index, int x, int y)
    {
        // Quad i of the pool is reused for slot i of the active list, so redrawing a rectangle
        // creates objects only when it needs more than the pool holds.
        GameObject quad = GetOrCreateForeground(index);
        if (quad == null)
        {
            return;
        }

        Transform t = quad.transform;
        t.localPosition = new Vector3(x, y, 0.5f);
        t.localRotation = Quaternion.identity;
        // The unit quad is scaled to 0.3 × 0.3, a small marker centred in the 1 × 1 cell.
        t.localScale = new Vector3(0.3f, 0.3f, 1f);

        // Indices arrive in order from 0, so the list grows by at most one entry per call.
        if (index < m_foregrounds.Count)
        {
            m_foregrounds[index] = quad;
        }
        else
        {
            m_foregrounds.Add(quad);
        }

        if (!quad.activeSelf)
        {
            quad.SetActive(true);
        }
    }

    // 隐藏从 count 开始的所有未使用前景（借鉴 PartGridOverlay.HideOverlayForegroundsFrom）
    private void HideForegroundsFrom(int count)
    {
        // Quads are only deactivated and removed from the active list; the pool keeps them for
        // reuse.
        for (int i = m_foregrounds.Count - 1; i >= count; i--)
        {
            GameObject quad = m_foregrounds[i];
            if (quad != null && quad.activeSelf)
            {
                quad.SetActive(false);
            }
        }

        // The list is trimmed from the end down to count entries; a count of 0 empties it.
        while (m_foregrounds.Count > count)
        {
            m_foregrounds.RemoveAt(m_foregrounds.Count - 1);
        }
    }

    // 获取或创建指定索引的前景 Quad（借鉴 PartGridOverlay.GetOrCreateForeground）
    private GameObject GetOrCreateForeground(int index)
    {
        // Pool entries beyond the current index are reused as is; because callers ask for indices
        // in order, a newly created quad is appended at exactly position index.
        if (index >= 0 && index < m_foregroundPool.Count)
        {
            return m_foregroundPool[index];
        }

        GameObject quad = CreateForegroundQuad();
        if (quad == null)
        {
            return null;
        }

        m_foregroundPool.Add(quad);
        return quad;
    }

    // 创建一个半透明 Quad 前景（借鉴 PartGridOverlay.CreateForegroundQuad）
    // 优先使用共享网格，仅在网格创建失败时回退到 GameObject.CreatePrimitive(Quad)
    private GameObject CreateForegroundQuad()
    {
        EnsureForegroundParents();

        GameObject go;
        Mesh mesh = GetSharedQuadMesh();
        if (mesh == null)
        {
            // The mesh is null only when building it threw an exception; the primitive quad then
            // has its collider destroyed, so both paths yield a quad with no collider.
            go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(go.GetComponent<Collider>());
        }
        else
        {
            go = new GameObject("Foreground");
            var meshFilter = go.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
        }
        go.name = "Foreground";
        // The quad takes the layer of the "ForegroundOverlays" parent and is placed under it, so
        // clearing the parent later clears the quads.
        go.layer = m_foregroundParent.gameObject.layer;
        go.transform.SetParent(m_foregroundParent, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        // 设置材质（半透明白色）
        MeshRenderer renderer = go.GetComponent<MeshRenderer>();
        if (renderer != null)
        {
            // All quads share one white material until a drag assigns the green or red one, and
            // the sorting layer is set to "Popup".
            renderer.sharedMaterial = GetForegroundMaterial();
            renderer.sortingLayerName = "Popup";
        }

        // Quads are created inactive; ShowForegroundAt activates them when they are used.
        go.SetActive(false);
        return go;
    }

    // 确保存在用于放置前景 Quad 的父对象（借鉴 PartGridOverlay.EnsureForegroundParents）
    private void EnsureForegroundParents()
    {
        // The parent is created lazily under ConstructionUI at its origin, so quad local positions
        // are grid coordinates; DisposeForegroundPool destroys it.
        if (m_foregroundParent == null)
        {
            ConstructionUI constructionUI = WPFMonoBehaviour.levelManager.ConstructionUI;
            var parentGo = new GameObject("ForegroundOverlays");
            parentGo.transform.SetParent(constructionUI.transform, false);
            parentGo.transform.localPosition = Vector3.zero;
            m_foregroundParent = parentGo.transform;
        }
    }

    // 获取共享的单位 Quad 网格（借鉴 PartGridOverlay.GetSharedQuadMesh）
    public static Mesh GetSharedQuadMesh()
    {
        // The mesh is static and shared by all instances. After a failure the flag keeps returning
        // null without trying again, so callers fall back to the primitive quad.
        if (s_foregroundQuadMesh != null || s_foregroundQuadMeshFailed)
        {
            return s_foregroundQuadMesh;
        }
        try
        {
            Mesh mesh = new Mesh();
            mesh.name = "HintForegroundQuad";
            // Four corners of a 1 × 1 square centred on the origin, joined into two triangles,
            // with all normals pointing along −Z.
            mesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f)
            };
            mesh.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            mesh.normals = new Vector3[]
            {
                -Vector3.forward, -Vector3.forward,
                -Vector3.forward, -Vector3.forward
            };
            mesh.RecalculateBounds();
            s_foregroundQuadMesh = mesh;
        }
        catch (System.Exception)
        {
            s_foregroundQuadMesh = null;
            s_foregroundQuadMeshFailed = true;
        }
        return s_foregroundQuadMesh;
    }

    // 释放前景池（借鉴 PartGridOverlay.DisposeForegroundPool）
    private void DisposeForegroundPool()
    {
        // Destroys every pooled quad, including the inactive ones, then the parent object, so
        // nothing created by CreateForegroundQuad remains.
        for (int i = 0; i < m_foregroundPool.Count; i++)
        {
            if (m_foregroundPool[i] != null)
            {
                Destroy(m_foregroundPool[i]);
            }
        }
        m_foregroundPool.Clear();

        if (m_foregroundParent != null)
        {
            Destroy(m_foregroundParent.gameObject);
            m_foregroundParent = null;
        }
    }

    // 获取前景材质（借鉴 PartGridOverlay.GetForegroundMaterial）
    // 通过 INUnity.LoadShader 使用已加载的游戏 shader 资产，失败时回退到 Shader.Find
    private Material GetForegroundMaterial()
    {
        // The material is created once and cached. The named shader is loaded first, with
        // Shader.Find("Sprites/Default") as fallback, and the colour is white at 50% alpha.
        if (m_foregroundMaterial == null)
        {
            Shader shader = INUnity.LoadShader("Unlit_ColorTransparent");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            m_foregroundMaterial = new Material(shader);
            m_foregroundMaterial.color = new Color(1f, 1f, 1f, 0.5f);
        }
        return m_foregroundMaterial;
    }

    // 获取绿色材质（拖动时前景颜色）
    private Material GetGreenMaterial()
    {
        // The green material marks a valid drop target; it is built the same way as the white one,
        // with colour (0, 1, 0, 0.5).
        if (m_greenMaterial == null)
        {
            Shader shader = INUnity.LoadShader("Unlit_ColorTransparent");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            m_greenMaterial = new Material(shader);
            m_greenMaterial.color = new Color(0f, 1f, 0f, 0.5f);
        }
        return m_greenMaterial;
    }

    // 获取红色材质（碰撞时前景颜色）
    private Material GetRedMaterial()
    {
        // The red material marks a blocked target, with colour (1, 0, 0, 0.5); OnDisable destroys
        // both tinted materials.
        if (m_redMaterial == null)
        {
            Shader shader = INUnity.LoadShader("Unlit_ColorTransparent");
            if (shader == null)
            {
                shader = Shader.Find("Sprites/Default");
            }
            m_redMaterial = new Material(shader);
            m_redMaterial.color = new Color(1f, 0f, 0f, 0.5f);
        }
        return m_redMaterial;
    }

    // 拖动时实时更新前景颜色（绿色/红色）
    private void UpdateForegroundColors(Vector2Int offset)
    {
        // The quads are recoloured each drag frame. A quad over an empty cell stays white; a quad
        // over a part turns red if its target cell cannot be placed on or holds a part outside the
        // selection, and green otherwise.
        Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
        LevelManager levelManager = WPFMonoBehaviour.levelManager;
        Material whiteMat = GetForegroundMaterial();
        Material greenMat = GetGreenMaterial();
        Material redMat = GetRedMaterial();

        for (int i = 0; i < m_foregrounds.Count && i < m_dragOrigPositions.Count; i++)
        {
            if (m_foregrounds[i] == null) continue;
            MeshRenderer renderer = m_foregrounds[i].GetComponent<MeshRenderer>();
            if (renderer == null) continue;

            Vector2Int orig = m_dragOrigPositions[i];
            BasePart origPart = FindPartAt(contraption, orig.x, orig.y);

            // 没有方块的前景保持白色
            if (origPart == null)
            {
                renderer.sharedMaterial = whiteMat;
                continue;
            }

            // 计算目标位置
            Vector2Int newGrid = orig + offset;
            // Only the quad's own target cell is tested here, while CommitPartMove checks every
            // part's whole footprint, so an all-green preview does not by itself mean the move
            // will commit.
            bool valid = true;

            // 检查是否在面板内
            if (!levelManager.CanPlacePartAtGridCell(newGrid.x, newGrid.y))
            {
                valid = false;
            }
            else
            {
                // 检查目标位置是否被其他零件占据
                BasePart occupant = FindPartAt(contraption, newGrid.x, newGrid.y);
                if (occupant != null)
                {
                    // With no recorded selection, every occupied target cell counts as blocked.
                    if (m_selectedPartIds == null ||
                        !m_selectedPartIds.Contains(occupant.gameObject.GetInstanceID()))
                    {
                        valid = false;
                    }
                }
            }

            Material mat = valid ? greenMat : redMat;
            // The material is assigned only when it changes, so unchanged quads cause no renderer
            // writes.
            if (renderer.sharedMaterial != mat)
            {
                renderer.sharedMaterial = mat;
            }
        }
    }

    // 恢复所有前景为白色
    private void ResetForegroundColors()
    {
        // Called when a drag ends or is cancelled, so no quad stays green or red once a drag is
        // over.
        Material whiteMat = GetForegroundMaterial();
        for (int i = 0; i < m_foregrounds.Count; i++)
        {
            if (m_foregrounds[i] == null) continue;
            MeshRenderer renderer = m_foregrounds[i].GetComponent<MeshRenderer>();
            if (renderer != null && renderer.sharedMaterial != whiteMat)
            {
                renderer.sharedMaterial = whiteMat;
            }
        }
    }

    // 清除所有前景 Quad（借鉴 PartGridOverlay.ClearOverlayForeground）
    private void ClearForegrounds()
    {
        // Clearing m_hasDrawnRect makes the next UpdateRectangle rebuild even if its bounds match
        // the last rectangle.
        HideForegroundsFrom(0);
        m_hasDrawnRect = false;
    }
    // 处理方块销毁的完整事件（模仿 ConstructionUI.RemovePartScheduled 中的事件发送）
    private void DestroyPartWithEvents(BasePart part, ConstructionUI constructionUI)
    {
        // 发送方块移除事件
        EventManager.Send(new PartRemovedEvent(part.m_partType, part.transform.position));
        
        // 更新 ConstructionUI 的方块计数
        foreach (ConstructionUI.PartDesc desc in constructionUI.PartDescriptors)
        {
            // Matches the first descriptor of the same part type, decrements its use count and
            // reports the new count. The removal event is sent first and the object is destroyed
            // last.
            if (desc.part.m_partType == part.m_partType)
            {
                desc.useCount--;
                EventManager.Send(new PartCountChanged(desc.part.m_partType, desc.CurrentCount));
                break;
            }
        }
        
        // 销毁游戏对象
        UnityEngine.Object.Destroy(part.gameObject);
    }

    // ==================== 矩形区域批量删除 ====================

    // 删除前景矩形区域内的所有方块（借鉴 ButtonPlacer.RemovePartsAtPlayerBox）
    public void DeletePartsInRectangle()
    {
        // An empty selection does nothing. Otherwise the part at each quad's cell is removed and
        // destroyed, and the quads are cleared at the end.
        if (m_foregrounds.Count == 0)
        {
            return;
        }

        ConstructionUI constructionUI = WPFMonoBehaviour.levelManager.ConstructionUI;
        Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;

        HashSet<int> destroyedInstanceIds = new HashSet<int>();

        foreach (GameObject foreground in m_foregrounds)
        {
            if (foreground == null)
            {
                continue;
            }

            Vector3 localPos = foreground.transform.localPosition;
            int x = Mathf.RoundToInt(localPos.x);
            int y = Mathf.RoundToInt(localPos.y);

            // A part covering several selected cells is removed at the first of those cells; the
            // instance id set stops it from being destroyed a second time.
            BasePart removed = contraption.RemovePartsAt(x, y);
            if (removed != null)
            {
                int instId = removed.gameObject.GetInstanceID();
                if (!destroyedInstanceIds.Contains(instId))
                {
                    // The enclosed part is unlinked and destroyed before its enclosing part, as in
                    // CommitPartMove. The neighbours of the cell where the removal happened are
                    // then refreshed through ContraptionPartChanged.
                    destroyedInstanceIds.Add(instId);
                    // 处理包裹的子零件（如果存在）
                    BasePart enclosedChild = removed.enclosedPart;
                    if (enclosedChild != null)
                    {
                        removed.enclosedPart = null;
                        enclosedChild.enclosedInto = null;
                        DestroyPartWithEvents(enclosedChild, constructionUI);
                    }
                    // 使用带事件通知的销毁方法
                    DestroyPartWithEvents(removed, constructionUI);
                    // 刷新相邻方块的视觉效果
                    constructionUI.ContraptionPartChanged(x, y);
                }
            }
        }

        ClearForegrounds();
    }

    // 将当前前景矩形范围内的方块保存到内部剪贴板
    public void SaveSelectionToClipboard()
    {
        // With no quads the existing clipboard is left intact; otherwise it is replaced wholesale,
        // and an empty selection yields an empty clipboard.
        if (m_foregrounds.Count == 0)
        {
            return;
        }

        Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
        var entries = new List<PartClipEntry>();
        var processedInstIds = new HashSet<int>();
        // The smallest x and y among the main parts' anchors become the origin of the copy;
        // enclosed parts do not move this corner.
        var minPos = new Vector2Int(int.MaxValue, int.MaxValue);

        for (int i = 0; i < m_foregrounds.Count; i++)
        {
            if (m_foregrounds[i] == null) continue;

            Vector3 localPos = m_foregrounds[i].transform.localPosition;
            int x = Mathf.RoundToInt(localPos.x);
            int y = Mathf.RoundToInt(localPos.y);

            BasePart part = FindPartAt(contraption, x, y);
            if (part == null) continue;
            int instId = part.gameObject.GetInstanceID();
            if (processedInstIds.Contains(instId)) continue;

            processedInstIds.Add(instId);

            PartPhysicsOverride partOvr = PartPhysicsOverride.Find(part);
            entries.Add(new PartClipEntry
            {
                partType = part.m_partType,
                customPartIndex = part.customPartIndex,
                rotation = part.m_gridRotation,
                flipped = part.m_flipped,
                relativePos = new Vector2Int(part.m_coordX, part.m_coordY),
                isEnclosedInPrev = false,
                layerIndex = part.LayerIndex,
                massOverride = partOvr != null ? partOvr.MassOverride : -1f,
                gravityOverride = partOvr != null ? partOvr.GravityOverride : -1,
                dragOverride = partOvr != null ? partOvr.DragOverride : -1,
                sizeOverride = partOvr != null ? partOvr.SizeOverride : -1f,
                powerOverride = partOvr != null ? partOvr.PowerOverride : -1f,
                suctionOverride = partOvr != null ? partOvr.SuctionOverride : -1f,
                membersOverride = partOvr != null ? partOvr.EncodeMembers() : ""
            });

            // Worked case: main parts at (4, 7) and (6, 5) give a corner of (4, 5), so the parts
            // are stored at (0, 2) and (2, 0).
            if (part.m_coordX < minPos.x) minPos.x = part.m_coordX;
            if (part.m_coordY < minPos.y) minPos.y = part.m_coordY;

            // 同时保存该位置上被包裹的子零件
            BasePart enclosed = part.enclosedPart;
            // Each enclosed part is written right after its enclosing part and marked
            // isEnclosedInPrev, so paste can place it in the second pass.
            if (enclosed != null)
            {
                int encInstId = enclosed.gameObject.GetInstanceID();
                if (!processedInstIds.Contains(encInstId))
                {
                    processedInstIds.Add(encInstId);
                    PartPhysicsOverride encOvr = PartPhysicsOverride.Find(enclosed);
                    entries.Add(new PartClipEntry
                    {
                        partType = enclosed.m_partType,
                        customPartIndex = enclosed.customPartIndex,
                        rotation = enclosed.m_gridRotation,
                        flipped = enclosed.m_flipped,
                        relativePos = new Vector2Int(enclosed.m_coordX, enclosed.m_coordY),
                        isEnclosedInPrev = true,
                        layerIndex = enclosed.LayerIndex,
                        massOverride = encOvr != null ? encOvr.MassOverride : -1f,
                        gravityOverride = encOvr != null ? encOvr.GravityOverride : -1,
                        dragOverride = encOvr != null ? encOvr.DragOverride : -1,
                        sizeOverride = encOvr != null ? encOvr.SizeOverride : -1f,
                        powerOverride = encOvr != null ? encOvr.PowerOverride : -1f,
                        suctionOverride = encOvr != null ? encOvr.SuctionOverride : -1f,
                        membersOverride = encOvr != null ? encOvr.EncodeMembers() : ""
                    });
                }
            }
        }

        // 将相对坐标调整为以最小角为起点（相对位置）
        for (int i = 0; i < entries.Count; i++)
        {
            // The entry is a struct, so the indexer returns a copy; it has to be written back
            // after the shift.
            PartClipEntry entry = entries[i];
            entry.relativePos = entry.relativePos - minPos;
            entries[i] = entry;
        }

        // The clipboard is static, so a selection copied by one instance can be pasted by any
        // other.
        s_clipboard = entries;
    }

    // 从内部剪贴板粘贴到玩家视野中心
    public void PasteClipboardAtViewCenter()
    {
        // A null or empty clipboard does nothing.
        if (s_clipboard == null || s_clipboard.Count == 0)
        {
            return;
        }

        ConstructionUI constructionUI = WPFMonoBehaviour.levelManager.ConstructionUI;
        Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
        LevelManager levelManager = WPFMonoBehaviour.levelManager;

        // 视图中心对应的网格坐标
        Vector3 localCenter = WPFMonoBehaviour.ScreenToZ0(new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f)) - constructionUI.transform.position;
        int centerX = Mathf.RoundToInt(localCenter.x);
        int centerY = Mathf.RoundToInt(localCenter.y);

        // 粘贴基准点：视图中心
        Vector2Int pasteBase = new Vector2Int(centerX, centerY);

        // 先放置所有非 isEnclosedInPrev 的方块，再放置被包裹的方块
        for (int pass = 0; pass < 2; pass++)
        {
            // The first pass places main parts and the second places enclosed parts, so each
            // enclosed entry is placed after every main entry.
            for (int i = 0; i < s_clipboard.Count; i++)
            {
                PartClipEntry entry = s_clipboard[i];
                if (pass == 0 && entry.isEnclosedInPrev) continue;
                if (pass == 1 && !entry.isEnclosedInPrev) continue;

                int tx = pasteBase.x + entry.relativePos.x;
                int ty = pasteBase.y + entry.relativePos.y;

                // Entries whose cell is outside the placement area, has no template, or refuses
                // the part are skipped one by one, so a paste can place only part of the
                // clipboard.
                if (!levelManager.CanPlacePartAtGridCell(tx, ty)) continue;

                BasePart templatePart = WPFMonoBehaviour.gameData.GetCustomPart(entry.partType, entry.customPartIndex);
                if (templatePart == null) continue;
                if (!contraption.CanPlaceSpecificPartAt(tx, ty, templatePart)) continue;

                BasePart newPart = constructionUI.SetPartAt(tx, ty, templatePart, false);
                if (newPart != null)
                {
                    newPart.SetFlipped(entry.flipped);
                    newPart.SetRotation(entry.rotation);
                    newPart.OnChangeConnections();
                    newPart.OnPartPlaced();
                    // 重新绑定用户覆盖值到新零件
                    PartPhysicsOverride.Bind(newPart, entry.massOverride, entry.gravityOverride,
                        entry.dragOverride, entry.sizeOverride, entry.powerOverride, entry.suctionOverride, entry.membersOverride);
                    // 恢复复制时所处的视图层并刷新物理层
                    newPart.LayerIndex = entry.layerIndex;
                    // The copied layer index is applied after placement, and the physics layer is
                    // refreshed to match the new layer.
                    newPart.RefreshPhysicsLayer();
                    EventManager.Send(new PartPlacedEvent(newPart.m_partType, newPart.m_partTier, newPart.transform.position));
                }
            }
        }

        // The move buttons are refreshed once after all placements.
        constructionUI.SetMoveButtonStates();
    }

    // ==================== 弹出菜单按钮管理 ====================

    // 设置 HintSlotC/V/D 按钮的激活状态
    // 激活时重置到父按钮原点位置，播放动画从原点向外扩散；关闭时直接隐藏
    private void SetPopupChildrenActive(bool active)
    {
        // Slots are found by name, and missing ones are skipped.
        foreach (string name in SlotNames)
        {
            Transform child = transform.Find(name);
            if (child != null)
            {
                if (active)
                {
                    // 重置到父按钮原点位置（LocalScale=0.1, LocalPosition=0, LocalRotation=180°）
                    child.localPosition = Vector3.zero;
                    // Activation first resets each slot to its folded pose (origin, rotated 180°
                    // about −Z, scale 0.1), so the opening animation starts from there rather than
                    // from the last frame it showed.
                    child.localRotation = Quaternion.AngleAxis(180f, -Vector3.forward);
                    child.localScale = Vector3.one * 0.1f;
                }
                child.gameObject.SetActive(active);
            }
        }

        // Input handlers are bound whenever the slots are shown and unbound whenever they are
        // hidden.
        if (active)
        {
            SetupSlotDelegates();
        }
        else
        {
            RemoveSlotDelegates();
        }
    }

    // 为子按钮绑定输入回调（在 SetPopupChildrenActive 激活时调用）
    private void SetupSlotDelegates()
    {
        for (int i = 0; i < SlotNames.Length; i++)
        {
            // The copy in index is what the lambda captures; capturing the loop variable i would
            // make every slot report the value i ends with, 3.
            int index = i;
            Transform slotT = transform.Find(SlotNames[i]);
            if (slotT == null) continue;
            Button btn = slotT.GetComponent<Button>();
            if (btn == null) continue;
            btn.RemoveInputDelegate((InputEvent e) => { OnSlotInput(index, e); });
            btn.SetInputDelegate((InputEvent e) => { OnSlotInput(index, e); });
        }
    }

    // 移除子按钮的输入回调（在 SetPopupChildrenActive 关闭时调用）
    private void RemoveSlotDelegates()
    {
        for (int i = 0; i < SlotNames.Length; i++)
        {
            int index = i;
            Transform slotT = transform.Find(SlotNames[i]);
            if (slotT == null) continue;
            Button btn = slotT.GetComponent<Button>();
            if (btn == null) continue;
            btn.RemoveInputDelegate((InputEvent e) => { OnSlotInput(index, e); });
        }
        // 重置按下状态
        m_slotPressed = new bool[SlotNames.Length];
        m_slotPressScale = new Vector3[SlotNames.Length];
    }

    // 子按钮输入事件（按下/释放）
    // 借鉴 ButtonEditor 的插件列表按钮输入模式
    private void OnSlotInput(int index, InputEvent input)
    {
        // Out-of-range indices and missing slots are ignored.
        if (index < 0 || index >= SlotNames.Length) return;

        Transform slotT = transform.Find(SlotNames[index]);
        if (slotT == null) return;

        if (input.type == InputEvent.EventType.Press)
        {
            m_slotPressed[index] = true;
            // The scale at the moment of the press becomes the restore target: Update eases the
            // slot to 90% of it while pressed and back afterwards.
            m_slotPressScale[index] = slotT.localScale;
        }
        else if (input.type == InputEvent.EventType.Release ||
                 input.type == InputEvent.EventType.MouseLeave)
        {
            m_slotPressed[index] = false;
        }
    }

    // 将子面板物体重置到父按钮原点（完全合拢）状态
    // 确保下次激活时从原点开始展开动画，而非残留在上次动画的终止位置
    private void ResetPopupChildren()
    {
        foreach (string name in SlotNames)
        {
            Transform child = transform.Find(name);
            if (child != null)
            {
                // Applies the same folded pose as SetPopupChildrenActive(true), but leaves each
                // slot's active state unchanged.
                child.localPosition = Vector3.zero;
                child.localRotation = Quaternion.AngleAxis(180f, -Vector3.forward);
                child.localScale = Vector3.one * 0.1f;
            }
        }
    }

    // ==================== 插件列表（toggleList）伸缩动画 ====================

    // 伸缩 toggleList 中的按钮物体位置
    // 每次隐藏前先记录原始位置，确保重新显示后能精确回到原位
    private void SlideToggleList(bool hide)
    {
        // Only one slide runs at a time: a running slide is stopped where it is before the new one
        // starts.
        if (m_toggleSlideCoroutine != null)
        {
            StopCoroutine(m_toggleSlideCoroutine);
            m_toggleSlideCoroutine = null;
        }
        m_toggleSlideCoroutine = StartCoroutine(SlideToggleListCoroutine(hide));
    }

    private IEnumerator SlideToggleListCoroutine(bool hide)
    {
        if (hide)
        {
            // 记录隐藏前的原始位置
            m_toggleOrigPositions = new List<Vector3>();
            foreach (var obj in toggleList)
            {
                if (obj != null)
                {
                    m_toggleOrigPositions.Add(obj.transform.position);
                }
            }
        }
        else
        {
            // 显示时先确保所有物体可见
            foreach (var obj in toggleList)
            {
                if (obj != null) obj.SetActive(true);
            }
        }

        // 空列表直接完成切换
        if (m_toggleOrigPositions == null || m_toggleOrigPositions.Count == 0)
        {
            foreach (var obj in toggleList)
            {
                if (obj != null) obj.SetActive(!hide);
            }
            m_toggleSlideCoroutine = null;
            yield break;
        }

        float elapsed = 0f;
        // Progress rises by ToggleSlideSpeed × deltaTime: at 60 fps that is about 0.133 per frame,
        // so the slide takes about 8 frames, roughly 0.125 s of scaled game time.
        while (elapsed < 1f)
        {
            elapsed += ToggleSlideSpeed * Time.deltaTime;
            float t = Mathf.Clamp01(elapsed);
            // 逐按钮按各自索引插值，保持各按钮的相对偏移关系不变
            for (int i = 0; i < toggleList.Count && i < m_toggleOrigPositions.Count; i++)
            {
                if (toggleList[i] == null) continue;
                Vector3 orig = m_toggleOrigPositions[i];
                // Each button moves between its own recorded position and the point 5 units above
                // it, so the buttons keep their spacing throughout the slide.
                Vector3 target = orig + new Vector3(0f, ToggleSlideOffset, 0f);
                toggleList[i].transform.position = hide
                    ? Vector3.Lerp(orig, target, t)
                    : Vector3.Lerp(target, orig, t);
            }
            yield return null;
        }

        // 动画结束后才真正隐藏
        if (hide)
        {
            foreach (var obj in toggleList)
            {
                if (obj != null) obj.SetActive(false);
            }
        }

        // A completed show clears the positions, so the next hide records fresh ones; a completed
        // hide keeps them for the return trip and for OnDisable.
        if (!hide) m_toggleOrigPositions = null;
        m_toggleSlideCoroutine = null;
    }
    // 切换 toggleList 按钮物体的激活状态
    private void ActivateToggleList(bool state)
    {
        // Activates or deactivates the buttons directly, with no motion; OnEnable and OnDisable
        // use it to force the list back on.
        foreach (var obj in toggleList)
        {
            if (obj != null)
            {
                obj.SetActive(state);
            }
        }
    }

    // ==================== 私有字段 ====================

    private bool isButtonOut;
    /// <summary>
    /// Holds IsSlidePlaying from the previous frame, so Update can detect the frame when the slide
    /// stops.
    /// </summary>
    private bool lastIsPlaying;
    private const string AnimName = "HintButtonSlide";   // 动画组件中剪辑的名称

    // 网格前景：材质和 Quad 池（照搬 PartGridOverlay 的设计）
    private Material m_foregroundMaterial;
    /// <summary>
    /// Parent under ConstructionUI for all quads; created on demand and destroyed with the pool.
    /// </summary>
    private Transform m_foregroundParent;
    /// <summary>
    /// m_foregrounds holds the active quads in drawing order, while m_foregroundPool owns every
    /// quad created, so entry i of each refers to the same object.
    /// </summary>
    private List<GameObject> m_foregrounds = new List<GameObject>();
    private List<GameObject> m_foregroundPool = new List<GameObject>();

    // 画笔绘制状态
    private bool m_isDrawing;
    private Vector2Int m_drawStartGrid;
    /// <summary>
    /// True once a drag has produced bounds; a release without it counts as a click.
    /// </summary>
    private bool m_hasDrawnRect;
    /// <summary>
    /// Bounds of the last drawn rectangle, compared by UpdateRectangle to skip redundant rebuilds.
    /// </summary>
    private int m_drawMinX, m_drawMaxX, m_drawMinY, m_drawMaxY;

    // 拖拽已存在方块状态
    private bool m_isDraggingParts;
    /// <summary>
    /// Cell where the move started; every drag offset is measured from it.
    /// </summary>
    private Vector2Int m_dragStartGrid;
    private List<Vector2Int> m_dragOrigPositions;   // 拖动开始时所有方块的原始网格位置
    private HashSet<int> m_selectedPartIds;          // 被选中方块的 instanceId（借鉴 ButtonPlacer）
    private HintPartMenu m_partMenu;                 // 方块信息面板实例

    // 前景颜色材质
    private Material m_greenMaterial;
    /// <summary>
    /// Tinted materials are created on first use and destroyed in OnDisable.
    /// </summary>
    private Material m_redMaterial;

    // toggleList 伸缩动画专用字段
    // 记录 toggleList 中每个插件按钮隐藏前的原始位置
    private List<Vector3> m_toggleOrigPositions;
    /// <summary>
    /// Handle of the running plugin-list slide, or null; it is used to stop a slide before starting
    /// another one.
    /// </summary>
    private Coroutine m_toggleSlideCoroutine;
    private const float ToggleSlideOffset = 5f;   // 向上偏移 5 个单位
    private const float ToggleSlideSpeed = 8f;    // 插值速度

    // 缩放动画：视觉子物体
    private Transform m_visualChild;
    /// <summary>
    /// True between a press and a release or mouse-leave of the main button; it drives both the
    /// long press and the shrink.
    /// </summary>
    private bool m_isPressed;

    // 子按钮缩放动画：HintSlotC/V/D 按下时缩小的视觉反馈
    private Transform[] m_slotTransforms;

    // 网格覆盖层显示/隐藏长按配置（借鉴 BlueprintGeneratorIcon）
    private const float ButtonLongPressWindow = 0.5f;
    /// <summary>
    /// Squared drift limit for the long press, so the radius is 20 units.
    /// </summary>
    private const float ButtonLongPressMaxDistanceSqr = 400f;
    /// <summary>
    /// The press time starts far in the past, before any press is recorded.
    /// </summary>
    private float m_buttonPressTime = -1000f;
    private Vector3 m_buttonPressPosition;
    /// <summary>
    /// Set once a press has either triggered the long press or drifted too far, so it cannot
    /// trigger again during that hold.
    /// </summary>
    private bool m_longPressConsumed = false;
    /// <summary>
    /// Set by a long press and cleared by the next OnPressed, which it swallows.
    /// </summary>
    private bool m_suppressNextToggle = false;

    // 静态共享的单位 Quad 网格
    private static Mesh s_foregroundQuadMesh;
    /// <summary>
    /// Set after mesh creation throws, so later calls return null without trying again.
    /// </summary>
    private static bool s_foregroundQuadMeshFailed;

    // 信息面板的本地位置（参考 ButtonEditor.PluginScreenPosition）
    private static readonly Vector3 PartMenuLocalPosition = new Vector3(-5.4f, -4f, 0.5f);

    // ==================== 私有结构体和静态字段 ====================

    // 剪贴板条目（静态剪贴板：场景切换后数据也要保留）
    private struct PartClipEntry
    {
        /// <summary>
        /// One copied part: its template key, pose, offset from the copy's corner, layer and saved
        /// override values.
        /// </summary>
        public BasePart.PartType partType;
        public int customPartIndex;
        public BasePart.GridRotation rotation;
        public bool flipped;
        public Vector2Int relativePos;   // 相对于选区左下角的位置偏移
        public bool isEnclosedInPrev;    // 是否是被包裹的零件
        public int layerIndex;           // 所处视图层
        // 物体属性（粘贴落地后立即 Bind 新实例）
        public float massOverride;
        public int gravityOverride;
        public int dragOverride;
        public float sizeOverride;
        public float powerOverride;
        public float suctionOverride;
        public string membersOverride;
    }

    // 方块移动数据
    private struct PartMoveData
    {
        /// <summary>
        /// Snapshot of one part during a move: its template key, pose, old and new anchors, old
        /// layer, footprint relative to the anchor, and saved override values.
        /// </summary>
        public BasePart.PartType partType;
        public int customPartIndex;
        public BasePart.GridRotation rotation;
        public bool flipped;
        public int oldX;
        public int oldY;
        public int oldLayer;
        public int newX;
        public int newY;
        public int gridXmin;
        public int gridXmax;
        public int gridYmin;
        public int gridYmax;
        public float massOverride;
        public int gravityOverride;
        public int dragOverride;
        public float sizeOverride;
        public float powerOverride;
        public float suctionOverride;
        public string membersOverride;
    }

    /// <summary>
    /// Static, so the same clipboard is shared by every instance; SaveSelectionToClipboard replaces
    /// it.
    /// </summary>
    private static List<PartClipEntry> s_clipboard = new List<PartClipEntry>();

    // 子按钮数组，顺序确保 C->V->D 从左到右弹出（C 最近，D 最远）
    private static readonly string[] SlotNames = new[] { "HintSlotC", "HintSlotV", "HintSlotD" };

    // 子按钮缩放动画状态
    private bool[] m_slotPressed = new bool[SlotNames.Length];
    /// <summary>
    /// A zero entry means the slot has no pressed-at scale to return to.
    /// </summary>
    private Vector3[] m_slotPressScale = new Vector3[SlotNames.Length];
}
