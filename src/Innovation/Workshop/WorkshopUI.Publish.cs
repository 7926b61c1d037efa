/*
 * Drives the publish page of the workshop UI: choosing cover and avatar images, scanning
 * publishable items into clickable rows, and turning the selected item plus the form into a
 * PublishDraft. Scanning, export and upload each run as a Task awaited by a coroutine, with
 * m_publishBusy blocking a second operation. Upload is a chain: UploadPublishDraft checks token,
 * repository and validation, then exports on a worker thread. OnExportedForUpload and
 * BeginPublishUpload then send the pack through WorkshopClient.PublishAsync to OnUploaded. The
 * token and draft are stashed in fields between these steps, and selecting a new row clears the
 * previous export and upload results.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Innovation.Workshop.Core;
using Innovation.Workshop.Identity;
using Innovation.Workshop.Publishing;
using Innovation.Workshop.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Innovation.Workshop
{
    // The game's own Button sits in the global namespace; the UI button is meant here.
    using Button = UnityEngine.UI.Button;
    public partial class WorkshopUI
    {
        /// <summary>
        /// One scanned item and its on-screen row; the Image is kept so selection can recolor rows
        /// without looking components up again.
        /// </summary>
        private sealed class PublishRow
        {
            public GameObject Root;
            public Image Background;
            public PublishItem Item;
        }

        // ============================================================
        //  封面 / 头像：粘贴文件路径
        // ============================================================

        private void ApplyImageByPath(string kind, string rawPath)
        {
            // Whitespace is trimmed first, then double quotes at either end, so a pasted value
            // like  "C:\a b\c.png"  becomes C:\a b\c.png.
            string path = (rawPath ?? string.Empty).Trim().Trim('"');
            // A null, empty or missing path only reports an error; the cover or avatar already set
            // is left unchanged.
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                SetStatus(L("文件不存在：", "File not found: ") + path, true);
                return;
            }

            // Any kind other than "avatar" is handled as a cover.
            if (kind == "avatar")
            {
                // The avatar is cropped square and scaled to AvatarEdge into a temporary file;
                // that prepared copy, not the user's file, becomes the stored path.
                string dest = WorkshopScreenshot.PrepareFromFile(path, WorkshopScreenshot.AvatarEdge, WorkshopScreenshot.TempFileName("avatar"), cropSquare: true);
                ApplyAvatarPath(dest);
            }
            else
            {
                // Covers keep their aspect ratio and are limited by MaxEdge instead of being
                // cropped.
                string dest = WorkshopScreenshot.PrepareFromFile(path, WorkshopScreenshot.MaxEdge, WorkshopScreenshot.TempFileName("cover"), cropSquare: false);
                ApplyCoverPath(dest);
            }
        }

        private void ApplyCoverPath(string path)
        {
            // Null becomes empty, so an empty string is the single "not set" value seen by the
            // info text, the preview and BuildDraft.
            m_publishCoverPath = path ?? string.Empty;
            if (m_publishCoverInfo != null)
            {
                // The size is read from the file now; an unreadable file shows as zero through
                // SafeFileLength instead of throwing.
                m_publishCoverInfo.text = string.IsNullOrEmpty(m_publishCoverPath)
                    ? L("封面：未设置", "Cover: not set")
                    : L("封面：已设置（", "Cover: set (") + FormatSize(SafeFileLength(m_publishCoverPath)) + "）";
            }
            RefreshPreview(m_publishCoverPreview, m_publishCoverPath);
        }

        private void ApplyAvatarPath(string path)
        {
            // Same rules as the cover: null means not set, and the size comes from the prepared
            // file.
            m_publishAvatarPath = path ?? string.Empty;
            if (m_publishAvatarInfo != null)
            {
                m_publishAvatarInfo.text = string.IsNullOrEmpty(m_publishAvatarPath)
                    ? L("头像：未设置", "Avatar: not set")
                    : L("头像：已设置（", "Avatar: set (") + FormatSize(SafeFileLength(m_publishAvatarPath)) + "）";
            }
            RefreshPreview(m_publishAvatarPreview, m_publishAvatarPath);
        }

        private void ClearCover()
        {
            // Clearing means applying an empty path, which resets the info text and turns the
            // preview into the faint placeholder.
            ApplyCoverPath(string.Empty);
        }

        private void ClearAvatar()
        {
            ApplyAvatarPath(string.Empty);
        }

        private void PrepareAvatarFromProfile()
        {
            // Uses the avatar already saved in the local profile instead of a pasted path.
            string path = WorkshopProfile.AvatarPath;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                SetStatus(L("本机还没有头像：先在「我的资料」里设置一张。", "No local avatar yet: set one in MY PROFILE first."), true);
                return;
            }

            // The profile avatar goes through the same square crop as a pasted avatar, so both
            // produce the same kind of file.
            string dest = WorkshopScreenshot.PrepareFromFile(path, WorkshopScreenshot.AvatarEdge, WorkshopScreenshot.TempFileName("avatar"), cropSquare: true);
            ApplyAvatarPath(dest);
            // If preparation returned an empty path, the avatar has already been cleared above and
            // no success message is shown.
            if (!string.IsNullOrEmpty(dest))
            {
                SetStatus(L("已用「我的资料」里的头像。", "Using the avatar from MY PROFILE."), false);
            }
        }

        /// <summary>
        /// Reloads the preview from disk on every call; a missing preview widget makes this a
        /// no-op.
        /// </summary>
        private void RefreshPreview(RawImage preview, string path)
        {
            if (preview == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                preview.texture = null;
                // A nearly transparent white (alpha 0.08) marks an empty slot instead of showing a
                // stale texture.
                preview.color = new Color(1f, 1f, 1f, 0.08f);
                return;
            }

            try
            {
                // The whole file is read and decoded; a null texture from the decoder also falls
                // back to the placeholder color.
                Texture2D texture = WorkshopScreenshot.ToTexture(System.IO.File.ReadAllBytes(path));
                preview.texture = texture;
                preview.color = texture != null ? Color.white : new Color(1f, 1f, 1f, 0.08f);
            }
            catch (Exception)
            {
                preview.texture = null;
                preview.color = new Color(1f, 1f, 1f, 0.08f);
            }
        }

        private static long SafeFileLength(string path)
        {
            try
            {
                // Empty paths and any file error both give 0, so callers can format the size
                // without checks.
                return string.IsNullOrEmpty(path) ? 0L : new System.IO.FileInfo(path).Length;
            }
            catch (Exception)
            {
                return 0L;
            }
        }

        // ============================================================
        //  扫描：每个 Addons 包（不解压）+ 每个装置文件 = 一行
        // ============================================================

        private void RescanPublish()
        {
            // Only one publish operation may run at a time; a rescan during an export or upload is
            // refused.
            if (m_publishBusy)
            {
                SetStatus(L("上一次投稿操作还没结束，请等它结束。", "The previous publish operation is still running."), true);
                return;
            }

            // These paths are only logged here; SafePath keeps a failing lookup from stopping the
            // scan.
            string addons = SafePath(() => WorkshopPaths.AddonsDirectory);
            string contraptions = SafePath(() => WorkshopPaths.DataRoot);
            BeginPublishWork(L("正在扫描可导出的内容…", "Scanning for publishable content..."));
            Log("投稿扫描：Addons=" + addons + "，contraptionsRoot=" + contraptions);
            // The scan runs as a Task; the coroutine waits for it and then calls OnPublishScanned
            // with the items or OnPublishWorkFailed with the error.
            StartCoroutine(AwaitTask(ScanPublishableAsync(includeContraptions: true), OnPublishScanned, OnPublishWorkFailed));
        }

        private void OnPublishScanned(List<PublishItem> items)
        {
            // Busy state ends before the list is filled, so the page is usable again even if
            // filling the rows fails later.
            EndPublishWork();
            m_publishScanned = true;
            PopulatePublishItems(items);
        }

        private void PopulatePublishItems(List<PublishItem> items)
        {
            // Rows are rebuilt from scratch and the selection dropped, so no selection can point
            // at a row that no longer exists.
            ClearPublishRows();
            m_publishSelected = null;

            // A null list is handled like an empty one.
            int count = items == null ? 0 : items.Count;
            for (int i = 0; i < count; i++)
            {
                m_publishRows.Add(CreatePublishRow(items[i]));
            }

            if (m_publishCountText != null)
            {
                m_publishCountText.text = L("可导出 ", "found ") + count + L(" 项", " item(s)");
            }
            if (m_publishEmptyText != null)
            {
                // The empty-list hint is visible only when nothing was found.
                m_publishEmptyText.gameObject.SetActive(count == 0);
            }

            if (count == 0)
            {
                SetStatus(
                    L("没有扫到可导出的内容：Addons 目录里没有 .zip 包，装置目录里也没有装置文件。先装一个包、或在建造模式里保存一个装置，再点「重新扫描」。",
                      "No publishable content: no .zip in Addons and no contraption files. Install a pack or save a contraption, then press RESCAN."),
                    false);
            }
            else
            {
                SetStatus(L("已扫到 ", "Found ") + count + L(" 项，点一行选中（选中的行会变蓝）。", " item(s); tap one to select it."), false);
            }
            Log("投稿扫描完成：可导出 " + count + " 项");

            // 列表行是在纯代码里逐个生成的，填完之后立刻把整列的高度重算一遍。
            LayoutRebuilder.ForceRebuildLayoutImmediate(m_publishContent);
            // Runs after the forced layout rebuild so the scroll position matches the new content
            // height.
            ScrollPublishToTop();
        }

        private PublishRow CreatePublishRow(PublishItem item)
        {
            PublishRow row = new PublishRow();
            row.Item = item;

            // Rows are children of the list root, whose layout places them in scan order.
            GameObject rowObject = NewUI("PublishItem", m_publishListRoot.transform);
            LayoutElement layout = rowObject.AddComponent<LayoutElement>();
            // Equal minimum and preferred heights keep every row the same fixed height inside the
            // layout group.
            layout.minHeight = PublishRowHeight;
            layout.preferredHeight = PublishRowHeight;

            Image background = rowObject.AddComponent<Image>();
            background.sprite = m_rounded;
            background.type = Image.Type.Sliced;
            // The base color depends on the source; SelectPublishItem puts this color back when
            // another row is selected.
            background.color = PublishRowColor(item.Source);
            // Without a raycast target the Button on this object would never receive clicks.
            background.raycastTarget = true;
            row.Background = background;

            Button button = rowObject.AddComponent<Button>();
            button.targetGraphic = background;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            // Button tints multiply the graphic's color, so values above 1 brighten the row on
            // hover and 0.8 darkens it when pressed.
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            button.colors = colors;
            // The lambda captures this row object, so each button selects its own row; Root is
            // assigned below, before any click can happen.
            button.onClick.AddListener(() => SelectPublishItem(row));

            // 第一行：标题（名称 + 版本 + 来源）
            TMP_Text title = NewText("Title", rowObject.transform, 18f, TextAlignmentOptions.Left);
            title.color = TextColor;
            // Empty names fall back to the id and empty versions to "?", e.g. Name "", Id "gears",
            // Version "" gives "gears  v?   [installed pack]".
            title.text = (string.IsNullOrEmpty(item.Name) ? item.Id : item.Name)
                + "  v" + (string.IsNullOrEmpty(item.Version) ? "?" : item.Version)
                + "   " + PublishSourceLabel(item.Source);
            PlaceRowLine(title.rectTransform, 0f, -28f, -6f, 24f);

            // 第二行：id · 大小 · 扫描提示
            TMP_Text meta = NewText("Meta", rowObject.transform, 14f, TextAlignmentOptions.Left);
            meta.color = DimTextColor;
            // Long notes are cut with an ellipsis instead of wrapping past the fixed row height.
            meta.overflowMode = TextOverflowModes.Ellipsis;
            // A null id shows as "?", and the " · note" part is added only when a note exists.
            meta.text = (item.Id ?? "?") + " · " + FormatSize(item.Size)
                + (string.IsNullOrEmpty(item.Note) ? string.Empty : " · " + item.Note);
            PlaceRowLine(meta.rectTransform, 0f, -28f, -32f, 22f);

            row.Root = rowObject;
            return row;
        }

        private static Color PublishRowColor(PublishSource source)
        {
            // Only contraptions get RowCleanColor; every other source uses RowNormalColor.
            return source == PublishSource.Contraption ? RowCleanColor : RowNormalColor;
        }

        private static string PublishSourceLabel(PublishSource source)
        {
            return source == PublishSource.Contraption
                ? L("【装置文件】", "[contraption]")
                : L("【已装插件包】", "[installed pack]");
        }

        /// <summary>
        /// Makes the clicked row the current item, copies its metadata into the form and drops any
        /// earlier export or upload result.
        /// </summary>
        private void SelectPublishItem(PublishRow row)
        {
            // Ignores clicks on rows without an item, so m_publishSelected is never set to null
            // this way.
            if (row == null || row.Item == null)
            {
                return;
            }

            m_publishSelected = row.Item;
            // Every row is recolored on each click: the chosen row turns SelectedColor and all
            // others go back to their source color, so only one row looks selected.
            for (int i = 0; i < m_publishRows.Count; i++)
            {
                PublishRow other = m_publishRows[i];
                if (other.Background != null && other.Item != null)
                {
                    other.Background.color = (other == row) ? SelectedColor : PublishRowColor(other.Item.Source);
                }
            }

            // 把包的 id/name/version 灌进表单
            SetInputText(m_publishId, row.Item.Id);
            SetInputText(m_publishName, row.Item.Name);
            // An item with no version puts "1.0.0" in the form instead of an empty field.
            SetInputText(m_publishVersion, string.IsNullOrEmpty(row.Item.Version) ? "1.0.0" : row.Item.Version);

            // 选中新条目 = 上一次导出结果不再适用，清掉，避免 UPLOAD 上传到上一个条目的产物
            m_publishLastResult = null;
            m_publishLastUpload = null;
            m_publishRemoteWriteSucceeded = false;

            // Uses Name as it stands, so an item with an empty name shows only its source label
            // here, unlike the title's fallback to the id.
            SetStatus(L("已选中：", "Selected: ") + row.Item.Name + "（" + PublishSourceLabel(row.Item.Source)
                + L("），点「校验」检查元数据，点「导出」只写本地，点「一键上传」直接传到仓库。", ") — VALIDATE checks, EXPORT writes locally, UPLOAD pushes to the repository."), false);
            Log("投稿选中：" + row.Item.Id + " " + row.Item.Version + " ← " + row.Item.FullPath);
        }

        private void ClearPublishRows()
        {
            for (int i = 0; i < m_publishRows.Count; i++)
            {
                if (m_publishRows[i].Root != null)
                {
                    // Destroy takes effect only at the end of the frame; deactivating first hides
                    // the old rows at once and keeps them out of the immediate layout rebuild that
                    // follows.
                    m_publishRows[i].Root.SetActive(false);
                    UnityEngine.Object.Destroy(m_publishRows[i].Root);
                }
            }
            // The list is emptied even for entries whose Root was already gone.
            m_publishRows.Clear();
        }

        // ============================================================
        //  草稿 ⇄ 表单
        // ============================================================

        private PublishDraft BuildDraft()
        {
            // A new draft is built from the current form on every call; the form, not the selected
            // item, supplies id, name and version.
            PublishDraft draft = new PublishDraft();
            // With no selection, Source and SourcePath keep their defaults, and SaveVersion below
            // comes out empty.
            if (m_publishSelected != null)
            {
                draft.Source = m_publishSelected.Source;
                draft.SourcePath = m_publishSelected.FullPath ?? string.Empty;
            }

            // InputText trims every field, so text made only of spaces counts as empty when the
            // draft is validated.
            draft.Id = InputText(m_publishId);
            draft.Name = InputText(m_publishName);
            draft.Author = InputText(m_publishAuthor);
            draft.Version = InputText(m_publishVersion);
            draft.Summary = InputText(m_publishSummary);
            draft.DeletePassword = InputText(m_publishPassword);
            draft.DeletePasswordConfirm = InputText(m_publishPasswordConfirm);
            // These two flags are fixed here, not read from the form, and DescribeDraft reports
            // them as they are.
            draft.AffectsSimulation = true;
            draft.MultiplayerSafe = false;

            draft.BpVersion = PublishBpCode();
            draft.DevId = WorkshopProfile.DevId ?? string.Empty;
            draft.CoverImagePath = m_publishCoverPath ?? string.Empty;
            draft.AvatarImagePath = m_publishAvatarPath ?? string.Empty;
            // Derived from the source file's parent folder; see SaveVersionFromSource.
            draft.SaveVersion = SaveVersionFromSource(draft.SourcePath);
            // An empty output root is shown by DescribeDraft as "writable root not ready".
            draft.OutputRoot = PublishedRoot;
            return draft;
        }

        /// <summary>
        /// 装置文件的来源文件夹（contraptionsO / A / B）决定版本标号 O/A/B。
        /// </summary>
        private static string SaveVersionFromSource(string sourcePath)
        {
            if (string.IsNullOrEmpty(sourcePath))
            {
                return string.Empty;
            }
            try
            {
                // For ".../contraptionsA/bridge.csv" the parent folder is contraptionsA, so the
                // result is "A"; matching ignores case, so "CONTRAPTIONSb" gives "B".
                string folder = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(sourcePath)) ?? string.Empty;
                if (string.Equals(folder, "contraptionsO", StringComparison.OrdinalIgnoreCase)) return "O";
                if (string.Equals(folder, "contraptionsA", StringComparison.OrdinalIgnoreCase)) return "A";
                if (string.Equals(folder, "contraptionsB", StringComparison.OrdinalIgnoreCase)) return "B";
            }
            catch (Exception)
            {
            }
            // Any other parent folder, or any path error, gives an empty version label.
            return string.Empty;
        }

        private static string InputText(TMP_InputField field)
        {
            // A null field or null text gives an empty string; other text is trimmed.
            return (field == null || field.text == null) ? string.Empty : field.text.Trim();
        }

        private static void SetInputText(TMP_InputField field, string text)
        {
            if (field != null)
            {
                // Null text clears the field instead of leaving the old value.
                field.text = text ?? string.Empty;
            }
        }

        private static List<string> SafeValidate(PublishDraft draft)
        {
            try
            {
                // A null list from Validate counts as no problems, and an exception becomes one
                // problem, so callers always get a list and any entry blocks the action.
                return PublishPackBuilder.Validate(draft) ?? new List<string>();
            }
            catch (Exception ex)
            {
                return new List<string> { DescribeException(ex) };
            }
        }

        // ============================================================
        //  导出 —— 只写本地，绝不碰网络
        // ============================================================

        private void OnPublished(PublishResult result)
        {
            // Busy state ends first, so every return path below leaves the page usable.
            EndPublishWork();
            if (result == null)
            {
                OnPublishWorkFailed(L("导出没有返回结果。", "Export returned nothing."));
                return;
            }

            // Failed results are stored too, so the last result always matches the last export
            // attempt.
            m_publishLastResult = result;

            if (!result.Success)
            {
                // Message, problems and warnings are joined into one block; Trim removes the
                // leading newline that AppendProblems adds when Message is empty.
                StringBuilder problems = new StringBuilder();
                if (!string.IsNullOrEmpty(result.Message))
                {
                    problems.Append(result.Message);
                }
                AppendProblems(problems, L("问题：", "Problems: "), result.Problems);
                AppendProblems(problems, L("提醒：", "Warnings: "), result.Warnings);
                SetPublishResult(L("导出失败", "Export failed"), problems.ToString().Trim(), false, false);
                SetStatus(L("导出失败：", "Export failed: ") + result.Message, true);
                Log("导出失败：" + result.Message);
                return;
            }

            // The success text lists the output paths, sha256, size and where to place the files
            // for a pull request.
            SetPublishResult(L("导出成功", "Export succeeded"), DescribeExportSuccess(result), true, true);
            SetStatus(
                L("导出成功：", "Exported: ") + result.Message
                + L("（没有自动上传；用结果里的按钮复制地址 / 打开导出目录 / 打开发布页）", " (nothing was uploaded; use the buttons above to copy the URL, open the folder or open the repository)"),
                false);
            Log("导出成功：" + result.Message + " → " + result.ZipPath);
        }

        private string DescribeExportSuccess(PublishResult result)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(L("导出目录：", "Output folder: ")).Append(result.OutputDirectory).Append('\n');
            builder.Append(L("包体：", "Zip: ")).Append(result.ZipPath).Append('\n');
            builder.Append(L("清单：", "pack.json: ")).Append(result.PackJsonPath).Append('\n');
            builder.Append("sha256: ").Append(result.Sha256).Append('\n');
            builder.Append(L("大小：", "Size: ")).Append(FormatSize(result.Size)).Append('\n');
            AppendProblems(builder, L("提醒：", "Warnings: "), result.Warnings);

            // Id and version come from the last stored draft; without one the text shows "<id>"
            // and "<version>" so the instructions stay readable.
            string id = m_publishLastDraft != null && !string.IsNullOrEmpty(m_publishLastDraft.Id) ? m_publishLastDraft.Id : "<id>";
            string version = m_publishLastDraft != null && !string.IsNullOrEmpty(m_publishLastDraft.Version) ? m_publishLastDraft.Version : "<version>";
            builder.Append('\n');
            // Only the zip's file name is shown, because it is copied into the repository path
            // that follows.
            builder.Append(L("投稿：把 ", "To submit: copy ")).Append(System.IO.Path.GetFileName(result.ZipPath))
                .Append(L(" 与 pack.json 放进仓库的 ", " and pack.json into ")).Append(PublishContributionPath(id, version))
                .Append(L("，再提 PR。", " then open a Pull Request."));
            return builder.ToString();
        }

        private static string DescribeProblems(List<string> problems)
        {
            StringBuilder builder = new StringBuilder();
            // A null header appends only the bullet lines, and Trim drops the first newline.
            AppendProblems(builder, null, problems);
            return builder.ToString().Trim();
        }

        private static void AppendProblems(StringBuilder builder, string header, List<string> lines)
        {
            // Null or empty lists add nothing, not even the header.
            if (lines == null || lines.Count == 0)
            {
                return;
            }
            if (!string.IsNullOrEmpty(header))
            {
                // With header "Problems: " and lines ["a", "b"] this appends "\nProblems: \n· a\n·
                // b".
                builder.Append('\n').Append(header);
            }
            for (int i = 0; i < lines.Count; i++)
            {
                builder.Append('\n').Append("· ").Append(lines[i]);
            }
        }

        private static string DescribeDraft(PublishDraft draft)
        {
            // A null draft gives an empty description.
            if (draft == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            builder.Append("ID: ").Append(draft.Id).Append('\n');
            builder.Append(L("名称：", "Name: ")).Append(draft.Name).Append('\n');
            builder.Append(L("版本：", "Version: ")).Append(draft.Version).Append('\n');
            builder.Append(L("作者：", "Author: ")).Append(string.IsNullOrEmpty(draft.Author) ? L("（未填，建议填）", "(empty; recommended)") : draft.Author).Append('\n');
            // The tags line appears only when there is at least one tag.
            if (draft.Tags != null && draft.Tags.Count > 0)
            {
                builder.Append(L("标签：", "Tags: ")).Append(string.Join(", ", draft.Tags.ToArray())).Append('\n');
            }
            builder.Append(L("来源：", "Source: ")).Append(draft.SourcePath).Append('\n');
            builder.Append(L("导出到：", "Output: ")).Append(string.IsNullOrEmpty(draft.OutputRoot) ? L("（可写根尚未就绪）", "(writable root not ready)") : draft.OutputRoot).Append('\n');
            builder.Append(L("会影响模拟：", "affects simulation: "))
                .Append(draft.AffectsSimulation ? L("是", "yes") : L("否", "no"))
                .Append("   ·   ")
                .Append(L("声明联机安全：", "multiplayer safe: "))
                .Append(draft.MultiplayerSafe ? L("是", "yes") : L("否", "no"));
            return builder.ToString();
        }

        // ============================================================
        //  上传 —— 直连网络，一个按钮
        // ============================================================

        private void EnsureCoroutinePumpForPublish()
        {
            // Once the client is initialized nothing is done; otherwise this component's
            // StartCoroutine is handed over to run the client's coroutines.
            if (WorkshopClient.IsInitialized)
            {
                return;
            }
            try
            {
                WorkshopClient.SetCoroutinePump(StartCoroutine);
            }
            catch (Exception ex)
            {
                // A failed hand-over is only logged; the upload still goes ahead.
                Log("投稿：注入协程泵失败（" + ex.Message + "）");
            }
        }

        private string CurrentPublishToken()
        {
            // A non-empty built-in token comes before the saved credentials file.
            if (!string.IsNullOrEmpty(BuiltInGiteeToken))
            {
                return BuiltInGiteeToken;
            }

            string path = SafePath(() => WorkshopPaths.CredentialsPath);
            // A null token in the file is returned as empty, which UploadPublishDraft treats as
            // "no token".
            return WorkshopCredentials.Load(path).Token ?? string.Empty;
        }

        private void LoadPublishCredentials()
        {
            string path = SafePath(() => WorkshopPaths.CredentialsPath);
            WorkshopCredentials credentials = WorkshopCredentials.Load(path);
            // Only logs the credentials' own description when a token exists; nothing is filled in
            // here.
            if (credentials.HasToken)
            {
                Log("投稿：已读回保存的令牌（" + credentials.DescribeToken() + "）");
            }
        }

        private string SaveCredentials(string token)
        {
            string path = SafePath(() => WorkshopPaths.CredentialsPath);
            // Without a credentials path nothing is written, but the token is still used for the
            // current upload through m_publishPendingToken.
            if (string.IsNullOrEmpty(path))
            {
                return L("凭据路径不可用（可写根未就绪），令牌只在本次有效。", "Credential path unavailable; the token is used for this session only.");
            }

            try
            {
                WorkshopCredentials credentials = new WorkshopCredentials();
                credentials.Token = token;
                // Always saved with UseBranchAndPullRequest false; the upload mode actually used
                // comes from the m_publishUsePr toggle.
                credentials.UseBranchAndPullRequest = false;
                credentials.Save(path);
                Log("投稿：已保存令牌与提交方式（" + credentials.DescribeToken() + "）→ gitee-token-REMEMBER-DO-NOT-SHARE.json");
                // The returned note is only added to the upload log line.
                return L("已保存令牌，下次自动填入。", "Token saved; it will be filled in automatically next time.");
            }
            catch (Exception ex)
            {
                Log("投稿：写凭据失败（" + ex.Message + "）");
                return L("写凭据文件失败：", "Failed to write the credential file: ") + ex.Message;
            }
        }

        private string SafeDescribeToken()
        {
            try
            {
                // A temporary credentials object gives a description of whichever token is
                // current, built-in or saved; any error gives "unknown".
                return new WorkshopCredentials { Token = CurrentPublishToken() }.DescribeToken();
            }
            catch (Exception)
            {
                return L("未知", "unknown");
            }
        }

        private static WorkshopRepoRef SafeRepoRef()
        {
            try
            {
                // Any exception becomes null, which UploadPublishDraft reports as an unresolved
                // repository.
                return WorkshopClient.CurrentRepoRef;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks are made in order (busy, token, repository, validation), and nothing is saved or
        /// marked busy until all of them pass.
        /// </summary>
        private void UploadPublishDraft()
        {
            if (m_publishBusy)
            {
                SetStatus(L("上一次投稿操作还没结束。", "The previous publish operation is still running."), true);
                return;
            }

            string token = CurrentPublishToken();
            if (string.IsNullOrEmpty(token))
            {
                SetPublishResult(
                    L("还不能上传：没填令牌", "Cannot upload yet: no token"),
                    L("先填 Gitee 私人令牌：Gitee → 设置 → 安全设置 → 私人令牌 → 生成新令牌，权限勾 projects（开 PR 还要 pull_requests）。", "Fill in your Gitee private token first: Gitee -> Settings -> Security -> Private tokens, scope 'projects' (add 'pull_requests' for PRs)."),
                    false, false);
                SetStatus(L("一键上传需要先填令牌。", "One-click upload needs a token first."), true);
                return;
            }

            // The upload goes to the same repository the client resolves for downloads.
            WorkshopRepoRef repo = SafeRepoRef();
            if (repo == null)
            {
                SetPublishResult(
                    L("还不能上传：解析不出仓库", "Cannot upload yet: no repository"),
                    L("当前端点地址解析不出 Gitee 仓库：", "The current endpoint does not resolve to a Gitee repository: ") + SafePath(() => WorkshopClient.CurrentGiteeRoot())
                    + L("\n检查 mirror.json 的 giteeRoot —— 下载走哪个仓库，上传就写哪个仓库。", "\nCheck mirror.json's giteeRoot: uploads go to the same repository as downloads."),
                    false, false);
                SetStatus(L("一键上传：解析不出 Gitee 仓库，检查 mirror.json。", "Upload: cannot resolve the Gitee repository; check mirror.json."), true);
                return;
            }

            PublishDraft draft = BuildDraft();
            List<string> problems = SafeValidate(draft);
            if (problems.Count > 0)
            {
                SetPublishResult(L("上传已取消：草稿没通过校验", "Upload cancelled: the draft failed validation"), DescribeProblems(problems), false, false);
                // The status line shows only the first problem; the result panel lists all of
                // them.
                SetStatus(L("上传已取消：", "Upload cancelled: ") + problems[0], true);
                return;
            }

            // Credentials are written only after validation passes, so a rejected draft never
            // changes the saved token.
            string credentialNote = SaveCredentials(token);

            // Token and draft are stored in fields because export and upload finish in later
            // callbacks; earlier results are cleared so they cannot be mixed with this attempt.
            m_publishPendingToken = token;
            m_publishLastDraft = draft;
            m_publishLastResult = null;
            m_publishLastUpload = null;
            m_publishRemoteWriteSucceeded = false;

            bool pullRequest = m_publishUsePr != null && m_publishUsePr.isOn;
            Log("一键上传：" + draft.Id + " " + draft.Version
                + " → " + repo.Owner + "/" + repo.Repo
                + (pullRequest ? "（建分支 + PR + 自动合并）" : "（直提默认分支）")
                + "；" + credentialNote);

            BeginPublishWork(L("正在导出（打包 zip + 计算 sha256）…", "Exporting (zipping + sha256)..."));
            // Zipping and hashing run on a worker thread; the coroutine hands the result to
            // OnExportedForUpload.
            Task<PublishResult> exportTask = Task.Run(() => PublishPackBuilder.Export(draft));
            StartCoroutine(AwaitTask(exportTask, OnExportedForUpload, OnPublishWorkFailed));
        }

        private void OnExportedForUpload(PublishResult exported)
        {
            // A null export stops the chain through the failure handler instead of uploading.
            if (exported == null)
            {
                OnPublishWorkFailed(L("导出没有返回结果，已停止上传。", "Export returned nothing; upload cancelled."));
                return;
            }

            // Stored even when export failed, so the last result reflects this attempt.
            m_publishLastResult = exported;
            if (!exported.Success)
            {
                // Busy state ends only on this failure path; on success BeginPublishUpload starts
                // a new busy phase with its own message.
                EndPublishWork();
                StringBuilder problems = new StringBuilder();
                if (!string.IsNullOrEmpty(exported.Message))
                {
                    problems.Append(exported.Message);
                }
                // Only problems are listed here; warnings from a failed export are not shown on
                // this path.
                AppendProblems(problems, L("问题：", "Problems: "), exported.Problems);
                SetPublishResult(L("上传已取消：导出失败", "Upload cancelled: export failed"), problems.ToString().Trim(), false, false);
                SetStatus(L("上传已取消：导出失败 —— ", "Upload cancelled: export failed — ") + exported.Message, true);
                Log("一键上传：导出失败，未上传：" + exported.Message);
                return;
            }

            // The export details are shown while the upload is still running.
            SetPublishResult(L("已导出，正在上传…", "Exported; uploading..."), DescribeExportSuccess(exported), true, false);
            BeginPublishUpload(exported);
        }

        private void BeginPublishUpload(PublishResult exported)
        {
            GiteePublishRequest request = new GiteePublishRequest();
            // Every value comes from the stored token, draft and export result, not the live form,
            // so edits made during export do not change what is sent.
            request.Token = m_publishPendingToken;
            request.ZipPath = exported.ZipPath;
            request.PackJsonPath = exported.PackJsonPath;
            request.Id = m_publishLastDraft != null ? m_publishLastDraft.Id : string.Empty;
            request.Version = m_publishLastDraft != null ? m_publishLastDraft.Version : string.Empty;
            // An empty display name falls back to the id.
            request.DisplayName = m_publishLastDraft != null && !string.IsNullOrEmpty(m_publishLastDraft.Name) ? m_publishLastDraft.Name : request.Id;
            request.DisplayAuthor = m_publishLastDraft != null ? m_publishLastDraft.Author : string.Empty;
            request.DisplaySummary = m_publishLastDraft != null ? m_publishLastDraft.Summary : string.Empty;
            request.PackSize = exported.Size;
            request.PackSha256 = exported.Sha256;
            request.Delete = exported.Delete;
            request.UpdateIndexInSameStep = true;
            // Contraption drafts are sent as content type "save"; every other source is sent as
            // "addon".
            request.ContentType = (m_publishLastDraft != null && m_publishLastDraft.Source == PublishSource.Contraption) ? "save" : "addon";
            // The save level reuses the pack id.
            request.SaveLevel = request.Id;
            request.SaveVersion = m_publishLastDraft != null ? m_publishLastDraft.SaveVersion : string.Empty;
            request.SaveFormat = "csv";
            request.BpVersion = m_publishLastDraft != null ? m_publishLastDraft.BpVersion : string.Empty;
            request.DevId = m_publishLastDraft != null ? m_publishLastDraft.DevId : string.Empty;

            request.CoverPath = exported.CoverPath ?? string.Empty;

            // 头像按文件内容去重：内容没变且服务器上也还有这份头像，就不重复上传。
            string localAvatar = exported.AvatarPath ?? string.Empty;
            // With no avatar from the export, nothing is sent and no hash is kept.
            if (!string.IsNullOrEmpty(localAvatar))
            {
                string avatarSha = WorkshopScreenshot.Sha256OfFile(localAvatar);
                // The avatar is sent when its hash cannot be read, differs from the last uploaded
                // hash, or no loaded pack shows an avatar for this developer; same hash and avatar
                // present means it is skipped.
                bool needUpload = string.IsNullOrEmpty(avatarSha)
                    || !string.Equals(avatarSha, WorkshopProfile.AvatarUploadedSha, StringComparison.Ordinal)
                    || !RepoHasMyAvatar();
                request.AvatarPath = needUpload ? localAvatar : string.Empty;
                // Keeps the hash of the avatar actually sent; empty when the avatar is reused.
                m_publishPendingAvatarSha = needUpload ? avatarSha : string.Empty;
            }
            else
            {
                m_publishPendingAvatarSha = string.Empty;
            }

            bool pullRequest = m_publishUsePr != null && m_publishUsePr.isOn;
            // Only in pull-request mode are a branch name (from id and version), a title, a body
            // and automatic merging set; otherwise these fields stay unset.
            if (pullRequest)
            {
                request.BranchName = GiteePublisher.BranchNameFor(request.Id, request.Version);
                request.PullRequestTitle = L("投稿：", "Contribution: ") + request.Id + " " + request.Version;
                request.PullRequestBody = L("由游戏内「投稿/导出 → 一键上传」提交。\n包体：", "Submitted from the in-game publish page.\nPackage: ") + exported.ZipPath + "\nsha256: " + exported.Sha256;
                request.AutoMergePullRequest = true;
            }

            BeginPublishWork(L("正在上传到 Gitee（zip 转 base64 + 上行，可能几十秒）…", "Uploading to Gitee (base64 + upload, may take a while)..."));
            Log("开始上传：目标 cache/" + request.Id + "/" + request.Version
                + "，模式 " + (pullRequest ? "分支 + PR + 自动合并" : "直提默认分支")
                + "；封面 " + (string.IsNullOrEmpty(request.CoverPath) ? "无" : "有")
                + "；头像 " + (string.IsNullOrEmpty(request.AvatarPath) ? "复用/无" : "上传"));

            Task<GiteePublishResult> task;
            try
            {
                // PublishAsync can throw before it returns a task; that error goes to the same
                // failure handler as an asynchronous one.
                task = WorkshopClient.PublishAsync(request, System.Threading.CancellationToken.None);
            }
            catch (Exception ex)
            {
                OnPublishWorkFailed(DescribeException(ex));
                return;
            }

            // The finished upload is handed to OnUploaded, and errors to OnPublishWorkFailed.
            StartCoroutine(AwaitTask(task, OnUploaded, OnPublishWorkFailed));
        }

        /// <summary>当前端点的 index 里是否已有「我的头像」（判断头像要不要重传）。</summary>
        private bool RepoHasMyAvatar()
        {
            // Without a developer id this returns false, which forces the avatar to be uploaded.
            string dev = WorkshopProfile.DevId;
            if (string.IsNullOrEmpty(dev))
            {
                return false;
            }
            // Searches the pack list already loaded for this endpoint; any pack from the same
            // developer id (exact match) with a non-empty avatar URL counts.
            for (int i = 0; i < m_allPacks.Count; i++)
            {
                WorkshopPackInfo pack = m_allPacks[i];
                if (pack != null
                    && !string.IsNullOrEmpty(pack.AvatarUrl)
                    && string.Equals(pack.DevId, dev, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
