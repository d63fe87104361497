// Stand-in for TextMesh Pro (TMPro): text components hold their text and settings and estimate their size
// plainly (each character half the font size wide, each line 1.2 font sizes tall, rich-text tags left out).
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, MidlineLeft = 4097, Midline = 4098 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_TextInfo
    {
        public int characterCount;
    }
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        readonly TMP_TextInfo m_info = new TMP_TextInfo();
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        public Vector4 margin { get; set; }
        public TMP_TextInfo textInfo { get { ForceMeshUpdate(); return m_info; } }
        public void ForceMeshUpdate() { m_info.characterCount = Plain(text).Length; }
        public float preferredWidth => Measure(text, 0f, Size()).x;
        public float preferredHeight => Measure(text, Box().x, Size()).y;
        public Vector2 GetPreferredValues(string text, float width, float height) => Measure(text, width, Size());
        // Text is clipped only when the overflow mode does not let it run past its rect; auto-sizing
        // first shrinks the font down to fontSizeMin.
        public bool isTextOverflowing
        {
            get
            {
                if (overflowMode == TextOverflowModes.Overflow || !rectTransform) return false;
                var box = Box();
                for (float size = Size(); ; size -= 1f)
                {
                    var need = Measure(text, box.x, size);
                    if (need.x <= box.x + 0.01f && need.y <= box.y + 0.01f) return false;
                    if (!enableAutoSizing || size - 1f < fontSizeMin) return true;
                }
            }
        }
        float Size() => enableAutoSizing ? fontSizeMax : fontSize;
        Vector2 Box() => rectTransform ? rectTransform.rect.size : Vector2.zero;
        static string Plain(string value) => Regex.Replace(value ?? "", "<[^>]*>", "");
        // The width and height the text needs when wrapped at width (0 = no limit), margins included.
        Vector2 Measure(string value, float width, float size)
        {
            float charWidth = size * 0.5f, widest = 0f; int lines = 0;
            float room = width - margin.x - margin.z;
            int perLine = width > 0f && textWrappingMode != TextWrappingModes.NoWrap && textWrappingMode != TextWrappingModes.PreserveWhitespaceNoWrap
                ? Math.Max(1, (int)(room / charWidth)) : int.MaxValue;
            foreach (var paragraph in Plain(value).Split('\n'))
            {
                int column = 0; lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    if (column > 0 && column + 1 + word.Length <= perLine) column += 1 + word.Length;
                    else
                    {
                        if (column > 0) lines++;
                        column = word.Length;
                        while (column > perLine) { lines++; column -= perLine; }
                    }
                    widest = Math.Max(widest, column * charWidth);
                }
            }
            return new Vector2(widest + margin.x + margin.z, lines * size * 1.2f + margin.y + margin.w);
        }
    }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
    // The field holds its text (setting it calls onValueChanged), is focused between
    // ActivateInputField and DeactivateInputField (or losing the selection), and ending an edit
    // calls onEndEdit.
    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public enum ContentType { Standard = 0, IntegerNumber = 2 }
        public class OnChangeEvent : UnityEngine.Events.UnityEvent<string> { }
        public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
        string m_text = "";
        int m_caret;
        TMP_FontAsset m_font;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public bool isFocused { get; private set; }
        public TMP_FontAsset fontAsset
        {
            get => m_font;
            set { m_font = value; if (textComponent) textComponent.font = value; }
        }
        public int caretPosition
        {
            get => m_caret;
            set => m_caret = Math.Clamp(value, 0, m_text.Length);
        }
        public string text
        {
            get => m_text;
            set
            {
                var accepted = value ?? "";
                if (contentType == ContentType.IntegerNumber) accepted = Regex.Replace(accepted, "(?!^-)[^0-9]", "");
                if (characterLimit > 0 && accepted.Length > characterLimit) accepted = accepted.Substring(0, characterLimit);
                if (accepted == m_text) return;
                m_text = accepted; m_caret = Math.Min(m_caret, m_text.Length);
                if (textComponent) textComponent.text = accepted;
                onValueChanged.Invoke(accepted);
            }
        }
        /// <summary>
        /// Focus is taken at once here, while TextMesh Pro takes it in the field's next update, so
        /// there isFocused stays false until then.
        /// </summary>
        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable()) return;
            isFocused = true; m_caret = m_text.Length;
        }
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_text);
        }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); }
        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }
    }
    public class TMP_Dropdown : UnityEngine.UI.Selectable { }
    public static class ShaderUtilities
    {
        public static int ID_FaceColor = Shader.PropertyToID("_FaceColor");
    }
}
