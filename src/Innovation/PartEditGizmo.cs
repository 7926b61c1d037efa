/*
 * Turns build-mode pointer input into edits of a part's PartPhysicsOverride values and draws the
 * on-screen controls for those edits. HandleBuildPointer is the entry point for each pointer
 * event. On the press frame, HandlePointer decides whether a stretch handle, the rotation arrow or
 * the part body was hit. Later frames go to UpdateDrag until release, while a long-press timer
 * running alongside can open HintPartMenuUI instead. The drag fields are shared across these
 * calls, and m_suppressUntilUp swallows the rest of a gesture once the menu opens. LateUpdate
 * places the arrow and handles around the menu's target part, and the next press hit-tests against
 * the arrow segment and visibility flags it stored.
 */
namespace Innovation
{
    using System;
    using UnityEngine;

    /// <summary>
    /// Build-mode controls for a selected part: drag the body to offset it, drag the arrow to rotate it,
    /// drag an edge handle to stretch it; a long press opens the part menu.
    /// </summary>
    public class PartEditGizmo : MonoBehaviour
    {
        // ===================== Gesture tracing (for bug reports) =====================
        // Flip to false if the verbose trace becomes unwanted.
        public static bool TraceGesture = true;

        /// <summary>
        /// Single live gizmo. Ensure creates it, and OnDestroy clears it only if it is this
        /// instance.
        /// </summary>
        private static PartEditGizmo s_instance;

        /// <summary>
        /// Seconds a press must be held, measured with Time.unscaledTime, so time scale does not
        /// stretch or shrink it.
        /// </summary>
        private const float LongPressWindow = 0.35f;
        /// <summary>
        /// Squared screen distance, compared against sqrMagnitude so no square root is needed.
        /// Moving farther than this from the press point cancels the long press.
        /// </summary>
        private const float LongPressMaxDistanceSqr = 400f; // 20px

        // ===================== Gesture state =====================
        private enum DragKind { None, Offset, Rotate, Stretch }
        /// <summary>
        /// Left and Right change StretchX; Bottom and Top change StretchY.
        /// </summary>
        private enum Handle { None, Left, Right, Bottom, Top }   // 描边手柄，逐边调零件
        /// <summary>
        /// Any value other than None means a drag owns the pointer until release, and GestureActive
        /// reports it.
        /// </summary>
        private DragKind m_drag = DragKind.None;
        /// <summary>
        /// Part being dragged. UpdateDrag ends the drag without saving if this part is destroyed
        /// mid-gesture.
        /// </summary>
        private BasePart m_dragPart;
        /// <summary>
        /// Contraption-local grid position of the press. Offset drags measure pointer travel from
        /// here.
        /// </summary>
        private Vector3 m_dragStartLocal;
        /// <summary>
        /// OffsetX at the press, or 0 if the part had no override yet. Offset drags add scaled
        /// pointer travel to it.
        /// </summary>
        private float m_dragStartOffsetX;
        /// <summary>
        /// OffsetY at the press, used the same way as the X value.
        /// </summary>
        private float m_dragStartOffsetY;
        /// <summary>
        /// Rotation pivot. It is refreshed every frame in UpdateDrag because the part can move
        /// while being rotated.
        /// </summary>
        private Vector2 m_dragCenter;
        /// <summary>
        /// Edge being stretched. It selects StretchX or StretchY in UpdateHandleDrag.
        /// </summary>
        private Handle m_dragHandle = Handle.None;
        /// <summary>
        /// StretchX or StretchY at the press. Each frame the new value is this times the ratio of
        /// the new edge distance to the old.
        /// </summary>
        private float m_dragStartValue;
        /// <summary>
        /// Distance from the part center to the grabbed edge at the press, in part-local units.
        /// </summary>
        private float m_dragEdgeDistance;
        /// <summary>
        /// Unit outward normal of the grabbed edge, rotated into contraption space so pointer
        /// travel can be projected onto it.
        /// </summary>
        private Vector2 m_dragAxisGrid;
        /// <summary>
        /// Pointer position at the press, in contraption-local grid coordinates. It is the origin
        /// for measuring stretch travel.
        /// </summary>
        private Vector2 m_dragStartPointer;
        /// <summary>
        /// Set after the long press opens the menu. Every pointer event is swallowed until release,
        /// so the same press cannot also start a drag or reach the game.
        /// </summary>
        private bool m_suppressUntilUp;
        /// <summary>
        /// Part under the press when the long-press candidate began. Releasing or timing out opens
        /// the menu for this part, even if the pointer drifted within the allowed distance.
        /// </summary>
        private BasePart m_pressPart;
        /// <summary>
        /// Unscaled time of the press. -1000 is the idle value written by CancelLongPress.
        /// </summary>
        private float m_pressTime = -1000f;
        /// <summary>
        /// Screen position of the press, used for the drift check.
        /// </summary>
        private Vector3 m_pressPosition;
        /// <summary>
        /// True between BeginLongPressCandidate and either the menu opening or a cancel.
        /// </summary>
        private bool m_longPressActive;

