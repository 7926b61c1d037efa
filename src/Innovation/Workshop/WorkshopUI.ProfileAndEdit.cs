/*
 * Builds and runs two full-screen panels of the workshop UI: a profile page that edits the locally
 * stored developer settings, and an edit page that changes an already published pack's name,
 * summary, author and cover. Each panel is built once and left hidden. Its Open method shows it
 * and fills the fields from WorkshopProfile or the chosen pack, and its Close method hides it and
 * clears the open flag. Saving the profile writes through WorkshopProfile and rebuilds the list.
 * Saving an edit builds a GiteePublishRequest, enters the busy publish state, may ask for the
 * pack's unpublish password, and then awaits WorkshopClient.EditAsync in a coroutine that ends in
 * OnEdited. The m_publishBusy, m_publishPendingToken and m_publishRemoteWriteSucceeded fields are
 * shared with the publish flow.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Innovation.Workshop.Core;
using Innovation.Workshop.Identity;
using Innovation.Workshop.Publishing;
using Innovation.Workshop.Unity;

namespace Innovation.Workshop
{
    // The game's own Button sits in the global namespace; the UI button is meant here.
    using Button = UnityEngine.UI.Button;
    public partial class WorkshopUI : MonoBehaviour
    {
        /// <summary>
        /// Creates the profile panel under parent with a header bar, a vertical form and a save
        /// button, then leaves it inactive. It must run before OpenProfile, because that method
        /// returns early while m_profileRoot is null.
        /// </summary>
        void BuildProfile(Transform parent)
        {
            m_profileRoot = NewUI("Profile", parent);
            RectTransform rect = m_profileRoot.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // The panel stretches to the parent but is inset by FooterHeight at the bottom and
            // HeaderHeight at the top, so it sits between those two bands instead of covering
            // them.
            rect.offsetMin = new Vector2(0f, FooterHeight);
            rect.offsetMax = new Vector2(0f, -HeaderHeight);
            Image image = m_profileRoot.AddComponent<Image>();
            image.sprite = m_rounded;
            image.type = Image.Type.Sliced;
            image.color = PanelColor;
            // With raycastTarget on, the panel's image catches pointer events, so clicks on empty
            // panel space stop here and don't reach UI behind it.
            image.raycastTarget = true;

            GameObject header = NewUI("ProfileHeader", m_profileRoot.transform);
            RectTransform headerRect = header.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.sizeDelta = new Vector2(0f, PublishHeaderHeight);
            headerRect.anchoredPosition = Vector2.zero;
            Image headerImage = header.AddComponent<Image>();
            headerImage.sprite = m_rounded;
            headerImage.type = Image.Type.Sliced;
            headerImage.color = HeaderColor;
            TMP_Text headerTitle = NewText("Title", header.transform, 20, TextAlignmentOptions.Left);
            headerTitle.text = L("我的资料", "MY PROFILE");
            headerTitle.color = TextColor;
            RectTransform titleRect = headerTitle.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 0f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.offsetMin = new Vector2(18f, 0f);
            // The title's right inset of 124 keeps it clear of the back button, which is 104 wide
            // and sits 10 in from the right edge (114), leaving a 10 px gap.
            titleRect.offsetMax = new Vector2(-124f, 0f);
            Button back = NewButton("Back", header.transform, L("返回", "BACK"));
            RectTransform backRect = back.GetComponent<RectTransform>();
            backRect.anchorMin = new Vector2(1f, 0.5f);
            backRect.anchorMax = new Vector2(1f, 0.5f);
            backRect.pivot = new Vector2(1f, 0.5f);
            backRect.sizeDelta = new Vector2(104f, 30f);
            backRect.anchoredPosition = new Vector2(-10f, 0f);
            back.onClick.AddListener(() => CloseProfile());

            GameObject form = NewUI("ProfileForm", m_profileRoot.transform);
            RectTransform formRect = form.GetComponent<RectTransform>();
            formRect.anchorMin = new Vector2(0f, 0f);
            formRect.anchorMax = new Vector2(1f, 1f);
            // The bottom inset of 70 leaves room for the save button, which is 44 tall and placed
            // 16 up, so it ends at 60, plus a 10 px margin.
            formRect.offsetMin = new Vector2(24f, 70f);
            formRect.offsetMax = new Vector2(-24f, -50f);
            VerticalLayoutGroup group = form.AddComponent<VerticalLayoutGroup>();
            group.childControlHeight = true;
            group.childControlWidth = true;
            group.childForceExpandHeight = false;
            group.childForceExpandWidth = true;
            group.spacing = 8f;

            // The vertical layout group stacks children in the order they are created, so the
            // order of these calls is the on-screen order of the rows.
            m_profileName = AddProfileField(form.transform, L("开发者名", "Developer name"), L("投稿时预填到「作者」栏", "prefilled as the author when publishing"), false);
            m_profileAvatarPath = AddProfileField(form.transform, L("头像文件路径", "Avatar image path"), L("png / jpg；也可点下面的按钮选择", "png / jpg; or use the buttons below"), false);
            // Labels and actions are paired by index, so both arrays must stay the same length and
            // in the same order.
            AddImageStrip(
                form.transform,
                new[] { L("从文件…", "FROM FILE"), L("输入路径…", "BY PATH"), L("清除头像", "CLEAR") },
                new UnityEngine.Events.UnityAction[] { () => PickProfileAvatarByFile(), () => PickProfileAvatarByInput(), () => ClearProfileAvatar() });
            m_profileShortcut = AddProfileField(form.transform, L("快捷密码", "Shortcut password"), L("常用下架密码（只保存在本机，上传时自动填）", "your usual unpublish password (local only)"), false, true);
            m_profileDev = AddProfileField(form.transform, L("开发者密码", "Developer password"), L("派生开发者 ID；改它就换身份", "derives your developer ID"), false, true);
            // The ID label is recomputed on every change to the developer password field, so it
            // tracks what is typed before anything is saved.
            m_profileDev.onValueChanged.AddListener(_ => RefreshProfileDevId());
            m_profileDevIdLabel = NewText("DevId", form.transform, 16, TextAlignmentOptions.Left);
            m_profileDevIdLabel.color = new Color(0.70f, 0.95f, 1f, 1f);
            m_profileDevIdLabel.gameObject.AddComponent<LayoutElement>().minHeight = 26f;
            TMP_Text note = NewText("Note", form.transform, 14, TextAlignmentOptions.TopLeft);
            note.color = DimTextColor;
            note.enableWordWrapping = true;
            note.text = L("快捷密码只保存在本机（不上传）：上传时自动填好；删除/编辑时若与包的凭据一致就免输入。开发者密码派生出十进制「开发者 ID」随包发布 —— 别人可用这个数字搜到你的全部内容，也能防止冒名。",
                "The shortcut password stays on this machine (never uploaded). The developer password derives your decimal developer ID that ships with your uploads: others can find all your content by that number, and it prevents impersonation.");
            note.gameObject.AddComponent<LayoutElement>().minHeight = 60f;
            m_profileStatusText = NewText("ProfileStatus", form.transform, 15, TextAlignmentOptions.Left);
            m_profileStatusText.color = AccentColor;
            m_profileStatusText.gameObject.AddComponent<LayoutElement>().minHeight = 24f;

            // The save button is parented to the panel root, not the form, so the layout group
            // does not place it; it is pinned to the bottom-right corner.
            Button save = NewButton("SaveProfile", m_profileRoot.transform, L("保存", "SAVE"));
            RectTransform saveRect = save.GetComponent<RectTransform>();
            saveRect.anchorMin = new Vector2(1f, 0f);
            saveRect.anchorMax = new Vector2(1f, 0f);
            saveRect.pivot = new Vector2(1f, 0f);
            saveRect.sizeDelta = new Vector2(160f, 44f);
            saveRect.anchoredPosition = new Vector2(-24f, 16f);
            Image saveImage = save.GetComponent<Image>();
            if (saveImage != null)
            {
                saveImage.color = AccentColor;
            }
            save.onClick.AddListener(() => SaveProfile());

            // The panel starts hidden; OpenProfile activates it.
            m_profileRoot.SetActive(false);
        }

        /// <summary>
        /// Builds one labelled input row for either panel. The row has a fixed height, taller when
        /// multiline, with the caption pinned to the left at PublishLabelWidth and the input
        /// filling the rest. The input is returned so the caller can keep a reference to it.
        /// </summary>
        TMP_InputField AddProfileField(Transform parent, string label, string placeholder, bool multiline, bool password = false)
        {
            GameObject row = NewUI("Field", parent);
            LayoutElement rowLayout = row.AddComponent<LayoutElement>();
            float rowHeight = multiline ? PublishMultilineRowHeight : PublishFormRowHeight;
            rowLayout.minHeight = rowHeight;
            rowLayout.preferredHeight = rowHeight;

            TMP_Text caption = NewText("Caption", row.transform, 15, TextAlignmentOptions.MidlineLeft);
            caption.color = DimTextColor;
            caption.text = label;
            RectTransform captionRect = caption.rectTransform;
            captionRect.anchorMin = new Vector2(0f, 0f);
            captionRect.anchorMax = new Vector2(0f, 1f);
            captionRect.pivot = new Vector2(0f, 0.5f);
            captionRect.sizeDelta = new Vector2(PublishLabelWidth, 0f);
            captionRect.anchoredPosition = Vector2.zero;

            TMP_InputField input = NewInput("Input", row.transform, placeholder, multiline);
            if (password)
            {
                input.contentType = TMP_InputField.ContentType.Password;
                // Password fields mask their text, and with validation off they accept any
                // character.
                input.characterValidation = TMP_InputField.CharacterValidation.None;
            }
            RectTransform inputRect = input.GetComponent<RectTransform>();
            inputRect.anchorMin = new Vector2(0f, 0f);
            inputRect.anchorMax = new Vector2(1f, 1f);
            inputRect.pivot = new Vector2(0.5f, 0.5f);
            // The input starts a fixed 156 px from the row's left edge, whatever PublishLabelWidth
            // is, and is inset 4 px top and bottom.
            inputRect.offsetMin = new Vector2(156f, 4f);
            inputRect.offsetMax = new Vector2(0f, -4f);
            return input;
        }

        /// <summary>
        /// Shows the profile panel after closing any message or confirm dialog. The fields are
        /// reloaded from the saved profile on every opening, so unsaved edits from an earlier visit
        /// are dropped.
        /// </summary>
        void OpenProfile()
        {
            if (m_profileRoot == null)
            {
                return;
            }
            HideMessage();
            HideConfirm();
            m_profileRoot.SetActive(true);
            m_profileOpen = true;
            SetInputText(m_profileName, WorkshopProfile.Name);
            SetInputText(m_profileAvatarPath, WorkshopProfile.AvatarPath);
            SetInputText(m_profileShortcut, WorkshopProfile.ShortcutPassword);
            SetInputText(m_profileDev, WorkshopProfile.DevPassword);
            // Called explicitly so the ID label matches the loaded password whether or not
            // SetInputText raises onValueChanged.
            RefreshProfileDevId();
            if (m_profileStatusText != null)
            {
                m_profileStatusText.text = string.Empty;
            }
            Log("打开我的资料页");
        }

        /// <summary>
        /// Does nothing if the panel was never built or is already hidden. Closing does not save
        /// the fields.
        /// </summary>
        void CloseProfile()
        {
            if (m_profileRoot == null || !m_profileRoot.activeSelf)
            {
                return;
            }
            m_profileRoot.SetActive(false);
            m_profileOpen = false;
        }

        /// <summary>
        /// Derives the ID from the password as currently typed, not from the saved profile. An
        /// empty result from FromPassword is shown as "not set".
        /// </summary>
        void RefreshProfileDevId()
        {
            if (m_profileDevIdLabel == null)
            {
                return;
            }
            string id = WorkshopDeveloperId.FromPassword(InputText(m_profileDev));
            m_profileDevIdLabel.text = string.IsNullOrEmpty(id)
                ? L("开发者 ID：未设置", "Developer ID: not set")
                : L("开发者 ID：", "Developer ID: ") + id + L("（随包发布，可被数字搜索）", " (ships with your uploads; searchable)");
        }

        /// <summary>
        /// Asks for a path in an input dialog, prepares a copy of the image scaled against
        /// AvatarEdge in a temp file, and stores it through SetAvatarFromFile right away, without
        /// waiting for SAVE.
        /// </summary>
        void PickProfileAvatarByFile()
        {
            ShowInputDialog(
                L("选择头像文件", "Pick an avatar image"),
                L("输入 png / jpg 图片的完整路径", "full path to a png / jpg image"),
                string.Empty,
                path =>
                {
                    // Whitespace is trimmed before the quotes, so ` "a.png" ` becomes `a.png`, but
                    // `"a.png "` keeps its inner space and becomes `a.png `.
                    string cleaned = path.Trim().Trim('"');
                    string prepared = WorkshopScreenshot.PrepareFromFile(cleaned, WorkshopScreenshot.AvatarEdge, WorkshopScreenshot.TempFileName("profile-avatar"), true);
                    if (string.IsNullOrEmpty(prepared))
                    {
                        SetProfileStatus(L("头像读取失败：文件不存在或不是 png/jpg。", "Failed to read the image: missing file or not png/jpg."), true);
                        return;
                    }
                    string saved = WorkshopProfile.SetAvatarFromFile(prepared);
                    // A null return from SetAvatarFromFile counts as failure, and it is the only
                    // case shown in the error colour.
                    SetProfileStatus(saved != null ? L("头像已更新。", "Avatar updated.") : L("头像保存失败（目录不可写？）。", "Failed to save the avatar (directory not writable?)."), saved == null);
                    if (m_profileAvatarPath != null)
                    {
                        // The field then shows the path the profile stored, not the path that was
                        // typed.
                        SetInputText(m_profileAvatarPath, WorkshopProfile.AvatarPath);
                    }
                });
        }

        /// <summary>
        /// Both avatar strip buttons open the same path dialog.
        /// </summary>
        void PickProfileAvatarByInput()
        {
            PickProfileAvatarByFile();
        }

        /// <summary>
        /// Takes effect immediately, without SAVE, and empties the path field so a later
        /// SaveProfile has no path to copy.
        /// </summary>
        void ClearProfileAvatar()
        {
            WorkshopProfile.ClearAvatar();
            SetInputText(m_profileAvatarPath, string.Empty);
            SetProfileStatus(L("头像已清除。", "Avatar cleared."), false);
        }

        /// <summary>
        /// Writes only to the profile page's own status line, coloured by isError. SetStatus is
        /// what updates the main status.
        /// </summary>
        void SetProfileStatus(string text, bool isError)
        {
            if (m_profileStatusText != null)
            {
                m_profileStatusText.text = text;
                m_profileStatusText.color = isError ? ErrorColor : AccentColor;
            }
        }

        /// <summary>
        /// Only a non-empty developer password shorter than 6 characters is rejected, and then
        /// nothing is saved. For example, "abc" is refused, while "" clears the ID and "abcdef" is
        /// accepted.
        /// </summary>
        void SaveProfile()
        {
            string devPassword = InputText(m_profileDev);
            if (!string.IsNullOrEmpty(devPassword) && devPassword.Length < 6)
            {
                SetProfileStatus(L("开发者密码太短：至少 6 个字符（它派生你的开发者 ID）。", "Developer password too short: at least 6 characters."), true);
                return;
            }
            string avatarPath = InputText(m_profileAvatarPath);
            // Name, shortcut password and developer password are stored in one call, before the
            // avatar copy is tried.
            WorkshopProfile.Update(InputText(m_profileName), InputText(m_profileShortcut), devPassword);
            // 路径来自文本框：与已保存的头像不同则当作新文件复制进来
            if (!string.IsNullOrEmpty(avatarPath) && File.Exists(avatarPath) && !string.Equals(avatarPath, WorkshopProfile.AvatarPath, StringComparison.OrdinalIgnoreCase))
            {
                // If the copy fails, the other fields stay saved. The status reports a partial
                // save and the method returns before the list refresh. Because the comparison
                // above ignores case, a path that differs from the stored one only in letter case
                // is not copied again.
                if (WorkshopProfile.SetAvatarFromFile(avatarPath) == null)
                {
                    SetProfileStatus(L("档案已保存，但头像复制失败（文件不可读？）。", "Profile saved, but copying the avatar failed."), true);
                    return;
                }
                SetInputText(m_profileAvatarPath, WorkshopProfile.AvatarPath);
            }
            SetProfileStatus(L("已保存。", "Saved."), false);
            // The main status line repeats the resulting developer ID, or "not set" when the
            // profile has none.
            SetStatus(L("我的资料已保存（开发者 ID：", "Profile saved (developer ID: ") + (WorkshopProfile.HasDevId ? WorkshopProfile.DevId : L("未设置", "not set")) + "）", false);
            Log("保存我的资料：devId=" + (WorkshopProfile.HasDevId ? WorkshopProfile.DevId : "-"));
            // Rebuilds the list so it reflects the updated profile.
            ApplyFilterAndPopulate();
        }

        /// <summary>
        /// Builds the edit panel with the same frame, header and save-button layout as the profile
        /// panel. Its form has name, a multiline summary, author, a strip of cover buttons and a
        /// cover preview.
        /// </summary>
        void BuildEdit(Transform parent)
        {
            m_editRoot = NewUI("Edit", parent);
            RectTransform rect = m_editRoot.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(0f, FooterHeight);
            rect.offsetMax = new Vector2(0f, -HeaderHeight);
            Image image = m_editRoot.AddComponent<Image>();
            image.sprite = m_rounded;
            image.type = Image.Type.Sliced;
            image.color = PanelColor;
            image.raycastTarget = true;

            GameObject header = NewUI("EditHeader", m_editRoot.transform);
            RectTransform headerRect = header.GetComponent<RectTransform>();
            headerRect.anchorMin = new Vector2(0f, 1f);
            headerRect.anchorMax = new Vector2(1f, 1f);
            headerRect.pivot = new Vector2(0.5f, 1f);
            headerRect.sizeDelta = new Vector2(0f, PublishHeaderHeight);
            headerRect.anchoredPosition = Vector2.zero;
            Image headerImage = header.AddComponent<Image>();
            headerImage.sprite = m_rounded;
            headerImage.type = Image.Type.Sliced;
            headerImage.color = HeaderColor;
            TMP_Text headerTitle = NewText("Title", header.transform, 20, TextAlignmentOptions.Left);
            headerTitle.text = L("编辑信息", "EDIT INFO");
            headerTitle.color = TextColor;
            RectTransform titleRect = headerTitle.rectTransform;
            titleRect.anchorMin = new Vector2(0f, 0f);
            titleRect.anchorMax = new Vector2(1f, 1f);
            titleRect.offsetMin = new Vector2(18f, 0f);
            titleRect.offsetMax = new Vector2(-124f, 0f);
            Button back = NewButton("Back", header.transform, L("返回", "BACK"));
            RectTransform backRect = back.GetComponent<RectTransform>();
            backRect.anchorMin = new Vector2(1f, 0.5f);
            backRect.anchorMax = new Vector2(1f, 0.5f);
            backRect.pivot = new Vector2(1f, 0.5f);
            backRect.sizeDelta = new Vector2(104f, 30f);
            backRect.anchoredPosition = new Vector2(-10f, 0f);
            back.onClick.AddListener(() => CloseEdit());

            GameObject form = NewUI("EditForm", m_editRoot.transform);
            RectTransform formRect = form.GetComponent<RectTransform>();
            formRect.anchorMin = new Vector2(0f, 0f);
            formRect.anchorMax = new Vector2(1f, 1f);
            formRect.offsetMin = new Vector2(24f, 70f);
            formRect.offsetMax = new Vector2(-24f, -50f);
            VerticalLayoutGroup group = form.AddComponent<VerticalLayoutGroup>();
            group.childControlHeight = true;
            group.childControlWidth = true;
            group.childForceExpandHeight = false;
            group.childForceExpandWidth = true;
            group.spacing = 8f;

            m_editInfo = NewText("Target", form.transform, 15, TextAlignmentOptions.Left);
            m_editInfo.color = DimTextColor;
            m_editInfo.gameObject.AddComponent<LayoutElement>().minHeight = 22f;
            m_editName = AddProfileField(form.transform, L("名称", "Name"), L("展示给玩家的名字", "shown to players"), false);
            m_editSummary = AddProfileField(form.transform, L("简介", "Summary"), L("一句话说明", "one line"), true);
            // The placeholder says empty keeps the author, but OpenEdit prefills this field with
            // the profile name, so it is empty only when the profile name is.
            m_editAuthor = AddProfileField(form.transform, L("开发者名", "Developer name"), L("留空 = 不改", "leave empty to keep"), false);
            AddImageStrip(
                form.transform,
                new[] { L("截图作封面", "SCREENSHOT"), L("从文件…", "FROM FILE"), L("保持原封面", "KEEP") },
                new UnityEngine.Events.UnityAction[] { () => EditCoverFromScreenshot(), () => EditCoverFromInput(), () => ApplyEditCover(string.Empty) });
            GameObject coverRow = NewUI("EditCoverPreviewRow", form.transform);
            LayoutElement coverLayout = coverRow.AddComponent<LayoutElement>();
            coverLayout.minHeight = 80f;
            coverLayout.preferredHeight = 80f;
            // The preview uses the thumbnail size inside a fixed 80 px row.
            m_editCoverPreview = AddImagePreview(coverRow.transform, ThumbWidth, ThumbHeight);

            Button save = NewButton("SaveEdit", m_editRoot.transform, L("保存", "SAVE"));
            RectTransform saveRect = save.GetComponent<RectTransform>();
            saveRect.anchorMin = new Vector2(1f, 0f);
            saveRect.anchorMax = new Vector2(1f, 0f);
            saveRect.pivot = new Vector2(1f, 0f);
            saveRect.sizeDelta = new Vector2(160f, 44f);
            saveRect.anchoredPosition = new Vector2(-24f, 16f);
            Image saveImage = save.GetComponent<Image>();
            if (saveImage != null)
            {
                saveImage.color = AccentColor;
            }
            save.onClick.AddListener(() => SaveEdit());

            m_editRoot.SetActive(false);
        }

        /// <summary>
        /// Opens the edit panel for one pack. It refuses a null pack or an unbuilt panel without a
        /// message, and refuses a pack flagged NotIndexed with a status error. The pack is kept in
        /// m_editPack for SaveEdit.
        /// </summary>
        void OpenEdit(WorkshopPackInfo pack)
        {
            if (pack == null || m_editRoot == null)
            {
                return;
            }
            if (pack.NotIndexed)
            {
                SetStatus(L("该内容还没进索引，暂时不能编辑（先等 PR 合并 / 索引重建）。", "This item is not in the index yet, so it cannot be edited."), true);
                return;
            }
            HideMessage();
            HideConfirm();
            m_editPack = pack;
            m_editRoot.SetActive(true);
            m_editOpen = true;
            if (m_editInfo != null)
            {
                // The target line uses the Id in place of the name when Name is empty, and always
                // appends Id and Version.
                m_editInfo.text = L("目标：", "Target: ") + (string.IsNullOrEmpty(pack.Name) ? pack.Id : pack.Name) + "（" + pack.Id + " v" + pack.Version + "） · " + L("包体/版本/下架密码不变", "the zip, version and unpublish password stay unchanged");
            }
            SetInputText(m_editName, string.IsNullOrEmpty(pack.Name) ? string.Empty : pack.Name);
            SetInputText(m_editSummary, pack.Summary ?? string.Empty);
            // The author field is prefilled from the local profile, not from the pack.
            SetInputText(m_editAuthor, WorkshopProfile.Name);
            // The cover choice is reset on every opening, so a cover picked for one pack does not
            // carry over to the next.
            ApplyEditCover(string.Empty);
            Log("打开编辑信息页：" + pack.Id);
        }

        /// <summary>
        /// Besides hiding the panel, clears m_editPack so a later SaveEdit returns at its first
        /// check.
        /// </summary>
        void CloseEdit()
        {
            if (m_editRoot == null || !m_editRoot.activeSelf)
            {
                return;
            }
            m_editRoot.SetActive(false);
            m_editOpen = false;
            m_editPack = null;
        }

        /// <summary>
        /// Captures a frame in a coroutine. Null bytes report a failure; otherwise the PNG is
        /// written to a temp file and that file becomes the cover.
        /// </summary>
        void EditCoverFromScreenshot()
        {
            StartCoroutine(WorkshopScreenshot.CapturePng(png =>
            {
                if (png == null)
                {
                    SetStatus(L("截图失败：没有拿到画面。", "Screenshot failed: no frame captured."), true);
                    return;
                }
                ApplyEditCover(WorkshopScreenshot.SavePngToTemp(png, WorkshopScreenshot.TempFileName("edit-cover")));
            }));
        }

        /// <summary>
        /// Same cleanup as the avatar dialog, but the image is prepared against MaxEdge and with
        /// the last argument false, then used as the pending cover.
        /// </summary>
        void EditCoverFromInput()
        {
            ShowInputDialog(L("选择封面文件", "Pick a cover image"), L("输入 png / jpg 图片的完整路径", "full path to a png / jpg image"), string.Empty, path =>
            {
                string clean = path.Trim().Trim('"');
                string prepared = WorkshopScreenshot.PrepareFromFile(clean, WorkshopScreenshot.MaxEdge, WorkshopScreenshot.TempFileName("edit-cover"), false);
                if (string.IsNullOrEmpty(prepared))
                {
                    SetStatus(L("封面读取失败：文件不存在或不是 png/jpg。", "Failed to read the image."), true);
                    return;
                }
                ApplyEditCover(prepared);
            });
        }

        /// <summary>
        /// Null is normalised to empty before the preview is refreshed, so m_editCoverPath is never
        /// null after this call.
        /// </summary>
        void ApplyEditCover(string path)
        {
            m_editCoverPath = path ?? string.Empty;
            RefreshPreview(m_editCoverPreview, m_editCoverPath);
        }

        /// <summary>
        /// Checks, in order, that a pack is open, that no publish work is running, that the name is
        /// not empty and that a token exists. Any failure shows a status and stops before the busy
        /// state begins. The request targets the pack by its Id and Version.
        /// </summary>
        void SaveEdit()
        {
            WorkshopPackInfo pack = m_editPack;
            if (pack == null)
            {
                return;
            }
            if (m_publishBusy)
            {
                SetStatus(L("上一次投稿操作还没结束。", "The previous publish operation is still running."), true);
                return;
            }
            string name = InputText(m_editName);
            if (string.IsNullOrEmpty(name))
            {
                SetStatus(L("名称不能为空。", "Name cannot be empty."), true);
                return;
            }
            string token = CurrentPublishToken();
            if (string.IsNullOrEmpty(token))
            {
                SetStatus(L("编辑需要 Gitee 令牌（与上传同一个）。", "Editing needs the Gitee token (same as upload)."), true);
                return;
            }
            GiteePublishRequest request = new GiteePublishRequest
            {
                Token = token,
                Id = pack.Id,
                Version = pack.Version,
                EditName = name,
                EditSummary = InputText(m_editSummary),
                EditAuthor = InputText(m_editAuthor),
                EditCoverPath = m_editCoverPath ?? string.Empty
            };
            // The token is kept as pending and the busy state starts before any password check, so
            // the busy state also covers the time the confirm dialog is open.
            m_publishPendingToken = token;
            BeginPublishWork(L("正在保存修改（改仓库里的 pack.json）…", "Saving changes (editing the pack.json in the repo)..."));
            // When the saved shortcut credential matches the pack's Delete value, no prompt is
            // shown and the request is sent marked as pre-verified.
            if (pack.Delete != null && WorkshopShortcutStore.TryMatch(pack.Id, pack.Delete))
            {
                request.DeletePasswordPreVerified = true;
                StartEditRequest(request);
                return;
            }
            // Otherwise the user is asked for the unpublish password, and the request is sent with
            // it only from the dialog's callback.
            ShowPasswordConfirm(L("编辑 ", "Edit ") + pack.Id + L("？先验证密码。", "? Verify first."), L("这个包受密码保护：输入上传时设的下架密码，通过后才会保存修改。", "This pack is protected: enter the unpublish password you set when uploading."), L("验证并保存", "VERIFY & SAVE"), password =>
            {
                request.DeletePassword = password;
                StartEditRequest(request);
            });
            // The confirm field is prefilled only after the dialog is shown and only when a
            // shortcut password is saved; the user can still change it.
            if (m_confirmPasswordField != null && !string.IsNullOrEmpty(WorkshopProfile.ShortcutPassword))
            {
                m_confirmPasswordField.text = WorkshopProfile.ShortcutPassword;
            }
        }

        /// <summary>
        /// An exception thrown by EditAsync before it returns a task goes straight to
        /// OnPublishWorkFailed. Otherwise the AwaitTask coroutine waits for the task and hands it
        /// to OnEdited or to the failure handler.
        /// </summary>
        void StartEditRequest(GiteePublishRequest request)
        {
            Task<GiteePublishResult> task;
            try
            {
                task = WorkshopClient.EditAsync(request, CancellationToken.None);
            }
            catch (Exception ex)
            {
                OnPublishWorkFailed(DescribeException(ex));
                return;
            }
            StartCoroutine(AwaitTask(task, OnEdited, OnPublishWorkFailed));
        }

        /// <summary>
        /// Ends the busy state and clears the pending token before looking at the outcome, so both
        /// happen on success, failure and a null result.
        /// </summary>
        void OnEdited(GiteePublishResult result)
        {
            EndPublishWork();
            m_publishPendingToken = string.Empty;
            if (result == null)
            {
                OnPublishWorkFailed(L("编辑没有返回结果。", "Edit returned nothing."));
                return;
            }
            if (!result.Success)
            {
                // The failure detail joins the message, the problems and the steps, then is
                // trimmed. For example, an empty message with only steps yields just the steps
                // section.
                StringBuilder detail = new StringBuilder();
                if (!string.IsNullOrEmpty(result.Message))
                {
                    detail.Append(result.Message);
                }
                AppendProblems(detail, L("问题：", "Problems: "), result.Problems);
                AppendProblems(detail, L("过程：", "Steps: "), result.Steps);
                SetPublishResult(L("保存失败", "Save failed"), detail.ToString().Trim(), false, false);
                SetStatus(L("保存失败：", "Save failed: ") + result.Message, true);
                Log("编辑信息失败：" + result.Message);
                return;
            }
            SetPublishResult(L("已保存", "Saved"), result.Message, true, true);
            SetStatus(L("已保存：", "Saved: ") + result.Message, false);
            Log("编辑信息成功：" + result.Message);
            // On success the remote write is recorded, the panel closes (which also clears
            // m_editPack), and the index is refreshed so the list shows the edited values.
            m_publishRemoteWriteSucceeded = true;
            CloseEdit();
            RefreshIndexFromPublish();
        }
    }
}
