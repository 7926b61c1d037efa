/*
 * Builds the package detail page as a hidden sibling page laid out like the manage page. It has a
 * header with a title and a back button wired to CloseDetail, and a bottom action bar with an
 * install button wired to InstallFromDetail, a hidden edit-info button wired to EditFromDetail,
 * and a status line. In the middle is a scroll view whose content container starts empty. The
 * title, action button, its label, edit button, status text, content and scroll view are kept in
 * fields for other code to fill and toggle.
 */
using System;
using Innovation.Workshop.Publishing;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Innovation.Workshop
{
    // The game's own Button sits in the global namespace; the UI button is meant here.
    using Button = UnityEngine.UI.Button;
    // 「包详情」页的构建。包详情是一个独立的**同级页面**，不是模态面板。
    //
    // 布局（自上而下）：顶栏（标题 + 返回）→ 底部动作栏（安装 + 编辑信息 + 状态）
    // → 中间滚动区。
    public partial class WorkshopUI
    {
        // 构建详情页的根节点（默认隐藏）。详情页是一个同级页面，不是弹窗浮层。
        private void BuildDetail(Transform parent)
        {
            // The page fills its parent except for a FooterHeight strip at the bottom and a
            // HeaderHeight strip at the top.
            m_detailRoot = NewUI("Detail", parent);
            RectTransform rt = m_detailRoot.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(0, FooterHeight);          // 底部让详情页自己的动作栏
            rt.offsetMax = new Vector2(0f, -HeaderHeight);                 // 顶部让出页签栏

            // The raycast-target background catches pointer events, so clicks do not reach content
            // behind the page.
            Image bg = m_detailRoot.AddComponent<Image>();
            bg.sprite = m_rounded;
            bg.type = Image.Type.Sliced;
            bg.color = PanelColor;
            bg.raycastTarget = true;

            // 顶栏：标题 + 返回。
            GameObject header = NewUI("DetailHeader", m_detailRoot.transform);
            RectTransform hrt = header.GetComponent<RectTransform>();
            hrt.anchorMin = new Vector2(0, 1);
            hrt.anchorMax = new Vector2(1, 1);
            hrt.pivot = new Vector2(0.5f, 1);
            hrt.sizeDelta = new Vector2(0, PublishHeaderHeight);
            hrt.anchoredPosition = Vector2.zero;

            Image hbg = header.AddComponent<Image>();
            hbg.sprite = m_rounded;
            hbg.type = Image.Type.Sliced;
            hbg.color = HeaderColor;

            // The title is kept in m_detailTitle; the text set here is only its initial value.
            m_detailTitle = NewText("Title", header.transform, 20f, TextAlignmentOptions.Left);
            m_detailTitle.text = L("包详情", "PACKAGE");
            m_detailTitle.color = TextColor;
            RectTransform trt = m_detailTitle.rectTransform;
            trt.anchorMin = new Vector2(0, 0);
            trt.anchorMax = new Vector2(1, 1);
            trt.offsetMin = new Vector2(18f, 0f);
            // The -124 right inset keeps the title clear of the back button at the right edge.
            trt.offsetMax = new Vector2(-124f, 0f);

            Button back = NewButton("Back", header.transform, L("返回", "BACK"));
            RectTransform brt = back.GetComponent<RectTransform>();
            brt.anchorMin = new Vector2(1, 0.5f);
            brt.anchorMax = new Vector2(1, 0.5f);
            brt.pivot = new Vector2(1, 0.5f);
            brt.sizeDelta = new Vector2(FooterHeight, InfoBarHeight);
            brt.anchoredPosition = new Vector2(-10f, 0f);
            back.onClick.AddListener(CloseDetail);

            // 底部动作栏：主按钮 + 编辑信息 + 状态栏。
            GameObject bar = NewUI("DetailActions", m_detailRoot.transform);
            RectTransform barRt = bar.GetComponent<RectTransform>();
            barRt.anchorMin = new Vector2(0, 0);
            barRt.anchorMax = new Vector2(1, 0);
            barRt.pivot = new Vector2(0.5f, 0);
            // The action bar is 58 high and pinned to the bottom edge of the page.
            barRt.sizeDelta = new Vector2(0, 58f);
            barRt.anchoredPosition = Vector2.zero;

            m_detailActionButton = NewButton("Install", bar.transform, L("安装", "INSTALL"));
            RectTransform art = m_detailActionButton.GetComponent<RectTransform>();
            art.anchorMin = new Vector2(0, 0.5f);
            art.anchorMax = new Vector2(0, 0.5f);
            art.pivot = new Vector2(0, 0.5f);
            art.sizeDelta = new Vector2(160f, 40f);
            art.anchoredPosition = new Vector2(14f, 0f);
            Image abg = m_detailActionButton.GetComponent<Image>();
            if (abg != null) abg.color = AccentColor;
            m_detailActionButton.onClick.AddListener(InstallFromDetail);
            // The caption is cached as the first TMP_Text among the button's children, so the
            // label can be changed without looking it up again.
            m_detailActionLabel = m_detailActionButton.GetComponentInChildren<TMP_Text>();

            // 「编辑信息」按钮，默认隐藏。
            Button edit = NewButton("EditInfo", bar.transform, L("编辑信息", "EDIT INFO"));
            RectTransform ert = edit.GetComponent<RectTransform>();
            ert.anchorMin = new Vector2(0, 0.5f);
            ert.anchorMax = new Vector2(0, 0.5f);
            ert.pivot = new Vector2(0, 0.5f);
            ert.sizeDelta = new Vector2(PublishLabelWidth, 40f);
            // The edit button starts at x 186, 12 past the end of the install button (14 + 160 =
            // 174).
            ert.anchoredPosition = new Vector2(186f, 0f);
            Image ebg = edit.GetComponent<Image>();
            if (ebg != null) ebg.color = ButtonColor;
            edit.onClick.AddListener(EditFromDetail);
            m_detailEditButton = edit.gameObject;
            // The edit button starts hidden, and m_detailEditButton keeps its GameObject so it can
            // be shown later.
            m_detailEditButton.SetActive(false);

            m_detailStatusText = NewText("DetailStatus", bar.transform, 14f, TextAlignmentOptions.MidlineLeft);
            m_detailStatusText.color = DimTextColor;
            m_detailStatusText.enableWordWrapping = true;
            RectTransform srt = m_detailStatusText.rectTransform;
            srt.anchorMin = new Vector2(0, 0);
            srt.anchorMax = new Vector2(1, 1);
            // The status text starts at x 348, to the right of both buttons.
            srt.offsetMin = new Vector2(348f, 6f);
            srt.offsetMax = new Vector2(-14f, -6f);

            // 中间滚动区。
            float topMargin = 82f;
            // The viewport is inset 12 at both sides and 64 from the bottom, which clears the
            // 58-high bar. It is inset topMargin + 2 = 84 from the top.
            GameObject viewport = NewUI("DetailViewport", m_detailRoot.transform);
            RectTransform vrt = viewport.GetComponent<RectTransform>();
            vrt.anchorMin = new Vector2(0, 0);
            vrt.anchorMax = new Vector2(1, 1);
            vrt.offsetMin = new Vector2(12f, 64f);
            vrt.offsetMax = new Vector2(-12f, -topMargin - 2f);

            Image vbg = viewport.AddComponent<Image>();
            vbg.color = ViewportColor;
            vbg.raycastTarget = true;
            // RectMask2D clips content that has scrolled outside the viewport.
            viewport.AddComponent<RectMask2D>();

            GameObject content = NewUI("DetailContent", viewport.transform);
            m_detailContent = content.GetComponent<RectTransform>();
            // Top anchors and a top pivot make the content grow downward from the viewport's top
            // edge.
            m_detailContent.anchorMin = new Vector2(0, 1);
            m_detailContent.anchorMax = new Vector2(1, 1);
            m_detailContent.pivot = new Vector2(0.5f, 1);
            m_detailContent.offsetMin = Vector2.zero;
            m_detailContent.offsetMax = Vector2.zero;

            VerticalLayoutGroup vlg = content.AddComponent<VerticalLayoutGroup>();
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 4f;
            vlg.padding = new RectOffset(10, 10, 6, 6);

            // The fitter sizes the content to its preferred height; without it the content height
            // stays zero and nothing scrolls.
            ContentSizeFitter csf = content.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Scrolling is vertical only and clamped at both ends. One wheel step moves
            // InfoBarHeight units.
            ScrollRect sr = viewport.AddComponent<ScrollRect>();
            sr.content = m_detailContent;
            sr.viewport = vrt;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = InfoBarHeight;
            m_detailScroll = sr;

            // The page is built hidden.
            m_detailRoot.SetActive(false);
        }
    }
}