        // ===================== Rotation arrow and stretch handles =====================
        private const float OffsetDragRatio = 0.33333334f;   // 1 grid of drag => 1/3 grid of offset
        /// <summary>
        /// Offsets snap to multiples of this, in grid units, through RoundToStep.
        /// </summary>
        private const float OffsetDragStep = 0.05f;
        /// <summary>
        /// Grid-unit margin added on every side of a part's box in both body hit tests, so presses
        /// just outside the outline still count.
        /// </summary>
        private const float PartHitPadding = 0.15f;
        /// <summary>
        /// ArrowLength adds this to the center-to-edge distance, so the tip sticks out past the
        /// box.
        /// </summary>
        private const float ArrowReach = 0.9f;     // reach beyond the box edge
        /// <summary>
        /// Maximum grid distance from the arrow segment that still counts as an arrow hit.
        /// </summary>
        private const float ArrowHitRadius = 0.3f;
        /// <summary>
        /// Arrow depth under the construction UI. Draw order is set separately by the renderer's
        /// sorting layer and order.
        /// </summary>
        private const float ArrowZ = -0.45f;
        /// <summary>
        /// Handle thickness and length are fractions of HandleUnit, floored by HandleMinThickness
        /// and HandleMinLength so handles stay grabbable on small parts.
        /// </summary>
        private const float HandleThickness = 0.13f;
        private const float HandleLength = 0.55f;
        /// <summary>
        /// Extra hit margin around each handle rectangle, as a fraction of HandleUnit, never below
        /// HandleHitToleranceMin.
        /// </summary>
        private const float HandleHitTolerance = 0.10f;
        private const float HandleHitToleranceMin = 0.06f;
        /// <summary>
        /// Shortest side the handle ring may have. Smaller boxes get a ring grown outward so the
        /// four handles do not overlap.
        /// </summary>
        private const float HandleMinRingSide = 0.70f;
        private const float HandleMinThickness = 0.14f;
        private const float HandleMinLength = 0.34f;
        /// <summary>
        /// Presses deeper than this inside every box edge skip handle testing, so the part body
        /// keeps its centre for offset drags.
        /// </summary>
        private const float HandleCoreInset = 0.20f;
        /// <summary>
        /// HandleUnit clamps the box's short side into this range before it sizes the handles.
        /// </summary>
        private const float HandleUnitMin = 0.25f;
        private const float HandleUnitMax = 1.20f;
        /// <summary>
        /// Handles sit at this depth, and their sorting order is one below the arrow's.
        /// </summary>
        private const float HandleZ = -0.50f;
        /// <summary>
        /// Fixed order for the handle loops. Index i of m_handles is the transform for
        /// s_handleOrder[i], and on equal hit distance the earlier entry wins.
        /// </summary>
        private static readonly Handle[] s_handleOrder = { Handle.Left, Handle.Right, Handle.Bottom, Handle.Top };
        /// <summary>
        /// Idle and active colours are applied to one shared material per widget, so a single
        /// assignment recolours every renderer using it.
        /// </summary>
        private static readonly Color ArrowIdleColor = new Color(0.36f, 0.62f, 0.98f, 0.95f);
        private static readonly Color ArrowActiveColor = new Color(0.42f, 0.9f, 0.5f, 0.95f);
        private static readonly Color HandleIdleColor = new Color(0.95f, 0.78f, 0.35f, 0.90f);
        private static readonly Color HandleActiveColor = new Color(0.42f, 0.9f, 0.5f, 0.95f);
        /// <summary>
        /// Stretch snap steps chosen in SnapHandleValue: free with no modifier, fine with Ctrl,
        /// coarse with Shift.
        /// </summary>
        private const float SnapStepFree = 0.05f;
        private const float SnapStepFine = 0.01f;
        private const float SnapStepCoarse = 0.5f;
        /// <summary>
        /// Amount each Ctrl+arrow key press adds to or removes from the stretch.
        /// </summary>
        private const float KeyAdjustStep = 0.1f;
        /// <summary>
        /// Grid radius around the rotation pivot inside which pointer moves are ignored.
        /// </summary>
        private const float RotateMinRadius = 0.25f;   // 拖得太靠近中心数值会乱跳
        private Transform m_arrow;
        private Material m_arrowMaterial;
        /// <summary>
        /// Written only by UpdateArrow and HideArrow. A press hit-tests the arrow only while this
        /// is true.
        /// </summary>
        private bool m_arrowVisible;
        /// <summary>
        /// Arrow segment from the last LateUpdate, in contraption-local grid coordinates.
        /// IsPointerOnArrow tests against it.
        /// </summary>
        private Vector2 m_arrowStart;
        private Vector2 m_arrowTip;
        /// <summary>
        /// Four quads created lazily by EnsureHandles and reused every frame.
        /// </summary>
        private Transform[] m_handles;
        private Material m_handleMaterial;
        private bool m_handlesVisible;
        /// <summary>
        /// Arrow mesh built once and shared by every instance.
        /// </summary>
        private static Mesh s_arrowMesh;

        /// <summary>
        /// True while a drag is running or a post-long-press suppression waits for release. A
        /// destroyed instance counts as absent.
        /// </summary>
        public static bool GestureActive => s_instance != null && !s_instance.Equals(null) &&
            (s_instance.m_drag != DragKind.None || s_instance.m_suppressUntilUp);

        /// <summary>
        /// Returns the existing gizmo, or creates a new GameObject with this component. Outside
        /// play mode the object is not marked to survive scene loads.
        /// </summary>
        public static PartEditGizmo Ensure()
        {
            if (s_instance != null && !s_instance.Equals(null)) { return s_instance; }
            GameObject go = new GameObject("PartEditGizmo");
            if (Application.isPlaying) { UnityEngine.Object.DontDestroyOnLoad(go); }
            s_instance = go.AddComponent<PartEditGizmo>();
            return s_instance;
        }

        /// <summary>
        /// Clears the shared suppression flag so a gizmo destroyed mid-drag does not leave it set
        /// for PartPhysicsOverride.
        /// </summary>
        private void OnDestroy()
        {
            PartPhysicsOverride.s_suppressGestureMemory = false;
            // Clears the static reference only if it still points here, so a newer instance is not
            // lost.
            if (s_instance == this) { s_instance = null; }
        }

        /// <summary>
        /// Runs every frame, separately from pointer handling, so the link overlay exists and
        /// keyboard nudges work even with no pointer event.
        /// </summary>
        private void Update()
        {
            PartLinkOverlay.Ensure();
            HandleKeyAdjust();
        }

        // Ctrl+方向键微调拉伸：左右(X) 上下(Y)，每按一次 ±0.1（长按不连发）
        private void HandleKeyAdjust()
        {
            // Keyboard nudges apply only to the open menu's part, not during a drag or while the
            // menu has text input.
            if (m_drag != DragKind.None || !HintPartMenuUI.IsOpen || HintPartMenuUI.IsTyping)
            {
                return;
            }

            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (!ctrl)
            {
                return;
            }

            BasePart target = HintPartMenuUI.TargetPart;
            if (target == null)
            {
                return;
            }

            // Locked parts also get no handles in UpdateHandles, so neither keys nor handles can
            // resize them.
            if (PartPhysicsOverride.IsSizeLocked(target))
            {
                return;
            }

            float dx = 0f;
            float dy = 0f;
            // GetKeyDown fires once per press, so holding a key changes the value only once.
            // Opposite keys pressed in the same frame cancel to zero and change nothing.
            if (Input.GetKeyDown(KeyCode.LeftArrow)) { dx -= KeyAdjustStep; }
            if (Input.GetKeyDown(KeyCode.RightArrow)) { dx += KeyAdjustStep; }
            if (Input.GetKeyDown(KeyCode.DownArrow)) { dy -= KeyAdjustStep; }
            if (Input.GetKeyDown(KeyCode.UpArrow)) { dy += KeyAdjustStep; }

            if (dx == 0f && dy == 0f)
            {
                return;
            }

            PartPhysicsOverride physics = PartPhysicsOverride.Ensure(target);
            if (physics == null) { return; }

            // Floor for both axes, matching SnapHandleValue. For example, StretchX 0.1 minus 0.1
            // would be 0 and becomes 0.05.
            const float Min = 0.05f;
            if (dx != 0f)
            {
                physics.SetStretchX(target, Mathf.Max(Min, physics.StretchX + dx));
            }

            if (dy != 0f)
            {
                physics.SetStretchY(target, Mathf.Max(Min, physics.StretchY + dy));
            }

            // Apply runs once after both axes are set, so a diagonal nudge is applied in a single
            // pass.
            physics.Apply(target);
            if (TraceGesture)
            {
                Debug.Log("[PartEditGizmo] 键盘微调 拉伸=" + physics.StretchX.ToString("0.###")
                    + "×" + physics.StretchY.ToString("0.###"));
            }

            HintPartMenuUI.NotifyGestureEdit();
        }

        /// <summary>
        /// Returns true when the gizmo consumed the pointer and false when the game should handle
        /// it. Any exception thrown during handling becomes false.
        /// </summary>
        public static bool HandleBuildPointer(GuiManager.Pointer pointer)
        {
            if (pointer == null || !Singleton<GameManager>.IsInstantiated()) { return false; }
            try
            {
                // Recreates the gizmo if the static one was destroyed, so pointer handling keeps
                // working after the object is lost.
                PartEditGizmo gizmo = s_instance != null && !s_instance.Equals(null) ? s_instance : Ensure();
                return gizmo.HandlePointer(pointer);
            }
            catch (Exception) // never escape into the base game.
            {
                return false;
            }
        }

