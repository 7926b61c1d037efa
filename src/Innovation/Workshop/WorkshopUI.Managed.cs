/*
 * Builds and runs the page that lists installed packages and uninstalls them: a hidden panel with
 * a header and back button, a toolbar with a rescan button and count text, a scrolling list of
 * package rows, and a bottom bar holding a level-name input and a status line. BuildManaged must
 * run first, because it creates the root that the four sub-builders parent to, and they fill the
 * fields that the row, status and busy code read later. Each row's uninstall button opens a
 * confirmation in AskUninstall, and both of its choices call PerformUninstall, which differ only
 * in whether the contraption save is also deleted. PerformUninstall deletes the package file,
 * unloads the package through INAddonManager, and deletes the save only if asked. It reports every
 * step's text in the status line and a message box, then rescans. A busy flag set by
 * BeginManagedWork and cleared by EndManagedWork makes AskUninstall refuse to start another
 * operation while one is running.
 */
using System;
using System.IO;
using System.Text;
using Innovation.Workshop.Publishing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Innovation.Workshop
{
    // The game's own Button sits in the global namespace; the UI button is meant here.
    using Button = UnityEngine.UI.Button;
    // 「管理已装内容」页：列出 Addons/ 里已安装的插件包并卸载。
    //
    // 卸载要做两件事：删文件 + 调游戏自己的
    // INAddonManager.PackageManager.UnloadPackage(packageId) 把包从内存里卸掉，
    // 否则删了文件还能继续用。
    //
    // 装置存档不会跟着卸载删掉：它是玩家的存档数据，删了就拿不回来了，
    // 所以确认框里它是第二个独立按钮。
    public partial class WorkshopUI
    {
        // 构建「管理已装内容」页的根节点（默认隐藏）。
        private void BuildManaged(Transform parent)
        {
            // m_managedRoot has to be assigned before the four sub-builders below, since each one
            // parents its objects to it.
            m_managedRoot = NewUI("Managed", parent);
            RectTransform rt = m_managedRoot.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(0, FooterHeight);          // 底部让页内自己的动作栏
            rt.offsetMax = new Vector2(0f, -HeaderHeight);                 // 顶部让出页签栏

            // With raycastTarget on, the full-size background catches pointer events, so clicks do
            // not pass through to whatever lies behind the page.
            Image bg = m_managedRoot.AddComponent<Image>();
            bg.sprite = m_rounded;
            bg.type = Image.Type.Sliced;
            bg.color = PanelColor;
            bg.raycastTarget = true;

            // Later siblings draw over earlier ones, so where the list viewport or bottom bar
            // overlaps the header or toolbar, they render on top.
            BuildManagedHeader();
            BuildManagedToolbar();
            BuildManagedList();
            BuildManagedBottom();

            // The page starts hidden; it is only built here.
            m_managedRoot.SetActive(false);
        }

        private void BuildManagedHeader()
        {
            // The header is a band of PublishHeaderHeight stretched across the top edge, pinned
            // there by its top pivot.
            GameObject header = NewUI("ManagedHeader", m_managedRoot.transform);
            RectTransform hrt = header.GetComponent<RectTransform>();
            hrt.anchorMin = new Vector2(0, 1);
            hrt.anchorMax = new Vector2(1, 1);
            hrt.pivot = new Vector2(0.5f, 1);
            hrt.sizeDelta = new Vector2(0, PublishHeaderHeight);
            hrt.anchoredPosition = Vector2.zero;

            Image bg = header.AddComponent<Image>();
            bg.sprite = m_rounded;
            bg.type = Image.Type.Sliced;
            bg.color = HeaderColor;

            TMP_Text title = NewText("Title", header.transform, 20f, TextAlignmentOptions.Left);
            title.text = L("管理已装内容", "MANAGE INSTALLED CONTENT");
            title.color = TextColor;
            RectTransform trt = title.rectTransform;
            trt.anchorMin = new Vector2(0, 0);
            trt.anchorMax = new Vector2(1, 1);
            trt.offsetMin = new Vector2(18f, 0f);
            // The -124 right inset keeps the title clear of the back button anchored at the right
            // edge.
            trt.offsetMax = new Vector2(-124f, 0f);

            Button back = NewButton("Back", header.transform, L("返回", "BACK"));
            RectTransform brt = back.GetComponent<RectTransform>();
            brt.anchorMin = new Vector2(1, 0.5f);
            brt.anchorMax = new Vector2(1, 0.5f);
            brt.pivot = new Vector2(1, 0.5f);
            brt.sizeDelta = new Vector2(FooterHeight, InfoBarHeight);
            brt.anchoredPosition = new Vector2(-10f, 0f);
            back.onClick.AddListener(CloseManaged);
        }

        // 工具栏：重新扫描 + 计数。
        private void BuildManagedToolbar()
        {
            GameObject bar = NewUI("ManagedToolbar", m_managedRoot.transform);
            RectTransform rt = bar.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            rt.sizeDelta = new Vector2(0, PublishHeaderHeight);
            // The toolbar has the same height as the header and is shifted down by exactly that
            // height, so the two bands stack with no gap.
            rt.anchoredPosition = new Vector2(0f, -PublishHeaderHeight);

            m_managedRescanButton = NewButton("Rescan", bar.transform, L("重新扫描", "RESCAN"));
            RectTransform rrt = m_managedRescanButton.GetComponent<RectTransform>();
            rrt.anchorMin = new Vector2(0, 0.5f);
            rrt.anchorMax = new Vector2(0, 0.5f);
            rrt.pivot = new Vector2(0, 0.5f);
            rrt.sizeDelta = new Vector2(140f, 34f);
            rrt.anchoredPosition = new Vector2(14f, 0f);
            // BeginManagedWork disables this button while an uninstall is running, and
            // EndManagedWork enables it again.
            m_managedRescanButton.onClick.AddListener(RescanManaged);

            m_managedCountText = NewText("ManagedCount", bar.transform, 15f, TextAlignmentOptions.Right);
            m_managedCountText.color = DimTextColor;
            RectTransform crt = m_managedCountText.rectTransform;
            crt.anchorMin = new Vector2(1, 0);
            crt.anchorMax = new Vector2(1, 1);
            crt.pivot = new Vector2(1, 0.5f);
            // The count text is 420 wide, right-aligned and anchored 14 in from the right edge of
            // the toolbar.
            crt.sizeDelta = new Vector2(420f, 0f);
            crt.anchoredPosition = new Vector2(-14f, 0f);
            m_managedCountText.text = L("尚未扫描", "not scanned yet");
        }

        // 列表区：一个可滚动的行容器。
        private void BuildManagedList()
        {
            // The viewport is inset 12 at both sides and 64 from the bottom, which clears the
            // 58-high bottom bar with a 6 gap. It is inset bodyTop + 2 = 84 from the top.
            float bodyTop = 82f;
            GameObject viewport = NewUI("ManagedViewport", m_managedRoot.transform);
            RectTransform vrt = viewport.GetComponent<RectTransform>();
            vrt.anchorMin = new Vector2(0, 0);
            vrt.anchorMax = new Vector2(1, 1);
            vrt.offsetMin = new Vector2(12f, 64f);
            vrt.offsetMax = new Vector2(-12f, -bodyTop - 2f);

            Image vbg = viewport.AddComponent<Image>();
            vbg.color = ViewportColor;
            vbg.raycastTarget = true;
            // RectMask2D clips rows that have scrolled outside the viewport.
            viewport.AddComponent<RectMask2D>();

            GameObject content = NewUI("ManagedContent", viewport.transform);
            m_managedContent = content.GetComponent<RectTransform>();
            // The content is anchored to the top with a top pivot, so growing taller extends it
            // downward from the viewport's top edge.
            m_managedContent.anchorMin = new Vector2(0, 1);
            m_managedContent.anchorMax = new Vector2(1, 1);
            m_managedContent.pivot = new Vector2(0.5f, 1);
            m_managedContent.offsetMin = Vector2.zero;
            m_managedContent.offsetMax = Vector2.zero;

            VerticalLayoutGroup vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(8, 8, 8, 8);

            // The fitter sets the content height to the layout's preferred height. Without it the
            // height stays at zero and the ScrollRect has nothing to scroll.
            ContentSizeFitter csf = content.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // The hint is the first child of the content, so it sits above the item container and
            // scrolls along with the rows.
            TMP_Text hint = NewText("ManagedHint", m_managedContent, 15f, TextAlignmentOptions.TopLeft);
            hint.enableWordWrapping = true;
            hint.overflowMode = TextOverflowModes.Overflow;
            hint.color = DimTextColor;
            hint.text = L(
                "这些是 Addons/ 里的插件包。卸载 = 删文件 + 从内存卸掉；装置存档默认保留，要一起删得在确认框里点「也删装置存档」（关卡名在下面填，默认是包 ID）。",
                "These are the packages in Addons/. Uninstall = delete the file + unload from memory; the contraption save is kept by default — use 'ALSO DELETE SAVE' in the confirmation to remove it (the level name is below, defaulting to the package id).");
            LayoutElement hintLe = hint.gameObject.AddComponent<LayoutElement>();
            hintLe.minHeight = 40f;

            // CreateManagedRow parents rows to this container, which has its own layout group and
            // sits below the hint.
            m_managedListRoot = NewUI("ManagedItems", m_managedContent);
            VerticalLayoutGroup ilg = m_managedListRoot.AddComponent<VerticalLayoutGroup>();
            ilg.childControlHeight = true;
            ilg.childControlWidth = true;
            ilg.childForceExpandHeight = false;
            ilg.childForceExpandWidth = true;
            ilg.spacing = 4f;

            // The empty-list warning is created as a child of the same container that holds the
            // rows.
            m_managedEmptyText = NewText("Empty", m_managedListRoot.transform, 15f, TextAlignmentOptions.TopLeft);
            m_managedEmptyText.enableWordWrapping = true;
            m_managedEmptyText.color = WarnColor;
            m_managedEmptyText.text = L("Addons/ 里没有已安装的包。", "No installed packages found in Addons/.");
            LayoutElement ele = m_managedEmptyText.gameObject.AddComponent<LayoutElement>();
            ele.minHeight = 26f;

            // Scrolling is vertical only, and Clamped stops the content from being dragged past
            // its ends. One wheel step moves InfoBarHeight units.
            m_managedScroll = viewport.AddComponent<ScrollRect>();
            m_managedScroll.content = m_managedContent;
            m_managedScroll.viewport = vrt;
            m_managedScroll.horizontal = false;
            m_managedScroll.vertical = true;
            m_managedScroll.movementType = ScrollRect.MovementType.Clamped;
            m_managedScroll.scrollSensitivity = InfoBarHeight;
        }

        // 底部动作栏：装置存档关卡名输入框 + 状态栏。
        private void BuildManagedBottom()
        {
            GameObject bottom = NewUI("ManagedBottom", m_managedRoot.transform);
            RectTransform rt = bottom.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 0);
            rt.anchorMax = new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, 0);
            // The bar is 58 high and pinned to the bottom. Its caption starts at x 14, the input
            // spans x 168 to 428, and the status text starts at x 440.
            rt.sizeDelta = new Vector2(0, 58f);
            rt.anchoredPosition = Vector2.zero;

            TMP_Text cap = NewText("LevelCaption", bottom.transform, 15f, TextAlignmentOptions.MidlineLeft);
            cap.color = DimTextColor;
            cap.text = L("装置存档关卡名", "Contraption level");
            RectTransform crt = cap.rectTransform;
            crt.anchorMin = new Vector2(0, 0);
            crt.anchorMax = new Vector2(0, 1);
            crt.pivot = new Vector2(0, 0.5f);
            crt.sizeDelta = new Vector2(PublishLabelWidth, 0f);
            crt.anchoredPosition = new Vector2(14f, 0f);

            m_managedLevelName = NewInput(
                "ManagedLevel",
                bottom.transform,
                L("默认 = 包 ID", "default = package id"),
                false);
            RectTransform mrt = m_managedLevelName.GetComponent<RectTransform>();
            mrt.anchorMin = new Vector2(0, 0.5f);
            mrt.anchorMax = new Vector2(0, 0.5f);
            mrt.pivot = new Vector2(0, 0.5f);
            mrt.sizeDelta = new Vector2(260f, 34f);
            mrt.anchoredPosition = new Vector2(168f, 0f);

            m_managedStatusText = NewText("ManagedStatus", bottom.transform, 14f, TextAlignmentOptions.MidlineLeft);
            m_managedStatusText.enableWordWrapping = true;
            m_managedStatusText.color = DimTextColor;
            RectTransform srt = m_managedStatusText.rectTransform;
            srt.anchorMin = new Vector2(0, 0);
            srt.anchorMax = new Vector2(1, 1);
            // The status text starts at x 440, just past the input, which ends at 168 + 260 = 428.
            srt.offsetMin = new Vector2(440f, 6f);
            srt.offsetMax = new Vector2(-14f, -6f);
            m_managedStatusText.text = L("点「卸载」会先确认；装置存档默认保留。", "UNINSTALL asks first; the contraption save is kept by default.");
        }

        // ── 列表 ──────────────────────────────────────────────────────

        // 一行：包名 / 版本 / ID / 大小 / 备注 / 卸载按钮。
        private ManagedRow CreateManagedRow(PublishItem item)
        {
            // ManagedRow keeps the item, the row's root object and its background Image together.
            ManagedRow row = new ManagedRow { Item = item };

            GameObject go = NewUI("ManagedItem", m_managedListRoot.transform);
            LayoutElement le = go.AddComponent<LayoutElement>();
            // Min and preferred height are both PublishRowHeight, so the layout group gives every
            // row the same fixed height.
            le.minHeight = PublishRowHeight;
            le.preferredHeight = PublishRowHeight;

            Image bg = go.AddComponent<Image>();
            bg.sprite = m_rounded;
            bg.type = Image.Type.Sliced;
            bg.color = RowNormalColor;
            bg.raycastTarget = true;
            row.Background = bg;
            row.Root = go;

            TMP_Text title = NewText("Title", go.transform, 18f, TextAlignmentOptions.Left);
            title.color = TextColor;
            // The title falls back to Id when Name is empty, and shows "?" for an empty version.
            // For example, Name "", Id "abc", Version "1.2" gives "abc  v1.2".
            title.text = (string.IsNullOrEmpty(item.Name) ? item.Id : item.Name)
                   + "  v" + (string.IsNullOrEmpty(item.Version) ? "?" : item.Version);
            PlaceRowLine(title.rectTransform, -58f, -144f, -6f, 24f);

            TMP_Text meta = NewText("Meta", go.transform, 14f, TextAlignmentOptions.Left);
            meta.color = DimTextColor;
            meta.overflowMode = TextOverflowModes.Ellipsis;
            // The meta line shows "?" for a null Id, then the size through FormatSize. The note is
            // appended only when non-empty, as in "abc · <size>" or "abc · <size> · note".
            meta.text = (item.Id ?? "?") + " · " + FormatSize(item.Size) + (string.IsNullOrEmpty(item.Note) ? string.Empty : " · " + item.Note);
            PlaceRowLine(meta.rectTransform, -58f, -144f, -32f, 22f);

            Button uninstall = NewButton("Uninstall", go.transform, L("卸载", "UNINSTALL"));
            RectTransform brt = uninstall.GetComponent<RectTransform>();
            brt.anchorMin = new Vector2(1, 0.5f);
            brt.anchorMax = new Vector2(1, 0.5f);
            brt.pivot = new Vector2(1, 0.5f);
            brt.sizeDelta = new Vector2(110f, 32f);
            brt.anchoredPosition = new Vector2(-10f, 0f);
            Image ubg = uninstall.GetComponent<Image>();
            // The button may have no Image, so the recolor is guarded.
            if (ubg != null) ubg.color = CloseColor;
            // The lambda captures this row's item, so each button uninstalls its own package.
            uninstall.onClick.AddListener(() => AskUninstall(item));

            return row;
        }

        // ── 卸载 ──────────────────────────────────────────────────────

        // 弹确认框，说清「删文件 + 内存卸载」，并区分存档默认保留。
        private void AskUninstall(PublishItem item)
        {
            if (item == null) return;
            // Refuses to open a second confirmation while m_managedBusy is set and reports that in
            // the status line.
            if (m_managedBusy)
            {
                SetManagedStatus(L("上一次操作还没结束，请等它结束。", "The previous operation is still running."));
                return;
            }

            // 关卡名为空时用包 ID。
            string levelName = InputText(m_managedLevelName);
            // The name is read now and captured by both confirm callbacks, so editing the input
            // after the dialog opens has no effect. It falls back to item.Id, and to an empty
            // string if Id is null.
            if (string.IsNullOrEmpty(levelName)) levelName = item.Id ?? string.Empty;

            // SafePath wraps the directory lookup. An empty result makes the text below omit the
            // save location.
            string saveTarget = SafePath(() => Innovation.Workshop.Unity.WorkshopContraptionInstaller.ResolveContraptionDirectory());
            StringBuilder body = new StringBuilder();
            body.Append(L("包：", "Package: "))
                .Append(string.IsNullOrEmpty(item.Name) ? item.Id : item.Name)
                .Append("（").Append(item.Id).Append(" v").Append(item.Version).Append("）\n\n");
            body.Append(L("会做两件事：\n", "Two things happen:\n"));
            // This line of text only describes the file path. The deletion itself is done by
            // DeleteInstalledPackage.
            body.Append(L("1) 删除文件 ", "1) delete the file ")).Append("Addons/").Append(item.Id).Append(".zip\n");
            body.Append(L("2) 从内存卸载（否则删了文件还能继续用）\n\n", "2) unload it from memory (otherwise it keeps working after the file is gone)\n\n"));
            body.Append(L("装置存档默认保留：它是你的存档数据，删了不可恢复。\n",
                "The contraption save is KEPT by default: it is your save data and cannot be recovered once deleted.\n"));
            body.Append(L("若点「也删装置存档」，将删除关卡 ", "The 'ALSO DELETE SAVE' button deletes level "))
                .Append(levelName).Append(L(" 的存档（含 .bak）", " (including .bak)"));
            // Only the last path segment of the save directory is shown, through Path.GetFileName.
            body.Append(string.IsNullOrEmpty(saveTarget) ? L("。\n", ".\n") : L("，位于 ", ", under ") + Path.GetFileName(saveTarget) + L("。\n", ".\n"));
            body.Append(L("⚠ 这一步不可恢复。", "⚠ This step cannot be undone."));

            // The first action keeps the save and the second deletes it. Both pass the same
            // levelName.
            ShowConfirm(
                L("卸载 ", "Uninstall ") + (string.IsNullOrEmpty(item.Name) ? item.Id : item.Name) + L("？", "?"),
                body.ToString(),
                L("卸载（保留存档）", "UNINSTALL (keep save)"),
                L("也删装置存档", "ALSO DELETE SAVE"),
                true,
                () => PerformUninstall(item, levelName, false),
                () => PerformUninstall(item, levelName, true));
        }

        // 按结果执行卸载，把每一步的结果都写进提示框，一目了然。
        private void PerformUninstall(PublishItem item, string levelName, bool deleteSave)
        {
            if (item == null) return;

            // Sets the busy flag and disables rescan until EndManagedWork runs below.
            BeginManagedWork(L("正在卸载…", "Uninstalling..."));
            StringBuilder log = new StringBuilder();
            log.Append(L("包：", "Package: "))
               .Append(string.IsNullOrEmpty(item.Name) ? item.Id : item.Name)
               .Append("（").Append(item.Id).Append(" v").Append(item.Version).Append("）\n\n");

            // ① 删文件
            string fileResult = SafeCall(() => Innovation.Workshop.Unity.WorkshopContraptionInstaller.DeleteInstalledPackage(item.Id));
            // SafeCall turns an exception or empty result into a report line, so a failed delete
            // does not stop the remaining steps.
            log.Append("· ").Append(fileResult).Append('\n');

            // ② 从内存卸载
            string memResult = UnloadPackageFromMemory(item.Id);
            // The unload runs whatever the file step returned. UnloadPackageFromMemory catches its
            // own exceptions.
            log.Append("· ").Append(memResult).Append('\n');

            // ③ 装置存档，默认不动
            if (deleteSave)
            {
                // The save is touched only on the "also delete save" choice. Otherwise the report
                // just notes that it was kept.
                string saveResult = SafeCall(() => Innovation.Workshop.Unity.WorkshopContraptionInstaller.DeleteContraptionSave(levelName));
                log.Append("· ").Append(saveResult).Append('\n');
            }
            else
            {
                log.Append("· ").Append(L("装置存档已保留（默认）：", "Contraption save kept (default): ")).Append(levelName).Append('\n');
            }
            // Busy is cleared before reporting, so the rescan button is already enabled when
            // RescanManaged runs at the end.
            EndManagedWork();

            // TrimEnd drops the newline left after the last step line.
            string report = log.ToString().TrimEnd();
            SetManagedStatus(report);
            SetStatus(L("卸载完成：", "Uninstall finished: ") + (string.IsNullOrEmpty(item.Name) ? item.Id : item.Name), false);
            ShowMessage(L("卸载结果", "Uninstall result"), report);
            Log("卸载 " + item.Id + "：deleteSave=" + deleteSave + "，levelName=" + levelName);

            RescanManaged();
        }

        // 调游戏自己的 INAddonManager.PackageManager.UnloadPackage，把包从内存里摘掉；
        // 只删文件的话，包会一直留在内存里继续可用。
        private static string UnloadPackageFromMemory(string id)
        {
            // Every outcome returns a report string instead of throwing. A null manager or package
            // manager skips the unload and says so.
            try
            {
                INAddonManager manager = INAddonManager.Instance;
                if (manager == null)
                    return L("已删文件；内存卸载跳过（INAddonManager 还没就绪），重启游戏后彻底生效",
                        "file deleted; in-memory unload skipped (INAddonManager not ready) — restart the game to finish");

                INAddonManager.AddonPackageManager packageManager = manager.PackageManager;
                if (packageManager == null)
                    return L("已删文件；内存卸载跳过（PackageManager 尚未初始化），重启游戏后彻底生效",
                        "file deleted; in-memory unload skipped (PackageManager not initialised) — restart the game to finish");

                packageManager.UnloadPackage(id);
                return L("已从内存卸载（INAddonManager.UnloadPackage）", "unloaded from memory (INAddonManager.UnloadPackage)");
            }
            catch (Exception e)
            {
                return L("已删文件；内存卸载失败（重启游戏后彻底生效）：", "file deleted; in-memory unload failed (restart to finish): ") + e.Message;
            }
        }

        /// <summary>
        /// A null or empty result becomes a placeholder text, and an exception becomes "call
        /// failed:" plus its message, so callers always get a printable line.
        /// </summary>
        private static string SafeCall(Func<string> action)
        {
            try
            {
                string result = action();
                return string.IsNullOrEmpty(result) ? L("（没有返回说明）", "(no result text)") : result;
            }
            catch (Exception e)
            {
                return L("调用失败：", "call failed: ") + e.Message;
            }
        }

        // ── 忙碌状态 ──────────────────────────────────────────────────

        private void BeginManagedWork(string label)
        {
            m_managedBusy = true;
            m_managedBusyLabel = label;
            // Unscaled time keeps counting even when Time.timeScale is 0.
            m_managedBusyStartedAt = Time.unscaledTime;
            if (m_managedRescanButton != null) m_managedRescanButton.interactable = false;
            SetManagedStatus(label);
            SetStatus(label, false);
        }

        private void EndManagedWork()
        {
            m_managedBusy = false;
            // Only the flag and the label are reset. The start time keeps its last value.
            m_managedBusyLabel = null;
            if (m_managedRescanButton != null) m_managedRescanButton.interactable = true;
        }

        private void SetManagedStatus(string text)
        {
            // The null check lets this be called before BuildManagedBottom has created the status
            // text.
            if (m_managedStatusText == null) return;
            m_managedStatusText.text = text;
            // The color is reset to dim on every call, whatever color was set before.
            m_managedStatusText.color = DimTextColor;
        }

        /// <summary>
        /// Clears busy first so the page accepts new operations, then reports the reason in the
        /// page status and in the general status, flagged as an error.
        /// </summary>
        private void OnManagedWorkFailed(string reason)
        {
            EndManagedWork();
            SetManagedStatus(L("操作失败：", "Failed: ") + reason);
            SetStatus(L("管理已装内容失败：", "Manage installed content failed: ") + reason, true);
            Log("管理已装内容失败：" + reason);
        }
    }
}
