/*
 * Holds the WorkshopUI colour palette, a reusable modal text-input dialog, and per-instance state
 * for browsing, thumbnails, publishing and editing. BuildInputDialog creates the dialog hidden
 * under m_root. ShowInputDialog fills it in and stores one callback, and AcceptInputDialog or
 * HideInputDialog close it, so at most one callback is pending at a time. StartMetaCompletion runs
 * WorkshopClient.CompletePackMetaAsync on the current index. It repopulates the list only if
 * entries were updated and the index was not replaced meanwhile, and m_metaCompletionBusy prevents
 * overlapping runs.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Innovation;
using Innovation.Workshop;
using ShellFileDialogs;
using Innovation.Workshop.Core;
using Innovation.Workshop.Meta;
using Innovation.Workshop.Publishing;
using Innovation.Workshop.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Innovation.Workshop
{
    public partial class WorkshopUI : MonoBehaviour
    {
        /// <summary>
        /// Fixed colours shared by the UI builders; Color is a struct, so components receive copies
        /// and existing UI keeps its colour.
        /// </summary>
        static readonly Color PanelColor = new Color(0.13f, 0.15f, 0.19f, 0.99f);
        static readonly Color HeaderColor = new Color(0.17f, 0.20f, 0.25f, 1f);
        static readonly Color ViewportColor = new Color(0f, 0f, 0f, 0.18f);
        static readonly Color RowNormalColor = new Color(0.18f, 0.21f, 0.27f, 1f);
        static readonly Color RowScriptColor = new Color(0.30f, 0.17f, 0.17f, 1f);
        static readonly Color RowSimulationColor = new Color(0.29f, 0.25f, 0.15f, 1f);
        static readonly Color RowCleanColor = new Color(0.15f, 0.26f, 0.20f, 1f);
        static readonly Color ButtonColor = new Color(0.28f, 0.33f, 0.42f, 1f);
        static readonly Color AccentColor = new Color(0.36f, 0.62f, 0.98f, 1f);
        static readonly Color CloseColor = new Color(0.78f, 0.34f, 0.30f, 1f);
        static readonly Color TextColor = new Color(0.92f, 0.94f, 0.97f, 1f);
        static readonly Color DimTextColor = new Color(0.72f, 0.76f, 0.84f, 1f);
        static readonly Color TagColor = new Color(0.98f, 0.80f, 0.45f, 1f);
        static readonly Color ErrorColor = new Color(0.93f, 0.47f, 0.42f, 1f);
        static readonly Color InputColor = new Color(0.09f, 0.11f, 0.14f, 1f);
        static readonly Color SelectedColor = new Color(0.22f, 0.42f, 0.66f, 1f);
        static readonly Color WarnColor = new Color(0.98f, 0.82f, 0.45f, 1f);

        // 通用输入弹框
        void BuildInputDialog()
        {
            // Requires m_root and m_rounded to exist already. The full-screen overlay is a raycast
            // target, so clicks on the UI beneath it are blocked while the dialog is shown.
            m_inputRoot = NewUI("InputDialog", m_root.transform);
            Stretch(m_inputRoot.GetComponent<RectTransform>());
            var overlay = m_inputRoot.AddComponent<Image>();
            overlay.color = new Color(0f, 0f, 0f, 0.55f);
            overlay.raycastTarget = true;

            var box = NewUI("Box", m_inputRoot.transform);
            var boxRect = box.GetComponent<RectTransform>();
            boxRect.anchorMin = new Vector2(0.5f, 0.5f);
            boxRect.anchorMax = new Vector2(0.5f, 0.5f);
            boxRect.pivot = new Vector2(0.5f, 0.5f);
            // A fixed 720×260 box anchored and pivoted at the centre of the overlay.
            boxRect.sizeDelta = new Vector2(720, 260);
            boxRect.anchoredPosition = Vector2.zero;
            var boxImage = box.AddComponent<Image>();
            boxImage.sprite = m_rounded;
            boxImage.type = Image.Type.Sliced;
            boxImage.color = PanelColor;
            boxImage.raycastTarget = true;

            m_inputTitle = NewText("Title", box.transform, 20, TextAlignmentOptions.Left);
            m_inputTitle.color = TextColor;
            var titleRect = m_inputTitle.rectTransform;
            titleRect.anchorMin = new Vector2(0, 1);
            titleRect.anchorMax = new Vector2(1, 1);
            titleRect.pivot = new Vector2(0.5f, 1);
            // With stretched horizontal anchors, a width delta of -48 leaves a 24-pixel margin on
            // each side; the title sits 12 pixels below the box top.
            titleRect.sizeDelta = new Vector2(-48, PublishFormRowHeight);
            titleRect.anchoredPosition = new Vector2(0, -12);

            m_inputField = NewInput("Input", box.transform, string.Empty, false);
            var inputRect = m_inputField.GetComponent<RectTransform>();
            inputRect.anchorMin = new Vector2(0, 1);
            inputRect.anchorMax = new Vector2(1, 1);
            inputRect.pivot = new Vector2(0.5f, 1);
            inputRect.sizeDelta = new Vector2(-48, 40);

            // Placed 70 pixels below the box top, under the title row.
            inputRect.anchoredPosition = new Vector2(0, -70);
            // Pressing Enter in the field and clicking OK both go through AcceptInputDialog.
            m_inputField.onSubmit.AddListener(delegate { AcceptInputDialog(); });

            var okButton = NewButton("Ok", box.transform, L("确定", "OK"));
            var okRect = okButton.GetComponent<RectTransform>();
            okRect.anchorMin = new Vector2(1, 0);
            okRect.anchorMax = new Vector2(1, 0);
            okRect.pivot = new Vector2(1, 0);
            okRect.sizeDelta = new Vector2(PublishLabelWidth, PublishToolbarHeight);
            // Anchored to the bottom-right corner, 24 pixels in from the right edge and 18 up from
            // the bottom.
            okRect.anchoredPosition = new Vector2(-24, 18);
            var okImage = okButton.GetComponent<Image>();
            if (okImage != null)
            {
                okImage.color = AccentColor;
            }

            okButton.onClick.AddListener(delegate { AcceptInputDialog(); });

            var cancelButton = NewButton("Cancel", box.transform, L("取消", "CANCEL"));
            var cancelRect = cancelButton.GetComponent<RectTransform>();
            cancelRect.anchorMin = new Vector2(1, 0);
            cancelRect.anchorMax = new Vector2(1, 0);
            cancelRect.pivot = new Vector2(1, 0);
            cancelRect.sizeDelta = new Vector2(130, PublishToolbarHeight);
            // Sits to the left of OK on the same baseline; it closes the dialog without invoking
            // the callback.
            cancelRect.anchoredPosition = new Vector2(-194, 18);
            cancelButton.onClick.AddListener(delegate { HideInputDialog(); });

            // The dialog starts hidden until ShowInputDialog activates it.
            m_inputRoot.SetActive(false);
        }

        /// <summary>
        /// 弹出通用输入框；<paramref name="onOk"/> 在确认时以输入的文字调用。
        /// </summary>
        void ShowInputDialog(string title, string placeholder, string initial, System.Action<string> onOk)
        {
            // Does nothing if BuildInputDialog has not yet created the dialog.
            if (m_inputRoot == null)
            {
                return;
            }

            // Overwrites any earlier callback, so only the latest caller is notified.
            m_inputAction = onOk;
            if (m_inputTitle != null)
            {
                m_inputTitle.text = title;
            }

            if (m_inputField != null)
            {
                // A null initial value shows as an empty field.
                m_inputField.text = initial ?? string.Empty;
                m_inputField.placeholder.GetComponent<TMP_Text>().text = placeholder;
            }

            m_inputRoot.SetActive(true);
        }

        void AcceptInputDialog()
        {
            // The callback and text are captured before HideInputDialog clears m_inputAction;
            // reversing the order would lose the callback. The callback runs after the dialog is
            // hidden, so it can open the dialog again.
            var action = m_inputAction;
            var text = InputText(m_inputField);
            HideInputDialog();
            if (action != null)
            {
                action(text);
            }
        }

        void HideInputDialog()
        {
            // Clearing the callback means a later accept without a fresh Show invokes nothing.
            m_inputAction = null;
            if (m_inputRoot != null)
            {
                m_inputRoot.SetActive(false);
            }
        }

        void StartMetaCompletion()
        {
            // Skipped while a run is in progress, before an index exists, or before the client is
            // initialised.
            if (m_metaCompletionBusy || m_index == null || !WorkshopClient.IsInitialized)
            {
                return;
            }

            // The snapshot is compared by reference on completion; if m_index was replaced in the
            // meantime, the stale result does not trigger a repopulate.
            var snapshot = m_index;
            m_metaCompletionBusy = true;
            var task = WorkshopClient.CompletePackMetaAsync(snapshot, CancellationToken.None);
            // Both the success and failure delegates reset the busy flag; a failure is only logged
            // and leaves the list as it is.
            StartCoroutine(AwaitTask(
                task,
                delegate (int updated)
                {
                    m_metaCompletionBusy = false;
                    if (updated > 0 && ReferenceEquals(m_index, snapshot))
                    {
                        ApplyFilterAndPopulate();
                    }
                },
                delegate (string reason)
                {
                    m_metaCompletionBusy = false;
                    Log("pack.json 补齐失败（不影响浏览）：" + reason);
                }));
        }

        /// <summary>
        /// Browsing state; installed ids are compared with ordinal, case-sensitive matching.
        /// </summary>
        string m_activeTag = string.Empty;
        List<WorkshopPackInfo> m_allPacks = new List<WorkshopPackInfo>();
        List<string> m_knownTags = new List<string>();
        string m_pendingQuery = string.Empty;
        Dictionary<string, string> m_installedById = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Each texture dictionary is paired with a list holding its keys; thumbnails additionally
        /// track waiting images, the key each image wants, and keys currently loading.
        /// </summary>
        readonly Dictionary<string, Texture2D> m_textureCache = new Dictionary<string, Texture2D>();
        readonly List<string> m_detailOrder = new List<string>();

        readonly Dictionary<string, Texture2D> m_thumbCache = new Dictionary<string, Texture2D>();
        readonly List<string> m_thumbOrder = new List<string>();
        readonly List<Texture2D> m_thumbPendingDestroy = new List<Texture2D>();
        readonly Dictionary<string, List<RawImage>> m_thumbWaiters = new Dictionary<string, List<RawImage>>(StringComparer.Ordinal);
        readonly Dictionary<RawImage, string> m_thumbWanted = new Dictionary<RawImage, string>();
        readonly HashSet<string> m_textureLoading = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// View references for one pack row in the list, together with the pack it currently shows.
        /// </summary>
        class Row
        {
            public GameObject Root;
            public TMP_Text Title;
            public TMP_Text Tags;
            public TMP_Text Meta;
            public Image Background;
            public RawImage Thumb;
            public TMP_Text Hint;
            public WorkshopPackInfo Pack;
        }

        /// <summary>
        /// Active rows and spare rows are kept in separate lists.
        /// </summary>
        readonly List<Row> m_rows = new List<Row>();
        readonly List<Row> m_rowSpare = new List<Row>();
        string m_gameVersion = string.Empty;

        string m_versionTypeCode = string.Empty;

        /// <summary>
        /// View references for one managed publish item and its background.
        /// </summary>
        class ManagedRow
        {
            public GameObject Root;
            public Image Background;
            public PublishItem Item;
        }

        readonly List<PublishRow> m_publishRows = new List<PublishRow>();

        /// <summary>
        /// Publishing and editing inputs use an empty string, not null, to mean "not set".
        /// </summary>
        string m_publishCoverPath = string.Empty;
        string m_publishAvatarPath = string.Empty;
        string m_publishPendingAvatarSha = string.Empty;
        string m_publishPendingUnpublishId = string.Empty;
        string m_publishPendingUnpublishVersion = string.Empty;
        string m_publishPendingToken = string.Empty;
        readonly List<ManagedRow> m_managedRows = new List<ManagedRow>();
        string m_editCoverPath = string.Empty;
    }
}