        /// <summary>
        /// Press frames choose a gesture; later frames continue the drag or the long press.
        /// Returning true keeps the pointer from the game's own build controls.
        /// </summary>
        private bool HandlePointer(GuiManager.Pointer pointer)
        {
            if (WPFMonoBehaviour.levelManager == null || !WPFMonoBehaviour.levelManager)
            {
                return false;
            }

            // The Omni-Block panel owns pointers over it.
            if (Innovation.OmniBlock.OmniBlockPanel.IsPointerOnPanel(pointer.position))
            {
                // Consumed without touching drag or long-press state, so a drag in progress simply
                // pauses while the pointer is over the panel.
                return true;
            }

            // Leaving build mode drops any drag unsaved and clears suppression and the long-press
            // timer, so nothing carries over into the next build session.
            if (WPFMonoBehaviour.levelManager.gameState != LevelManager.GameState.Building)
            {
                EndDrag(save: false);
                m_suppressUntilUp = false;
                CancelLongPress();
                return false;
            }

            // After a long press opened the menu, every event up to release is consumed. The flag
            // clears on the release event itself, which is still swallowed.
            if (m_suppressUntilUp)
            {
                if (pointer.up || !pointer.touching)
                {
                    m_suppressUntilUp = false;
                }

                return true;
            }

            if (pointer.down)
            {
                // Captured before anything below can open or close the menu, so the whole press
                // frame sees one menu state.
                bool menuAlreadyOpen = HintPartMenuUI.IsOpen;
                bool onMenuPanel = HintPartMenuUI.IsPointerOnMenu(pointer.position);
                Vector3 localDownGrid = ToGridLocal(pointer.position);
                // With the menu open, gestures always target the menu's part, even if the press
                // lands on another part.
                BasePart targetByPointer = menuAlreadyOpen
                    ? HintPartMenuUI.TargetPart
                    : FindPartForPointer(
                        WPFMonoBehaviour.levelManager.ContraptionProto,
                        localDownGrid);
                Vector2 flatDown = new Vector2(localDownGrid.x, localDownGrid.y);

                // With the menu open and link mode on, tapping a different part toggles a remote
                // link. That tap is consumed, so it cannot also start a drag.
                if (menuAlreadyOpen && !onMenuPanel
                    && targetByPointer != null
                    && TryToggleRemoteLink(targetByPointer, pointer.position))
                {
                    return true;
                }

                // Body test against the target's rotated, stretched box plus PartHitPadding.
                bool targetContains = targetByPointer != null
                    && IsPointerInsidePart(targetByPointer, flatDown);
                // 手柄可见时才命中手柄
                Handle hitGizmoHandle = (targetByPointer != null && m_handlesVisible)
                    ? HitHandle(targetByPointer, flatDown) : Handle.None;
                // 箭头线附近按下即命中（手柄与零件本体优先）
                bool arrowHit = targetByPointer != null
                    && hitGizmoHandle == Handle.None
                    && m_arrowVisible
                    && !targetContains
                    && IsPointerOnArrow(flatDown);

                if (TraceGesture)
                {
                    Debug.Log("[PartEditGizmo] 按下 onWidget=" + pointer.onWidget
                        + " 菜单=" + menuAlreadyOpen
                        + " 面板上=" + onMenuPanel
                        + " 目标=" + (targetByPointer != null ? targetByPointer.GetType().Name : "<null>")
                        + " 手柄可见=" + m_handlesVisible
                        + " 命中手柄=" + hitGizmoHandle
                        + " 箭头可见=" + m_arrowVisible
                        + " 命中箭头=" + arrowHit
                        + " 命中零件=" + targetContains
                        + " 箭头=(" + m_arrowStart.x.ToString("0.##") + "," + m_arrowStart.y.ToString("0.##")
                        + ")->(" + m_arrowTip.x.ToString("0.##") + "," + m_arrowTip.y.ToString("0.##")
                        + ") 指针格=" + Mathf.RoundToInt(flatDown.x) + "," + Mathf.RoundToInt(flatDown.y));
                }

                // Long press opens the per-part menu, including parts without remote links.
                if (!onMenuPanel && !menuAlreadyOpen && !pointer.onWidget)
                {
                    BeginLongPressCandidate(pointer);
                }

                // With the menu closed, only remote-mode parts can be dragged directly. Everything
                // else goes back to the game, though the long-press timer started above keeps
                // running on later frames.
                if (!menuAlreadyOpen)
                {
                    if (targetByPointer == null || !PartPhysicsOverride.IsRemoteMode(targetByPointer))
                    {
                        return false;   // 菜单关着且没远程：手势留给游戏原生
                    }
                }

                // Priority is handle, then arrow, then body, matching the hit tests above. A press
                // on the menu panel starts nothing here.
                bool startDrag = hitGizmoHandle != Handle.None || arrowHit || targetContains;

                if (!onMenuPanel && startDrag)
                {
                    if (hitGizmoHandle != Handle.None)
                    {
                        // Stretch by dragging this edge handle; do not rotate.
                        StartHandleDrag(targetByPointer, hitGizmoHandle, flatDown);
                    }
                    else if (arrowHit)
                    {
                        // Pure rotation: keep the original box size.
                        m_drag = DragKind.Rotate;
                        m_dragPart = targetByPointer;
                        // Only the pivot is recorded. UpdateDrag recomputes the angle from the
                        // pointer on every later frame.
                        m_dragCenter = PartCenter(targetByPointer);
                    }
                    else
                    {
                        // Dragging the part body changes its offset.
                        PartPhysicsOverride offsetPhysics = PartPhysicsOverride.Find(targetByPointer);
                        m_drag = DragKind.Offset;
                        m_dragPart = targetByPointer;
                        m_dragStartLocal = localDownGrid;
                        m_dragStartOffsetX = offsetPhysics != null ? offsetPhysics.OffsetX : 0f;
                        m_dragStartOffsetY = offsetPhysics != null ? offsetPhysics.OffsetY : 0f;
                    }

                    // Skipped when StartHandleDrag declined, so the flag is set only while a drag
                    // is really active. EndDrag always clears it.
                    if (m_drag != DragKind.None)
                    {
                        PartPhysicsOverride.s_suppressGestureMemory = true;
                    }

                    if (TraceGesture)
                    {
                        Debug.Log("[PartEditGizmo] 开始拖动 " + m_drag + " 手柄=" + hitGizmoHandle
                            + " 零件=" + targetByPointer.GetType().Name);
                    }

                    // Consumed even if no drag started, so the game does not also act on a press
                    // aimed at the gizmo.
                    return true;
                }
            }

            if (m_drag != DragKind.None)
            {
                // A still press on the dragged part can still time out into a long press. The drag
                // is saved first and the menu then opens.
                if (UpdateLongPress(pointer))
                {
                    EndDrag(save: true);
                    return true;
                }

                // Runs on the release frame too, so the final pointer position is applied before
                // EndDrag saves.
                UpdateDrag(pointer);
                if (pointer.up || !pointer.touching)
                {
                    EndDrag(save: true);
                }

                return true;
            }

            // No drag: only the long-press timer can claim the pointer. The timer was set by an
            // earlier press, or by this one if it fell through.
            if (UpdateLongPress(pointer))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Arms the long-press timer for the part under the press. It always cancels any previous
        /// candidate first, and stays disarmed when all layers are shown or no part is hit.
        /// </summary>
        private void BeginLongPressCandidate(GuiManager.Pointer pointer)
        {
            CancelLongPress();
            if (Contraption.IsViewingAllLayers)
            {
                return;
            }

            Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
            if (contraption == null)
            {
                return;
            }

            // Long press is retained for all parts.
            BasePart part = FindPartForPointer(
                contraption,
                ToGridLocal(pointer.position));
            if (part == null)
            {
                return;
            }

            m_pressPart = part;
            m_pressTime = Time.unscaledTime;
            m_pressPosition = pointer.position;
            m_longPressActive = true;
        }

        /// <summary>
        /// Returns true only on the event that opens the menu. Drift or a destroyed part cancels
        /// it. A release opens the menu if held long enough, and holding still opens it as soon as
        /// the window passes, without waiting for release.
        /// </summary>
        private bool UpdateLongPress(GuiManager.Pointer pointer)
        {
            if (!m_longPressActive)
            {
                return false;
            }

            if (m_pressPart == null || m_pressPart.Equals(null))
            {
                CancelLongPress();
                return false;
            }

            Vector3 delta = pointer.position - m_pressPosition;
            if (delta.sqrMagnitude > LongPressMaxDistanceSqr)
            {
                CancelLongPress();
                return false;
            }

            if (pointer.up || !pointer.touching)
            {
                // For example, a press at 10.0s released at 10.4s completes (0.4 ≥ 0.35). Released
                // at 10.2s, it is cleared and the menu stays closed.
                bool completed = Time.unscaledTime - m_pressTime >= LongPressWindow;
                // Copied before CancelLongPress nulls the field.
                BasePart pressedPart = m_pressPart;
                CancelLongPress();
                return completed && OpenPartMenuFromLongPress(pressedPart);
            }

            if (Time.unscaledTime - m_pressTime < LongPressWindow)
            {
                return false;
            }

            BasePart part = m_pressPart;
            CancelLongPress();
            return OpenPartMenuFromLongPress(part);
        }

        /// <summary>
        /// Opens the menu for a part, after cancelling any pending gesture the construction UI
        /// started for the same press.
        /// </summary>
        private bool OpenPartMenuFromLongPress(BasePart part)
        {
            if (part == null || part.Equals(null))
            {
                return false;
            }

            ConstructionUI construction = WPFMonoBehaviour.levelManager.ConstructionUI;
            if (construction != null)
            {
                construction.CancelPendingPartGesture();
            }

            // Swallows the rest of this press, so lifting the finger cannot place or select
            // anything in the game.
            m_suppressUntilUp = true;

            if (TraceGesture)
            {
                Debug.Log("[PartEditGizmo] 长按打开菜单 零件=" + part.GetType().Name);
            }

            HintPartMenuUI.OpenFor(part);
            return true;
        }

        private void CancelLongPress()
        {
            m_longPressActive = false;
            m_pressPart = null;
            m_pressTime = -1000f;
        }

        /// <summary>
        /// Returns true whenever a different part was tapped with link mode on, even if the add or
        /// remove reported no change. That still consumes the tap.
        /// </summary>
        private bool TryToggleRemoteLink(BasePart target, Vector3 screenPosition)
        {
            PartPhysicsOverride physics = PartPhysicsOverride.Find(target);
            if (physics == null || !physics.RemoteLinkEnabled)
            {
                return false;
            }

            Contraption contraption = WPFMonoBehaviour.levelManager.ContraptionProto;
            if (contraption == null)
            {
                return false;
            }

            Vector3 localGrid = ToGridLocal(screenPosition);
            // Searches by rendered footprint and excludes the linking part, so a part overlapping
            // it can still be tapped.
            BasePart tappedPart = FindPartAtVisualPosition(contraption, localGrid, target);
            if (tappedPart == null || ReferenceEquals(tappedPart, target))
            {
                return false;
            }

            // Tapping an already linked part unlinks it, and tapping an unlinked part links it.
            bool changed = physics.HasRemoteLink(tappedPart)
                ? physics.RemoveRemoteLink(tappedPart)
                : physics.AddRemoteLink(tappedPart);
            if (TraceGesture)
            {
                Debug.Log("[PartEditGizmo] 远程连接" + (changed ? "变更" : "未变更")
                    + " 目标=" + tappedPart.GetType().Name
                    + " 已连=" + physics.RemoteLinkCount + "/"
                    + PartPhysicsOverride.GetRemoteLinkMax(target)
                    + " 模式=" + physics.RemoteLinkEnabled);
            }

            if (changed)
            {
                HintPartMenuUI.NotifyGestureEdit();
            }
            return true;
        }

        /// <summary>
        /// Applies one frame of the active drag. If the part is destroyed or has no override, the
        /// drag ends unsaved.
        /// </summary>
        private void UpdateDrag(GuiManager.Pointer pointer)
        {
            BasePart part = m_dragPart;
            if (part == null || part.Equals(null))
            {
                EndDrag(save: false);
                return;
            }

            // Ensure, unlike Find, creates an override when none exists, so the first drag frame
            // has something to write to.
            PartPhysicsOverride physics = PartPhysicsOverride.Ensure(part);
            if (physics == null)
            {
                EndDrag(save: false);
                return;
            }

            Vector3 localGrid = ToGridLocal(pointer.position);

            if (m_drag == DragKind.Offset)
            {
                // The new offset is the start offset plus one third of pointer travel, snapped to
                // 0.05. For example, start 0.2 with the pointer moved 1.5 cells right gives 0.2 +
                // 0.5 = 0.7.
                float ox = RoundToStep(m_dragStartOffsetX + (localGrid.x - m_dragStartLocal.x) * OffsetDragRatio);
                float oy = RoundToStep(m_dragStartOffsetY + (localGrid.y - m_dragStartLocal.y) * OffsetDragRatio);
                physics.SetOffsetX(part, ox);
                physics.SetOffsetY(part, oy);
            }
            else if (m_drag == DragKind.Rotate)
            {
                m_dragCenter = PartCenter(part);
                // Vector from the pivot to the pointer in contraption grid space.
                Vector2 v = new Vector2(localGrid.x - m_dragCenter.x, localGrid.y - m_dragCenter.y);
                // 离中心太近时（vec 接近零长度）角度会瞬间跳变，跳过这一帧
                if (v.sqrMagnitude < RotateMinRadius * RotateMinRadius)
                {
                    return;
                }
                // The arrow points at the pointer: the angle is Atan2 in degrees, rounded to a
                // whole degree. A pointer straight above the pivot gives 90.
                float angle = Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;
                physics.SetRotationZ(part, Mathf.Round(angle));
            }
            else if (m_drag == DragKind.Stretch)
            {
                UpdateHandleDrag(part, physics, new Vector2(localGrid.x, localGrid.y));
            }
        }

        /// <summary>
        /// Records everything UpdateHandleDrag needs. It leaves m_drag unchanged when the override
        /// cannot be created or the grabbed edge is nearly on the center.
        /// </summary>
        private void StartHandleDrag(BasePart target, Handle handle, Vector2 flat)
        {
            PartPhysicsOverride physics = PartPhysicsOverride.Ensure(target);
            if (physics == null)
            {
                return;
            }

            float minX;
            float maxX;
            float minY;
            float maxY;
            // The box is in part-local units centred on PartCenter, already including SizeOverride
            // and stretch.
            GetPartBox(target, physics, out minX, out maxX, out minY, out maxY);

            Vector2 axisLocal;
            float edgeDistance;
            GetHandleAxis(handle, minX, maxX, minY, maxY, out axisLocal, out edgeDistance);
            // 折叠边（比如已拉成 Y=0）edgeDistance 接近 0：除数过小会让倍率爆炸，宁可本次拖不响应
            if (edgeDistance < SnapStepFine)
            {
                return;
            }

            m_drag = DragKind.Stretch;
            m_dragPart = target;
            m_dragHandle = handle;
            // The local outward normal is rotated by the part's rotation, so pointer travel is
            // measured along the edge's on-screen direction.
            m_dragAxisGrid = ToGridDirection(target, axisLocal).normalized;
            m_dragEdgeDistance = edgeDistance;
            m_dragStartPointer = flat;
            m_dragStartValue = (handle == Handle.Left || handle == Handle.Right)
                ? physics.StretchX : physics.StretchY;
        }

        /// <summary>
        /// Scales the start stretch by how far the grabbed edge moved, keeping the part's center
        /// fixed. For example, a right edge at 0.5 with start stretch 1, dragged out by 0.25, gives
        /// 1 × 0.75 / 0.5 = 1.5.
        /// </summary>
        private void UpdateHandleDrag(BasePart part, PartPhysicsOverride physics, Vector2 flat)
        {
            if (m_dragEdgeDistance < SnapStepFine)
            {
                return;
            }

            // Only the component of pointer travel along the edge normal counts. Sideways motion
            // does not resize.
            float outward = Vector2.Dot(flat - m_dragStartPointer, m_dragAxisGrid);
            // Dragging past the center is clamped to a tiny positive edge, and SnapHandleValue
            // then raises the result to its 0.05 floor.
            float edge = Mathf.Max(m_dragEdgeDistance + outward, 0.001f);
            float value = SnapHandleValue(m_dragStartValue * edge / m_dragEdgeDistance);

            if (m_dragHandle == Handle.Left || m_dragHandle == Handle.Right)
            {
                physics.SetStretchX(part, value);
            }
            else
            {
                physics.SetStretchY(part, value);
            }

            physics.Apply(part);
        }

        /// <summary>
        /// Shift takes priority over Ctrl. For example, 1.37 snaps to 1.5 with Shift, 1.37 with
        /// Ctrl, and 1.35 with no key. Results never go below 0.05.
        /// </summary>
        private static float SnapHandleValue(float value)
        {
            bool coarse = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool fine = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            float step = coarse ? SnapStepCoarse : fine ? SnapStepFine : SnapStepFree;
            return Mathf.Max(0.05f, Mathf.Round(value / step) * step);
        }

        /// <summary>
        /// Finds the nearest handle whose padded rectangle contains the pointer, in part-local
        /// coordinates, or returns None. The same ring and unit math as UpdateHandles keeps hit
        /// areas aligned with the drawn quads.
        /// </summary>
        private Handle HitHandle(BasePart target, Vector2 flat)
        {
            PartPhysicsOverride physics = PartPhysicsOverride.Find(target);
            float minX;
            float maxX;
            float minY;
            float maxY;
            GetPartBox(target, physics, out minX, out maxX, out minY, out maxY);

            // Undoes the part's position and rotation, so the handle rectangles can be tested as
            // axis-aligned boxes.
            Vector2 localPointer = ToPartLocal(target, flat);
            if (localPointer.x > minX + HandleCoreInset && localPointer.x < maxX - HandleCoreInset
                && localPointer.y > minY + HandleCoreInset && localPointer.y < maxY - HandleCoreInset)
            {
                return Handle.None;
            }

            float ringMinX;
            float ringMaxX;
            float ringMinY;
            float ringMaxY;
            GetHandleRing(target, physics, out ringMinX, out ringMaxX, out ringMinY, out ringMaxY);

            float unit = HandleUnit(minX, maxX, minY, maxY);
            // For a unit of 1 the margin is 0.1; any unit below 0.6 falls back to the 0.06 floor.
            float hitTolerance = Mathf.Max(unit * HandleHitTolerance, HandleHitToleranceMin);
            Handle best = Handle.None;
            float bestDist = float.MaxValue;
            for (int i = 0; i < s_handleOrder.Length; i++)
            {
                Vector2 center;
                Vector2 half;
                GetHandleRect(s_handleOrder[i], ringMinX, ringMaxX, ringMinY, ringMaxY, unit, out center, out half);
                if (Mathf.Abs(localPointer.x - center.x) > half.x + hitTolerance
                    || Mathf.Abs(localPointer.y - center.y) > half.y + hitTolerance)
                {
                    continue;
                }

                // Where two handle areas overlap, the handle whose center is closer wins.
                float dist = (localPointer - center).sqrMagnitude;
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = s_handleOrder[i];
                }
            }

            return best;
        }

