/*
 * Builds and runs the workshop panel as a single Unity component that is created on demand and,
 * while playing, survives scene loads. Open creates or reuses the instance, and Show builds the
 * UI, puts it on top and starts an index refresh when the workshop is enabled and no operation is
 * running. Refresh and install both start tasks on WorkshopClient and read their results through
 * AwaitTask coroutines, which call back into the OnXxxLoaded/OnXxxFailed handlers. Script packs
 * are installed only after a confirm dialog, which switches the global script-pack setting on for
 * that one install and restores it when the install coroutine ends. Update handles closing with
 * Esc one layer at a time, a debounced search and the live elapsed-time status text.
 */
namespace Innovation.Workshop
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Innovation.Workshop.Core;
    using Innovation.Workshop.Publishing;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    /// <summary>
    /// 创意工坊面板：浏览 / 搜索 / 安装。读索引、装包，全部走 <see cref="WorkshopClient"/>，面板
    /// 只管显示和触发。
    /// </summary>
    public partial class WorkshopUI : MonoBehaviour
    {
        /// <summary>
        /// Layout sizes for the main panel, its rows and the publish form, in canvas units.
        /// </summary>
        private const float PanelWidth = 1040f;
        private const float PanelHeight = 760f;
        private const float HeaderHeight = 58f;
        private const float InfoBarHeight = 30f;
        private const float ToolbarHeight = 136f;
        private const float FooterHeight = 104f;
        private const float RowHeight = 96f;
        private const float RowSpacing = 6f;
        private const float InstallHintWidth = 120f;
        private const float ThumbWidth = 128f;
        private const float ThumbHeight = 72f;
        private const float ToolbarHalfRow = 42f;
        private const float DetailButtonWidth = 96f;
        private const float PublishHeaderHeight = 38f;
        private const float PublishToolbarHeight = 44f;
        private const float PublishActionHeight = 58f;
        private const float PublishRowHeight = 62f;
        private const float PublishFormRowHeight = 36f;
        private const float PublishMultilineRowHeight = 62f;
        private const float PublishLabelWidth = 150f;

        /// <summary>
        /// Shared instance used by Open and IsOpen. Awake sets it, and OnDestroy clears it only
        /// when it still points at the component being destroyed.
        /// </summary>
        private static WorkshopUI s_instance;

        private GameObject m_root;
        private Canvas m_canvas;
        private RectTransform m_content;
        private ScrollRect m_scroll;
        private TMP_Text m_sourceText;
        private TMP_Text m_countText;
        private TMP_Text m_statusText;
        private TMP_InputField m_searchField;
        private TMP_Text m_sortLabel;
        private TMP_Text m_tagLabel;
        private WorkshopSortMode m_sortMode;
        private int m_typeFilter;
        private int m_bpFilter;
        private int m_viewFilter;
        private TMP_Text m_typeLabel;
        private TMP_Text m_bpLabel;
        private TMP_Text m_viewLabel;
        private Image m_typeButtonBg;
        private Image m_bpButtonBg;
        private Image m_viewButtonBg;
        private bool m_metaCompletionBusy;
        /// <summary>
        /// Unscaled time of the last change to the search text. Update waits 0.25 s after this
        /// before filtering again.
        /// </summary>
        private float m_queryChangedAt;
        /// <summary>
        /// Set when the search text changes and cleared once the delayed filter has run, so each
        /// burst of typing filters only once.
        /// </summary>
        private bool m_queryPending;
        private bool m_installedScanBusy;
        private GameObject m_detailRoot;
        private RectTransform m_detailContent;
        private ScrollRect m_detailScroll;
        private TMP_Text m_detailTitle;
        private TMP_Text m_detailStatusText;
        private RawImage m_detailCover;
        private TMP_Text m_detailCoverHint;
        private Button m_detailActionButton;
        private TMP_Text m_detailActionLabel;
        private GameObject m_detailEditButton;
        private RawImage m_detailAvatar;
        private WorkshopPackInfo m_detailPack;
        private const int DetailCacheLimit = 12;
        private const int ThumbCacheLimit = 64;
        private const int ThumbCacheWidth = 256;
        private GameObject m_progressRow;
        private Image m_progressFill;
        private TMP_Text m_progressText;
        private Button m_cancelButton;
        /// <summary>
        /// Downloaded and total byte counts for the current install. StartInstall resets both to
        /// zero so the bar does not start with the previous pack's numbers.
        /// </summary>
        private long m_installBytes;
        private long m_installTotal;
        private GameObject m_confirmRoot;
        private TMP_Text m_confirmInfo;
        private TMP_Text m_confirmTitle;
        private TMP_Text m_confirmAcceptLabel;
        private GameObject m_confirmAltButton;
        private TMP_Text m_confirmAltLabel;
        /// <summary>
        /// Callbacks for the confirm dialog. They are kept until accept, alt or HideConfirm, and
        /// HideConfirm nulls all three so a stale action cannot fire later.
        /// </summary>
        private Action m_confirmAcceptAction;
        private Action m_confirmAltAction;
        private GameObject m_confirmPasswordRow;
        private TMP_InputField m_confirmPasswordField;
        private TMP_Text m_confirmPasswordHint;
        private RectTransform m_confirmInfoRect;
        private Action<string> m_confirmPasswordAction;
        private GameObject m_messageRoot;
        private TMP_Text m_messageTitle;
        private TMP_Text m_messageBody;
        private TMP_FontAsset m_font;
        private Sprite m_rounded;
        private WorkshopIndex m_index;
        /// <summary>
        /// True only between a successful Show and Close. Update does nothing while it is false, so
        /// Esc and the debounce are ignored when the panel is hidden.
        /// </summary>
        private bool m_open;
        /// <summary>
        /// Gates RefreshIndex and Install. While it is set, Show does not start a refresh and
        /// Update rewrites the status line every frame.
        /// </summary>
        private bool m_busy;
        private string m_busyLabel;
        /// <summary>
        /// Start time of the running operation. Update subtracts it from Time.unscaledTime to show
        /// the elapsed seconds.
        /// </summary>
        private float m_busyStartedAt;
        /// <summary>
        /// Latest client log line. Update appends it under the busy label so long operations show
        /// what the client is doing.
        /// </summary>
        private string m_lastClientLog;
        private Action<string> m_previousLogHandler;
        private bool m_logCaptureInstalled;
        /// <summary>
        /// Its token is passed to the refresh and install tasks.
        /// </summary>
        private CancellationTokenSource m_cancellation;
        /// <summary>
        /// True while a script install holds the temporary consent. StartInstall refuses a second
        /// install during this time, and RestoreScriptConsent uses the flag so it restores the
        /// setting only once.
        /// </summary>
        private bool m_scriptConsentActive;
        /// <summary>
        /// Value of WorkshopConfig.UseScriptPacks before consent was granted, written back when the
        /// consent ends.
        /// </summary>
        private bool m_scriptConsentPrevious;

        // --- 发布 BP（作者侧） ---
        private GameObject m_publishRoot;
        private TMP_Text m_publishCountText;
        private TMP_Text m_publishStatusText;
        private RectTransform m_publishContent;
        private GameObject m_publishListRoot;
        private ScrollRect m_publishScroll;
        private TMP_Text m_publishEmptyText;
        private TMP_InputField m_publishId;
        /// <summary>
        /// Largest value a Unity canvas sorting order can take (a 16-bit signed number).
        /// BringToFront uses it so the panel draws above other canvases.
        /// </summary>
        internal const int MaxSortingOrder = 32767;
        public const string BuiltInGiteeToken = "YOUR_GITEE_TOKEN";
        private TMP_InputField m_publishName;
        private TMP_InputField m_publishAuthor;
        private TMP_InputField m_publishVersion;
        private TMP_InputField m_publishSummary;
        private TMP_InputField m_publishPassword;
        private TMP_InputField m_publishPasswordConfirm;
        private int m_publishBpIndex;
        private TMP_Text m_publishBpLabel;
        private RawImage m_publishCoverPreview;
        private RawImage m_publishAvatarPreview;
        private TMP_Text m_publishCoverInfo;
        private TMP_Text m_publishAvatarInfo;
        private Toggle m_publishRememberShortcut;
        private Toggle m_publishUsePr;
        private GameObject m_publishResultRoot;
        private TMP_Text m_publishResultTitle;
        private TMP_Text m_publishResultBody;
        private LayoutElement m_publishResultLayout;
        private GameObject m_publishResultActions;
        private Button m_publishRescanButton;
        private Button m_publishUploadButton;
        private Button m_publishUnpublishButton;
        private GameObject m_publishResultPrButton;
        private GameObject m_publishResultRefreshButton;
        private bool m_publishRemoteWriteSucceeded;
        private GiteePublishResult m_publishLastUpload;
        private bool m_publishLogCapture;

        // --- 已安装管理 ---
        private GameObject m_managedRoot;
        private RectTransform m_managedContent;
        private GameObject m_managedListRoot;
        private ScrollRect m_managedScroll;
        private TMP_Text m_managedCountText;
        private TMP_Text m_managedStatusText;
        private TMP_Text m_managedEmptyText;
        private TMP_InputField m_managedLevelName;
        private Button m_managedRescanButton;
        private bool m_managedOpen;
        private bool m_managedScanned;
        /// <summary>
        /// The managed view's own busy flag, label and start time. Update uses them for that view's
        /// status line, separately from m_busy.
        /// </summary>
        private bool m_managedBusy;
        private string m_managedBusyLabel;
        private float m_managedBusyStartedAt;

        private PublishItem m_publishSelected;
        private PublishDraft m_publishLastDraft;
        private PublishResult m_publishLastResult;
        private bool m_publishOpen;
        private bool m_publishScanned;
        /// <summary>
        /// The publish view's own busy flag, label and start time, shown by Update in the publish
        /// status text in the warning colour.
        /// </summary>
        private bool m_publishBusy;
        private string m_publishBusyLabel;
        private float m_publishBusyStartedAt;
        private GameObject m_profileRoot;
        private TMP_InputField m_profileName;
        private TMP_InputField m_profileAvatarPath;
        private TMP_InputField m_profileShortcut;
        private TMP_InputField m_profileDev;
        private TMP_Text m_profileDevIdLabel;
        private TMP_Text m_profileStatusText;
        private bool m_profileOpen;

        private GameObject m_editRoot;
        private WorkshopPackInfo m_editPack;
        private TMP_InputField m_editName;
        private TMP_InputField m_editSummary;
        private TMP_InputField m_editAuthor;
        private RawImage m_editCoverPreview;
        private TMP_Text m_editInfo;
        private bool m_editOpen;

        private GameObject m_inputRoot;
        private TMP_Text m_inputTitle;
        private TMP_InputField m_inputField;
        private Action<string> m_inputAction;

        /// <summary>
        /// The extra Equals(null) check uses Unity's overridden equality, so a destroyed component
        /// counts as absent, not as open.
        /// </summary>
        public static bool IsOpen
        {
            get { return s_instance != null && !s_instance.Equals(null) && s_instance.m_open; }
        }

        /// <summary>
        /// Creates the panel if needed and shows it. A null from Ensure ends the call without doing
        /// anything.
        /// </summary>
        public static void Open()
        {
            WorkshopUI ui = Ensure();
            if (ui == null)
            {
                return;
            }

            ui.Show();
        }

        /// <summary>
        /// Returns the live instance, or makes a new host object and adds the component to it.
        /// AddComponent runs Awake at once, which also assigns s_instance.
        /// </summary>
        private static WorkshopUI Ensure()
        {
            if (s_instance != null && !s_instance.Equals(null))
            {
                return s_instance;
            }

            GameObject host = new GameObject("WorkshopUI");
            // DontDestroyOnLoad is only called while playing, so the panel survives scene changes
            // at runtime.
            if (Application.isPlaying)
            {
                UnityEngine.Object.DontDestroyOnLoad(host);
            }

            s_instance = host.AddComponent<WorkshopUI>();
            return s_instance;
        }

        /// <summary>
        /// Loads the font and makes sure an event system exists before any UI is built, so the
        /// buttons can receive clicks.
        /// </summary>
        private void Awake()
        {
            s_instance = this;
            m_font = LoadFont();
            EnsureEventSystem();
        }

        /// <summary>
        /// Cancels pending work, puts back the log handler and script consent, and frees both image
        /// caches. This keeps a destroyed panel from leaving global settings changed.
        /// </summary>
        private void OnDestroy()
        {
            // Only this instance clears the static field, so destroying a stray duplicate does not
            // drop the live panel.
            if (s_instance == this)
            {
                s_instance = null;
            }

            CancelPending();
            RestoreLogHandler();
            RestoreScriptConsent();
            ClearThumbCache();
            ClearDetailCache();
        }

        /// <summary>
        /// Runs every frame while the panel is open, in this order: Esc handling, search debounce,
        /// progress bar, then the three busy status lines.
        /// </summary>
        private void Update()
        {
            if (!m_open)
            {
                return;
            }

            // Each Esc press closes only the innermost open layer and returns, so a dialog over
            // the publish view needs two presses to close both.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Esc 逐层关：消息 → 确认 → 输入 → 编辑 → 资料 → 发布 → 管理 → 详情 → 面板。
                if (m_messageRoot != null && m_messageRoot.activeSelf)
                {
                    HideMessage();
                    return;
                }

                if (m_confirmRoot != null && m_confirmRoot.activeSelf)
                {
                    HideConfirm();
                    return;
                }

                if (m_inputRoot != null && m_inputRoot.activeSelf)
                {
                    HideInputDialog();
                    return;
                }

                if (m_editRoot != null && m_editRoot.activeSelf)
                {
                    CloseEdit();
                    return;
                }

                if (m_profileRoot != null && m_profileRoot.activeSelf)
                {
                    CloseProfile();
                    return;
                }

                if (m_publishRoot != null && m_publishRoot.activeSelf)
                {
                    ClosePublish();
                    return;
                }

                if (m_managedRoot != null && m_managedRoot.activeSelf)
                {
                    CloseManaged();
                    return;
                }

                if (m_detailRoot != null && m_detailRoot.activeSelf)
                {
                    CloseDetail();
                    return;
                }

                Close();
                return;
            }

            // 搜索防抖：最后一次改动后 0.25 秒才重筛。
            if (m_searchField != null
                && !string.Equals(m_searchField.text, m_pendingQuery, StringComparison.Ordinal))
            {
                m_pendingQuery = m_searchField.text ?? string.Empty;
                m_queryChangedAt = Time.unscaledTime;
                m_queryPending = true;
            }

            // Example: edits at 10.00 s and 10.10 s leave m_queryChangedAt at 10.10, so the filter
            // runs once, on the first frame at or after 10.35 s.
            if (m_queryPending && Time.unscaledTime - m_queryChangedAt >= 0.25f)
            {
                m_queryPending = false;
                ApplyFilterAndPopulate();
            }

            RenderProgress();

            if (m_busy && m_statusText != null)
            {
                // Clamped at zero. Example: a label "Loading index..." started 3.46 s ago shows
                // "Loading index...  3.5s".
                float elapsed = Mathf.Max(0f, Time.unscaledTime - m_busyStartedAt);
                string tail = m_busyLabel + "  " + elapsed.ToString("0.0", CultureInfo.InvariantCulture) + "s";
                if (!string.IsNullOrEmpty(m_lastClientLog))
                {
                    tail += "\n" + m_lastClientLog;
                }

                m_statusText.text = tail;
                m_statusText.color = DimTextColor;
            }

            if (m_publishOpen && m_publishBusy && m_publishStatusText != null)
            {
                float elapsed = Mathf.Max(0f, Time.unscaledTime - m_publishBusyStartedAt);
                m_publishStatusText.text = m_publishBusyLabel + "  " + elapsed.ToString("0.0", CultureInfo.InvariantCulture) + "s";
                m_publishStatusText.color = WarnColor;
            }

            if (m_managedOpen && m_managedBusy && m_managedStatusText != null)
            {
                float elapsed = Mathf.Max(0f, Time.unscaledTime - m_managedBusyStartedAt);
                m_managedStatusText.text = m_managedBusyLabel + "  " + elapsed.ToString("0.0", CultureInfo.InvariantCulture) + "s";
                m_managedStatusText.color = WarnColor;
            }
        }

        /// <summary>
        /// Moves the panel root to the last sibling and raises the cached canvas to
        /// MaxSortingOrder. The canvas is looked up once, including inactive children.
        /// </summary>
        private void BringToFront()
        {
            if (m_root != null)
            {
                m_root.transform.SetAsLastSibling();
            }

            if (m_canvas == null)
            {
                m_canvas = GetComponentInChildren<Canvas>(true);
            }

            Canvas canvas = m_canvas;
            if (canvas != null && canvas.sortingOrder != MaxSortingOrder)
            {
                canvas.sortingOrder = MaxSortingOrder;
            }
        }

        /// <summary>
        /// If building the UI throws, the error is logged and the panel stays hidden with m_open
        /// false.
        /// </summary>
        private void Show()
        {
            try
            {
                EnsureBuilt();
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError("[工坊UI] 构建界面失败: " + ex);
                return;
            }

            // Clears any message or confirm left from the last session before the panel is shown
            // again.
            HideMessage();
            HideConfirm();
            m_root.SetActive(true);
            BringToFront();
            m_open = true;
            RefreshSourceInfo();

            // With the workshop disabled, the list is emptied and no client is set up and no
            // refresh starts, so nothing goes to the network.
            if (!WorkshopConfig.EnableWorkshop)
            {
                ClearRows();
                SetStatus(L("创意工坊未启用（WorkshopConfig.EnableWorkshop=false）—— 不会联网、不会建端点。",
                    "Workshop is disabled (WorkshopConfig.EnableWorkshop=false): no network, no endpoints."),
                    error: true);
                return;
            }

            // Show does not start a second operation while one is running. The index is refreshed
            // after the running one ends.
            if (!m_busy)
            {
                EnsureClientReady();
                RefreshIndex();
            }
            else
            {
                SetStatus(L("已有操作在进行中，索引会在它结束后再刷新。",
                    "Another operation is running; the index will be refreshed after it finishes."), error: false);
            }

            Log("打开工坊面板");
        }

        /// <summary>
        /// Closes every sub-view first, then cancels pending work and ends any script consent
        /// before hiding the root. An open install therefore cannot keep UseScriptPacks switched on
        /// after the panel closes.
        /// </summary>
        private void Close()
        {
            HideMessage();
            HideConfirm();
            HideInputDialog();
            CloseEdit();
            CloseProfile();
            ClosePublish();
            CloseManaged();

            CancelPending();
            RestoreScriptConsent();
            m_open = false;
            if (m_root != null)
            {
                m_root.SetActive(false);
            }

            Log("关闭工坊面板");
        }

        /// <summary>
        /// Sets up WorkshopClient once, passing this component's StartCoroutine as its coroutine
        /// pump. It returns false both when setup refuses and when it throws, and the exception
        /// message is logged.
        /// </summary>
        private bool EnsureClientReady()
        {
            if (WorkshopClient.IsInitialized)
            {
                return true;
            }

            try
            {
                if (WorkshopClient.Initialize(StartCoroutine))
                {
                    Log("工坊客户端装配完成");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log("装配工坊客户端抛异常：" + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Starts an async index load. The rows are cleared first only when no index has ever
        /// loaded, so a retry keeps the old list on screen.
        /// </summary>
        private void RefreshIndex()
        {
            if (m_busy)
            {
                SetStatus(L("已有操作在进行中，请等它结束。", "Another operation is still running."), error: true);
                return;
            }

            if (m_index == null)
            {
                ClearRows();
            }

            BeginOperation(L("正在刷新索引…", "Loading index..."));
            // The return value is ignored. If setup failed, the refresh task reports the failure
            // through OnIndexFailed or the catch below.
            EnsureClientReady();

            Task<WorkshopIndexLoadResult> task;
            // Starting the task is wrapped so that a synchronous throw ends the busy state and
            // shows a message, and the panel is not left stuck in an operation.
            try
            {
                task = WorkshopClient.RefreshIndexAsync(m_cancellation.Token);
            }
            catch (Exception ex)
            {
                EndOperation();
                ShowMessage(L("刷新索引失败", "Index refresh failed"), DescribeException(ex));
                return;
            }

            StartCoroutine(AwaitTask(task, OnIndexLoaded, OnIndexFailed));
        }

        /// <summary>
        /// Stores the new index, shows its source, fills the list with entries deduplicated by id
        /// and starts the metadata fill-in. A null result or Success false is passed to
        /// OnIndexFailed.
        /// </summary>
        private void OnIndexLoaded(WorkshopIndexLoadResult result)
        {
            EndOperation();
            if (result == null)
            {
                OnIndexFailed(L("索引加载没有返回结果。", "Index loading returned nothing."));
                return;
            }

            if (!result.Success)
            {
                OnIndexFailed(DescribeIndexFailure(result));
                return;
            }

            m_index = result.Index;
            string source = result.FromCache ? L("本地缓存", "local cache") : L("远端", "remote");
            if (m_sourceText != null)
            {
                m_sourceText.text = L("索引来源：", "Index source: ") + source + " · " + (result.EndpointUrl ?? "-");
            }

            List<WorkshopPackInfo> list = m_index.DeduplicatedById();
            Populate(list);
            StartMetaCompletion();
            // Example: a remote load with 3 packs and 2 skipped entries reads "…remote（message），共
            // 3 packs; 2 entries skipped (invalid fields)".
            string text = L("索引来源：", "Index source: ") + source + "（" + result.Message + "），共 " + list.Count + L(" 个包", " packs");
            if (list.Count == 0)
            {
                text += L("。索引是空的：作者还没投稿，或者索引文件是空列表。", ". The index is empty: no packages published yet.");
            }

            if (m_index.SkippedEntries.Count > 0)
            {
                text += L("；另有 ", "; ") + m_index.SkippedEntries.Count + L(" 条记录被跳过（字段不合法）", " entries skipped (invalid fields)");
            }

            SetStatus(text, error: false);
            Log("索引加载成功：" + result.Message + "，包 " + list.Count + " 个");
        }

        /// <summary>
        /// Keeps the previous list when an index has loaded before, and says so in the status line.
        /// It also opens a message with hints on the endpoint order.
        /// </summary>
        private void OnIndexFailed(string reason)
        {
            EndOperation();
            bool hadIndex = m_index != null;
            if (!hadIndex)
            {
                ClearRows();
            }

            SetStatus(L("刷新索引失败：", "Index refresh failed: ") + reason
                + (hadIndex
                    ? L("\n（下面仍是上次成功加载的列表，可能不是最新。点「刷新索引」可重试。）",
                        "\n(the list below is from the last successful load and may be stale. Press REFRESH to retry.)")
                    : L("\n（全新环境第一次打开就是这样：没有本地缓存、没有 mirror.json、也连不上 Gitee/GitHub 时属正常，不是崩溃。点「刷新索引」可重试。）",
                        "\n(on a fresh install with no cache, no mirror.json and no reachable endpoint this is expected, not a crash. Press REFRESH to retry.)")),
                error: true);
            ShowMessage(L("刷新索引失败", "Index refresh failed"), reason
                + "\n\n" + L("排查提示：", "Hints: ")
                + L("端点顺序是「本地缓存 → mirror.json 镜像 → 内置 Gitee → GitHub」。全新环境第一次打开必然看到这一条；配好 mirror.json 或等网络可用后点「刷新索引」重试即可。",
                    "Endpoint order is local cache -> mirror.json -> built-in Gitee -> GitHub. A fresh install always shows this once. Configure mirror.json or wait for the network and press REFRESH."));
        }

        /// <summary>
        /// Builds a multi-line failure text: the result message, then one "url → error" line for
        /// each attempt that has a non-empty error. Errors is matched to AttemptedUrls by position,
        /// and missing entries count as empty.
        /// </summary>
        private static string DescribeIndexFailure(WorkshopIndexLoadResult result)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(result.Message);
            bool appended = false;
            // Example: URLs [a, b] with errors ["", "timeout"] give "message\n· b → timeout".
            for (int i = 0; i < result.AttemptedUrls.Count; i++)
            {
                string error = i < result.Errors.Count ? result.Errors[i] : null;
                if (string.IsNullOrEmpty(error))
                {
                    continue;
                }

                builder.Append("\n· ").Append(result.AttemptedUrls[i]).Append(" → ").Append(error);
                appended = true;
            }

            // Used when no attempt line was added, for example when Errors has text but
            // AttemptedUrls is empty. Only the first error is shown then.
            if (!appended && result.Errors.Count > 0 && !string.IsNullOrEmpty(result.Errors[0]))
            {
                builder.Append("\n· ").Append(result.Errors[0]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Checks run in order: busy, null pack, index loaded, platform applicability. A script
        /// pack then goes to the confirm dialog, and any other pack installs at once without
        /// consent.
        /// </summary>
        private void Install(WorkshopPackInfo pack)
        {
            if (m_busy)
            {
                SetStatus(L("已有操作在进行中，请等它结束。", "Another operation is still running."), error: true);
                return;
            }

            if (pack == null)
            {
                return;
            }

            if (m_index == null)
            {
                SetStatus(L("请先点「刷新索引」，拿到索引后才能安装。", "Press REFRESH first: installing needs the index."), error: true);
                return;
            }

            PlatformRejection rejection;
            // A rejection is shown twice: in the status line, and in a message titled with the
            // pack name, or the id when the name is null.
            if (!PlatformFilter.IsApplicable(pack, m_gameVersion, m_versionTypeCode, out rejection))
            {
                string reason = PlatformFilter.Describe(rejection, pack);
                SetStatus(L("不能安装：", "Cannot install: ") + reason, error: true);
                ShowMessage(L("该包不适用于当前版本", "Package not applicable"), (pack.Name ?? pack.Id) + "\n" + reason);
                return;
            }

            if (pack.RequiresScript)
            {
                ShowScriptConfirm(pack);
                return;
            }

            StartInstall(pack, scriptConsentGranted: false);
        }

        /// <summary>
        /// Opens a danger-styled confirm with the pack's name, author and size and the scope of the
        /// temporary consent. Only the accept button is wired, and it starts the install with
        /// consent granted.
        /// </summary>
        private void ShowScriptConfirm(WorkshopPackInfo pack)
        {
            if (pack == null)
            {
                return;
            }

            ShowConfirm(
                L("安全提示：这个包含脚本资源", "Security warning: this package contains scripts"),
                L("包名：", "Package: ") + (pack.Name ?? "-") + "  v" + pack.Version + "\n"
                    + L("作者：", "Author: ") + (pack.Author ?? "-") + "\n"
                    + L("大小：", "Size: ") + FormatSize(pack.Size) + "\n\n"
                    + L("该包内含脚本资源。脚本会在游戏进程内、以游戏进程的权限运行，没有任何沙箱隔离（INAddonManager.cs:239-247 → INCommandManager.cs:533-560）。\n它可能读写你的文件、访问网络。只安装你信任作者的包。",
                        "This package contains script resources. The script runs inside the game process with the game's privileges, without any sandbox (INAddonManager.cs:239-247 -> INCommandManager.cs:533-560). Only install packages from authors you trust.")
                    + "\n\n"
                    + L("授权范围：<b>本次安装会临时允许脚本执行</b>（打开「允许脚本型包」），安装一结束——无论成功、失败还是取消——立刻恢复成关闭；不会留下永久打开的脚本开关，下次装脚本包还会再问一次。",
                        "Scope: THIS INSTALL temporarily allows script execution (script packs switched on) and restores it to off as soon as the install ends, whether it succeeds, fails or is cancelled. Nothing stays permanently enabled; the next script pack asks again."),
                L("仍然安装", "INSTALL ANYWAY"),
                null,
                true,
                () => StartInstall(pack, scriptConsentGranted: true),
                null);
        }

        /// <summary>
        /// Fills and shows the shared confirm dialog. If the dialog was never built, it returns
        /// before storing the callbacks, so nothing can be accepted.
        /// </summary>
        private void ShowConfirm(
            string title,
            string body,
            string acceptLabel,
            string altLabel,
            bool danger,
            Action onAccept,
            Action onAlt)
        {
            if (m_confirmRoot == null)
            {
                return;
            }

            m_confirmAcceptAction = onAccept;
            m_confirmAltAction = onAlt;
            // Resets the password mode so a plain confirm shown after a password confirm does not
            // keep the password row or its callback.
            m_confirmPasswordAction = null;
            ShowConfirmPasswordRow(false);

            if (m_confirmTitle != null)
            {
                m_confirmTitle.text = title;
                m_confirmTitle.color = danger ? ErrorColor : TextColor;
            }

            if (m_confirmInfo != null)
            {
                m_confirmInfo.text = body;
            }

            // A null or empty accept label keeps whatever text the button already had.
            if (m_confirmAcceptLabel != null && !string.IsNullOrEmpty(acceptLabel))
            {
                m_confirmAcceptLabel.text = acceptLabel;
            }

            // The second button is shown only when both a callback and a label are given.
            bool hasAlt = onAlt != null && !string.IsNullOrEmpty(altLabel);
            if (m_confirmAltButton != null)
            {
                m_confirmAltButton.SetActive(hasAlt);
            }

            if (hasAlt && m_confirmAltLabel != null)
            {
                m_confirmAltLabel.text = altLabel;
            }

            m_confirmRoot.SetActive(true);
        }

        /// <summary>
        /// Calls ShowConfirm first because that clears the password callback and hides the row. The
        /// password callback and row are set afterwards, so the order cannot be swapped.
        /// </summary>
        private void ShowPasswordConfirm(string title, string body, string acceptLabel, Action<string> onAccept)
        {
            ShowConfirm(title, body, acceptLabel, null, true, null, null);
            m_confirmPasswordAction = onAccept;
            if (m_confirmPasswordField != null)
            {
                m_confirmPasswordField.text = string.Empty;
            }

            if (m_confirmPasswordHint != null)
            {
                m_confirmPasswordHint.text = L("上传这个包时设的密码", "the password set when uploading this pack");
                m_confirmPasswordHint.color = DimTextColor;
            }

            ShowConfirmPasswordRow(true);
        }

        /// <summary>
        /// Shows or hides the password row and moves the bottom edge of the info text from 92 up to
        /// 118 units, leaving 26 units for the row.
        /// </summary>
        private void ShowConfirmPasswordRow(bool visible)
        {
            if (m_confirmPasswordRow != null)
            {
                m_confirmPasswordRow.SetActive(visible);
            }

            if (m_confirmInfoRect != null)
            {
                m_confirmInfoRect.offsetMin = new Vector2(24f, visible ? 118f : 92f);
            }
        }

        /// <summary>
        /// Copies the callbacks before HideConfirm, which nulls them. In password mode an empty
        /// field keeps the dialog open with a red hint. When a password callback exists, it runs
        /// instead of the plain accept.
        /// </summary>
        private void ConfirmAccept()
        {
            Action accept = m_confirmAcceptAction;
            Action<string> passwordAction = m_confirmPasswordAction;
            string passwordText = string.Empty;
            if (m_confirmPasswordRow != null && m_confirmPasswordRow.activeSelf)
            {
                passwordText = InputText(m_confirmPasswordField);
                if (passwordText.Length == 0)
                {
                    if (m_confirmPasswordHint != null)
                    {
                        m_confirmPasswordHint.text = L("请先输入密码", "password required");
                        m_confirmPasswordHint.color = ErrorColor;
                    }

                    return;
                }
            }

            HideConfirm();
            if (passwordAction != null)
            {
                passwordAction(passwordText);
            }
            else if (accept != null)
            {
                accept();
            }
        }

        /// <summary>
        /// Takes the alt callback before HideConfirm clears it, then runs it after the dialog has
        /// closed.
        /// </summary>
        private void ConfirmAlt()
        {
            Action alt = m_confirmAltAction;
            HideConfirm();
            if (alt != null)
            {
                alt();
            }
        }

        private void HideConfirm()
        {
            m_confirmAcceptAction = null;
            m_confirmAltAction = null;
            m_confirmPasswordAction = null;
            if (m_confirmPasswordField != null)
            {
                m_confirmPasswordField.text = string.Empty;
            }

            ShowConfirmPasswordRow(false);
            if (m_confirmAltButton != null)
            {
                m_confirmAltButton.SetActive(false);
            }

            if (m_confirmRoot != null)
            {
                m_confirmRoot.SetActive(false);
            }
        }

        /// <summary>
        /// Does not check m_busy itself; Install does that before showing the dialog or calling
        /// here. It refuses while an earlier consent is still active, so that consent's saved value
        /// is not overwritten.
        /// </summary>
        private void StartInstall(WorkshopPackInfo pack, bool scriptConsentGranted)
        {
            if (m_scriptConsentActive)
            {
                SetStatus(L("上一次脚本授权还没结束，请等它结束。", "The previous script consent is still active."), error: true);
                return;
            }

            if (scriptConsentGranted)
            {
                GrantScriptConsent();
            }

            // Wires the progress callback and resets the byte counts before the task starts, so
            // the first progress report starts from zero.
            WorkshopClient.InstallProgress = OnDownloadProgress;
            m_installBytes = 0L;
            m_installTotal = 0L;
            BeginOperation(L("正在安装 ", "Installing ") + (pack.Name ?? pack.Id) + " …");
            SetProgressVisible(true);

            Task<WorkshopInstallResult> task;
            // If starting the task throws, consent is restored before the operation ends, because
            // RunInstall's finally never runs in that case.
            try
            {
                task = WorkshopClient.InstallAsync(pack, m_index, m_cancellation.Token);
            }
            catch (Exception ex)
            {
                RestoreScriptConsent();
                EndOperation();
                ShowMessage(L("安装失败", "Install failed"), DescribeException(ex));
                return;
            }

            StartCoroutine(RunInstall(task, pack));
        }

        /// <summary>
        /// Waits for the install task and sends the result to OnInstalled or OnInstallFailed. The
        /// finally then restores script consent after success, failure or an exception while
        /// waiting.
        /// </summary>
        private IEnumerator RunInstall(Task<WorkshopInstallResult> task, WorkshopPackInfo pack)
        {
            try
            {
                yield return AwaitTask(
                    task,
                    OnInstalled,
                    (string reason) => OnInstallFailed(pack, reason));
            }
            finally
            {
                RestoreScriptConsent();
            }
        }

        /// <summary>
        /// Saves the current UseScriptPacks value, marks consent active and turns script packs on
        /// for this install.
        /// </summary>
        private void GrantScriptConsent()
        {
            m_scriptConsentPrevious = WorkshopConfig.UseScriptPacks;
            m_scriptConsentActive = true;
            WorkshopConfig.UseScriptPacks = true;
            Log("玩家二次确认：本次安装临时允许脚本执行（UseScriptPacks 原值 "
                + m_scriptConsentPrevious + "，安装结束立即恢复）");
        }

        /// <summary>
        /// Runs only while consent is active and clears the flag first, so the calls from
        /// RunInstall, Close and OnDestroy restore the saved value only once.
        /// </summary>
        private void RestoreScriptConsent()
        {
            if (!m_scriptConsentActive)
            {
                return;
            }

            m_scriptConsentActive = false;
            bool restore = m_scriptConsentPrevious;
            m_scriptConsentPrevious = false;
            WorkshopConfig.UseScriptPacks = restore;
            string message = "脚本型包的单次授权已结束：UseScriptPacks 恢复为 " + restore;
            Log(message);
            WorkshopConfig.Log(message);
        }

        /// <summary>
        /// Ends the operation, then treats a null result or Success false as a failure. On success
        /// the status names the pack, or "?" when the result has no pack.
        /// </summary>
        private void OnInstalled(WorkshopInstallResult result)
        {
            EndOperation();
            if (result == null)
            {
                OnInstallFailed(null, L("安装没有返回结果。", "Install returned nothing."));
                return;
            }

            if (!result.Success)
            {
                OnInstallFailed(result.Pack, DescribeInstallFailure(result));
                return;
            }

            string title = result.Pack != null ? result.Pack.Name ?? result.Pack.Id : "?";
            SetStatus(L("安装成功：", "Installed: ") + title + L("（", " (") + result.Message
                + L("）已交给插件管理器导入。", ") handed to the addon manager."), error: false);
            Log("安装成功：" + result.Message);
        }

        /// <summary>
        /// Shows the reason in the status line and in a message whose title gets the pack name or
        /// id when a pack is known. The message adds a note on DownloadFailed when the client is
        /// not ready.
        /// </summary>
        private void OnInstallFailed(WorkshopPackInfo pack, string reason)
        {
            EndOperation();
            SetStatus(L("安装失败：", "Install failed: ") + reason, error: true);
            string title = L("安装失败", "Install failed");
            if (pack != null)
            {
                title += "：" + (pack.Name ?? pack.Id);
            }

            ShowMessage(title, reason + "\n\n" + L("已知情况：", "Known cases: ")
                + L("客户端未就绪时状态码是 DownloadFailed，具体原因在 Message 里（未启用 / 缺协程泵 / 可写根未就绪 / 下载目录不安全）。",
                    "when the client is not ready the status is DownloadFailed and the real reason is in Message."));
        }
    }
}
