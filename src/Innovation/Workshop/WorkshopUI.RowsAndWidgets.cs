/*
 * Builds and fills the pack list rows and the publish page, and holds the small UI helpers both
 * use. A background scan of the addons folder builds an installed-pack index. BindRow then
 * compares each listed pack against that index to pick the badge, hint text and background tint.
 * Rows come from a spare pool that ClearRows refills and AcquireRow drains, so rows are reused
 * across list refreshes rather than rebuilt. The publish page is built hidden once by
 * BuildPublish, and OpenPublish and ClosePublish later show or hide it. The helpers L, SetStatus,
 * Log and SafePath swallow exceptions so the UI keeps working even when language, logging or paths
 * are unavailable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Innovation.UIKit;
using Innovation.Workshop.Core;
using Innovation.Workshop.Identity;
using Innovation.Workshop.Packaging;
using Innovation.Workshop.Publishing;
using Innovation.Workshop.Unity;

namespace Innovation.Workshop
{
    // The game's own Button sits in the global namespace; the UI button is meant here.
    using Button = UnityEngine.UI.Button;
    public partial class WorkshopUI : MonoBehaviour
    {
        /// <summary>
        /// Starts an off-thread scan of installed packs; m_installedScanBusy keeps a second scan
        /// from starting while one is pending, and both result callbacks clear it.
        /// </summary>
        private void RefreshInstalledPacks()
        {
            if (m_installedScanBusy)
            {
                return;
            }
            // SafePath turns a throwing or null path into an empty string, so an unresolved addons
            // folder ends the refresh here before the busy flag is set.
            var addons = SafePath(() => WorkshopPaths.AddonsDirectory);
            if (string.IsNullOrEmpty(addons))
            {
                return;
            }
            m_installedScanBusy = true;
            // The scan runs on the thread pool so the frame does not stall; its result comes back
            // through a coroutine, so the callbacks run on the main thread.
            var task = System.Threading.Tasks.Task.Run(() => PublishPackBuilder.Scan(addons, string.Empty));
            StartCoroutine(AwaitTask(task, OnInstalledPacksScanned, OnInstalledPacksScanFailed));
        }
        /// <summary>
        /// Keeps only packs whose Source is Installed and that have a non-empty Id, then replaces
        /// the whole index. A pack missing its Id cannot be matched, so it never shows as
        /// installed.
        /// </summary>
        private void OnInstalledPacksScanned(List<PublishItem> items)
        {
            m_installedScanBusy = false;
            var installed = new List<InstalledPackInfo>();
            if (items != null)
            {
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item == null)
                    {
                        continue;
                    }
                    if (item.Source != PublishSource.Installed || string.IsNullOrEmpty(item.Id))
                    {
                        continue;
                    }
                    installed.Add(new InstalledPackInfo(item.Id, item.Version));
                }
            }
            // The index is swapped in one assignment, so BindRow sees either the old index or the
            // new one and never a half-built one.
            m_installedById = WorkshopInstallations.IndexById(installed);
            Log("已装内容扫描：" + m_installedById.Count + " 个包（用于「已装 / 可更新」标记）");
            // Rows are rebound only when a list is already loaded; with no packs yet, the new
            // index is first used when the list arrives.
            if (m_allPacks.Count > 0)
            {
                ApplyFilterAndPopulate();
            }
        }
        /// <summary>
        /// On failure the previous index stays in place, so existing badges keep their last known
        /// state and installing still works.
        /// </summary>
        private void OnInstalledPacksScanFailed(string reason)
        {
            m_installedScanBusy = false;
            Log("已装内容扫描失败（不影响安装）：" + reason);
        }
        /// <summary>
        /// Takes the last spare row (LIFO, O(1) removal) and builds a new row only when the pool is
        /// empty. The caller must bind and activate it, because ClearRows left it inactive with a
        /// null Pack.
        /// </summary>
        private Row AcquireRow()
        {
            if (m_rowSpare.Count > 0)
            {
                var last = m_rowSpare.Count - 1;
                var reused = m_rowSpare[last];
                m_rowSpare.RemoveAt(last);
                return reused;
            }

            return BuildRow();
        }
        /// <summary>
        /// The row may have been cleared since the click was queued. In that case Pack is null and
        /// the click does nothing.
        /// </summary>
        private void OnRowInstall(Row row)
        {
            var pack = row == null ? null : row.Pack;
            if (pack == null)
            {
                return;
            }
            // 未入索引的包没有下载地址，装了也是空装。挡掉比让玩家看失败日志靠谱。
            if (pack.NotIndexed)
            {
                SetStatus(L("该内容还没进索引（等 PR 合并 / 索引重建），暂时不能安装。", "This item is not in the index yet (waiting for PR merge / rebuild); it cannot be installed yet."), false);
                return;
            }
            Install(pack);
        }
        /// <summary>
        /// Creates one row: a clickable rounded background, a thumbnail on the left, three stacked
        /// text lines, a right-hand hint and a details button. Both click listeners capture the row
        /// object and read row.Pack only when clicked, so a reused row acts on the pack bound to it
        /// at that moment.
        /// </summary>
        private Row BuildRow()
        {
            var row = new Row();
            var root = NewUI("Pack", m_content);
            var rootLayout = root.AddComponent<LayoutElement>();
            rootLayout.minHeight = RowHeight;
            rootLayout.preferredHeight = RowHeight;
            var background = root.AddComponent<Image>();
            background.sprite = m_rounded;
            background.type = Image.Type.Sliced;
            background.color = RowCleanColor;
            background.raycastTarget = true;
            row.Background = background;
            var rowButton = root.AddComponent<Button>();
            rowButton.targetGraphic = background;
            var rowColors = rowButton.colors;
            rowColors.normalColor = Color.white;
            // Button tints multiply the target graphic's colour. A component above 1 brightens the
            // background on hover, and 0.8 darkens it while pressed.
            rowColors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            rowColors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            rowButton.colors = rowColors;
            // Clicking anywhere on the row installs; the details button below is a separate
            // Button, so its own click is handled there.
            rowButton.onClick.AddListener(() => OnRowInstall(row));

            // 封面：左侧 128x72（16:9），没有就显示底图占位。
            var thumb = NewUI("Thumb", root.transform);
            var thumbRect = thumb.GetComponent<RectTransform>();
            thumbRect.anchorMin = new Vector2(0f, 0.5f);
            thumbRect.anchorMax = new Vector2(0f, 0.5f);
            thumbRect.pivot = new Vector2(0f, 0.5f);
            // Anchored and pivoted at the left middle, so the thumbnail keeps a fixed size and
            // stays 14 px from the left edge at any row width.
            thumbRect.sizeDelta = new Vector2(ThumbWidth, ThumbHeight);
            thumbRect.anchoredPosition = new Vector2(14f, 0f);
            var thumbBg = thumb.AddComponent<Image>();
            thumbBg.sprite = m_rounded;
            thumbBg.type = Image.Type.Sliced;
            thumbBg.color = new Color(1f, 1f, 1f, 0.08f);
            thumbBg.raycastTarget = false;
            var thumbImage = NewUI("ThumbImage", thumb.transform);
            Stretch(thumbImage.GetComponent<RectTransform>());
            var thumbRaw = thumbImage.AddComponent<RawImage>();
            thumbRaw.color = new Color(1f, 1f, 1f, 0.08f);
            thumbRaw.raycastTarget = false;
            thumbRaw.texture = null;
            row.Thumb = thumbRaw;

            // 文字区按像素锚定：左侧让出封面，右侧让出详情按钮与安装提示。
            const float textOffsetX = -49f;
            const float textWidth = -406f;
            row.Title = NewText("Title", root.transform, 20f, TextAlignmentOptions.Left);
            row.Title.color = TextColor;
            // Title spans 8–34 px from the row top, Tags 36–56, Meta 58–80. Each line's top offset
            // is the previous line's top plus its height plus a 2 px gap.
            PlaceRowLine(row.Title.rectTransform, textOffsetX, textWidth, -8f, 26f);

            row.Tags = NewText("Tags", root.transform, 15f, TextAlignmentOptions.Left);
            row.Tags.color = TagColor;
            row.Tags.overflowMode = TextOverflowModes.Ellipsis;
            PlaceRowLine(row.Tags.rectTransform, textOffsetX, textWidth, -36f, 20f);

            row.Meta = NewText("Meta", root.transform, 15f, TextAlignmentOptions.Left);
            row.Meta.color = DimTextColor;
            row.Meta.overflowMode = TextOverflowModes.Ellipsis;
            PlaceRowLine(row.Meta.rectTransform, textOffsetX, textWidth, -58f, 22f);

            var hint = NewText("Hint", root.transform, 16f, TextAlignmentOptions.Right);
            hint.color = DimTextColor;
            row.Hint = hint;
            var hintRect = hint.rectTransform;
            hintRect.anchorMin = new Vector2(1f, 0f);
            hintRect.anchorMax = new Vector2(1f, 1f);
            hintRect.pivot = new Vector2(1f, 0.5f);
            // Anchors spanning the full height with zero height delta make the hint as tall as the
            // row, with a fixed width, right-aligned 14 px from the edge.
            hintRect.sizeDelta = new Vector2(InstallHintWidth, 0f);
            hintRect.anchoredPosition = new Vector2(-14f, 0f);

            // 详情按钮：叠在右侧 hint 左边，行点击仍是安装，详情不会误触发安装。
            var detail = NewButton("Detail", root.transform, L("详情", "DETAILS"));
            var detailRect = detail.GetComponent<RectTransform>();
            detailRect.anchorMin = new Vector2(1f, 0.5f);
            detailRect.anchorMax = new Vector2(1f, 0.5f);
            detailRect.pivot = new Vector2(1f, 0.5f);
            detailRect.sizeDelta = new Vector2(DetailButtonWidth, 34f);
            // Placed 142 px from the right edge, so it sits to the left of the hint area instead
            // of overlapping it.
            detailRect.anchoredPosition = new Vector2(-142f, 0f);
            var detailBg = detail.GetComponent<Image>();
            if (detailBg != null)
            {
                detailBg.color = AccentColor;
            }

            detail.onClick.AddListener(() => OpenDetail(row.Pack));

            row.Root = root;
            return row;
        }
        /// <summary>
        /// Fills a row for one pack. The order matters: row.Pack is set first so the click handlers
        /// act on this pack, and the install state is evaluated once and shared by the badge and
        /// the hint.
        /// </summary>
        private void BindRow(Row row, WorkshopPackInfo pack)
        {
            row.Pack = pack;
            var affects = PackSafety.AffectsSimulation(pack);
            // Script packs take precedence over simulation-affecting ones for the tint, so a pack
            // that is both gets RowScriptColor.
            row.Background.color = pack.RequiresScript
                ? RowScriptColor
                : affects
                    ? RowSimulationColor
                    : RowCleanColor;

            string installedVersion;
            // Evaluate reads m_installedById, so rows bound before the first scan finishes show
            // the not-installed state until OnInstalledPacksScanned rebinds them.
            var state = WorkshopInstallations.Evaluate(pack, m_installedById, out installedVersion);

            // Falls back to the Id when Name is empty and to "?" when Version is null; for example
            // Id "abc" with no name and version "1.2" shows "abc  v1.2".
            row.Title.text = (string.IsNullOrEmpty(pack.Name) ? pack.Id : pack.Name) +
                             "  v" + (pack.Version ?? "?");
            row.Tags.text = (pack.NotIndexed ? L("【待入索引】", "[PENDING] ") : string.Empty) +
                            BuildInstallBadge(state, installedVersion, pack) +
                            BuildTags(pack) +
                            (string.IsNullOrEmpty(pack.BpVersion)
                                ? string.Empty
                                : L(" · 适配 ", " · for ") + BpVariantShortLabel(pack.BpVersion));
            row.Meta.text = (string.IsNullOrEmpty(pack.Author) ? L("未知作者", "unknown author") : pack.Author) +
                            " · " + FormatSize(pack.Size) +
                            (string.IsNullOrEmpty(pack.Summary)
                                ? string.Empty
                                : " · " + pack.Summary);
            // The hint verb follows the same state as the badge: UpdateAvailable gives UPDATE,
            // Installed gives REINSTALL, and any other state gives INSTALL.
            row.Hint.text = state == WorkshopInstallState.UpdateAvailable
                ? L("更新 ▶", "UPDATE ▶")
                : state == WorkshopInstallState.Installed
                    ? L("重装 ▶", "REINSTALL ▶")
                    : L("安装 ▶", "INSTALL ▶");

            if (row.Thumb != null)
            {
                // 复用行时先清掉上一个包的封面图，不显示错内容。
                row.Thumb.texture = null;
                row.Thumb.color = new Color(1f, 1f, 1f, 0.08f);
                // A pack with no cover URL keeps the dim placeholder tint set just above.
                if (!string.IsNullOrEmpty(pack.CoverUrl))
                {
                    LoadRowTexture(pack.CoverUrl, row.Thumb);
                }
            }
        }
        /// <summary>
        /// Returns an empty string for NotInstalled so the tag line starts directly with the risk
        /// tags. For installed 1.0 and listed 1.2 it yields "UPDATE 1.0 → 1.2    ", and the four
        /// trailing spaces separate it from the tags.
        /// </summary>
        private string BuildInstallBadge(WorkshopInstallState state, string installedVersion, WorkshopPackInfo pack)
        {
            if (state == WorkshopInstallState.NotInstalled)
            {
                return string.Empty;
            }
            if (state == WorkshopInstallState.UpdateAvailable)
            {
                return L("可更新 ", "UPDATE ") + (installedVersion ?? "?") + " → " + (pack.Version ?? "?") + "    ";
            }
            return L("已装 v", "INSTALLED v") + (installedVersion ?? "?") + "    ";
        }
        /// <summary>
        /// The line keeps a fixed height and its top edge at topOffset below the row's top. Its
        /// width is the row width plus width (negative values shrink it), shifted by offsetX from
        /// the centre.
        /// </summary>
        private static void PlaceRowLine(RectTransform rect, float offsetX, float width, float topOffset, float height)
        {
            // 用锚点铺左右、用像素定上下。
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(offsetX, topOffset);
        }
        /// <summary>
        /// Joins the risk, multiplayer and applicability tags with " · ". The multiplayer tag is
        /// appended in either branch, so every pack gets at least that tag.
        /// </summary>
        private string BuildTags(WorkshopPackInfo pack)
        {
            var builder = new StringBuilder();
            if (pack.RequiresScript)
            {
                // This is the first tag, so the builder is still empty and no separator is needed
                // before it.
                builder.Append(L("【含脚本·无沙箱】", "[scripts: no sandbox]"));
            }
            if (PackSafety.AffectsSimulation(pack))
            {
                AppendTag(builder, L("影响模拟", "affects simulation"));
            }
            AppendTag(builder, PackSafety.IsUsableInMultiplayer(pack)
                ? L("联机可用", "multiplayer safe")
                : L("联机不可用", "not multiplayer safe"));
            // Only the presence of a description is used here; any non-empty result adds a single
            // "undeclared" tag, not the description text itself.
            if (!string.IsNullOrEmpty(PackSafety.DescribeAssumedDefaults(pack)))
            {
                AppendTag(builder, L("作者未声明(按保守值)", "undeclared (conservative)"));
            }
            // Uses the version cache from RefreshSourceInfo; the reason code from the failed check
            // is passed to Describe to produce readable text.
            if (!PlatformFilter.IsApplicable(pack, m_gameVersion, m_versionTypeCode, out var why))
            {
                AppendTag(builder, L("不适用：", "not applicable: ") + PlatformFilter.Describe(why, pack));
            }
            if (builder.Length == 0)
            {
                builder.Append(L("无风险标记", "no risk flags"));
            }
            return builder.ToString();
        }
        /// <summary>
        /// Adds the separator only between tags, never before the first one.
        /// </summary>
        private static void AppendTag(StringBuilder builder, string tag)
        {
            if (builder.Length > 0)
            {
                builder.Append(" · ");
            }
            builder.Append(tag);
        }
        /// <summary>
        /// Returns every active row to the spare pool. Rows are hidden rather than destroyed, their
        /// pack is dropped so late clicks are ignored, and each thumbnail loses its texture and has
        /// an empty wanted URL recorded in m_thumbWanted.
        /// </summary>
        private void ClearRows()
        {
            for (int i = 0; i < m_rows.Count; i++)
            {
                var row = m_rows[i];
                if (row.Root != null)
                {
                    row.Root.SetActive(false);
                }
                if (row.Thumb != null)
                {
                    row.Thumb.texture = null;
                    m_thumbWanted[row.Thumb] = string.Empty;
                }
                row.Pack = null;
                m_rowSpare.Add(row);
            }
            // The rows list is emptied after the loop so each row is moved to the pool once, then
            // FlushThumbGraveyard runs with all thumbnails already released.
            m_rows.Clear();
            FlushThumbGraveyard();
        }
        /// <summary>
        /// Builds the one-line source status and also refreshes the cached game version used by
        /// BuildTags, so this must run before rows are bound for the applicability tags to be
        /// current.
        /// </summary>
        private void RefreshSourceInfo()
        {
            if (m_sourceText == null)
            {
                return;
            }
            var status = L("工坊：", "Workshop: ") + (WorkshopConfig.EnableWorkshop ? L("已启用", "enabled") : L("未启用", "disabled"));
            status += "   ·   " + L("客户端：", "client: ") + (WorkshopClient.IsInitialized ? L("已装配", "ready") : L("未装配", "not ready"));
            // The download directory is optional in the status; an exception or an empty value
            // just omits that part.
            try
            {
                var downloadDirectory = WorkshopClient.DownloadDirectory;
                if (!string.IsNullOrEmpty(downloadDirectory))
                {
                    status += "   ·   " + L("下载目录：", "downloads: ") + downloadDirectory;
                }
            }
            catch (Exception)
            {
                // 还没装配时忽略，狀态栏保持简洁。
            }

            var plan = WorkshopClient.Plan;
            if (plan != null)
            {
                // The count suffix is a Chinese measure word, so the English text gets an empty
                // suffix.
                status += "   ·   " + L("索引端点：", "index endpoints: ") + plan.IndexEndpoints.Count + L(" 个", string.Empty);
            }
            m_sourceText.text = status;

            // 刷新游戏版本缓存：BuildTags 给不适配的包贴「不适用」标记用。
            try
            {
                // Either value may throw before the client is ready; both are then reset to empty
                // strings so the two stay consistent with each other.
                m_gameVersion = WorkshopClient.CurrentGameVersion;
                m_versionTypeCode = WorkshopClient.CurrentVersionTypeCode;
            }
            catch (Exception)
            {
                m_gameVersion = string.Empty;
                m_versionTypeCode = string.Empty;
            }
        }
        /// <summary>
        /// An empty or null text is replaced by the default tap-to-install hint, so the status line
        /// never goes blank. Errors are also written as a Unity warning and to the log file.
        /// </summary>
        private void SetStatus(string text, bool error = false)
        {
            if (m_statusText == null)
            {
                return;
            }
            if (string.IsNullOrEmpty(text))
            {
                text = L("点一行即安装；含脚本的包会先弹确认。", "Tap a row to install; script packs ask for confirmation first.");
            }
            m_statusText.text = text;
            m_statusText.color = error ? ErrorColor : DimTextColor;
            if (error)
            {
                Debug.LogWarning("[工坊UI] " + text);
                LogToFile(text);
            }
        }
        /// <summary>
        /// Binary units with one decimal and invariant culture, so decimals always use a dot. For
        /// example 1536 gives "1.5 KB" and 5242880 gives "5.0 MB"; 1048575 stays in the KB branch
        /// and rounds to "1024.0 KB". Zero or negative sizes show "unknown size".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes <= 0)
            {
                return L("大小未知", "unknown size");
            }
            if (bytes < 1024)
            {
                return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            }
            if (bytes < 1024 * 1024)
            {
                return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            }
            return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
        /// <summary>
        /// Picks the Chinese text only when the game language is Chinese. If reading the language
        /// throws, English is used, so callers always get a string.
        /// </summary>
        private static string L(string chinese, string english)
        {
            try
            {
                return INUnity.Language == SystemLanguage.Chinese ? chinese : english;
            }
            catch (Exception)
            {
                return english;
            }
        }
        private static void Log(string message)
        {
            Debug.Log("[工坊UI] " + message);
            LogToFile(message);
        }
        /// <summary>
        /// Any exception from the file logger is dropped so logging can never interrupt a UI
        /// action.
        /// </summary>
        private static void LogToFile(string message)
        {
            try
            {
                INLogger.ILog("[工坊UI] ", message, "\n");
            }
            catch (Exception)
            {
                // 记录日志失败？别影响正常界面流程。
            }
        }
        /// <summary>
        /// BPUIKit.EnsureEventSystem returning true is treated as "one was just created", and only
        /// that case is logged.
        /// </summary>
        private void EnsureEventSystem()
        {
            if (!BPUIKit.EnsureEventSystem())
            {
                return;
            }
            Log("场景里没有 EventSystem，已自动补一个，否则面板无法点击。");
        }
        private static TMP_FontAsset LoadFont()
        {
            return BPUIKit.LoadCjkFont();
        }
        /// <summary>
        /// SetParent with worldPositionStays false keeps the new RectTransform's values
        /// parent-relative, so the anchors and offsets set by callers apply as written.
        /// </summary>
        private static GameObject NewUI(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // 指派进 UI 层（若有）。
            var uiLayer = LayerMask.NameToLayer("UI");
            // NameToLayer returns -1 when no "UI" layer is defined; the object then keeps the
            // default layer.
            if (uiLayer >= 0)
            {
                go.layer = uiLayer;
            }
            go.transform.SetParent(parent, false);
            return go;
        }
        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
        /// <summary>
        /// Texts are built non-raycast so clicks pass through to the row or button beneath. They
        /// also use single-line ellipsis so long titles truncate instead of wrapping out of their
        /// fixed-height slots.
        /// </summary>
        private TMP_Text NewText(string name, Transform parent, float size, TextAlignmentOptions align)
        {
            var go = NewUI(name, parent);
            var text = go.AddComponent<TextMeshProUGUI>();
            // Without a loaded font TMP keeps its default font asset, which may not cover CJK
            // glyphs.
            if (m_font != null)
            {
                text.font = m_font;
            }
            text.fontSize = size;
            text.alignment = align;
            text.color = Color.white;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            return text;
        }
        /// <summary>
        /// Creates a rounded button whose label fills the whole button; it uses the same hover and
        /// press tints as the row background.
        /// </summary>
        private Button NewButton(string name, Transform parent, string label)
        {
            var go = NewUI(name, parent);
            var image = go.AddComponent<Image>();
            image.sprite = m_rounded;
            image.type = Image.Type.Sliced;
            image.color = ButtonColor;
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            button.colors = colors;
            var labelText = NewText(name + "Label", go.transform, 18f, TextAlignmentOptions.Center);
            Stretch(labelText.rectTransform);
            labelText.text = label;
            return button;
        }
        private static UnityEngine.Sprite MakeRoundedSprite()
        {
            return BPUIKit.RoundedSprite();
        }

        // ---------------- 投稿 / 导出页 ----------------

        private static string PublishedRoot
        {
            get
            {
                var dataRoot = SafePath(() => WorkshopPaths.DataRoot);
                if (!string.IsNullOrEmpty(dataRoot))
                {
                    return PathSafety.Combine(dataRoot, WorkshopPaths.PublishedFolderName);
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Turns both a thrown exception and a null result into an empty string, so callers only
        /// need one IsNullOrEmpty check.
        /// </summary>
        private static string SafePath(Func<string> getter)
        {
            try
            {
                return getter() ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Shows the publish page. Message and confirm overlays are hidden first so they do not sit
        /// over it. Credentials load before the author field is checked, and the profile name is
        /// filled in only when that field is still empty, so an existing entry is not overwritten.
        /// </summary>
        private void OpenPublish()
        {
            if (m_publishRoot == null)
            {
                return;
            }
            HideMessage();
            HideConfirm();
            m_publishRoot.SetActive(true);
            m_publishOpen = true;
            EnsureCoroutinePumpForPublish();
            LoadPublishCredentials();
            if (m_publishAuthor != null && string.IsNullOrEmpty(InputText(m_publishAuthor)) && !string.IsNullOrEmpty(WorkshopProfile.Name))
            {
                SetInputText(m_publishAuthor, WorkshopProfile.Name);
            }
            RefreshPublishBpLabel();
            WorkshopScreenshot.CleanOldTempFiles();
            SetStatus(L("投稿/导出：选一样内容，填好 ID/名称/版本与下架密码，点「一键上传」即可。令牌已内置，不需要你填。", "Publish: pick an item, fill ID/name/version and the unpublish password, then press UPLOAD. The token is built in."), false);
            // The first opening triggers a scan; later openings reuse the earlier results unless a
            // scan is already running or the user presses RESCAN.
            if (!m_publishScanned && !m_publishBusy)
            {
                RescanPublish();
            }
            Log("打开投稿/导出页");
        }
        private void ClosePublish()
        {
            // Ignores calls when the page was never built or is already hidden, so the close log
            // line is written only for a real close.
            if (m_publishRoot == null || !m_publishRoot.activeSelf)
            {
                return;
            }
            m_publishRoot.SetActive(false);
            m_publishOpen = false;
            Log("关闭投稿/导出页");
        }
        /// <summary>
        /// Builds the page once and leaves it hidden. m_publishRoot is assigned first because every
        /// section builder parents its objects under it.
        /// </summary>
        private void BuildPublish(Transform parent)
        {
            m_publishRoot = NewUI("Publish", parent);
            var rootRect = m_publishRoot.GetComponent<RectTransform>();
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            // Fills the parent but leaves FooterHeight at the bottom and HeaderHeight at the top,
            // so the main header and footer stay visible and usable.
            rootRect.offsetMin = new Vector2(0f, FooterHeight);
            rootRect.offsetMax = new Vector2(0f, -HeaderHeight);
            var bg = m_publishRoot.AddComponent<Image>();
            bg.sprite = m_rounded;
            bg.type = Image.Type.Sliced;
            bg.color = PanelColor;
            // A raycast-enabled background stops clicks from reaching the pack list behind the
            // page.
            bg.raycastTarget = true;

            BuildPublishHeader();
            BuildPublishToolbar();
            BuildPublishList();
            BuildPublishActions();
            BuildPublishContent();
            m_publishRoot.SetActive(false);
        }
        private void BuildPublishHeader()
        {
            var header = NewUI("PublishHeader", m_publishRoot.transform);
            var headerRect = header.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.sizeDelta = new Vector2(0f, PublishHeaderHeight);
            headerRect.anchoredPosition = Vector2.zero;
            var headerBg = header.AddComponent<Image>();
            headerBg.sprite = m_rounded;
            headerBg.type = Image.Type.Sliced;
            headerBg.color = HeaderColor;

            var title = NewText("Title", header.transform, 20f, TextAlignmentOptions.Left);
            title.text = L("投稿 / 导出", "PUBLISH / EXPORT");
            title.color = TextColor;
            var titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 0f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.offsetMin = new Vector2(18f, 0f);
            // The right inset of 124 px leaves room for the back button, which is FooterHeight
            // wide and sits 10 px from the right edge.
            titleRect.offsetMax = new Vector2(-124f, 0f);

            var back = NewButton("Back", header.transform, L("返回", "BACK"));
            var backRect = back.GetComponent<RectTransform>();
            backRect.anchorMin = new Vector2(1f, 0.5f);
            backRect.anchorMax = new Vector2(1f, 0.5f);
            backRect.pivot = new Vector2(1f, 0.5f);
            backRect.sizeDelta = new Vector2(FooterHeight, 30f);
            backRect.anchoredPosition = new Vector2(-10f, 0f);
            back.onClick.AddListener(ClosePublish);
        }
        private void BuildPublishToolbar()
        {
            var toolbar = NewUI("PublishToolbar", m_publishRoot.transform);
            var rect = toolbar.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, PublishHeaderHeight);
            // Moved down by one PublishHeaderHeight so the toolbar sits directly under the page
            // header, which has the same height.
            rect.anchoredPosition = new Vector2(0f, -PublishHeaderHeight);

            m_publishRescanButton = NewButton("Rescan", toolbar.transform, L("重新扫描", "RESCAN"));
            var rescanRect = m_publishRescanButton.GetComponent<RectTransform>();
            rescanRect.anchorMin = new Vector2(0f, 0.5f);
            rescanRect.anchorMax = new Vector2(0f, 0.5f);
            rescanRect.pivot = new Vector2(0f, 0.5f);
            rescanRect.sizeDelta = new Vector2(140f, 34f);
            rescanRect.anchoredPosition = new Vector2(14f, 0f);
            m_publishRescanButton.onClick.AddListener(RescanPublish);

            m_publishCountText = NewText("PublishCount", toolbar.transform, 15f, TextAlignmentOptions.Right);
            m_publishCountText.color = DimTextColor;
            var countRect = m_publishCountText.rectTransform;
            countRect.anchorMin = new Vector2(1f, 0f);
            countRect.anchorMax = new Vector2(1f, 1f);
            countRect.pivot = new Vector2(1f, 0.5f);
            countRect.sizeDelta = new Vector2(420f, 0f);
            countRect.anchoredPosition = new Vector2(-14f, 0f);
            m_publishCountText.text = L("尚未扫描", "not scanned yet");
        }
        /// <summary>
        /// The viewport is inset 12 px at the sides, 64 px at the bottom and 84 px (82 + 2) from
        /// the top. Its content grows downward from a top pivot as rows are added.
        /// </summary>
        private void BuildPublishList()
        {
            var actionBarHeight = 82f;
            var viewport = NewUI("PublishViewport", m_publishRoot.transform);
            var viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = new Vector2(0f, 0f);
            viewportRect.anchorMax = new Vector2(1f, 1f);
            viewportRect.offsetMin = new Vector2(12f, 64f);
            viewportRect.offsetMax = new Vector2(-12f, -actionBarHeight - 2f);
            Graphic viewportImage = viewport.AddComponent<Image>();
            viewportImage.color = ViewportColor;
            viewportImage.raycastTarget = true;
            // 裁剪滚出视口的行。
            viewport.AddComponent<RectMask2D>();

            var content = NewUI("PublishContent", viewport.transform);
            m_publishContent = content.GetComponent<RectTransform>();
            m_publishContent.anchorMin = new Vector2(0f, 1f);
            m_publishContent.anchorMax = new Vector2(1f, 1f);
            m_publishContent.pivot = new Vector2(0.5f, 1f);
            m_publishContent.offsetMin = Vector2.zero;
            m_publishContent.offsetMax = Vector2.zero;
            // Width is forced to the viewport, but each row's height comes from its own preferred
            // size.
            var layout = content.AddComponent<VerticalLayoutGroup>();
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.spacing = 4f;
            layout.padding = new RectOffset(8, 8, 8, 8);
            // Resizing the content to its preferred height is what gives the ScrollRect something
            // to scroll once the rows exceed the viewport.
            content.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            m_publishScroll = viewport.AddComponent<ScrollRect>();
            m_publishScroll.content = m_publishContent;
            m_publishScroll.viewport = viewportRect;
            m_publishScroll.horizontal = false;
            m_publishScroll.vertical = true;
            // Clamped stops the list at its ends without bounce; vertical only, because rows
            // already span the full width.
            m_publishScroll.movementType = ScrollRect.MovementType.Clamped;
            m_publishScroll.scrollSensitivity = InfoBarHeight;
        }
    }
}