        /// <summary>
        /// Resets the drag state whether or not anything is saved. Edit memory and menu refresh are
        /// notified only when a drag was really active and save is requested.
        /// </summary>
        private void EndDrag(bool save)
        {
            bool wasDragging = m_drag != DragKind.None;
            BasePart part = m_dragPart;
            m_drag = DragKind.None;
            m_dragPart = null;
            m_dragHandle = Handle.None;
            PartPhysicsOverride.s_suppressGestureMemory = false;
            if (wasDragging && save && part != null)
            {
                // Click-to-edit memory, fully local.
                HintPartMemory.NotifyEdited(part);
                HintPartMenuUI.NotifyGestureEdit();
            }
        }

        // ===================== Helpers =====================
        private static float RoundToStep(float value)
        {
            // For example, 0.7166 / 0.05 = 14.33, which rounds to 14 and gives 0.7.
            return Mathf.Round(value / OffsetDragStep) * OffsetDragStep;
        }

        // Screen -> Contraption-local grid coords (the part coords are Contraption-local).
        private static Vector3 ToGridLocal(Vector3 screenPosition)
        {
            // Uses the ConstructionUI position as the origin, the same transform the gizmo's arrow
            // and handles are parented to, so drawing and hit tests share one space.
            ConstructionUI construction = WPFMonoBehaviour.levelManager.ConstructionUI;
            Vector3 world = WPFMonoBehaviour.ScreenToZ0(screenPosition);
            return world - construction.transform.position;
        }

