// Stand-in for Unity: the TextMeshPro text, input field and font asset the game calls; text size is an estimate.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Keeps text and estimates its size from the font size alone, with no glyph metrics. An input
    /// field takes characters from EventSystem.Type while focused, where focus comes from selection
    /// or a left click and ends on Enter, deselection or disable.
    /// </summary>
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514, Right = 516, BottomRight = 1028, MidlineLeft = 8193, MidlineRight = 8196 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        string m_text = "";
        public virtual string text { get => m_text; set { m_text = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float preferredHeight => GetPreferredValues(text, rectTransform.rect.width, 0).y;

        // Estimate: a character is 0.55 em wide, a line 1.2 em high; words wrap to the width when wrapping.
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            if (string.IsNullOrEmpty(text)) return Vector2.zero;
            float advance = .55f * fontSize;
            // With fontSize 36 a character advance is 19.8, so a width of 100 allows 5 characters
            // a line; with wrapping off or a width of 0 a line has no limit.
            int max = textWrappingMode != TextWrappingModes.NoWrap && width > 0 ? Math.Max(1, (int)(width / advance)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var paragraph in text.Split('\n'))
            {
                int length = 0;
                lines++;
                foreach (var word in paragraph.Split(' '))
                {
                    if (length > 0 && length + 1 + word.Length > max) { lines++; length = 0; }
                    else if (length > 0) length++;
                    for (length += word.Length; length > max; length -= max) { lines++; widest = max; }
                    widest = Math.Max(widest, length);
                }
            }
            return new Vector2(widest * advance, lines * 1.2f * fontSize);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    // Editing (isFocused) starts when the field is selected or clicked and ends with Enter or when it
    // loses the selection; EventSystem.Type feeds it characters.
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType { Standard, IntegerNumber }
        string m_Text = "";
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public RectTransform textViewport { get; set; }
        public ContentType contentType { get; set; }
        public UnityEvent<string> onValueChanged { get; set; } = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit { get; set; } = new UnityEvent<string>();
        public bool isFocused { get; private set; }
        bool allSelected;
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool sendCallback)
        {
            if (text == value) return;
            string result = "";
            foreach (char c in (value ?? "").Replace("\n", "").Replace("\t", "")) if (Valid(result, c)) result += c;
            m_Text = result;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(text);
        }

        bool Valid(string before, char c) => contentType != ContentType.IntegerNumber || (c >= '0' && c <= '9') || (c == '-' && before.Length == 0);

        void UpdateLabel()
        {
            if (textComponent) textComponent.text = m_Text;
            if (placeholder) placeholder.enabled = m_Text.Length == 0;
        }

        internal void Key(char c)
        {
            if (!isFocused) return;
            if (c == '\n' || c == '\r') { Deactivate(); return; }
            // Focusing selects all the text (Unity's onFocusSelectAll), so the first key replaces it.
            bool replace = allSelected && m_Text.Length > 0; allSelected = false;
            if (replace) { m_Text = ""; if (c == '\b') { UpdateLabel(); onValueChanged.Invoke(text); return; } }
            if (c == '\b') { if (m_Text.Length > 0) { m_Text = m_Text.Substring(0, m_Text.Length - 1); UpdateLabel(); onValueChanged.Invoke(text); } return; }
            if (!Valid(m_Text, c)) return;
            m_Text += c;
            UpdateLabel();
            onValueChanged.Invoke(text);
        }

        void Activate() { if (!isFocused && textComponent && textComponent.font && IsActive() && IsInteractable()) isFocused = allSelected = true; }

        // The Enter key ends editing, as the keyboard's Enter does in Unity.
        void Update() { if (isFocused && UnityEngine.InputSystem.Keyboard.current.enterKey.wasPressedThisFrame) Deactivate(); }

        void Deactivate()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(text);
        }

        protected override void OnEnable() { base.OnEnable(); if (textComponent) UpdateLabel(); }
        protected override void OnDisable() { Deactivate(); base.OnDisable(); }
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); Activate(); }
        public override void OnDeselect(BaseEventData eventData) { Deactivate(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Activate(); }
    }
}
