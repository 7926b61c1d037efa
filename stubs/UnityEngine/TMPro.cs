// Stand-in for TextMesh Pro (TMPro): text components holding their string and settings, the
// input field (its text, submit and change events), font assets and settings. No renderer.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, Midline = 4098, MidlineLeft = 4097, MidlineRight = 4100,
        CenterGeoAligned = 546, Justified = 520,
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject
    {
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new List<TMP_FontAsset>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }

        /// <summary>Lines of the text at 1.2 times the font size (no glyph layout here).</summary>
        public float preferredHeight => (text.Split('\n').Length) * fontSize * 1.2f;

        /// <summary>
        /// This does nothing here, unlike TMP, which rebuilds the text mesh.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        /// <summary>Setting a different text raises onValueChanged, as TMP does.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                // The text is stored as given, unlike TMP, which runs each character through
                // characterValidation when one is set.
                string v = value ?? "";
                if (v == m_Text) return;
                m_Text = v;
                ShowText();
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>The text component shows the text, or a star a character for a password.</summary>
        private void ShowText()
        {
            if (textComponent != null) textComponent.text = contentType == ContentType.Password ? new string('*', m_Text.Length) : m_Text;
        }

        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 14f;
        public LineType lineType { get; set; }
        public ContentType contentType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public bool richText { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public int caretWidth { get; set; } = 1;
        public bool customCaretColor { get; set; }
        public Color caretColor { get; set; } = Color.white;
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
    }
}