        /// <summary>
        /// Rounds to the nearest cell on the active layer. When that cell's part encloses another
        /// part, the enclosed part is returned.
        /// </summary>
        private static BasePart FindPartAt(Contraption contraption, Vector3 gridLocal)
        {
            int x = Mathf.RoundToInt(gridLocal.x);
            int y = Mathf.RoundToInt(gridLocal.y);
            BasePart part = contraption.FindPartAt(x, y, contraption.ActiveLayer);
            if (part != null && part.enclosedPart != null)
            {
                part = part.enclosedPart;
            }

            return part;
        }

        // Prefer a remote-mode part at the pointer's rendered position; otherwise the part in the grid cell.
        private static BasePart FindPartForPointer(Contraption contraption, Vector3 gridLocal)
        {
            // Both lookups always run. The rendered-footprint result is used only when it is a
            // remote-mode part; otherwise the grid cell result is returned.
            BasePart exact = FindPartAt(contraption, gridLocal);
            BasePart visual = FindPartAtVisualPosition(contraption, gridLocal, null);
            if (visual != null && PartPhysicsOverride.IsRemoteMode(visual))
            {
                return visual;
            }

            return exact;
        }

        // Select against each part's actual rendered footprint rather than its grid cell;
        // the nearest center wins.
        private static BasePart FindPartAtVisualPosition(
            Contraption contraption,
            Vector3 visualLocal,
            BasePart excluded)
        {
            BasePart closest = null;
            float closestDistance = float.MaxValue;
            Vector2 flat = new Vector2(visualLocal.x, visualLocal.y);
            // Checks every part in the contraption, so the cost grows with part count. It runs on
            // presses and, through GetOverlayTarget, possibly once per frame.
            for (int index = 0; index < contraption.Parts.Count; index++)
            {
                BasePart candidate = contraption.Parts[index];
                if (candidate == null || candidate.Equals(null) || ReferenceEquals(candidate, excluded)
                    || !IsPointerInsideActualPart(candidate, flat))
                {
                    continue;
                }

                // Among parts whose padded box contains the pointer, the one with the nearest
                // transform position wins.
                float d = (ActualPartCenter(candidate) - flat).sqrMagnitude;
                if (d < closestDistance)
                {
                    closestDistance = d;
                    closest = candidate;
                }
            }
            return closest;
        }

