/*
 * Runs command blocks in the live game: a MonoBehaviour created once after scene load keeps the
 * block list, fires each block's Python on the trigger it selects, and sends script output and
 * errors back to the block being run. Update handles game-state transitions, clicks and per-frame
 * blocks, FixedUpdate handles per-physics-step blocks, and OnRunStart resyncs the list from tagged
 * parts before it fires start blocks. TryFire sets m_firingBlock for the length of one run, and
 * WriteLog, CurrentPermission, CurrentBlockData and CurrentBlockAnchorProxy read it to act for
 * that block. Every trigger path and spawn request checks OmniBlockGate first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innovation.OmniBlock
{
    /// <summary>
    /// s_sealed is readonly and set by its initializer, so Sealed and Blocked both report true and
    /// Open reports false for the life of the process.
    /// </summary>
    public static class OmniBlockGate
    {
        // 命令方块总闸：封闭时任何触发条件都跳过，不进 Python。
        public const string SealedMessage = "命令方块总闸已封闭（OmniBlockGate.Sealed = true）";

        private static readonly bool s_sealed = true;

        public static bool Sealed => s_sealed;
        public static bool Open => !s_sealed;
        public static bool Blocked => s_sealed;
    }

    // 命令方块脚本管理器：总开关 + 触发器 + 生命周期回调 + 执行出口。
    // 每个方块执行用 try-catch，不影响其它方块。
    public sealed class OmniBlockManager : MonoBehaviour
    {
        /// <summary>
        /// Read by Install and FeatureEnabled; setting it to false after install stops Update and
        /// FixedUpdate work but leaves the GameObject in place.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// A block is auto-disabled once it has this many failed runs in a row (8 by default); one
        /// success in between starts the count over.
        /// </summary>
        public static int ErrorDisableThreshold = 8;

        private static OmniBlockManager s_instance;
        private static bool s_installed;
        /// <summary>
        /// Equals(null) catches a Unity object that has been destroyed but is still referenced, so
        /// Instance returns null instead of a dead component.
        /// </summary>
        public static OmniBlockManager Instance => s_instance != null && !s_instance.Equals(null) ? s_instance : null;

        private readonly List<OmniBlock> m_blocks = new List<OmniBlock>();
        private OmniGameApi m_api;

        /// <summary>
        /// Non-null only inside TryFire's try block; outside a run the per-block accessors fall
        /// back to defaults.
        /// </summary>
        private OmniBlock m_firingBlock;               // 正在执行的那一块（log 归它所有）
        private float m_firingStartRealtime;           // 本次 Run 起点（给 ctx.timer_elapsed）
        /// <summary>
        /// Starts as "Unknown" in Awake, so the first time the game reads Running it counts as a
        /// transition and OnRunStart fires.
        /// </summary>
        private string m_lastState;                    // Running / PreviewWhileRunning / Editing 变化跟踪
        private bool m_standaloneLoaded;

        // 日志镜像到游戏自带日志的流量限制（1s 内 ≤20 条）
        private int m_logMirrorBudget;
        /// <summary>
        /// Realtime at which m_logMirrorBudget is refilled to 20; see WriteLog.
        /// </summary>
        private float m_nextLogRefill;

        /// <summary>
        /// Outside a run this reports Read, the lowest level.
        /// </summary>
        public OmniPermission CurrentPermission => m_firingBlock != null ? m_firingBlock.Permission : OmniPermission.Read;
        public float CurrentBlockElapsed => m_firingBlock != null ? Time.realtimeSinceStartup - m_firingStartRealtime : 0f;
        public IReadOnlyList<OmniBlock> Blocks => m_blocks;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            // Guard so that a second scene load does not create a second manager.
            if (!Enabled || s_installed) return;
            s_installed = true;
            var go = new GameObject("OmniBlockManager");
            // DontDestroyOnLoad is only valid in play mode, so the object is kept across scenes
            // only while playing.
            if (Application.isPlaying) DontDestroyOnLoad(go);
            s_instance = go.AddComponent<OmniBlockManager>();
        }

        private void Awake()
        {
            s_instance = this;
            m_api = new OmniGameApi(this);
            m_lastState = "Unknown";
        }

        private void OnDestroy()
        {
            if (s_instance == this) s_instance = null;
        }

        // ---------------------------------------------------------------------
        // 功能入口守卫
        // ---------------------------------------------------------------------

        private bool FeatureOn()
        {
            return FeatureEnabled;
        }

        public static bool FeatureEnabled
        {
            get
            {
                // If the settings lookup throws, the feature falls back to the static Enabled flag
                // alone.
                try { return Enabled && INSettings.GetBool(INFeature.OmniCommandBlock); }
                catch (Exception) { return Enabled; }
            }
        }

        public bool IsRunningNow() { return IsRunningState(); }

        // ---------------------------------------------------------------------
        // 更新循环
        // ---------------------------------------------------------------------

        private void Update()
        {
            if (!FeatureOn()) return;
            // The part registry is ticked before the gate check, so it still runs while the gate
            // is sealed.
            OmniBlockPartRegistry.Tick();
            if (OmniBlockGate.Sealed) return;
            // Stored standalone blocks are loaded before TrackGameState so that OnRunStart already
            // sees them.
            EnsureStandaloneLoaded();
            TrackGameState();
            if (!IsRunningState()) return;
            HandleTouchInput();
            for (int i = 0; i < m_blocks.Count; i++)
            {
                var block = m_blocks[i];
                // Only EveryFrame blocks fire here; EveryFixed and EveryNFrames blocks fire in
                // FixedUpdate.
                if (block.Trigger != OmniTrigger.EveryFrame) continue;
                TryFire(block);
            }
        }

        private void HandleTouchInput()
        {
            Vector3 mouse;
            try
            {
                // Input calls are wrapped so that an input-system exception ends the click check
                // without touching the game loop.
                if (!Input.GetMouseButtonDown(0)) return;
                mouse = Input.mousePosition;
            }
            catch (Exception) { return; }
            try
            {
                // Clicks on the script panel are ignored so that editing does not fire blocks.
                if (OmniBlockPanel.IsPointerOnPanel(mouse)) return;
                BasePart part = PickCommandPart(mouse);
                if (part == null) return;
                TriggerTouch(part);
                var sw = part.GetComponent<OmniBlockPartSwitch>();
                // After firing, a switch component on the same part, if present, is pulsed.
                if (sw != null && !sw.Equals(null)) sw.Pulse();
            }
            catch (Exception) { /* 点击扫描失败也绝不干扰游戏 */ }
        }

        private static Camera FindCamera()
        {
            // Falls back to the first active camera when no camera is tagged main.
            Camera cam = Camera.main;
            if (cam != null) return cam;
            var cams = Camera.allCameras;
            for (int i = 0; i < cams.Length; i++)
            {
                if (cams[i] != null && cams[i].isActiveAndEnabled) return cams[i];
            }
            return null;
        }

        // 点击扫描：① 先射线探测指哪打哪（最近命中优先，绝不误选后面那个部件）；
        // ② 射线没命中时降级为屏幕空间最近原点，但只从"已经挂了脚本的坐标"里挑。游戏输入完全不拦。
        private BasePart PickCommandPart(Vector3 screen)
        {
            Camera cam = FindCamera();
            if (cam == null) return null;

            bool hadHit = false;
            BasePart rayBest = null;
            // RaycastAll results come back unsorted, so the loop below keeps the hit with the
            // smallest distance; on a tie the earlier hit wins.
            var hits = Physics.RaycastAll(cam.ScreenPointToRay(screen), 500f);
            float rayBestDist = float.MaxValue;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i].collider;
                if (col == null || col.Equals(null)) continue;
                hadHit = true;
                if (hits[i].distance >= rayBestDist) continue;
                rayBestDist = hits[i].distance;
                // Can be null when the nearest collider has no BasePart parent, even if a farther
                // hit has one.
                rayBest = col.GetComponentInParent<BasePart>();
            }
            // FindBlockForPart may add or re-anchor a block as a side effect when the part carries
            // a stored script tag.
            if (rayBest != null && !rayBest.Equals(null) && FindBlockForPart(rayBest) != null) return rayBest;
            // If the ray hit anything that is not a command part, nothing is chosen, so the
            // screen-space fallback can never pick a part behind the clicked one.
            if (hadHit) return null;

            // Pick radius is 6% of screen height, compared squared: at 1080 pixels high that is
            // 64.8 pixels, or about 4199 squared.
            float radius = Screen.height * 0.06f;
            float bestDist = radius * radius;
            BasePart nearest = null;
            var parts = CurrentParts();
            for (int i = 0; i < parts.Count; i++)
            {
                BasePart part = parts[i];
                if (part == null || part.Equals(null)) continue;
                // The fallback only considers coordinates already anchored in the list; unlike the
                // ray path, it does not read tags from parts.
                if (!IsBlockAnchorCoord(part)) continue;
                Vector3 sp = cam.WorldToScreenPoint(part.transform.position);
                // A z value of 0 or less means the part is behind the camera, so its screen x and
                // y do not count.
                if (sp.z <= 0f) continue;
                float dx = sp.x - screen.x;
                float dy = sp.y - screen.y;
                float d2 = dx * dx + dy * dy;
                if (d2 >= bestDist) continue;
                bestDist = d2;
                nearest = part;
            }
            return nearest;
        }

        /// <summary>这个部件的坐标上挂着绑定方块。</summary>
        private bool IsBlockAnchorCoord(BasePart part)
        {
            int x = part.CoordX;
            int y = part.CoordY;
            int layer = part.LayerIndex;
            for (int i = 0; i < m_blocks.Count; i++)
            {
                var block = m_blocks[i];
                if (block.HasAnchor && block.AnchorX == x && block.AnchorY == y && block.AnchorLayer == layer) return true;
            }
            return false;
        }

        private void FixedUpdate()
        {
            if (!FeatureOn()) return;
            if (OmniBlockGate.Sealed) return;
            if (!IsRunningState()) return;
            for (int i = 0; i < m_blocks.Count; i++)
            {
                var block = m_blocks[i];
                if (block.Trigger == OmniTrigger.EveryFixed)
                {
                    TryFire(block);
                    continue;
                }
                if (block.Trigger == OmniTrigger.EveryNFrames)
                {
                    block.FrameCounter++;
                    int n = Math.Max(1, block.EveryN);
                    // EveryN 5 fires when the counter reaches 5, 10, 15 and so on; OnRunStart
                    // resets the counter to 0, and an EveryN of 0 or less fires on every step.
                    if (block.FrameCounter % n == 0) TryFire(block);
                }
            }
        }

        // ---------------------------------------------------------------------
        // 游戏状态跟踪（只读 BP.GetGameState()）
        // ---------------------------------------------------------------------

        private void TrackGameState()
        {
            string state = ReadState();
            if (state == m_lastState) return;
            string previous = m_lastState;
            m_lastState = state;
            // Only the exact string "Running" starts or ends a run. A change from Running to
            // PreviewWhileRunning calls OnRunEnd, and changing back calls OnRunStart again, which
            // refires OnStart blocks.
            if (state == "Running" && previous != "Running") OnRunStart();
            else if (previous == "Running" && state != "Running") OnRunEnd();
        }

        private static string ReadState()
        {
            try
            {
                // When CoreService is null or the read throws, the state is "Unknown", which
                // counts as not running.
                if (BP.CoreService != null) return BP.GetGameState().ToString();
            }
            catch (Exception) { }
            return "Unknown";
        }

        private static bool IsRunningState()
        {
            try
            {
                if (BP.CoreService != null)
                {
                    var gs = BP.GetGameState();
                    // Blocks keep firing in PreviewWhileRunning as well, even though
                    // TrackGameState treats that state as the end of a run.
                    return gs == GameState.Running || gs == GameState.PreviewWhileRunning;
                }
            }
            catch (Exception) { }
            return false;
        }

        private void OnRunStart()
        {
            // Registration failures are swallowed so that the resync and start blocks still run.
            try { OmniBlockPartRegistry.EnsureRegistered(); } catch (Exception) { }
            // The sync comes before the reset loop so that blocks it adds from part tags are reset
            // too.
            SyncAnchoredBlocks();
            // 先清所有调度状态并记下开始时间，再触发启动方块。
            for (int i = 0; i < m_blocks.Count; i++)
            {
                var block = m_blocks[i];
                block.StartFired = false;
                block.FrameCounter = 0;
                block.ErrorStreak = 0;
                block.AutoDisabled = false;
                block.CreatedRealtime = Time.realtimeSinceStartup;
                // Only blocks that already have an interpreter get a budget reset here; TryFire
                // also resets the budget before each run.
                if (block.Interpreter != null) block.Interpreter.ResetBudget();
            }
            for (int i = 0; i < m_blocks.Count; i++)
            {
                var block = m_blocks[i];
                if (block.Trigger != OmniTrigger.OnStart) continue;
                // Marked before firing, so a start script that fails still counts as fired for
                // this run.
                block.StartFired = true;
                TryFire(block);
            }
        }

        private void OnRunEnd()
        {
            for (int i = 0; i < m_blocks.Count; i++) m_blocks[i].StartFired = false;
        }

        // ---------------------------------------------------------------------
        // 公开触发入口（面板按钮 / 部件开关）
        // ---------------------------------------------------------------------

        /// <summary>面板「立即执行」：临时跑一次当前代码，不改 Trigger。</summary>
        public void RunBlockOnce(OmniBlock block)
        {
            if (OmniBlockGate.Sealed)
            {
                if (block != null)
                {
                    // Even when sealed, the warning goes into the block's own log so the panel can
                    // show why nothing ran.
                    block.EnsureRuntime();
                    block.Log.Add(OmniBlockLogRing.Level.Warn, OmniBlockGate.SealedMessage);
                }
                return;
            }
            if (block == null) return;
            block.EnsureRuntime();
            block.ErrorStreak = 0;
            // A manual run clears the error streak and auto-disable, so it works on a block the
            // threshold had stopped; TryFire still skips it if Enabled is false or Code is empty.
            block.AutoDisabled = false;
            TryFire(block);
        }

        /// <summary>点击触发：某个已绑方块的部件被点了一下。</summary>
        public void TriggerTouch(BasePart part)
        {
            if (part == null || part.Equals(null)) return;
            if (!FeatureOn()) return;
            if (OmniBlockGate.Sealed) return;
            OmniBlock block = FindBlockForPart(part);
            if (block == null) return;
            // Fires the bound block whatever its Trigger setting, as long as it is enabled and not
            // auto-disabled.
            if (!block.Enabled || block.AutoDisabled) return;
            block.EnsureRuntime();
            block.Log.Add(OmniBlockLogRing.Level.Info, "点击触发");
            TryFire(block);
        }

        public OmniBlock FindBlockForPart(BasePart part)
        {
            if (part == null || part.Equals(null)) return null;
            int x = part.CoordX;
            int y = part.CoordY;
            int layer = part.LayerIndex;
            for (int i = 0; i < m_blocks.Count; i++)
            {
                var block = m_blocks[i];
                // Blocks are checked in list order: first the cached part instance, then the saved
                // coordinates.
                if (block.AnchorPart != null && !block.AnchorPart.Equals(null) && block.AnchorPart == part) return block;
                if (block.HasAnchor && block.AnchorX == x && block.AnchorY == y && block.AnchorLayer == layer) return block;
            }
            try
            {
                // If no listed block matches, the part's stored tag is read; a tag whose Id is
                // already in the list moves that block's anchor to this part, and otherwise the
                // loaded block is added.
                OmniBlock loaded = OmniBlockStore.ReadFromPart(part);
                if (loaded != null)
                {
                    OmniBlock existing = FindBlockById(loaded.Id);
                    if (existing != null)
                    {
                        existing.HasAnchor = true;
                        existing.AnchorX = x;
                        existing.AnchorY = y;
                        existing.AnchorLayer = layer;
                        existing.AnchorPart = part;
                        return existing;
                    }
                    loaded.AnchorPart = part;
                    m_blocks.Add(loaded);
                    return loaded;
                }
            }
            catch (Exception) { }
            return null;
        }

        public BasePart SpawnBlockPart(OmniBlock block, int x, int y, out string message)
        {
            if (OmniBlockGate.Sealed)
            {
                message = OmniBlockGate.SealedMessage;
                return null;
            }
            // The registry fills message for both success and failure.
            BasePart part = OmniBlockPartRegistry.SpawnAt(x, y, out message);
            if (part == null) return null;
            if (block != null)
            {
                block.EnsureRuntime();
                // Binding writes the script tag onto the part; a failure is logged as a warning
                // but the part is still returned.
                if (OmniBlockPartRegistry.BindToBlock(part, block))
                {
                    block.Log.Add(OmniBlockLogRing.Level.Info, "已生成命令方块部件 (" + x + "," + y + ") 并绑定到本脚本");
                }
                else
                {
                    block.Log.Add(OmniBlockLogRing.Level.Warn, "部件已生成，但绑定写入失败（存档可能不保留脚本）");
                }
                // Added only if no block with the same Id is listed, so spawning again for a
                // listed block does not add a duplicate.
                if (FindBlockById(block.Id) == null) m_blocks.Add(block);
            }
            return part;
        }

        /// <summary>preferredX/Y 可直接给候选点，它若不合格再自动找空格。</summary>
        public BasePart SpawnBlockPartAuto(OmniBlock block, int preferredX, int preferredY, bool usePreferred, out string message)
        {
            if (OmniBlockGate.Sealed) { message = OmniBlockGate.SealedMessage; return null; }
            if (usePreferred)
            {
                // If the preferred cell fails, its message is overwritten by the free-cell attempt
                // below.
                BasePart placed = SpawnBlockPart(block, preferredX, preferredY, out message);
                if (placed != null) return placed;
            }
            int x, y;
            if (!OmniBlockPartRegistry.TryFindFreeCell(out x, out y))
            {
                message = "载具附近找不到空位，请先腾出一格";
                return null;
            }
            return SpawnBlockPart(block, x, y, out message);
        }

        // ---------------------------------------------------------------------
        // 执行
        // ---------------------------------------------------------------------

        private void TryFire(OmniBlock block)
        {
            if (OmniBlockGate.Sealed) return;
            if (block == null || !block.Enabled || block.AutoDisabled) return;
            // Blocks with empty code are skipped without creating runtime state.
            if (string.IsNullOrEmpty(block.Code)) return;

            block.EnsureRuntime();
            try
            {
                // From here until finally, print output, permission checks and data-dict access
                // all refer to this block.
                m_firingBlock = block;
                m_firingStartRealtime = Time.realtimeSinceStartup;
                // The print handler and the game proxy are set again on every run, so an
                // interpreter created fresh by EnsureRuntime gets them too.
                block.Interpreter.OnPrint = text => WriteLog(text, OmniLogLevel.Info);
                block.Interpreter.Globals.SetLocal("game", PyValue.NewProxy(m_api));
                block.Interpreter.ResetBudget();

                // 每次执行前刷新一次速度快照
                var parts = CurrentParts();
                // Velocities are captured once per run, before the script runs, so every read
                // within one run sees the same snapshot.
                m_api.SnapshotVelocities(parts);

                // 语法树缓存：源码没变就复用上一帧解析好的树。
                block.Interpreter.Run(block.GetCompiledModule());
                // Only a run that completes resets the streak.
                block.ErrorStreak = 0;
            }
            catch (PyError pe)
            {
                HandleBlockError(block, pe.Format(), pe);
            }
            catch (Exception e)
            {
                HandleBlockError(block, "脚本内部错误: " + e.Message, e);
            }
            finally
            {
                // Cleared even when the script throws, so later WriteLog calls from outside a run
                // do not go to this block.
                m_firingBlock = null;
            }
        }

        private void HandleBlockError(OmniBlock block, string message, Exception error)
        {
            block.LastError = message;
            block.ErrorStreak++;
            block.Log.Add(OmniBlockLogRing.Level.Error, message);
            Debug.LogWarning("[OmniBlock] " + block.Name + " " + message);
            // With the default threshold of 8, the eighth failure in a row sets AutoDisabled and
            // adds a second error entry explaining the stop.
            if (block.ErrorStreak >= ErrorDisableThreshold)
            {
                block.AutoDisabled = true;
                string tip = "连续 " + block.ErrorStreak + " 次出错，已自动停用（可在面板里重新启用）";
                block.Log.Add(OmniBlockLogRing.Level.Error, tip);
                Debug.LogWarning("[OmniBlock] " + block.Name + " " + tip);
            }
        }

        // ---------------------------------------------------------------------
        // 输出
        // ---------------------------------------------------------------------

        public void WriteLog(string text, OmniLogLevel level)
        {
            // Maps the API log level to the ring's level; any value other than Error or Warn
            // becomes Info.
            OmniBlockLogRing.Level lv = level == OmniLogLevel.Error ? OmniBlockLogRing.Level.Error
                : level == OmniLogLevel.Warn ? OmniBlockLogRing.Level.Warn : OmniBlockLogRing.Level.Info;
            // Output is added to the firing block's log before the rate check, so the block log
            // receives every line even when mirroring is throttled.
            if (m_firingBlock != null && m_firingBlock.Log != null) m_firingBlock.Log.Add(lv, text);

            // 镜像到游戏自带日志（限流：1s ≤20 条）
            float now = Time.realtimeSinceStartup;
            // Fixed one-second windows: 25 lines in one window mirror the first 20 and drop the
            // last 5, and the next window starts with 20 again.
            if (now >= m_nextLogRefill) { m_nextLogRefill = now + 1f; m_logMirrorBudget = 20; }
            if (m_logMirrorBudget <= 0) return;
            m_logMirrorBudget--;
            try
            {
                // Levels other than Warn, Error included, go through Debug.Log.
                if (level == OmniLogLevel.Warn) Debug.LogWarning("[OmniBlock] " + text);
                else Debug.Log("[OmniBlock] " + text);
                if (BP.CoreService != null) BP.WriteLine("[OmniBlock] " + text);
            }
            catch (Exception) { }
        }

        public void Toast(string text)
        {
            // Feedback failures are swallowed so that a script's toast cannot break its run.
            try { BP.Feedback(text); } catch (Exception) { }
        }

        // ---------------------------------------------------------------------
        // 查询
        // ---------------------------------------------------------------------

        private List<BasePart> CurrentParts()
        {
            List<BasePart> parts = null;
            try
            {
                // Falls back to the static part list when the runtime list is null or empty.
                parts = INContraption.GetAllRuntimeParts();
                if (parts == null || parts.Count == 0)
                {
                    // 运行时列表为空时退回静态部件列表。
                    parts = INContraption.GetAllParts();
                }
            }
            catch (Exception) { parts = null; }
            // Never returns null, so callers can loop over the result directly.
            return parts ?? new List<BasePart>();
        }

        /// <summary>当前方块自己的字典（没有正在执行的方块时返回新的空字典）。</summary>
        public PyValue CurrentBlockData()
        {
            // Outside a run each call returns a new dict, so writes to it are not kept; inside a
            // run the block's DataDict persists until ResetRuntimeState.
            if (m_firingBlock == null) return PyValue.NewDict();
            m_firingBlock.EnsureRuntime();
            return m_firingBlock.DataDict;
        }

        /// <summary>当前执行方块的锚点部件代理，未绑定或找不到部件时返回 None。</summary>
        public PyValue CurrentBlockAnchorProxy(OmniGameApi api)
        {
            OmniBlock block = m_firingBlock;
            if (block == null || !block.HasAnchor) return PyValue.None;
            BasePart part = ResolveAnchor(block);
            // The resolved part, or null, is stored back so the next lookup can start from it.
            block.AnchorPart = part;
            if (part == null) return PyValue.None;
            return PyValue.NewProxy(new OmniPartProxy(api, part));
        }

        private BasePart ResolveAnchor(OmniBlock block)
        {
            if (block.AnchorPart != null && !block.AnchorPart.Equals(null))
            {
                try
                {
                    // The cached part is reused if its X and Y still match; its layer is not
                    // checked on this path, and a read that throws falls through to the full scan.
                    if (block.AnchorPart.CoordX == block.AnchorX && block.AnchorPart.CoordY == block.AnchorY) return block.AnchorPart;
                }
                catch (Exception) { }
            }
            var parts = CurrentParts();
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                if (part == null || part.Equals(null)) continue;
                // The full scan also requires the layer to match.
                if (part.CoordX == block.AnchorX && part.CoordY == block.AnchorY && part.LayerIndex == block.AnchorLayer) return part;
            }
            return null;
        }

        private void EnsureStandaloneLoaded()
        {
            if (m_standaloneLoaded) return;
            // Set before loading, so a load that throws is not tried again by this manager.
            m_standaloneLoaded = true;
            var loaded = OmniBlockStore.LoadStandalone();
            for (int i = 0; i < loaded.Count; i++)
            {
                // Stored blocks whose Id is already listed are skipped, so the entry already in
                // the list wins.
                if (FindBlockById(loaded[i].Id) == null) m_blocks.Add(loaded[i]);
            }
        }

        public OmniBlock FindBlockById(string id)
        {
            for (int i = 0; i < m_blocks.Count; i++)
            {
                // Ordinal match; the first block with the Id is returned.
                if (string.Equals(m_blocks[i].Id, id, StringComparison.Ordinal)) return m_blocks[i];
            }
            return null;
        }

        /// <summary>
        /// 从载具重新建立方块列表（进局时调用）：①载具里带脚本标记的部件对应的方块都在；
        /// ②有锚点但部件上已无标记的方块清掉。
        /// 独立方块（没有锚点）的条目原样保留。
        /// </summary>
        public void SyncAnchoredBlocks()
        {
            try
            {
                // 优先读 INContraption.GetAllParts 的静态列表，读不到再退回当前部件列表。
                List<BasePart> parts = INContraption.GetAllParts();
                // Uses the runtime list only when the static list is null or empty.
                if (parts == null || parts.Count == 0) parts = CurrentParts();
                var anchored = new HashSet<string>(StringComparer.Ordinal);
                for (int i = 0; i < parts.Count; i++)
                {
                    var part = parts[i];
                    if (part == null || part.Equals(null)) continue;
                    OmniBlock tagged = null;
                    try { tagged = OmniBlockStore.ReadFromPart(part); } catch (Exception) { }
                    if (tagged == null) continue;
                    // Collects every Id found on a part; the removal pass below keeps these.
                    anchored.Add(tagged.Id);
                    OmniBlock existing = FindBlockById(tagged.Id);
                    if (existing == null)
                    {
                        m_blocks.Add(tagged);
                        continue;
                    }
                    // Only saved fields are copied; runtime state stays. A changed Code makes
                    // GetCompiledModule re-parse, because it compares the source text.
                    existing.Name = tagged.Name;
                    existing.Code = tagged.Code;
                    existing.Trigger = tagged.Trigger;
                    existing.EveryN = tagged.EveryN;
                    existing.Permission = tagged.Permission;
                    existing.Enabled = tagged.Enabled;
                    existing.HasAnchor = true;
                    existing.AnchorX = tagged.AnchorX;
                    existing.AnchorY = tagged.AnchorY;
                    existing.AnchorLayer = tagged.AnchorLayer;
                    existing.AnchorPart = part;
                }
                // Walks backwards so that RemoveAt does not shift entries that have not been
                // visited yet.
                for (int i = m_blocks.Count - 1; i >= 0; i--)
                {
                    var block = m_blocks[i];
                    if (!block.HasAnchor) continue;           // 独立方块保留
                    if (anchored.Contains(block.Id)) continue;
                    m_blocks.RemoveAt(i);                      // 部件上已没有这一份标记
                }
            }
            catch (Exception e) { Debug.LogWarning("[OmniBlock] 同步部件方块失败: " + e.Message); }
        }

        public OmniBlock CreateStandaloneBlock()
        {
            // Loads stored blocks first so that the count used in the name and the list passed to
            // SaveStandalone include them.
            EnsureStandaloneLoaded();
            var block = new OmniBlock
            {
                Id = OmniBlock.NewId(),
                Name = "命令方块 " + (m_blocks.Count + 1),
                Code = "# 在这里写 Python（Python3 子集）\n# game.help() 查看 API\n",
                Trigger = OmniTrigger.EveryFixed,
                Permission = OmniPermission.Control,
            };
            m_blocks.Add(block);
            OmniBlockStore.SaveStandalone(m_blocks);
            return block;
        }

        public void DeleteBlock(OmniBlock block)
        {
            if (block == null) return;
            if (block.HasAnchor)
            {
                // 清掉部件上的脚本标记；坐标上的部件本身保留。
                var parts = INContraption.GetAllParts();
                if (parts != null)
                {
                    for (int i = 0; i < parts.Count; i++)
                    {
                        var part = parts[i];
                        if (part == null || part.Equals(null)) continue;
                        // Only the first part at the anchor coordinates and layer has its tag
                        // cleared.
                        if (part.CoordX != block.AnchorX || part.CoordY != block.AnchorY || part.LayerIndex != block.AnchorLayer) continue;
                        OmniBlockStore.ClearPart(part);
                        break;
                    }
                }
                // The contraption is saved even when no part matched the anchor.
                INContraption.SaveContraption();
            }
            m_blocks.Remove(block);
            OmniBlockStore.SaveStandalone(m_blocks);
        }

        /// <summary>把方块改动写回锚定部件并保存载具；没有锚点时保存独立方块列表。</summary>
        public bool SaveAnchorBlock(OmniBlock block)
        {
            // A null or unanchored block only saves the standalone list and reports success.
            if (block == null || !block.HasAnchor)
            {
                OmniBlockStore.SaveStandalone(m_blocks);
                return true;
            }
            BasePart target = null;
            var parts = INContraption.GetAllParts();
            if (parts != null)
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    var part = parts[i];
                    if (part == null || part.Equals(null)) continue;
                    if (part.CoordX != block.AnchorX || part.CoordY != block.AnchorY || part.LayerIndex != block.AnchorLayer) continue;
                    target = part;
                    break;
                }
            }
            // Returns false when no part sits at the anchor coordinates and layer, and nothing is
            // written.
            if (target == null) return false;
            bool ok = OmniBlockStore.WriteToPart(block, target);
            if (ok)
            {
                // A failed contraption save is logged but does not change the result, which
                // reflects only the tag write.
                try { INContraption.SaveContraption(); }
                catch (Exception e) { Debug.LogWarning("[OmniBlock] 保存载具失败: " + e.Message); }
            }
            return ok;
        }

        public void SaveAllStandalone()
        {
            // Loads stored blocks first so that the list handed to SaveStandalone already contains
            // them.
            EnsureStandaloneLoaded();
            OmniBlockStore.SaveStandalone(m_blocks);
        }
    }
}
