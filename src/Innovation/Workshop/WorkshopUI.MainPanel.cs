/*
 * Builds and runs the Workshop panel's main screen. EnsureBuilt creates one screen-space overlay
 * canvas under this component and lays out the header, info bar, toolbar, scrolling list and the
 * other sub-panels, then leaves the root hidden. The type, variant and view buttons each keep an
 * integer state field that wraps with modulo, repaint their label and accent colour, and then call
 * ApplyFilterAndPopulate. Background work is bracketed by BeginOperation and EndOperation, which
 * share the busy fields, the cancellation source and the temporarily swapped
 * WorkshopConfig.LogHandler. AwaitTask polls a Task from a coroutine and hands the result or an
 * error string, built by DescribeException, to callbacks.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace Innovation.Workshop
{
    // The game's own Button sits in the global namespace; the UI button is meant here.
    using Button = UnityEngine.UI.Button;
    /// <summary>
    /// Self-built UI for the Workshop: a screen-space overlay canvas holding the panel, its
    /// toolbar with search, sort, tag and filter controls, and the scrolling entry list.
    /// </summary>
    public partial class WorkshopUI : MonoBehaviour
    {
        /// <summary>Flattens a failed install result into one readable multi-line string.</summary>
        private static string DescribeInstallFailure(Core.WorkshopInstallResult result)
        {
            // The text starts with the status in brackets, then the message or a placeholder when
            // the message is null or empty; for example, Status Failed with Message "timeout"
            // gives "[Failed] timeout".
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append('[').Append(result.Status).Append("] ");
            builder.Append(string.IsNullOrEmpty(result.Message) ? "（无说明）" : result.Message);

            // Each attempted URL is paired with the error at the same index. If Errors is shorter,
            // the extra URLs get null and are skipped, so only URLs with a non-empty error get a
            // line. With 3 URLs and errors ["a", ""], only the first URL appears.
            for (int i = 0; i < result.AttemptedUrls.Count; i++)
            {
                string error = i < result.Errors.Count ? result.Errors[i] : null;
                if (string.IsNullOrEmpty(error))
                {
                    continue;
                }

                builder.Append("\n· ").Append(result.AttemptedUrls[i]).Append(" → ").Append(error);
            }

            // The file line is added only when a path was set, so failures that never reached disk
            // end after the URL lines.
            if (!string.IsNullOrEmpty(result.FilePath))
            {
                builder.Append("\n").Append(L("落盘路径：", "File: ")).Append(result.FilePath);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Puts the panel into its busy state: a status line and the cancel button are shown,
        /// the client's log lines are captured, and a fresh cancellation token is created.
        /// </summary>
        private void BeginOperation(string label)
        {
            // m_busyStartedAt uses unscaled time, so elapsed time keeps counting even when
            // Time.timeScale is zero or changed.
            m_busy = true;
            m_busyLabel = label;
            m_busyStartedAt = Time.unscaledTime;
            // Clearing the last captured line keeps a message from an earlier operation from being
            // shown for this one.
            m_lastClientLog = null;
            // Any previous operation's source is cancelled and dropped before the new one is
            // stored, so only the latest operation's token is held in m_cancellation.
            CancelPending();
            m_cancellation = new CancellationTokenSource();

            // The guard saves the original handler only once. Without it, a second BeginOperation
            // before EndOperation would store CaptureClientLog as the "previous" handler, and the
            // original would be lost on restore.
            if (!m_logCaptureInstalled)
            {
                m_previousLogHandler = WorkshopConfig.LogHandler;
                WorkshopConfig.LogHandler = CaptureClientLog;
                m_logCaptureInstalled = true;
            }

            SetStatus(label, false);
            SetCancelVisible(true);
        }

        private void EndOperation()
        {
            // EndOperation does not touch m_cancellation; the source stays until the next
            // BeginOperation or CancelPending call cancels it.
            m_busy = false;
            m_busyLabel = null;
            RestoreLogHandler();
            // The static progress hook on WorkshopClient is cleared along with the progress bar,
            // so later installs do not report into this finished operation.
            WorkshopClient.InstallProgress = null;
            SetProgressVisible(false);
            SetCancelVisible(false);
        }

        /// <summary>Remembers the client's most recent log line.</summary>
        private void CaptureClientLog(string message)
        {
            // Null or empty messages are ignored, so the last meaningful line is kept.
            if (!string.IsNullOrEmpty(message))
            {
                m_lastClientLog = message;
            }
        }

        private void RestoreLogHandler()
        {
            // Restoring happens only while the capture is installed. Calling this twice, or
            // without a BeginOperation, leaves the config handler unchanged instead of setting it
            // to null.
            if (m_logCaptureInstalled)
            {
                WorkshopConfig.LogHandler = m_previousLogHandler;
                m_previousLogHandler = null;
                m_logCaptureInstalled = false;
            }
        }

        /// <summary>Cancels anything the UI started that has not yet resolved. Safe to call twice.</summary>
        private void CancelPending()
        {
            // The field is read into a local and nulled before Cancel runs, so a second call
            // returns early and the field is cleared even if Cancel throws.
            CancellationTokenSource source = m_cancellation;
            m_cancellation = null;
            if (source == null)
            {
                return;
            }

            // Cancel can throw, for example ObjectDisposedException on a disposed source or
            // AggregateException from a registered callback. Any exception is swallowed so
            // cancelling never breaks the caller.
            try
            {
                source.Cancel();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits for a task on a Unity coroutine, so the success and failure callbacks run on
        /// the main thread.
        /// </summary>
        private IEnumerator AwaitTask<T>(Task<T> task, Action<T> onSuccess, Action<string> onFailure)
        {
            // The coroutine yields one frame per check while the task runs, so onSuccess and
            // onFailure are invoked from the coroutine on Unity's main thread. A null task skips
            // the wait and is reported below.
            while (task != null && !task.IsCompleted)
            {
                yield return null;
            }

            if (task == null)
            {
                onFailure(L("内部错误：任务为空。", "Internal error: null task."));
                yield break;
            }

            // A cancelled task is reported with its own message before the fault check, because
            // reading Result on it would throw instead.
            if (task.IsCanceled)
            {
                onFailure(L("操作已取消。", "Cancelled."));
                yield break;
            }

            if (task.IsFaulted)
            {
                onFailure(DescribeException(task.Exception));
                yield break;
            }

            // Reading Result is wrapped too, so any exception there also reaches onFailure.
            // onSuccess is called outside the try, so an exception thrown by the success callback
            // is not reported as a failure.
            T result;
            try
            {
                result = task.Result;
            }
            catch (Exception exception)
            {
                onFailure(DescribeException(exception));
                yield break;
            }

            onSuccess(result);
        }

        private static string DescribeException(Exception exception)
        {
            if (exception == null)
            {
                return L("未知错误", "Unknown error");
            }

            // Faulted tasks wrap their error in an AggregateException. GetBaseException digs out
            // the innermost one, so a task that threw IOException("disk full") is described as
            // "IOException: disk full" rather than by the wrapper.
            AggregateException aggregate = exception as AggregateException;
            if (aggregate != null)
            {
                Exception inner = aggregate.GetBaseException();
                if (inner != null)
                {
                    exception = inner;
                }
            }

            // Only the short type name and message are returned; stack traces are not included.
            return exception.GetType().Name + ": " + exception.Message;
        }

        private void EnsureBuilt()
        {
            // A non-null m_root means the UI already exists, so repeated calls do nothing. The
            // font is loaded once and kept.
            if (m_root != null)
            {
                return;
            }

            if (m_font == null)
            {
                m_font = LoadFont();
            }

            EnsureEventSystem();
            // The rounded sprite must exist before the Build calls below, because the panel,
            // header and other images use it as a sliced sprite.
            m_rounded = MakeRoundedSprite();

            // The canvas is parented to this component's transform without keeping world position,
            // so it lives and is destroyed with this object.
            GameObject canvasObject = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(base.transform, false);

            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // MaxSortingOrder makes this overlay canvas draw above overlay canvases with a lower
            // sorting order.
            canvas.sortingOrder = MaxSortingOrder;

            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            // Scaling is fully matched to height against 1080. A 3840x2160 screen gets scale 2,
            // and a 2560x1080 screen stays at scale 1 with extra width left over.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;
            scaler.referencePixelsPerUnit = 100f;

            m_root = NewUI("WorkshopRoot", canvasObject.transform);
            Stretch(m_root.GetComponent<RectTransform>());
            // The translucent full-screen image also receives raycasts, so clicks outside the
            // panel hit it rather than UI elements underneath.
            Image dimmer = m_root.AddComponent<Image>();
            dimmer.color = new Color(0f, 0f, 0f, 0.45f);
            dimmer.raycastTarget = true;

            // The panel is centred on the root with a fixed PanelWidth by PanelHeight size. Other
            // sections anchor to its edges.
            GameObject panel = NewUI("Panel", m_root.transform);
            RectTransform panelRect = panel.GetComponent<RectTransform>();
            panelRect.anchorMin = new Vector2(0.5f, 0.5f);
            panelRect.anchorMax = new Vector2(0.5f, 0.5f);
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            panelRect.anchoredPosition = Vector2.zero;

            Image panelImage = panel.AddComponent<Image>();
            panelImage.sprite = m_rounded;
            panelImage.type = Image.Type.Sliced;
            panelImage.color = PanelColor;
            panelImage.raycastTarget = true;

            // In Unity UI, later siblings draw above earlier ones. Anything these later calls add
            // under the panel draws over the list and footer.
            BuildHeader(panel.transform);
            BuildInfoBar(panel.transform);
            BuildToolbar(panel.transform);
            BuildList(panel.transform);
            BuildFooter(panel.transform);
            BuildConfirm();
            BuildMessage();
            BuildInputDialog();
            BuildDetail(panel.transform);
            BuildPublish(panel.transform);
            BuildManaged(panel.transform);
            BuildProfile(panel.transform);
            BuildEdit(panel.transform);

            // The UI is built hidden; nothing shows until m_root is activated.
            m_root.SetActive(false);
        }

        // ----- layout -----

        private void BuildHeader(Transform parent)
        {
            // With the top-stretch anchors and a top pivot, a zero anchored position puts the
            // header flush with the panel's top edge at full width.
            GameObject header = NewUI("Header", parent);
            RectTransform headerRect = header.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.sizeDelta = new Vector2(0f, HeaderHeight);
            headerRect.anchoredPosition = Vector2.zero;

            Image headerImage = header.AddComponent<Image>();
            headerImage.sprite = m_rounded;
            headerImage.type = Image.Type.Sliced;
            headerImage.color = HeaderColor;

            TMP_Text title = NewText("Title", header.transform, 24f, TextAlignmentOptions.MidlineLeft);
            title.text = L("创意工坊", "Workshop");
            title.color = TextColor;
            RectTransform titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 0f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            // The right inset of 110 leaves room for the 96-wide close button placed 10 from the
            // right edge, since 96 + 10 = 106.
            titleRect.offsetMin = new Vector2(20f, 0f);
            titleRect.offsetMax = new Vector2(-110f, 0f);

            Button close = NewButton("Close", header.transform, L("关闭", "CLOSE"));
            RectTransform closeRect = close.GetComponent<RectTransform>();
            // The close button is anchored and pivoted at the right middle, so its -10 x offset
            // keeps it 10 units inside the header's right edge.
            closeRect.anchorMin = new Vector2(1f, 0.5f);
            closeRect.anchorMax = new Vector2(1f, 0.5f);
            closeRect.pivot = new Vector2(1f, 0.5f);
            closeRect.sizeDelta = new Vector2(96f, 40f);
            closeRect.anchoredPosition = new Vector2(-10f, 0f);

            Image closeImage = close.GetComponent<Image>();
            if (closeImage != null)
            {
                closeImage.color = CloseColor;
            }

            close.onClick.AddListener(Close);
        }

        private void BuildInfoBar(Transform parent)
        {
            // The info bar is offset down by HeaderHeight, so it sits directly under the header.
            GameObject infoBar = NewUI("InfoBar", parent);
            RectTransform infoRect = infoBar.GetComponent<RectTransform>();
            infoRect.anchorMin = new Vector2(0f, 1f);
            infoRect.anchorMax = new Vector2(1f, 1f);
            infoRect.pivot = new Vector2(0.5f, 1f);
            infoRect.sizeDelta = new Vector2(0f, InfoBarHeight);
            infoRect.anchoredPosition = new Vector2(0f, -HeaderHeight);

            m_sourceText = NewText("Source", infoBar.transform, 15f, TextAlignmentOptions.MidlineLeft);
            m_sourceText.color = DimTextColor;
            // Long source text is cut with an ellipsis instead of wrapping past the bar's height.
            m_sourceText.overflowMode = TextOverflowModes.Ellipsis;
            RectTransform sourceRect = m_sourceText.rectTransform;
            sourceRect.anchorMin = new Vector2(0f, 0f);
            sourceRect.anchorMax = new Vector2(1f, 1f);
            sourceRect.offsetMin = new Vector2(20f, 0f);
            sourceRect.offsetMax = new Vector2(-20f, 0f);
        }

        private void BuildToolbar(Transform parent)
        {
            GameObject toolbar = NewUI("Toolbar", parent);
            RectTransform toolbarRect = toolbar.GetComponent<RectTransform>();
            toolbarRect.anchorMin = new Vector2(0f, 1f);
            toolbarRect.anchorMax = new Vector2(1f, 1f);
            toolbarRect.pivot = new Vector2(0.5f, 1f);
            toolbarRect.sizeDelta = new Vector2(0f, 128f);
            // The toolbar sits below the header and info bar and holds three rows around its
            // centre: buttons at +ToolbarHalfRow, search at 0, and filters at -ToolbarHalfRow.
            toolbarRect.anchoredPosition = new Vector2(0f, -HeaderHeight - InfoBarHeight);

            // Top row: refresh, publish, manage and profile buttons, with the count on the right.
            Button refresh = NewButton("Refresh", toolbar.transform, L("刷新索引", "REFRESH"));
            // Top-row buttons leave 10-unit gaps. Refresh spans 14–164, publish 174–348, manage
            // 358–528 and profile 538–688.
            RectTransform refreshRect = refresh.GetComponent<RectTransform>();
            refreshRect.anchorMin = new Vector2(0f, 0.5f);
            refreshRect.anchorMax = new Vector2(0f, 0.5f);
            refreshRect.pivot = new Vector2(0f, 0.5f);
            refreshRect.sizeDelta = new Vector2(150f, PublishHeaderHeight);
            refreshRect.anchoredPosition = new Vector2(14f, ToolbarHalfRow);
            refresh.onClick.AddListener(RefreshIndex);

            Button publish = NewButton("Publish", toolbar.transform, L("投稿/导出", "PUBLISH"));
            RectTransform publishRect = publish.GetComponent<RectTransform>();
            publishRect.anchorMin = new Vector2(0f, 0.5f);
            publishRect.anchorMax = new Vector2(0f, 0.5f);
            publishRect.pivot = new Vector2(0f, 0.5f);
            publishRect.sizeDelta = new Vector2(174f, PublishHeaderHeight);
            publishRect.anchoredPosition = new Vector2(174f, ToolbarHalfRow);
            Image publishImage = publish.GetComponent<Image>();
            if (publishImage != null)
            {
                publishImage.color = AccentColor;
            }

            publish.onClick.AddListener(OpenPublish);

            Button managed = NewButton("Managed", toolbar.transform, L("管理已装内容", "MANAGE"));
            RectTransform managedRect = managed.GetComponent<RectTransform>();
            managedRect.anchorMin = new Vector2(0f, 0.5f);
            managedRect.anchorMax = new Vector2(0f, 0.5f);
            managedRect.pivot = new Vector2(0f, 0.5f);
            managedRect.sizeDelta = new Vector2(170f, PublishHeaderHeight);
            managedRect.anchoredPosition = new Vector2(358f, ToolbarHalfRow);
            managed.onClick.AddListener(OpenManaged);

            Button profile = NewButton("Profile", toolbar.transform, L("我的资料", "MY PROFILE"));
            RectTransform profileRect = profile.GetComponent<RectTransform>();
            profileRect.anchorMin = new Vector2(0f, 0.5f);
            profileRect.anchorMax = new Vector2(0f, 0.5f);
            profileRect.pivot = new Vector2(0f, 0.5f);
            profileRect.sizeDelta = new Vector2(150f, PublishHeaderHeight);
            profileRect.anchoredPosition = new Vector2(538f, ToolbarHalfRow);
            profile.onClick.AddListener(OpenProfile);

            // The count text's anchors span from the middle to the top, so it fills the upper half
            // at the right, 300 wide and 14 in from the edge.
            m_countText = NewText("Count", toolbar.transform, 16f, TextAlignmentOptions.MidlineRight);
            m_countText.color = DimTextColor;
            RectTransform countRect = m_countText.rectTransform;
            countRect.anchorMin = new Vector2(1f, 0.5f);
            countRect.anchorMax = new Vector2(1f, 1f);
            countRect.pivot = new Vector2(1f, 0.5f);
            countRect.sizeDelta = new Vector2(300f, 0f);
            countRect.anchoredPosition = new Vector2(-14f, 0f);
            m_countText.text = L("尚未加载索引", "index not loaded yet");

            BuildSearchRow(toolbar.transform);
            BuildFilterRow(toolbar.transform);
        }

        private void BuildSearchRow(Transform bar)
        {
            // Search row spans: search field 14–610, sort 618–816 and tag 824–1034, with 8-unit
            // gaps.
            m_searchField = NewInput("Search", bar, L("搜索：名称 / 作者 / ID，或 devId、组件码数字", "search: name / author / id, or a devId / component code"), false);
            RectTransform searchRect = m_searchField.GetComponent<RectTransform>();
            searchRect.anchorMin = new Vector2(0f, 0.5f);
            searchRect.anchorMax = new Vector2(0f, 0.5f);
            searchRect.pivot = new Vector2(0f, 0.5f);
            searchRect.sizeDelta = new Vector2(596f, 34f);
            searchRect.anchoredPosition = new Vector2(14f, 0f);
            // Submitting clears m_queryPending and applies the filter at once.
            m_searchField.onSubmit.AddListener(_ =>
            {
                m_queryPending = false;
                ApplyFilterAndPopulate();
            });

            Button sort = NewButton("Sort", bar, L("排序：默认", "SORT: default"));
            RectTransform sortRect = sort.GetComponent<RectTransform>();
            sortRect.anchorMin = new Vector2(0f, 0.5f);
            sortRect.anchorMax = new Vector2(0f, 0.5f);
            sortRect.pivot = new Vector2(0f, 0.5f);
            sortRect.sizeDelta = new Vector2(198f, 34f);
            sortRect.anchoredPosition = new Vector2(618f, 0f);
            sort.onClick.AddListener(CycleSortMode);
            // The button's child text is kept so the Refresh…Label methods can rewrite it. Those
            // calls replace the initial caption right away.
            m_sortLabel = sort.GetComponentInChildren<TMP_Text>();
            if (m_sortLabel != null)
            {
                m_sortLabel.overflowMode = TextOverflowModes.Ellipsis;
            }

            RefreshSortButtonLabel();

            Button tag = NewButton("Tag", bar, L("标签：全部", "TAG: all"));
            RectTransform tagRect = tag.GetComponent<RectTransform>();
            tagRect.anchorMin = new Vector2(0f, 0.5f);
            tagRect.anchorMax = new Vector2(0f, 0.5f);
            tagRect.pivot = new Vector2(0f, 0.5f);
            tagRect.sizeDelta = new Vector2(210f, 34f);
            tagRect.anchoredPosition = new Vector2(824f, 0f);
            tag.onClick.AddListener(CycleTag);
            m_tagLabel = tag.GetComponentInChildren<TMP_Text>();
            if (m_tagLabel != null)
            {
                m_tagLabel.overflowMode = TextOverflowModes.Ellipsis;
            }

            RefreshTagButtonLabel();
        }

        private void BuildFilterRow(Transform bar)
        {
            // Filter row spans: type 14–224, variant 232–482 and view 490–720.
            Button typeButton = NewButton("TypeFilter", bar, L("类型：全部", "TYPE: all"));
            RectTransform typeRect = typeButton.GetComponent<RectTransform>();
            typeRect.anchorMin = new Vector2(0f, 0.5f);
            typeRect.anchorMax = new Vector2(0f, 0.5f);
            typeRect.pivot = new Vector2(0f, 0.5f);
            typeRect.sizeDelta = new Vector2(210f, 32f);
            typeRect.anchoredPosition = new Vector2(14f, -ToolbarHalfRow);
            typeButton.onClick.AddListener(CycleTypeFilter);
            // The background image is kept so SetFilterActive can tint the button when its filter
            // is not "all".
            m_typeButtonBg = typeButton.GetComponent<Image>();
            m_typeLabel = typeButton.GetComponentInChildren<TMP_Text>();
            if (m_typeLabel != null)
            {
                m_typeLabel.overflowMode = TextOverflowModes.Ellipsis;
            }

            RefreshTypeButtonLabel();

            Button bpButton = NewButton("BpFilter", bar, L("版本：全部版本", "VARIANT: all"));
            RectTransform bpRect = bpButton.GetComponent<RectTransform>();
            bpRect.anchorMin = new Vector2(0f, 0.5f);
            bpRect.anchorMax = new Vector2(0f, 0.5f);
            bpRect.pivot = new Vector2(0f, 0.5f);
            bpRect.sizeDelta = new Vector2(250f, 32f);
            bpRect.anchoredPosition = new Vector2(232f, -ToolbarHalfRow);
            bpButton.onClick.AddListener(CycleBpFilter);
            m_bpButtonBg = bpButton.GetComponent<Image>();
            m_bpLabel = bpButton.GetComponentInChildren<TMP_Text>();
            if (m_bpLabel != null)
            {
                m_bpLabel.overflowMode = TextOverflowModes.Ellipsis;
            }

            RefreshBpButtonLabel();

            Button viewButton = NewButton("ViewFilter", bar, L("视图：全部内容", "VIEW: all"));
            RectTransform viewRect = viewButton.GetComponent<RectTransform>();
            viewRect.anchorMin = new Vector2(0f, 0.5f);
            viewRect.anchorMax = new Vector2(0f, 0.5f);
            viewRect.pivot = new Vector2(0f, 0.5f);
            viewRect.sizeDelta = new Vector2(230f, 32f);
            viewRect.anchoredPosition = new Vector2(490f, -ToolbarHalfRow);
            viewButton.onClick.AddListener(CycleViewFilter);
            m_viewButtonBg = viewButton.GetComponent<Image>();
            m_viewLabel = viewButton.GetComponentInChildren<TMP_Text>();
            if (m_viewLabel != null)
            {
                m_viewLabel.overflowMode = TextOverflowModes.Ellipsis;
            }

            RefreshViewButtonLabel();
        }

        private void CycleTypeFilter()
        {
            // The type filter steps 0→1→2→3→0. 0 means all, and 1 to 3 match the labels below.
            m_typeFilter = (m_typeFilter + 1) % 4;
            RefreshTypeButtonLabel();
            ApplyFilterAndPopulate();
        }

        private void RefreshTypeButtonLabel()
        {
            if (m_typeLabel == null)
            {
                return;
            }

            // Cases 1 to 3 pick a specific label, and the default branch covers 0.
            switch (m_typeFilter)
            {
                case 1:
                    m_typeLabel.text = L("类型：存档", "TYPE: saves");
                    break;
                case 2:
                    m_typeLabel.text = L("类型：插件包", "TYPE: addons");
                    break;
                case 3:
                    m_typeLabel.text = L("类型：其他", "TYPE: other");
                    break;
                default:
                    m_typeLabel.text = L("类型：全部", "TYPE: all");
                    break;
            }

            SetFilterActive(m_typeButtonBg, m_typeFilter != 0);
        }

        private void CycleBpFilter()
        {
            // 0 = all variants; 1..n index into WorkshopBpVariant.All.
            m_bpFilter = (m_bpFilter + 1) % (Core.WorkshopBpVariant.All.Length + 1);
            // With this range, filter value k above 0 maps to WorkshopBpVariant.All[k-1]. After
            // the last variant, the modulo wraps back to 0 (all).
            RefreshBpButtonLabel();
            ApplyFilterAndPopulate();
        }

        private void RefreshBpButtonLabel()
        {
            if (m_bpLabel == null)
            {
                return;
            }

            if (m_bpFilter == 0)
            {
                m_bpLabel.text = L("版本：全部版本", "VARIANT: all");
                SetFilterActive(m_bpButtonBg, false);
                return;
            }

            // Subtracting one turns the filter value into an array index. If All held four codes,
            // value 4 shows the label for All[3], and the next click returns to 0.
            m_bpLabel.text = L("版本：", "VARIANT: ") + BpVariantShortLabel(Core.WorkshopBpVariant.All[m_bpFilter - 1]);
            SetFilterActive(m_bpButtonBg, true);
        }

        private void CycleViewFilter()
        {
            // The view filter steps 0→1→2→0: all, my uploads, my downloads.
            m_viewFilter = (m_viewFilter + 1) % 3;
            RefreshViewButtonLabel();
            ApplyFilterAndPopulate();
        }

        private void RefreshViewButtonLabel()
        {
            if (m_viewLabel == null)
            {
                return;
            }

            switch (m_viewFilter)
            {
                case 1:
                    m_viewLabel.text = L("视图：我的上传", "VIEW: my uploads");
                    break;
                case 2:
                    m_viewLabel.text = L("视图：我的下载", "VIEW: my downloads");
                    break;
                default:
                    m_viewLabel.text = L("视图：全部内容", "VIEW: all");
                    break;
            }

            SetFilterActive(m_viewButtonBg, m_viewFilter != 0);
        }

        private static void SetFilterActive(Image background, bool active)
        {
            if (background != null)
            {
                // An active filter gets the accent colour and an inactive one the normal button
                // colour. A missing image is ignored.
                background.color = active ? AccentColor : ButtonColor;
            }
        }

        private static string BpVariantShortLabel(string code)
        {
            // The code is normalized first, so only the four recognized codes get names. Anything
            // else, including unknown codes, shows as unlabeled.
            switch (Core.WorkshopBpVariant.Normalize(code))
            {
                case "bple":
                    return L("原版", "BPLE");
                case "bpss":
                    return L("星海", "BPSS");
                case "bprc":
                    return L("RC版", "BPRC");
                case "bpir":
                    return L("塔菲", "BPIR");
                default:
                    return L("未标注", "unlabeled");
            }
        }

        private static string BpVariantFullLabel(string code)
        {
            // Uses the same code mapping as the short label, with longer wording and the same
            // unlabeled fallback.
            switch (Core.WorkshopBpVariant.Normalize(code))
            {
                case "bple":
                    return L("新创原版 BPLE", "BPLE (vanilla)");
                case "bpss":
                    return L("星海版 BPSS", "BPSS");
                case "bprc":
                    return L("RC 版 BPRC", "BPRC");
                case "bpir":
                    return L("塔菲版 BPIR", "BPIR");
                default:
                    return L("未标注", "unlabeled");
            }
        }

        private void BuildList(Transform parent)
        {
            float listTop = 224f;

            GameObject viewport = NewUI("Viewport", parent);
            RectTransform viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = new Vector2(0f, 0f);
            viewportRect.anchorMax = new Vector2(1f, 1f);
            // The viewport stretches over the panel with 14-unit side margins. It leaves 112 at
            // the bottom and listTop + 4 = 228 below the panel's top edge.
            viewportRect.offsetMin = new Vector2(14f, 112f);
            viewportRect.offsetMax = new Vector2(-14f, -listTop - 4f);

            Image viewportImage = viewport.AddComponent<Image>();
            viewportImage.color = ViewportColor;
            viewportImage.raycastTarget = true;
            // RectMask2D clips rows scrolled outside the viewport's rectangle.
            viewport.AddComponent<RectMask2D>();

            GameObject content = NewUI("Content", viewport.transform);
            m_content = content.GetComponent<RectTransform>();
            // Content is anchored to the top and stretched across, with a top pivot, so it grows
            // downward as rows are added.
            m_content.anchorMin = new Vector2(0f, 1f);
            m_content.anchorMax = new Vector2(1f, 1f);
            m_content.pivot = new Vector2(0.5f, 1f);
            m_content.offsetMin = Vector2.zero;
            m_content.offsetMax = Vector2.zero;

            // The layout group sizes rows to the content width and their own preferred height. The
            // ContentSizeFitter then sets the content's height to the total, which gives the
            // ScrollRect its scroll range.
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = RowSpacing;
            layout.padding = new RectOffset(6, 6, 6, 6);
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            m_scroll = viewport.AddComponent<ScrollRect>();
            m_scroll.content = m_content;
            m_scroll.viewport = viewportRect;
            m_scroll.horizontal = false;
            m_scroll.vertical = true;
            // Clamped movement stops scrolling at the ends. Scrolling is vertical only, and each
            // wheel step moves 30 units.
            m_scroll.movementType = ScrollRect.MovementType.Clamped;
            m_scroll.scrollSensitivity = 30f;
        }
    }
}