        /// <summary>
        /// Reads the part's actual transform position, so the result follows the part's rendered
        /// position rather than its grid cell.
        /// </summary>
        private static Vector2 ActualPartCenter(BasePart part)
        {
            ConstructionUI construction = WPFMonoBehaviour.levelManager.ConstructionUI;
            Vector3 center = part.transform.position - construction.transform.position;
            return new Vector2(center.x, center.y);
        }

        /// <summary>
        /// Moves the point into the part's frame: subtract the center, then apply the inverse of
        /// the part's local rotation.
        /// </summary>
        private static Vector2 ToActualPartLocal(BasePart part, Vector2 flat)
        {
            Vector2 center = ActualPartCenter(part);
            Quaternion rotation = part.transform.localRotation;
            Vector3 local = Quaternion.Inverse(rotation) * new Vector3(flat.x - center.x, flat.y - center.y, 0f);
            return new Vector2(local.x, local.y);
        }

        /// <summary>
        /// Same padded box test as IsPointerInsidePart, used for parts that are not the current
        /// target.
        /// </summary>
        private static bool IsPointerInsideActualPart(BasePart part, Vector2 flat)
        {
            float minX;
            float maxX;
            float minY;
            float maxY;
            GetPartBox(part, PartPhysicsOverride.Find(part), out minX, out maxX, out minY, out maxY);
            Vector2 local = ToActualPartLocal(part, flat);
            return local.x >= minX - PartHitPadding && local.x <= maxX + PartHitPadding
                && local.y >= minY - PartHitPadding && local.y <= maxY + PartHitPadding;
        }
        // Part center in Contraption-grid coordinates (same space as part.m_gridXmin..).
        private static Vector2 PartCenter(BasePart part)
        {
            // Returns the rendered center, so every gizmo calculation pivots on where the part is
            // drawn.
            return ActualPartCenter(part);
        }

        private static void GetPartBox(
            BasePart part,
            PartPhysicsOverride physics,
            out float minX,
            out float maxX,
            out float minY,
            out float maxY)
        {
            // SizeOverride 是整体倍率，StretchX/Y 是各轴倍率。
            float s = physics != null && physics.HasSize ? physics.SizeOverride : 1f;
            // Both axes combine the uniform size with their own stretch. For example, SizeOverride
            // 2 and StretchX 1.5 give 3 on X.
            float stretchX = s * (physics != null ? physics.StretchX : 1f);
            float stretchY = s * (physics != null ? physics.StretchY : 1f);
            // Cell edges lie half a cell beyond the min and max grid indices. A part spanning
            // cells -1 to 1 with stretch 2 gets minX -3 and maxX 3.
            minX = (part.m_gridXmin - 0.5f) * stretchX;
            maxX = (part.m_gridXmax + 0.5f) * stretchX;
            minY = (part.m_gridYmin - 0.5f) * stretchY;
            maxY = (part.m_gridYmax + 0.5f) * stretchY;
        }

        /// <summary>
        /// The part box, grown evenly on all sides when its short side is under 0.7. For example, a
        /// side of 0.4 grows by 0.15 per side.
        /// </summary>
        private static void GetHandleRing(
            BasePart part,
            PartPhysicsOverride physics,
            out float minX,
            out float maxX,
            out float minY,
            out float maxY)
        {
            GetPartBox(part, physics, out minX, out maxX, out minY, out maxY);
            float side = Mathf.Min(maxX - minX, maxY - minY);
            float expand = Mathf.Max(0f, (HandleMinRingSide - side) * 0.5f);
            minX -= expand;
            maxX += expand;
            minY -= expand;
            maxY += expand;
        }

        private static Vector2 ToPartLocal(BasePart part, Vector2 flat)
        {
            Vector2 center = PartCenter(part);
            Quaternion rotation = part.transform.localRotation;
            Vector3 local = Quaternion.Inverse(rotation) * new Vector3(flat.x - center.x, flat.y - center.y, 0f);
            return new Vector2(local.x, local.y);
        }

        private static Vector2 ToGridDirection(BasePart part, Vector2 direction)
        {
            // Rotates a part-local direction by the part's local rotation into contraption grid
            // space, the inverse of what ToPartLocal does.
            Vector3 grid = part.transform.localRotation * new Vector3(direction.x, direction.y, 0f);
            return new Vector2(grid.x, grid.y);
        }

        /// <summary>
        /// Used for the menu's target part. It gives the same result as IsPointerInsideActualPart,
        /// since both centre on the part's transform position.
        /// </summary>
        private static bool IsPointerInsidePart(BasePart part, Vector2 flat)
        {
            float minX;
            float maxX;
            float minY;
            float maxY;
            GetPartBox(part, PartPhysicsOverride.Find(part), out minX, out maxX, out minY, out maxY);
            Vector2 local = ToPartLocal(part, flat);
            return local.x >= minX - PartHitPadding && local.x <= maxX + PartHitPadding
                && local.y >= minY - PartHitPadding && local.y <= maxY + PartHitPadding;
        }

        /// <summary>
        /// For example, a 0.1-wide sliver uses 0.25, and a 4×3 box uses 1.2.
        /// </summary>
        private static float HandleUnit(float minX, float maxX, float minY, float maxY)
        {
            float shortSide = Mathf.Min(maxX - minX, maxY - minY);
            return Mathf.Clamp(shortSide, HandleUnitMin, HandleUnitMax);
        }

