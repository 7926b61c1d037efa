/*
 * Builds the workshop panel's publish form from code. It creates an action row pinned to the
 * bottom of the publish root, holding upload and unpublish buttons and a status line. A content
 * area stacks, top to bottom, a hidden result card, the scanned candidate list, metadata fields, a
 * BP variant selector, cover and avatar pickers with previews, password fields and two toggles.
 * Each stacked row carries a LayoutElement with a fixed height, and field captions use
 * PublishLabelWidth while inputs start 156 px in. Created widgets go into m_publish* fields that
 * the rest of WorkshopUI reads and fills. Image buttons go either through a screenshot coroutine
 * or through a path dialog that passes the path on with a "cover" or "avatar" kind.
 */
using System;
using Innovation.Workshop.Core;
using Innovation.Workshop.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Innovation.Workshop;
// The game's own Button sits in the global namespace; the UI button is meant here.
using Button = UnityEngine.UI.Button;

public partial class WorkshopUI
{
    /// <summary>
    /// Lays out the bottom bar: a full-width strip of height PublishActionHeight with a 132×40
    /// button at each end and the status text stretched between them.
    /// </summary>
    private void BuildPublishActions()
    {
        // The two anchors share y = 0 and the pivot is at the bottom, so the row hugs the bottom
        // edge, stretches across the full width, and takes its height from sizeDelta.y alone.
        GameObject row = NewUI("PublishActions", m_publishRoot.transform);
        RectTransform rt = row.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 0f);
        rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.sizeDelta = new Vector2(0f, PublishActionHeight);
        rt.anchoredPosition = Vector2.zero;

        // Anchor and pivot both sit at the left middle, so anchoredPosition.x = 14 is the gap
        // between the parent's left edge and the button's left edge.
        m_publishUploadButton = NewButton("Upload", row.transform, L("一键上传", "UPLOAD"));
        RectTransform uploadRt = m_publishUploadButton.GetComponent<RectTransform>();
        uploadRt.anchorMin = new Vector2(0f, 0.5f);
        uploadRt.anchorMax = new Vector2(0f, 0.5f);
        uploadRt.pivot = new Vector2(0f, 0.5f);
        uploadRt.sizeDelta = new Vector2(132f, 40f);
        uploadRt.anchoredPosition = new Vector2(14f, 0f);
        m_publishUploadButton.onClick.AddListener(UploadPublishDraft);

        // This mirrors the upload button on the right: pivot x = 1 and position -14 keep a 14 px
        // gap from the right edge.
        m_publishUnpublishButton = NewButton("Unpublish", row.transform, L("下架这个包", "UNPUBLISH"));
        RectTransform removeRt = m_publishUnpublishButton.GetComponent<RectTransform>();
        removeRt.anchorMin = new Vector2(1f, 0.5f);
        removeRt.anchorMax = new Vector2(1f, 0.5f);
        removeRt.pivot = new Vector2(1f, 0.5f);
        removeRt.sizeDelta = new Vector2(132f, 40f);
        removeRt.anchoredPosition = new Vector2(-14f, 0f);
        // 下架是危险按钮 —— 和卸载包一样用警示色，避免被当成普通按钮手滑点到。
        Image removeBg = m_publishUnpublishButton.GetComponent<Image>();
        // The warning colour is applied only when NewButton's object carries an Image; otherwise
        // the button keeps its default look.
        if (removeBg != null)
        {
            removeBg.color = CloseColor;
        }

        m_publishUnpublishButton.onClick.AddListener(UnpublishDraft);

