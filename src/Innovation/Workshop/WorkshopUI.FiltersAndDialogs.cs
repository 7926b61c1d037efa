using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Innovation.Workshop.Core;
using Innovation.Workshop.Identity;
using Innovation.Workshop.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Innovation.Workshop
{
    using Button = UnityEngine.UI.Button;

    public partial class WorkshopUI : MonoBehaviour
    {
        // 工具栏上标签按钮能轮换到的标签数（出现最多的在前）。
        private const int KnownTagLimit = 12;

        // ----- 列表：收包、筛选、排序、出行 -----

        /// <summary>换上新的包列表：记下全部包与常见标签，重扫本机已装，再按当前条件出列表。</summary>
        private void Populate(List<WorkshopPackInfo> list)
        {
            // The incoming list is copied, and null becomes an empty list, so later filtering
            // never has to check for null.
            m_allPacks = list != null ? new List<WorkshopPackInfo>(list) : new List<WorkshopPackInfo>();
            m_knownTags = WorkshopQuery.CollectTags(m_allPacks, KnownTagLimit);
            // A tag that no longer occurs would filter everything away, so the tag filter falls
            // back to "all".
            if (!string.IsNullOrEmpty(m_activeTag) && !m_knownTags.Contains(m_activeTag))
            {
                m_activeTag = string.Empty;
            }
            RefreshTagButtonLabel();
            // Installed packs must be rescanned before filtering, because the "installed" view
            // filter reads m_installedById.
            RefreshInstalledPacks();
            ApplyFilterAndPopulate();
        }

        /// <summary>
        /// 搜索词 + 标签 + 排序交给 <see cref="WorkshopQuery.Apply"/>，再套类型、版本、视图三个按钮的筛选，
        /// 最后按结果重出列表与计数。
        /// </summary>
        private void ApplyFilterAndPopulate()
        {
            string query = m_searchField != null ? m_searchField.text : string.Empty;
            List<WorkshopPackInfo> shown = WorkshopQuery.Apply(m_allPacks, query, m_activeTag, m_sortMode);
            // A pack is kept only if it passes all three button filters, which run after the
            // search, tag and sort step.
            shown.RemoveAll(pack => !PassesTypeFilter(pack) || !PassesBpFilter(pack) || !PassesViewFilter(pack));

            ClearRows();
            for (int i = 0; i < shown.Count; i++)
            {
                Row row = AcquireRow();
                row.Root.SetActive(true);
                // Reused rows keep their old place in the content, so each row is moved to the end
                // to follow the result order.
                row.Root.transform.SetAsLastSibling();
                BindRow(row, shown[i]);
                m_rows.Add(row);
            }

            if (m_countText != null)
            {
                // When no filter removes anything, this shows the total alone, e.g. "12 packs" in
                // English (the English prefix is empty). Otherwise it shows a count such as
                // "showing 3 / 12".
                m_countText.text = shown.Count == m_allPacks.Count
                    ? L("共 ", "") + m_allPacks.Count + L(" 个包", " packs")
                    : L("显示 ", "showing ") + shown.Count + " / " + m_allPacks.Count;
            }
        }

        private bool PassesTypeFilter(WorkshopPackInfo pack)
        {
            // The content type is matched without regard to case, so "Addon" and "ADDON" both
            // count.
            bool addon = string.Equals(pack.ContentType, "addon", StringComparison.OrdinalIgnoreCase);
            // 0 (or any unlisted value) shows all packs, 1 save packs, 2 addons, 3 packs that are
            // neither. A save pack whose type is "addon" passes both 1 and 2 but never 3.
            switch (m_typeFilter)
            {
                case 1:
                    return pack.IsSavePack;
                case 2:
                    return addon;
                case 3:
                    return !pack.IsSavePack && !addon;
                default:
                    return true;
            }
        }

        private bool PassesBpFilter(WorkshopPackInfo pack)
        {
            // 0 means any version. Any other value is a 1-based index into WorkshopBpVariant.All,
            // so it must not exceed that array's length. The pack's version is normalized before
            // the exact, case-sensitive comparison.
            return m_bpFilter == 0
                || string.Equals(WorkshopBpVariant.Normalize(pack.BpVersion), WorkshopBpVariant.All[m_bpFilter - 1], StringComparison.Ordinal);
        }

        private bool PassesViewFilter(WorkshopPackInfo pack)
        {
            switch (m_viewFilter)
            {
                case 1:
                    return IsMinePack(pack);
                case 2:
                    // Any state other than NotInstalled passes, not only an exact installed match.
                    return WorkshopInstallations.Evaluate(pack, m_installedById, out _) != WorkshopInstallState.NotInstalled;
                default:
                    return true;
            }
        }

        /// <summary>我的上传：本机记过它（投稿成功时记下），或包上的开发者 ID 就是我的。</summary>
        private bool IsMinePack(WorkshopPackInfo pack)
        {
            if (pack == null)
            {
                return false;
            }
            // The local record is checked first, so a pack uploaded from this machine counts as
            // mine even if its DevId differs.
            if (WorkshopMineStore.Contains(WorkshopPaths.MinePath, pack.Id))
            {
                return true;
            }
            string dev = WorkshopProfile.DevId;
            // An empty profile ID never matches, so packs with an empty DevId are not claimed when
            // no profile is set.
            return !string.IsNullOrEmpty(dev) && string.Equals(pack.DevId, dev, StringComparison.Ordinal);
        }

        private void CycleSortMode()
        {
            // Wraps from the last mode back to Default.
            int count = Enum.GetValues(typeof(WorkshopSortMode)).Length;
            // Relies on WorkshopSortMode values running from 0 to count-1 with no gaps, since the
            // next mode is found by adding one and taking the remainder.
            m_sortMode = (WorkshopSortMode)(((int)m_sortMode + 1) % count);
            RefreshSortButtonLabel();
            ApplyFilterAndPopulate();
        }

        private void RefreshSortButtonLabel()
        {
            if (m_sortLabel == null)
            {
                return;
            }

            switch (m_sortMode)
            {
                case WorkshopSortMode.NameAscending:
                    m_sortLabel.text = L("排序：名称", "SORT: name");
                    break;
                case WorkshopSortMode.VersionDescending:
                    m_sortLabel.text = L("排序：版本新→旧", "SORT: newest version");
                    break;
                case WorkshopSortMode.SizeDescending:
                    m_sortLabel.text = L("排序：大小大→小", "SORT: largest");
                    break;
                case WorkshopSortMode.UpdatedDescending:
                    m_sortLabel.text = L("排序：最近更新", "SORT: recently updated");
                    break;
                default:
                    m_sortLabel.text = L("排序：默认", "SORT: default");
                    break;
            }
        }

        private void CycleTag()
        {
            // "All" comes first, then each known tag in turn, then back to "all".
            int next = string.IsNullOrEmpty(m_activeTag) ? 0 : m_knownTags.IndexOf(m_activeTag) + 1;
            m_activeTag = next < m_knownTags.Count ? m_knownTags[next] : string.Empty;
            RefreshTagButtonLabel();
            ApplyFilterAndPopulate();
        }

        private void RefreshTagButtonLabel()
        {
            if (m_tagLabel == null)
            {
                return;
            }

            m_tagLabel.text = string.IsNullOrEmpty(m_activeTag)
                ? L("标签：全部", "TAG: all")
                : L("标签：", "TAG: ") + m_activeTag;
        }

        // ----- 底栏：状态、进度、取消 -----

        private void BuildFooter(Transform parent)
        {
            GameObject footer = NewUI("Footer", parent);
            RectTransform footerRect = footer.GetComponent<RectTransform>();
            footerRect.anchorMin = new Vector2(0f, 0f);
            footerRect.anchorMax = new Vector2(1f, 0f);
            footerRect.pivot = new Vector2(0.5f, 0f);
            footerRect.sizeDelta = new Vector2(0f, FooterHeight);
            footerRect.anchoredPosition = Vector2.zero;

            m_statusText = NewText("Status", footer.transform, 15f, TextAlignmentOptions.TopLeft);
            m_statusText.enableWordWrapping = true;
            m_statusText.color = DimTextColor;
            RectTransform statusRect = m_statusText.rectTransform;
            statusRect.anchorMin = new Vector2(0f, 0f);
            statusRect.anchorMax = new Vector2(1f, 1f);
            // The right 150 units are left for the cancel button.
            statusRect.offsetMin = new Vector2(14f, 36f);
            statusRect.offsetMax = new Vector2(-150f, -8f);
            SetStatus(string.Empty);

            m_progressRow = NewUI("Progress", footer.transform);
            RectTransform progressRect = m_progressRow.GetComponent<RectTransform>();
            progressRect.anchorMin = new Vector2(0f, 0f);
            progressRect.anchorMax = new Vector2(1f, 0f);
            progressRect.pivot = new Vector2(0.5f, 0f);
            // The progress row spans 10 to 30 units above the footer's bottom edge, just below the
            // status text, which starts at 36.
            progressRect.offsetMin = new Vector2(14f, 10f);
            progressRect.offsetMax = new Vector2(-150f, 30f);
            Image track = m_progressRow.AddComponent<Image>();
            track.sprite = m_rounded;
            track.type = Image.Type.Sliced;
            track.color = InputColor;

            GameObject fill = NewUI("Fill", m_progressRow.transform);
            RectTransform fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = new Vector2(0f, 0f);
            // The fill's right anchor is set to the progress ratio in RenderProgress, and its
            // offsets are zero, so its width is exactly that fraction of the track.
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;
            m_progressFill = fill.AddComponent<Image>();
            m_progressFill.sprite = m_rounded;
            m_progressFill.type = Image.Type.Sliced;
            m_progressFill.color = AccentColor;

            m_progressText = NewText("ProgressText", m_progressRow.transform, 13f, TextAlignmentOptions.Center);
            m_progressText.color = TextColor;
            Stretch(m_progressText.rectTransform);

            m_cancelButton = NewButton("Cancel", footer.transform, L("取消", "CANCEL"));
            RectTransform cancelRect = m_cancelButton.GetComponent<RectTransform>();
            cancelRect.anchorMin = new Vector2(1f, 0f);
            cancelRect.anchorMax = new Vector2(1f, 0f);
            cancelRect.pivot = new Vector2(1f, 0f);
            cancelRect.sizeDelta = new Vector2(124f, 34f);
            // 124 wide plus a 14 margin is 138, which fits inside the 150 units the status and
            // progress rows leave free.
            cancelRect.anchoredPosition = new Vector2(-14f, 8f);
            Image cancelImage = m_cancelButton.GetComponent<Image>();
            if (cancelImage != null)
            {
                cancelImage.color = CloseColor;
            }
            m_cancelButton.onClick.AddListener(CancelPending);

            SetProgressVisible(false);
            SetCancelVisible(false);
        }

        private void SetProgressVisible(bool visible)
        {
            if (m_progressRow != null)
            {
                m_progressRow.SetActive(visible);
            }
            // Redraws right away so a newly shown bar does not show stale numbers. When the bar is
            // hidden, RenderProgress returns early.
            RenderProgress();
        }

        private void SetCancelVisible(bool visible)
        {
            if (m_cancelButton != null)
            {
                m_cancelButton.gameObject.SetActive(visible);
            }
        }

        /// <summary>把下载回调记下的字节数画到进度条上（主线程每帧调）。</summary>
        private void RenderProgress()
        {
            if (m_progressRow == null || !m_progressRow.activeSelf)
            {
                return;
            }
            // Both counters are written from the download callback, possibly on another thread, so
            // they are read with Interlocked: a plain 64-bit read is not guaranteed atomic
            // everywhere. The two reads can come from different callbacks, so Clamp01 below keeps
            // a received count above total from going past a full bar.
            long received = Interlocked.Read(ref m_installBytes);
            long total = Interlocked.Read(ref m_installTotal);
            // An unknown total (0 or less) shows the bytes alone with an empty bar.
            float ratio = total > 0 ? Mathf.Clamp01((float)received / total) : 0f;
            if (m_progressFill != null)
            {
                m_progressFill.rectTransform.anchorMax = new Vector2(ratio, 1f);
            }
            if (m_progressText != null)
            {
                m_progressText.text = total > 0
                    ? FormatSize(received) + " / " + FormatSize(total) + "  " + (ratio * 100f).ToString("0", CultureInfo.InvariantCulture) + "%"
                    : FormatSize(received);
            }
        }

        /// <summary>下载进度回调：可能在后台线程上来，只记数字，由 <see cref="RenderProgress"/> 去画。</summary>
        private void OnDownloadProgress(long received, long total)
        {
            // The two values are stored one after the other, not as a pair, so a reader may
            // briefly see the new byte count with the old total.
            Interlocked.Exchange(ref m_installBytes, received);
            Interlocked.Exchange(ref m_installTotal, total);
        }

        // ----- 确认框与消息框 -----

        private void BuildConfirm()
        {
            m_confirmRoot = NewDialog("Confirm", 720f, 360f, "Info", 92f, out GameObject box, out m_confirmTitle, out m_confirmInfo);
            m_confirmInfoRect = m_confirmInfo.rectTransform;

            // Password row: sits between the text and the buttons, shown only for password
            // confirmations (ShowConfirmPasswordRow moves the text up to make room).
            m_confirmPasswordRow = NewUI("PasswordRow", box.transform);
            RectTransform rowRect = m_confirmPasswordRow.GetComponent<RectTransform>();
            rowRect.anchorMin = new Vector2(0f, 0f);
            rowRect.anchorMax = new Vector2(1f, 0f);
            rowRect.pivot = new Vector2(0.5f, 0f);
            rowRect.offsetMin = new Vector2(24f, 72f);
            rowRect.offsetMax = new Vector2(-24f, 110f);
            m_confirmPasswordField = NewInput("Password", m_confirmPasswordRow.transform, L("密码", "password"), false);
            m_confirmPasswordField.contentType = TMP_InputField.ContentType.Password;
            RectTransform fieldRect = m_confirmPasswordField.GetComponent<RectTransform>();
            fieldRect.anchorMin = new Vector2(0f, 0f);
            fieldRect.anchorMax = new Vector2(0.5f, 1f);
            fieldRect.offsetMin = Vector2.zero;
            fieldRect.offsetMax = Vector2.zero;
            // Pressing Enter in the password field accepts the dialog, the same as the OK button.
            m_confirmPasswordField.onSubmit.AddListener(delegate { ConfirmAccept(); });
            m_confirmPasswordHint = NewText("Hint", m_confirmPasswordRow.transform, 14f, TextAlignmentOptions.MidlineLeft);
            m_confirmPasswordHint.color = DimTextColor;
            RectTransform hintRect = m_confirmPasswordHint.rectTransform;
            hintRect.anchorMin = new Vector2(0.5f, 0f);
            hintRect.anchorMax = new Vector2(1f, 1f);
            hintRect.offsetMin = new Vector2(12f, 0f);
            hintRect.offsetMax = Vector2.zero;

            // The buttons are right-aligned and 170 units apart: OK at -24, the alternative at
            // -194 and Cancel at -364.
            Button accept = NewDialogButton(box.transform, "Accept", L("确定", "OK"), -24f, AccentColor);
            accept.onClick.AddListener(ConfirmAccept);
            m_confirmAcceptLabel = accept.GetComponentInChildren<TMP_Text>();

            Button alt = NewDialogButton(box.transform, "Alt", string.Empty, -194f, ButtonColor);
            alt.onClick.AddListener(ConfirmAlt);
            m_confirmAltButton = alt.gameObject;
            m_confirmAltLabel = alt.GetComponentInChildren<TMP_Text>();

            Button cancel = NewDialogButton(box.transform, "Cancel", L("取消", "CANCEL"), -364f, ButtonColor);
            cancel.onClick.AddListener(HideConfirm);

            // The dialog starts hidden, and HideConfirm also puts it in its closed state.
            HideConfirm();
        }

        private void BuildMessage()
        {
            m_messageRoot = NewDialog("Message", 760f, 420f, "Body", 72f, out GameObject box, out m_messageTitle, out m_messageBody);

            Button close = NewDialogButton(box.transform, "Close", L("知道了", "OK"), -24f, AccentColor);
            close.onClick.AddListener(HideMessage);

            m_messageRoot.SetActive(false);
        }

        private void ShowMessage(string title, string body)
        {
            if (m_messageRoot == null)
            {
                return;
            }
            m_messageTitle.text = title ?? string.Empty;
            m_messageBody.text = body ?? string.Empty;
            // The message is the top layer: it goes last so it draws over any page or dialog.
            m_messageRoot.transform.SetAsLastSibling();
            m_messageRoot.SetActive(true);
        }

        private void HideMessage()
        {
            if (m_messageRoot != null)
            {
                m_messageRoot.SetActive(false);
            }
        }

        // 弹框：遮罩盖满整个根并接住射线，弹框在时后面什么都点不到；圆角底板居中，里面是标题与正文，
        // 正文的底边离底板 bodyBottom。返回遮罩。
        private GameObject NewDialog(string name, float width, float height, string bodyName, float bodyBottom,
            out GameObject box, out TMP_Text title, out TMP_Text body)
        {
            GameObject root = NewUI(name, m_root.transform);
            Stretch(root.GetComponent<RectTransform>());
            Image overlay = root.AddComponent<Image>();
            // A 55% black overlay that takes raycasts, so nothing behind the dialog can be clicked
            // while it is open.
            overlay.color = new Color(0f, 0f, 0f, 0.55f);
            overlay.raycastTarget = true;

            box = NewUI("Box", root.transform);
            RectTransform boxRect = box.GetComponent<RectTransform>();
            boxRect.anchorMin = new Vector2(0.5f, 0.5f);
            boxRect.anchorMax = new Vector2(0.5f, 0.5f);
            boxRect.pivot = new Vector2(0.5f, 0.5f);
            boxRect.sizeDelta = new Vector2(width, height);
            boxRect.anchoredPosition = Vector2.zero;
            Image boxImage = box.AddComponent<Image>();
            boxImage.sprite = m_rounded;
            boxImage.type = Image.Type.Sliced;
            boxImage.color = PanelColor;
            boxImage.raycastTarget = true;

            title = NewText("Title", box.transform, 21f, TextAlignmentOptions.Left);
            title.color = TextColor;
            RectTransform titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 1f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.pivot = new Vector2(0.5f, 1f);
            // A width of -48 leaves 24 units on each side, matching the body's side margins.
            titleRect.sizeDelta = new Vector2(-48f, PublishFormRowHeight);
            titleRect.anchoredPosition = new Vector2(0f, -12f);

            body = NewText(bodyName, box.transform, 15f, TextAlignmentOptions.TopLeft);
            body.enableWordWrapping = true;
            body.color = DimTextColor;
            RectTransform bodyRect = body.rectTransform;
            bodyRect.anchorMin = new Vector2(0f, 0f);
            bodyRect.anchorMax = new Vector2(1f, 1f);
            bodyRect.offsetMin = new Vector2(24f, bodyBottom);
            // The body's top edge sits 56 units below the box top, under the title, which starts
            // 12 units down.
            bodyRect.offsetMax = new Vector2(-24f, -56f);
            return root;
        }

        // 弹框底部右对齐的一排按钮之一；x 为它右边缘到底板右边的距离（负数）。
        private Button NewDialogButton(Transform parent, string name, string label, float x, Color color)
        {
            Button button = NewButton(name, parent, label);
            RectTransform rect = button.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(1f, 0f);
            rect.sizeDelta = new Vector2(PublishLabelWidth, PublishToolbarHeight);
            rect.anchoredPosition = new Vector2(x, 18f);
            Image image = button.GetComponent<Image>();
            if (image != null)
            {
                image.color = color;
            }
            return button;
        }
    }
}
