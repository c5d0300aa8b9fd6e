// Stand-in for TMPro (TextMeshPro): plain text, input field and dropdown that keep their values; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Horizontal and vertical placement of text.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    /// <summary>
    /// Font style flags.
    /// </summary>
    [Flags]
    public enum FontStyles
    {
        Bold = 1
    }

    /// <summary>
    /// Base of the TextMeshPro texts.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField]
        private string _text = "";
        [SerializeField]
        private float _fontSize = 36f;
        [SerializeField]
        private FontStyles _fontStyle;
        [SerializeField]
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        [SerializeField]
        private bool _richText = true;

        /// <summary>
        /// The text shown.
        /// </summary>
        public virtual string text { get => _text; set => _text = value ?? ""; }

        /// <summary>
        /// Font size in points.
        /// </summary>
        public float fontSize { get => _fontSize; set => _fontSize = value; }

        /// <summary>
        /// Font style flags.
        /// </summary>
        public FontStyles fontStyle { get => _fontStyle; set => _fontStyle = value; }

        /// <summary>
        /// Text alignment.
        /// </summary>
        public TextAlignmentOptions alignment { get => _alignment; set => _alignment = value; }

        /// <summary>
        /// Whether rich text tags are read.
        /// </summary>
        public bool richText { get => _richText; set => _richText = value; }
    }

    /// <summary>
    /// TextMeshPro text on a UI canvas.
    /// </summary>
    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>
    /// A single-line text field.
    /// </summary>
    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// Event fired with the field's text.
        /// </summary>
        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [SerializeField]
        private string _text = "";
        private OnChangeEvent _onValueChanged;

        /// <summary>
        /// Fired when the text changes.
        /// </summary>
        public OnChangeEvent onValueChanged { get => _onValueChanged ??= new OnChangeEvent(); set => _onValueChanged = value; }

        /// <summary>
        /// The field's text; setting a different text fires onValueChanged.
        /// </summary>
        public string text
        {
            get => _text;
            set
            {
                string newText = value ?? "";
                if (_text == newText)
                    return;
                _text = newText;
                onValueChanged.Invoke(_text);
            }
        }
    }

    /// <summary>
    /// A list of options with one selected.
    /// </summary>
    public class TMP_Dropdown : Selectable
    {
        /// <summary>
        /// One option of the list.
        /// </summary>
        [Serializable]
        public class OptionData
        {
            [SerializeField]
            private string _text;

            /// <summary>
            /// An empty option.
            /// </summary>
            public OptionData()
            {
            }

            /// <summary>
            /// An option with a caption.
            /// </summary>
            public OptionData(string text)
            {
                _text = text;
            }

            /// <summary>
            /// The option's caption.
            /// </summary>
            public string text { get => _text; set => _text = value; }
        }

        /// <summary>
        /// Event fired with the new index.
        /// </summary>
        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        [SerializeField]
        private List<OptionData> _options = new List<OptionData>();
        [SerializeField]
        private int _value;
        private DropdownEvent _onValueChanged;

        /// <summary>
        /// Fired when the selected index changes through the value setter.
        /// </summary>
        public DropdownEvent onValueChanged { get => _onValueChanged ??= new DropdownEvent(); set => _onValueChanged = value; }

        /// <summary>
        /// The options.
        /// </summary>
        public List<OptionData> options { get => _options; set => _options = value ?? new List<OptionData>(); }

        /// <summary>
        /// Selected index; setting another index fires onValueChanged (ignored while there are no options).
        /// </summary>
        public int value { get => _value; set => SetValue(value); }

        /// <summary>
        /// Adds options with these captions.
        /// </summary>
        public void AddOptions(List<string> optionList)
        {
            foreach (string option in optionList)
                _options.Add(new OptionData(option));
        }

        /// <summary>
        /// Removes every option and selects index 0, without firing onValueChanged.
        /// </summary>
        public void ClearOptions()
        {
            _options.Clear();
            _value = 0;
        }

        private void SetValue(int input)
        {
            if (_options.Count == 0)
                return;
            int newValue = Mathf.Clamp(input, 0, _options.Count - 1);
            if (newValue == _value)
                return;
            _value = newValue;
            onValueChanged.Invoke(_value);
        }
    }
}