        /// <summary>
        /// Produces the center and half-size of one handle in ring-local coordinates. Left and
        /// Right are tall, Bottom and Top are wide, and each is centred on its side's midpoint.
        /// </summary>
        private static void GetHandleRect(Handle handle, float minX, float maxX, float minY, float maxY, float unit, out Vector2 center, out Vector2 half)
        {
            // For example, with unit 1 the thickness is max(0.13, 0.14) = 0.14 and the length is
            // max(0.55, 0.34) = 0.55.
            float thickness = Mathf.Max(unit * HandleThickness, HandleMinThickness);
            float length = Mathf.Max(unit * HandleLength, HandleMinLength);
            half = handle == Handle.Left || handle == Handle.Right
                ? new Vector2(thickness * 0.5f, length * 0.5f)
                : new Vector2(length * 0.5f, thickness * 0.5f);
            float midX = (minX + maxX) * 0.5f;
            float midY = (minY + maxY) * 0.5f;
            switch (handle)
            {
                case Handle.Left: center = new Vector2(minX, midY); break;
                case Handle.Right: center = new Vector2(maxX, midY); break;
                case Handle.Bottom: center = new Vector2(midX, minY); break;
                default: center = new Vector2(midX, maxY); break;  // Top
            }
        }

        /// <summary>
        /// The edge distance is the absolute coordinate of the grabbed side. Because the box is
        /// centred on the part, this is the center-to-edge distance that stretch scales from.
        /// </summary>
        private static void GetHandleAxis(Handle handle, float boxMinX, float boxMaxX, float boxMinY, float boxMaxY, out Vector2 axisLocal, out float edgeDistance)
        {
            switch (handle)
            {
                case Handle.Left:
                    axisLocal = new Vector2(-1f, 0f);
                    edgeDistance = Mathf.Abs(boxMinX);
                    break;
                case Handle.Right:
                    axisLocal = new Vector2(1f, 0f);
                    edgeDistance = Mathf.Abs(boxMaxX);
                    break;
                case Handle.Bottom:
                    axisLocal = new Vector2(0f, -1f);
                    edgeDistance = Mathf.Abs(boxMinY);
                    break;
                default:
                    axisLocal = new Vector2(0f, 1f);
                    edgeDistance = Mathf.Abs(boxMaxY);
                    break;
            }
        }

        // Distance from the part center along the arrow direction to the box edge, plus ArrowReach.
        private static float ArrowLength(BasePart part, PartPhysicsOverride physics, float angleDeg)
        {
            float minX;
            float maxX;
            float minY;
            float maxY;
            GetPartBox(part, physics, out minX, out maxX, out minY, out maxY);

            float rad = angleDeg * Mathf.Deg2Rad;
            // The world angle is converted into the part's unrotated frame, so the box can be
            // treated as axis-aligned.
            Vector3 unitLocal = Quaternion.Inverse(part.transform.localRotation)
                * new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f);

            float best = float.MaxValue;
            if (Mathf.Abs(unitLocal.x) > 0.0001f)
            {
                // For example, an unrotated part at angle 0 with maxX 0.5 gives k = 0.5 and an
                // arrow length of 1.4.
                float k = (unitLocal.x > 0f ? maxX : minX) / unitLocal.x;
                best = Mathf.Min(best, k);
            }

            if (Mathf.Abs(unitLocal.y) > 0.0001f)
            {
                float k = (unitLocal.y > 0f ? maxY : minY) / unitLocal.y;
                best = Mathf.Min(best, k);
            }

            // If no side gives a positive hit, the largest absolute extent is used, so the arrow
            // still clears the box.
            if (best == float.MaxValue || best < 0f)
            {
                best = Mathf.Max(Mathf.Max(Mathf.Abs(minX), Mathf.Abs(maxX)),
                    Mathf.Max(Mathf.Abs(minY), Mathf.Abs(maxY)));
            }

            return best + ArrowReach;
        }

        private bool IsPointerOnArrow(Vector2 flat)
        {
            Vector2 seg = m_arrowTip - m_arrowStart;
            float segLenSqr = seg.sqrMagnitude;
            // Projects the pointer onto the segment, clamped to its ends. A zero-length segment
            // falls back to a distance from its start point.
            float t = segLenSqr > 0.0001f
                ? Mathf.Clamp01(Vector2.Dot(flat - m_arrowStart, seg) / segLenSqr)
                : 0f;
            Vector2 closest = m_arrowStart + seg * t;
            return (flat - closest).sqrMagnitude <= ArrowHitRadius * ArrowHitRadius;
        }

        // Place the arrow AFTER the transform system has run (gesture-handled frame),
        // using last frame's transform -- at Update time the part has not re-transformed yet.
        private void LateUpdate()
        {
            UpdateArrow();
            UpdateHandles();
        }

        // ---------------- Gizmo overlay target ----------------
        // Priority: current target (menu open) > active drag target > remote-mode part under pointer.
        private BasePart GetOverlayTarget()
        {
            BasePart target = HintPartMenuUI.TargetPart;
            if (target != null)
            {
                return target;
            }

            if (m_dragPart != null && !m_dragPart.Equals(null))
            {
                return m_dragPart;
            }

            if (WPFMonoBehaviour.levelManager == null || !WPFMonoBehaviour.levelManager
                || WPFMonoBehaviour.levelManager.gameState != LevelManager.GameState.Building)
            {
                return null;
            }

            GuiManager.Pointer pointer = GuiManager.GetPointer();
            if (pointer == null)
            {
                return null;
            }

            BasePart preview = FindPartAtVisualPosition(
                WPFMonoBehaviour.levelManager.ContraptionProto,
                ToGridLocal(pointer.position),
                null);
            return preview != null && PartPhysicsOverride.IsRemoteMode(preview)
                ? preview : null;
        }

        /// <summary>
        /// Drawn only for the menu's target in build mode on a single layer. Otherwise it is hidden
        /// and m_arrowVisible is cleared, so presses cannot hit it.
        /// </summary>
        private void UpdateArrow()
        {
            BasePart target = HintPartMenuUI.TargetPart;
            if (target == null || WPFMonoBehaviour.levelManager == null
                || !WPFMonoBehaviour.levelManager
                || WPFMonoBehaviour.levelManager.gameState != LevelManager.GameState.Building
                || Contraption.IsViewingAllLayers
                || !EnsureArrow(target))
            {
                HideArrow();
                return;
            }

            PartPhysicsOverride physics = PartPhysicsOverride.Find(target);
            float angleDeg = physics != null ? physics.RotationZ : 0f;

            // The arrow starts at the part's rendered center and points along the stored
            // RotationZ.
            Vector2 center = PartCenter(target);
            float length = ArrowLength(target, physics, angleDeg);

            float rad = angleDeg * Mathf.Deg2Rad;
            Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            m_arrowStart = center;
            m_arrowTip = center + dir * length;

            m_arrow.localPosition = new Vector3(center.x, center.y, ArrowZ);
            m_arrow.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
            // The mesh runs from x = 0 to 1, so uniform scaling by length puts the tip exactly at
            // m_arrowTip. The shaft widens with length too.
            m_arrow.localScale = new Vector3(length, length, 1f);

            Material mat = GetArrowMaterial();
            // Turns the active colour for any drag kind, not only rotation.
            Color wanted = m_drag != DragKind.None ? ArrowActiveColor : ArrowIdleColor;
            // Assigned only on change, to avoid rewriting the shared material every frame.
            if (mat.color != wanted)
            {
                mat.color = wanted;
            }

            if (!m_arrow.gameObject.activeSelf)
            {
                m_arrow.gameObject.SetActive(true);
            }

            m_arrowVisible = true;
        }

        private void HideArrow()
        {
            m_arrowVisible = false;
            if (m_arrow != null && m_arrow.gameObject.activeSelf)
            {
                m_arrow.gameObject.SetActive(false);
            }
        }