        // The offsets leave room for both buttons. On the left, 14 + 132 = 146 plus a 12 px gap
        // gives 158. On the right, 146 plus a 14 px gap gives 160. A 6 px vertical inset is kept
        // as well.
        m_publishStatusText = NewText("PublishStatus", row.transform, 14f, TextAlignmentOptions.MidlineLeft);
        m_publishStatusText.enableWordWrapping = true;
        m_publishStatusText.color = DimTextColor;
        RectTransform statusRt = m_publishStatusText.rectTransform;
        statusRt.anchorMin = new Vector2(0f, 0f);
        statusRt.anchorMax = new Vector2(1f, 1f);
        statusRt.offsetMin = new Vector2(158f, 6f);
        statusRt.offsetMax = new Vector2(-160f, -6f);
        // This prompt stays in place until a scan writes a new status.
        m_publishStatusText.text = L("点「重新扫描」列出本机可导出的内容。", "Press RESCAN to list publishable content.");
    }

    // 内容区从上往下：扫描出来的候选项列表 → 元数据表单 → 封面 → 头像 → 下架密码 → 发送模式。
    private void BuildPublishContent()
    {
        // 提交结果卡片插在最上面（上传完之后会把它亮出来）。
        BuildPublishResult();

        // The section labels, list root and fields below are parented to m_publishContent in this
        // order, and that order is the order they appear on screen.
        AddPublishSectionLabel(m_publishContent, L("1. 选择要导出的内容（单选）", "1. Pick content (single choice)"));
        m_publishListRoot = NewUI("PublishItems", m_publishContent);
        // 这里用 VLG 而不是固定坐标：候选项数量只有扫描之后才知道。
        VerticalLayoutGroup listLayout = m_publishListRoot.AddComponent<VerticalLayoutGroup>();
        listLayout.childControlHeight = true;
        listLayout.childControlWidth = true;
        listLayout.childForceExpandHeight = false;
        listLayout.childForceExpandWidth = true;
        listLayout.spacing = 4f;

        // The empty-state text is a child of the list root, so when it is shown it takes the
        // list's place in the vertical layout. It starts inactive.
        m_publishEmptyText = NewText("Empty", m_publishListRoot.transform, 15f, TextAlignmentOptions.TopLeft);
        m_publishEmptyText.enableWordWrapping = true;
        m_publishEmptyText.color = WarnColor;
        m_publishEmptyText.text = L(
            "没有扫到可导出的内容。装一个插件包、或在建造模式里保存一个装置，再点「重新扫描」。",
            "No publishable content found. Install a pack or save a contraption, then press RESCAN.");
        LayoutElement emptyLayout = m_publishEmptyText.gameObject.AddComponent<LayoutElement>();
        // The 26 px minimum height keeps one line visible even when the layout group would
        // otherwise shrink the text to nothing.
        emptyLayout.minHeight = 26f;
        m_publishEmptyText.gameObject.SetActive(false);

        AddPublishSectionLabel(m_publishContent, L("2. 元数据（ID / 名称 / 版本必填）", "2. Metadata (ID / name / version required)"));

        m_publishId = AddPublishField(m_publishContent, L("ID", "ID"), L("字母数字._-，如 myCart", "letters/digits . _ - e.g. myCart"));
        m_publishName = AddPublishField(m_publishContent, L("名称", "Name"), L("展示给玩家的名字", "shown to players"));
        m_publishAuthor = AddPublishField(
            m_publishContent, L("作者", "Author"), L("建议填，会出现在索引里", "recommended; shows in the index"));
        // The version is the only prefilled field. NewInput clears every input's text, so the
        // value "1.0.0" has to be set explicitly after the placeholder.
        m_publishVersion = AddPublishField(m_publishContent, L("版本", "Version"), "1.0.0");
        SetInputText(m_publishVersion, "1.0.0");
        // Passing multiline = true makes the row PublishMultilineRowHeight tall and lets Enter
        // insert new lines in the summary.
        m_publishSummary = AddPublishField(m_publishContent, L("简介", "Summary"), L("一句话说明，≤200 字", "one line, <= 200 chars"), true);

        // The choice button is created with an empty label. Its text component comes back through
        // the out parameter and is stored in m_publishBpLabel for later refreshes.
        AddPublishButtonRow(
            m_publishContent,
            L("适配版本", "BP variant"),
            L("（点击切换：原版 / 星海 / RC版 / 塔菲）", "(tap to cycle: BPLE / BPSS / BPRC / BPIR)"),
            CyclePublishBp,
            out m_publishBpLabel);
        // This call must come after AddPublishButtonRow, because RefreshPublishBpLabel does
        // nothing while m_publishBpLabel is still null.
        RefreshPublishBpLabel();

        AddPublishSectionLabel(m_publishContent, L("3. 封面与头像（可选）", "3. Cover & avatar (optional)"));
        AddPublishDescription(m_publishContent,
            L("封面会显示在工坊列表与详情页（最长边 1280px 自动缩放）。头像会随投稿上传，同一头像只传一次，之后靠开发者 ID 复用。",
              "The cover shows in the list and detail pages (auto-scaled to 1280px). The avatar uploads with your submission and is reused by devId afterwards."));
        // Labels and actions are paired by index. The "cover" string is only a kind tag passed
        // through to ApplyImageByPath, so the same picker code serves the avatar strip.
        AddImageStrip(m_publishContent, new[]
        {
            L("截图作封面", "SCREENSHOT"),
            L("从文件…", "FROM FILE"),
            L("输入路径…", "BY PATH"),
            L("不使用封面", "NO COVER"),
        }, new UnityAction[] { PrepareCoverFromScreenshot, () => PickImagePath("cover"), () => PickImagePathByInput("cover"), ClearCover });
        // The cover preview is ThumbWidth × ThumbHeight, while the avatar preview below is a
        // ThumbHeight square.
        AddPreviewRow(m_publishContent, ThumbWidth, ThumbHeight, out m_publishCoverPreview, out m_publishCoverInfo);
        m_publishCoverInfo.text = L("封面：未设置（截图或选一张图，会显示在这里）", "Cover: not set (screenshot or pick an image; preview shows here)");

        AddImageStrip(m_publishContent, new[]
        {
            L("用我的头像", "MY AVATAR"),
            L("从文件…", "FROM FILE"),
            L("输入路径…", "BY PATH"),
            L("不使用头像", "NO AVATAR"),
        }, new UnityAction[] { PrepareAvatarFromProfile, () => PickImagePath("avatar"), () => PickImagePathByInput("avatar"), ClearAvatar });
        AddPreviewRow(m_publishContent, ThumbHeight, ThumbHeight, out m_publishAvatarPreview, out m_publishAvatarInfo);
        m_publishAvatarInfo.text = L("头像：未设置（同一头像只上传一次，之后按开发者 ID 复用）", "Avatar: not set (uploaded once, then reused by developer ID)");

        AddPublishSectionLabel(m_publishContent, L("4. 下架密码（必填）", "4. Unpublish password (required)"));
        AddPublishDescription(m_publishContent, L(
            "以后要下架这个包，必须在确认框里输入这个密码 —— 请用你自己记得住的，并且**不要用你在别处用过的密码**。" +
            "\n仓库里只写派生值（PBKDF2 + 随机 salt），**没有明文**：密码丢了找不回来，只能请仓库维护者手工删。" +
            "\n这道闸门挡的是「别人在工坊面板里填上你的 ID + 版本号就能删掉你的包」，它不是服务端鉴权。",
            "To unpublish this pack later you must type this password in the confirmation dialog - use one you will remember, and do NOT reuse a password from elsewhere." +
            "\nOnly a PBKDF2 derivative (plus a random salt) is stored in the repository, never the plaintext: a lost password cannot be recovered - only the maintainer can delete the folder by hand." +
            "\nThis gate stops other players from deleting your pack by typing your ID + version in the panel; it is a client-side gate, not server-side authorization."));
        // The last argument sets password mode, so both password fields mask what is typed. The
        // second field is only for the repeat entry the hint asks for.
        m_publishPassword = AddPublishField(m_publishContent, L("密码", "Password"), L("至少 6 个字符", "at least 6 characters"), false, true);
        m_publishPasswordConfirm = AddPublishField(m_publishContent, L("再输一遍", "Repeat"), L("两次必须一致", "must match"), false, true);
        // The shortcut toggle starts checked. The pull-request toggle below starts unchecked,
        // which leaves direct push as the default.
        m_publishRememberShortcut = AddPublishToggle(m_publishContent,
            L("记住为快捷密码（下架/编辑这个包时免输入）", "Remember as shortcut password (skip the prompt later)"), true);

        m_publishUsePr = AddPublishToggle(m_publishContent,
            L("用 PR 方式提交（建分支 → 审查 → 测试 → 自动合并；默认直提）", "Submit via pull request (branch -> review -> test -> auto-merge; default is direct push)"), false);
    }

    // 提交结果卡片：上传之后才亮出来，清楚地告诉玩家成了没、没成的话死在哪一步。
    // 它长在内容区**最上面**而不是状态条 —— 那明细是多行文本，底栏只有一行，全挤进去根本看不见。
    private void BuildPublishResult()
    {
        // The card is created first among m_publishContent's children, which puts it at the top of
        // the content area. Its minimum and preferred heights are fixed here.
        m_publishResultRoot = NewUI("PublishResult", m_publishContent);
        m_publishResultLayout = m_publishResultRoot.AddComponent<LayoutElement>();
        m_publishResultLayout.minHeight = PublishLabelWidth;
        m_publishResultLayout.preferredHeight = PublishLabelWidth;
        Image bg = m_publishResultRoot.AddComponent<Image>();
        bg.sprite = m_rounded;
        // The rounded sprite is drawn sliced, so its corners keep their size however large the
        // card grows.
        bg.type = Image.Type.Sliced;
        bg.color = RowCleanColor;
        bg.raycastTarget = true;

        // The title is pinned to the top edge. A sizeDelta.x of -24 with the anchors spanning the
        // width insets it 12 px on each side. It is 26 px tall and starts 8 px below the top.
        m_publishResultTitle = NewText("Title", m_publishResultRoot.transform, 18f, TextAlignmentOptions.Left);
        RectTransform titleRt = m_publishResultTitle.rectTransform;
        titleRt.anchorMin = new Vector2(0f, 1f);
        titleRt.anchorMax = new Vector2(1f, 1f);
        titleRt.pivot = new Vector2(0.5f, 1f);
        titleRt.sizeDelta = new Vector2(-24f, 26f);
        titleRt.anchoredPosition = new Vector2(0f, -8f);

        // The body fills the space between the title and the action bar. Its top offset is -34 (8
        // + 26), and its bottom offset is 46 (6 + 34 + 6). Overflow mode lets extra lines draw
        // past the rect instead of being cut off.
        m_publishResultBody = NewText("Body", m_publishResultRoot.transform, 15f, TextAlignmentOptions.TopLeft);
        m_publishResultBody.enableWordWrapping = true;
        m_publishResultBody.overflowMode = TextOverflowModes.Overflow;
        m_publishResultBody.color = TextColor;
        RectTransform bodyRt = m_publishResultBody.rectTransform;
        bodyRt.anchorMin = new Vector2(0f, 0f);
        bodyRt.anchorMax = new Vector2(1f, 1f);
        bodyRt.offsetMin = new Vector2(12f, 46f);
        bodyRt.offsetMax = new Vector2(-12f, -34f);

        // The action bar is a 34 px strip sitting 6 px above the card's bottom edge, and the
        // result buttons are laid out inside it.
        m_publishResultActions = NewUI("Actions", m_publishResultRoot.transform);
        RectTransform actRt = m_publishResultActions.GetComponent<RectTransform>();
        actRt.anchorMin = new Vector2(0f, 0f);
        actRt.anchorMax = new Vector2(1f, 0f);
        actRt.pivot = new Vector2(0.5f, 0f);
        actRt.sizeDelta = new Vector2(0f, 34f);
        actRt.anchoredPosition = new Vector2(0f, 6f);

        // The two 160 px buttons sit side by side. The first starts at x = 8 and the second at 8 +
        // 160 + 8 = 176, which leaves an 8 px gap. Their GameObjects are kept in fields.
        Button openPr = AddPublishResultButton(L("打开 PR", "OPEN PR"), 8f, 160f, OpenPublishPullRequest);
        m_publishResultPrButton = openPr.gameObject;

        Button refreshIndex = AddPublishResultButton(L("刷新索引", "REFRESH INDEX"), 8f + 160f + 8f, 160f, RefreshIndexFromPublish);
        m_publishResultRefreshButton = refreshIndex.gameObject;

        // The card is built fully but starts inactive.
        m_publishResultRoot.SetActive(false);
    }

    /// <summary>
    /// Places one result button inside the action bar. Its anchor and pivot are at the left middle,
    /// so offsetX is measured from the bar's left edge, and its height is InfoBarHeight.
    /// </summary>
    private Button AddPublishResultButton(string label, float offsetX, float width, UnityAction action)
    {
        Button button = NewButton("ResultButton", m_publishResultActions.transform, label);
        RectTransform rt = button.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 0.5f);
        rt.anchorMax = new Vector2(0f, 0.5f);
        rt.pivot = new Vector2(0f, 0.5f);
        rt.sizeDelta = new Vector2(width, InfoBarHeight);
        rt.anchoredPosition = new Vector2(offsetX, 0f);
        button.onClick.AddListener(action);
        return button;
    }

    /// <summary>
    /// Adds an accent-coloured heading. Its LayoutElement guarantees at least 28 px in the stacked
    /// content.
    /// </summary>
    private TMP_Text AddPublishSectionLabel(Transform parent, string text)
    {
        TMP_Text label = NewText("Section", parent, 17f, TextAlignmentOptions.Left);
        label.color = AccentColor;
        label.enableWordWrapping = true;
        label.text = text;
        label.gameObject.AddComponent<LayoutElement>().minHeight = 28f;
        return label;
    }

    /// <summary>
    /// Adds dim helper text. Wrapping plus Overflow mode let long multi-line descriptions keep all
    /// their lines, with 22 px as the minimum height.
    /// </summary>
    private TMP_Text AddPublishDescription(Transform parent, string text)
    {
        TMP_Text label = NewText("Description", parent, 14f, TextAlignmentOptions.TopLeft);
        label.color = DimTextColor;
        label.enableWordWrapping = true;
        label.overflowMode = TextOverflowModes.Overflow;
        label.text = text;
        LayoutElement layout = label.gameObject.AddComponent<LayoutElement>();
        layout.minHeight = 22f;
        return label;
    }

    // 文本输入行（左标题 / 右输入框），为创作模式的发布界面复用。
    private TMP_InputField AddPublishField(
        Transform parent,
        string label,
        string placeholder,
        bool multiline = false,
        bool password = false)
    {
        // The row height depends on multiline. The caption fills a left strip PublishLabelWidth
        // wide, and the input stretches from 156 px to the right edge.
        GameObject row = NewUI("Field", parent);
        LayoutElement rowLayout = row.AddComponent<LayoutElement>();
        float rowHeight = multiline ? PublishMultilineRowHeight : PublishFormRowHeight;
        rowLayout.minHeight = rowHeight;
        rowLayout.preferredHeight = rowHeight;

        TMP_Text caption = NewText("Caption", row.transform, 15f, TextAlignmentOptions.MidlineLeft);
        caption.color = DimTextColor;
        caption.text = label;
        RectTransform capRt = caption.rectTransform;
        capRt.anchorMin = new Vector2(0f, 0f);
        capRt.anchorMax = new Vector2(0f, 1f);
        capRt.pivot = new Vector2(0f, 0.5f);
        capRt.sizeDelta = new Vector2(PublishLabelWidth, 0f);
        capRt.anchoredPosition = Vector2.zero;

        TMP_InputField input = NewInput("Input", row.transform, placeholder, multiline);
        // NewInput has already set ContentType.Standard. These lines run after it and override
        // that setting, so the input keeps its masking.
        if (password)
        {
            // 密码遮码：显示为星号。
            input.contentType = TMP_InputField.ContentType.Password;
            input.characterValidation = TMP_InputField.CharacterValidation.None;
        }
        RectTransform inputRt = input.GetComponent<RectTransform>();
        inputRt.anchorMin = new Vector2(0f, 0f);
        inputRt.anchorMax = new Vector2(1f, 1f);
        inputRt.pivot = new Vector2(0.5f, 0.5f);
        // The 156 px left offset is the same start used by the BP button row, so inputs and
        // buttons line up in one column. The 4 px insets keep the box off the row's edges.
        inputRt.offsetMin = new Vector2(156f, 4f);
        inputRt.offsetMax = new Vector2(0f, -4f);
        return input;
    }

    // 输入框外壳：圆角底板 + 裁剪区 + 正文 + 占位符。
    private TMP_InputField NewInput(string name, Transform parent, string placeholder, bool multiline)
    {
        // Builds an input from scratch: a rounded background that doubles as the target graphic, a
        // clipped text area, a text child and a placeholder child, then wires the TMP_InputField
        // to them.
        GameObject row = NewUI(name, parent);
        Image bg = row.AddComponent<Image>();
        bg.sprite = m_rounded;
        bg.type = Image.Type.Sliced;
        bg.color = InputColor;
        bg.raycastTarget = true;

        GameObject area = NewUI("TextArea", row.transform);
        RectTransform areaRt = area.GetComponent<RectTransform>();
        Stretch(areaRt);
        // The text area is inset 8 px horizontally and 3 px vertically. RectMask2D then clips any
        // text that scrolls past that inset rectangle.
        areaRt.offsetMin = new Vector2(8f, 3f);
        areaRt.offsetMax = new Vector2(-8f, -3f);
        area.AddComponent<RectMask2D>();

        TMP_Text text = NewText("Text", area.transform, 16f, multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left);
        Stretch(text.rectTransform);
        text.enableWordWrapping = multiline;
        // A single-line field shows an ellipsis when its text is too long. A multiline field wraps
        // and overflows, and the mask clips what does not fit.
        text.overflowMode = multiline ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;

        TMP_Text holder = NewText("Placeholder", area.transform, 16f, multiline ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left);
        Stretch(holder.rectTransform);
        holder.enableWordWrapping = multiline;
        holder.fontStyle = FontStyles.Italic;
        // The placeholder reuses the dim text colour at 0.65 alpha and italic style, so it reads
        // differently from entered text.
        holder.color = new Color(DimTextColor.r, DimTextColor.g, DimTextColor.b, 0.65f);
        holder.text = placeholder;

        // The component is added only after its children exist, so viewport, text, placeholder and
        // target graphic can all be assigned right away.
        TMP_InputField input = row.AddComponent<TMP_InputField>();
        input.textViewport = areaRt;
        input.textComponent = text;
        input.placeholder = holder;
        input.targetGraphic = bg;
        input.fontAsset = m_font;
        input.pointSize = 16f;
        // With MultiLineNewline, Enter adds a line break instead of ending the edit. Single-line
        // fields take one line only.
        input.lineType = multiline ? TMP_InputField.LineType.MultiLineNewline : TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.Standard;
        input.characterValidation = TMP_InputField.CharacterValidation.None;
        // With rich text off, anything typed that looks like a TMP tag is kept as literal
        // characters.
        input.richText = false;
        // Setting restoreOriginalTextOnEscape to false means Escape keeps the typed text instead
        // of reverting it.
        input.restoreOriginalTextOnEscape = false;
        input.caretWidth = 2;
        input.customCaretColor = true;
        input.caretColor = AccentColor;
        input.selectionColor = new Color(AccentColor.r, AccentColor.g, AccentColor.b, 0.35f);
        // Every input starts empty. Callers that want a default value, like the version field,
        // must set it afterwards.
        input.text = string.Empty;
        return input;
    }

    // 复选框行：方框（选中时内部覆盖一块强调色）+ 说明文字（点说明文字也能切换）。
    private Toggle AddPublishToggle(Transform parent, string label, bool initial)
    {
        // The row, not the box, owns the Toggle. Clicks on the box or on the caption bubble up to
        // it, which is why clicking the caption also flips the value.
        GameObject row = NewUI("Toggle", parent);
        LayoutElement rowLayout = row.AddComponent<LayoutElement>();
        rowLayout.minHeight = InfoBarHeight;
        rowLayout.preferredHeight = InfoBarHeight;

        GameObject box = NewUI("Box", row.transform);
        RectTransform boxRt = box.GetComponent<RectTransform>();
        boxRt.anchorMin = new Vector2(0f, 0.5f);
        boxRt.anchorMax = new Vector2(0f, 0.5f);
        boxRt.pivot = new Vector2(0f, 0.5f);
        boxRt.sizeDelta = new Vector2(22f, 22f);
        boxRt.anchoredPosition = new Vector2(6f, 0f);
        Image boxBg = box.AddComponent<Image>();
        boxBg.sprite = m_rounded;
        boxBg.type = Image.Type.Sliced;
        boxBg.color = InputColor;
        boxBg.raycastTarget = true;

        // The checkmark is inset 5 px inside the 22 px box, which leaves a 12 px accent square.
        // The Toggle shows or hides it according to isOn.
        GameObject check = NewUI("Checkmark", box.transform);
        RectTransform checkRt = check.GetComponent<RectTransform>();
        Stretch(checkRt);
        checkRt.offsetMin = new Vector2(5f, 5f);
        checkRt.offsetMax = new Vector2(-5f, -5f);
        Image checkImg = check.AddComponent<Image>();
        checkImg.sprite = m_rounded;
        checkImg.type = Image.Type.Sliced;
        checkImg.color = AccentColor;
        // The checkmark ignores raycasts, so a click on it lands on the box below and still
        // reaches the row's Toggle.
        checkImg.raycastTarget = false;

        TMP_Text caption = NewText("Label", row.transform, 16f, TextAlignmentOptions.MidlineLeft);
        caption.color = TextColor;
        caption.text = label;
        caption.raycastTarget = true;
        RectTransform capRt = caption.rectTransform;
        capRt.anchorMin = new Vector2(0f, 0f);
        capRt.anchorMax = new Vector2(1f, 1f);
        // The caption starts PublishHeaderHeight in from the left edge, which keeps it clear of
        // the box at x = 6..28.
        capRt.offsetMin = new Vector2(PublishHeaderHeight, 0f);
        capRt.offsetMax = new Vector2(0f, 0f);

        Toggle toggle = row.AddComponent<Toggle>();
        toggle.targetGraphic = boxBg;
        toggle.graphic = checkImg;
        toggle.isOn = initial;
        return toggle;
    }

    // 图片预览：顶对齐的固定方框。
    private RawImage AddImagePreview(Transform parent, float width, float height)
    {
        // The preview is anchored at the top left, 6 px in and 4 px down. Until a texture is set,
        // it shows a faint white fill at 0.08 alpha as an empty frame.
        GameObject box = NewUI("Preview", parent);
        RectTransform rt = box.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.sizeDelta = new Vector2(width, height);
        rt.anchoredPosition = new Vector2(6f, -4f);
        RawImage image = box.AddComponent<RawImage>();
        image.color = new Color(1f, 1f, 1f, 0.08f);
        image.raycastTarget = false;
        return image;
    }

    // 预览 + 说明文字的一行（封面 / 头像各一行）。
    private void AddPreviewRow(Transform parent, float width, float height, out RawImage preview, out TMP_Text info)
    {
        // The row is 8 px taller than the preview, matching the 4 px top offset plus a 4 px bottom
        // margin.
        GameObject row = NewUI("PreviewRow", parent);
        LayoutElement rowLayout = row.AddComponent<LayoutElement>();
        rowLayout.minHeight = height + 8f;
        rowLayout.preferredHeight = height + 8f;

        preview = AddImagePreview(row.transform, width, height);

        info = NewText("Info", row.transform, 14f, TextAlignmentOptions.MidlineLeft);
        info.color = DimTextColor;
        info.enableWordWrapping = true;
        info.overflowMode = TextOverflowModes.Overflow;
        RectTransform infoRt = info.rectTransform;
        infoRt.anchorMin = new Vector2(0f, 0f);
        infoRt.anchorMax = new Vector2(1f, 1f);
        // Info text starts at width + 14, which is the 6 px preview offset plus an 8 px gap. It
        // fills the rest of the row.
        infoRt.offsetMin = new Vector2(width + 14f, 4f);
        infoRt.offsetMax = new Vector2(-4f, -4f);
    }

    /// <summary>
    /// Same row pattern as AddPublishField, but with a 200 px button at x = 156 instead of an
    /// input. The hint starts at 366, which is 156 + 200 + 10.
    /// </summary>
    private void AddPublishButtonRow(Transform parent, string label, string hint, UnityAction onClick, out TMP_Text buttonLabel)
    {
        GameObject row = NewUI("ButtonRow", parent);
        LayoutElement rowLayout = row.AddComponent<LayoutElement>();
        rowLayout.minHeight = PublishFormRowHeight;
        rowLayout.preferredHeight = PublishFormRowHeight;

        TMP_Text caption = NewText("Caption", row.transform, 15f, TextAlignmentOptions.MidlineLeft);
        caption.color = DimTextColor;
        caption.text = label;
        RectTransform capRt = caption.rectTransform;
        capRt.anchorMin = new Vector2(0f, 0f);
        capRt.anchorMax = new Vector2(0f, 1f);
        capRt.pivot = new Vector2(0f, 0.5f);
        capRt.sizeDelta = new Vector2(PublishLabelWidth, 0f);
        capRt.anchoredPosition = Vector2.zero;

        Button button = NewButton("Choice", row.transform, string.Empty);
        RectTransform btnRt = button.GetComponent<RectTransform>();
        btnRt.anchorMin = new Vector2(0f, 0.5f);
        btnRt.anchorMax = new Vector2(0f, 0.5f);
        btnRt.pivot = new Vector2(0f, 0.5f);
        btnRt.sizeDelta = new Vector2(200f, InfoBarHeight);
        btnRt.anchoredPosition = new Vector2(156f, 0f);
        button.onClick.AddListener(onClick);
        // The caller writes the button's text later through buttonLabel. The lookup may return
        // null, so the ellipsis setting is guarded, and RefreshPublishBpLabel skips the update in
        // that case.
        buttonLabel = button.GetComponentInChildren<TMP_Text>();
        if (buttonLabel != null)
        {
            buttonLabel.overflowMode = TextOverflowModes.Ellipsis;
        }

        TMP_Text hintText = NewText("Hint", row.transform, 14f, TextAlignmentOptions.MidlineLeft);
        hintText.color = DimTextColor;
        hintText.text = hint;
        RectTransform hintRt = hintText.rectTransform;
        hintRt.anchorMin = new Vector2(0f, 0.5f);
        hintRt.anchorMax = new Vector2(1f, 0.5f);
        hintRt.pivot = new Vector2(0f, 0.5f);
        hintRt.offsetMin = new Vector2(366f, 0f);
        hintRt.offsetMax = new Vector2(0f, 0f);
    }

    /// <summary>
    /// The strip uses a horizontal layout that does not control child sizes, so every button keeps
    /// the fixed width set in AddStripButton.
    /// </summary>
    private void AddImageStrip(Transform parent, string[] labels, UnityAction[] actions)
    {
        GameObject strip = NewUI("ButtonStrip", parent);
        HorizontalLayoutGroup layout = strip.AddComponent<HorizontalLayoutGroup>();
        layout.childControlWidth = false;
        layout.childControlHeight = false;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.spacing = 8f;
        layout.padding = new RectOffset(0, 0, 2, 2);
        LayoutElement stripLayout = strip.AddComponent<LayoutElement>();
        stripLayout.minHeight = 34f;
        stripLayout.preferredHeight = 34f;

        for (int i = 0; i < labels.Length; i++)
        {
            // An action is matched to each label by index. A label with no matching action gets
            // null, which makes a button with no listener.
            AddStripButton(strip.transform, labels[i], i < actions.Length ? actions[i] : null);
        }
    }

    private Button AddStripButton(Transform parent, string label, UnityAction onClick)
    {
        // The 140 px width is set both on sizeDelta and as LayoutElement.minWidth, so the button
        // has that width whether or not a layout drives it.
        const float stripButtonWidth = 140f;
        Button button = NewButton("StripButton", parent, label);
        button.GetComponent<RectTransform>().sizeDelta = new Vector2(stripButtonWidth, InfoBarHeight);
        LayoutElement layout = button.gameObject.AddComponent<LayoutElement>();
        layout.minWidth = stripButtonWidth;
        layout.minHeight = InfoBarHeight;
        layout.preferredHeight = InfoBarHeight;
        if (onClick != null)
        {
            button.onClick.AddListener(onClick);
        }

        return button;
    }

    // === 底盘变体（点击循环切换）===
    private string PublishBpCode()
    {
        // The index is clamped before use. With a four-entry list, -1 would read entry 0 and 9
        // would read entry 3.
        return WorkshopBpVariant.All[Mathf.Clamp(m_publishBpIndex, 0, WorkshopBpVariant.All.Length - 1)];
    }

    private void CyclePublishBp()
    {
        // The index steps forward and wraps around with modulo. With four variants the sequence is
        // 0, 1, 2, 3, 0.
        m_publishBpIndex = (m_publishBpIndex + 1) % WorkshopBpVariant.All.Length;
        RefreshPublishBpLabel();
    }

    private void RefreshPublishBpLabel()
    {
        if (m_publishBpLabel != null)
        {
            // The text shown is a prefix plus BpVariantShortLabel of the clamped code, so the
            // label always names a real entry.
            m_publishBpLabel.text = L("适配：", "for: ") + BpVariantShortLabel(PublishBpCode());
        }
    }

    // === 封面 / 头像：截图 / 选文件 / 输入路径 ===
    private void PrepareCoverFromScreenshot()
    {
        // The capture runs as a coroutine, and the callback receives the PNG bytes later.
        StartCoroutine(WorkshopScreenshot.CapturePng(png =>
        {
            // A null capture only posts an error status and leaves the current cover unchanged.
            if (png == null)
            {
                SetStatus(L("截图失败：没有拿到画面。", "Screenshot failed: no frame captured."), true);
                return;
            }

            // The bytes are written to a temp file named from the "cover" kind. That file path
            // then goes into ApplyCoverPath, the same place a picked path leads.
            string image = WorkshopScreenshot.SavePngToTemp(png, WorkshopScreenshot.TempFileName("cover"));
            ApplyCoverPath(image);
        }));
    }

    /// <summary>
    /// There is no native picker: this opens a text dialog with an empty default and hands the
    /// entered path, tagged with kind, to ApplyImageByPath.
    /// </summary>
    private void PickImagePath(string kind)
    {
        ShowInputDialog(
            L("选择图片文件", "Pick an image file"),
            L("输入 png / jpg 图片的完整路径（此版本没有系统文件选择器）", "Full path to a png / jpg image (no system file picker in this build)"),
            string.Empty,
            path => ApplyImageByPath(kind, path));
    }

    /// <summary>
    /// Differs from PickImagePath only in the dialog texts. Both end in ApplyImageByPath with the
    /// same kind.
    /// </summary>
    private void PickImagePathByInput(string kind)
    {
        ShowInputDialog(
            L("输入图片路径", "Image path"),
            L("完整文件路径（png / jpg）", "full file path (png / jpg)"),
            string.Empty,
            path => ApplyImageByPath(kind, path));
    }
}