        // 四边中点的描边手柄（逐边调单个零件的宽/高，绕中心不动）
        private void UpdateHandles()
        {
            BasePart target = HintPartMenuUI.TargetPart;
            if (target == null || WPFMonoBehaviour.levelManager == null
                || !WPFMonoBehaviour.levelManager
                || WPFMonoBehaviour.levelManager.gameState != LevelManager.GameState.Building
                || Contraption.IsViewingAllLayers
                || PartPhysicsOverride.IsSizeLocked(target)
                || !EnsureHandles(target))
            {
                HideHandles();
                return;
            }

            PartPhysicsOverride physics = PartPhysicsOverride.Find(target);
            float minX;
            float maxX;
            float minY;
            float maxY;
            GetPartBox(target, physics, out minX, out maxX, out minY, out maxY);
            float ringMinX;
            float ringMaxX;
            float ringMinY;
            float ringMaxY;
            GetHandleRing(target, physics, out ringMinX, out ringMaxX, out ringMinY, out ringMaxY);

            float unit = HandleUnit(minX, maxX, minY, maxY);
            Quaternion partRot = target.transform.localRotation;
            Vector2 center = PartCenter(target);

            for (int i = 0; i < s_handleOrder.Length; i++)
            {
                Transform h = m_handles[i];
                if (h == null)
                {
                    continue;
                }

                Vector2 localCenter;
                Vector2 half;
                GetHandleRect(s_handleOrder[i], ringMinX, ringMaxX, ringMinY, ringMaxY, unit, out localCenter, out half);

                // Rotates each ring-local handle center by the part rotation and adds the part
                // center, giving contraption-local coordinates under the construction UI.
                Vector3 rotated = partRot * new Vector3(localCenter.x, localCenter.y, 0f);
                h.localPosition = new Vector3(center.x + rotated.x, center.y + rotated.y, HandleZ);
                h.localRotation = partRot;
                // Scales the quad to the full rectangle size, twice each half-extent.
                h.localScale = new Vector3(half.x * 2f, half.y * 2f, 1f);
                if (!h.gameObject.activeSelf)
                {
                    h.gameObject.SetActive(true);
                }
            }

            Material mat = GetHandleMaterial();
            // Unlike the arrow, handles turn active only during a stretch drag.
            Color wanted = m_drag == DragKind.Stretch ? HandleActiveColor : HandleIdleColor;
            if (mat.color != wanted)
            {
                mat.color = wanted;
            }

            m_handlesVisible = true;
        }

        private void HideHandles()
        {
            m_handlesVisible = false;
            if (m_handles == null)
            {
                return;
            }

            for (int i = 0; i < m_handles.Length; i++)
            {
                if (m_handles[i] != null && m_handles[i].gameObject.activeSelf)
                {
                    m_handles[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Creates the four handle quads under the construction UI, inactive until UpdateHandles
        /// places them. They are rebuilt when the first one has been destroyed.
        /// </summary>
        private bool EnsureHandles(BasePart target)
        {
            if (m_handles != null && m_handles.Length > 0 && m_handles[0] != null)
            {
                return true;
            }

            m_handles = null;
            ConstructionUI construction = WPFMonoBehaviour.levelManager.ConstructionUI;
            if (construction == null)
            {
                return false;
            }

            // 共享 Quad Mesh，没有时退回内置 Quad
            Mesh sharedQuad = HintButtonPopup.GetSharedQuadMesh();
            var handles = new Transform[s_handleOrder.Length];
            for (int i = 0; i < handles.Length; i++)
            {
                GameObject go;
                if (sharedQuad == null)
                {
                    go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    // The built-in quad comes with a collider, which is removed here.
                    UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                    go.name = "PartHandle" + i;
                }
                else
                {
                    go = new GameObject("PartHandle" + i);
                    go.AddComponent<MeshFilter>().sharedMesh = sharedQuad;
                    go.AddComponent<MeshRenderer>();
                }
                // Copies the target's layer, so cameras that draw the part also draw the handles.
                go.layer = target.gameObject.layer;
                // Parenting keeps localPosition in the same contraption-local space as
                // ToGridLocal.
                go.transform.SetParent(construction.transform, false);

                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.sharedMaterial = GetHandleMaterial();
                    // In the "Popup" sorting layer so handles stay visible above part blocks.
                    mr.sortingLayerName = "Popup";
                    mr.sortingOrder = 39;
                }

                go.SetActive(false);
                handles[i] = go.transform;
            }

            m_handles = handles;
            return true;
        }

        /// <summary>
        /// Created once and shared by all four handles, so one colour assignment recolours them
        /// all. Sprites/Default is used when the custom shader cannot be loaded.
        /// </summary>
        private Material GetHandleMaterial()
        {
            if (m_handleMaterial == null)
            {
                Shader shader = INUnity.LoadShader("Unlit_ColorTransparent");
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }

                m_handleMaterial = new Material(shader);
                m_handleMaterial.color = HandleIdleColor;
            }

            return m_handleMaterial;
        }

        /// <summary>
        /// Builds the arrow once under the construction UI. A destroyed arrow reads as null and is
        /// rebuilt on a later frame.
        /// </summary>
        private bool EnsureArrow(BasePart target)
        {
            if (m_arrow != null)
            {
                return true;
            }

            ConstructionUI construction = WPFMonoBehaviour.levelManager.ConstructionUI;
            if (construction == null)
            {
                return false;
            }

            GameObject go = new GameObject("PartRotateArrow");
            go.layer = target.gameObject.layer;
            go.transform.SetParent(construction.transform, false);

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = GetArrowMesh();

            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            // Shares the arrow material, so colour changes in UpdateArrow reach this renderer.
            mr.sharedMaterial = GetArrowMaterial();
            mr.sortingLayerName = "Popup";
            mr.sortingOrder = 40;           // 在手柄之上

            go.SetActive(false);
            m_arrow = go.transform;
            return true;
        }

        private Material GetArrowMaterial()
        {
            if (m_arrowMaterial == null)
            {
                Shader shader = INUnity.LoadShader("Unlit_ColorTransparent");
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }

                m_arrowMaterial = new Material(shader);
                m_arrowMaterial.color = ArrowIdleColor;
            }

            return m_arrowMaterial;
        }

        // 箭杆（长方形）+ 箭头（三角形）；顶点局部坐标 x∈[0,1]，再整体 scale=长度
        private static Mesh GetArrowMesh()
        {
            if (s_arrowMesh != null)
            {
                return s_arrowMesh;
            }

            Mesh mesh = new Mesh();
            mesh.name = "PartRotateArrowMesh";
            mesh.vertices = new[]
            {
                new Vector3(0f, -0.022f, 0f), new Vector3(0.74f, -0.022f, 0f),
                new Vector3(0f, 0.022f, 0f), new Vector3(0.74f, 0.022f, 0f),
                new Vector3(0.74f, -0.075f, 0f), new Vector3(0.74f, 0.075f, 0f),
                new Vector3(1f, 0f, 0f)
            };
            // Two triangles fill the shaft rectangle and a third forms the head.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1, 4, 5, 6 };
            // Every normal is set to Vector3.back, the negative Z direction.
            mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            mesh.RecalculateBounds();
            s_arrowMesh = mesh;
            return s_arrowMesh;
        }
    }
}
