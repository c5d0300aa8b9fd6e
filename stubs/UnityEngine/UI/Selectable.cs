// Stand-in for UnityEngine.UI (Unity UI): controls whose value setters fire onValueChanged, as in Unity.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Tints of a control in its states.
    /// </summary>
    [Serializable]
    public struct ColorBlock
    {
        /// <summary>
        /// Tint when idle.
        /// </summary>
        public Color normalColor;

        /// <summary>
        /// Tint under the pointer.
        /// </summary>
        public Color highlightedColor;

        /// <summary>
        /// Tint while pressed.
        /// </summary>
        public Color pressedColor;

        /// <summary>
        /// Unity's default tints.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f)
        };
    }

    /// <summary>
    /// Base of the controls that take input.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Selectable : UIBehaviour
    {
        [SerializeField]
        private bool _interactable = true;
        [SerializeField]
        private ColorBlock _colors = ColorBlock.defaultColorBlock;

        /// <summary>
        /// Whether the control accepts input.
        /// </summary>
        public bool interactable { get => _interactable; set => _interactable = value; }

        /// <summary>
        /// Tints of the control's states.
        /// </summary>
        public ColorBlock colors { get => _colors; set => _colors = value; }

        /// <summary>
        /// True when the control and every enclosing enabled CanvasGroup are interactable.
        /// </summary>
        public virtual bool IsInteractable()
        {
            if (!_interactable)
                return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.interactable)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// A push button.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        /// <summary>
        /// Event fired by a click.
        /// </summary>
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        private ButtonClickedEvent _onClick;

        /// <summary>
        /// Fired when the button is clicked.
        /// </summary>
        public ButtonClickedEvent onClick { get => _onClick ??= new ButtonClickedEvent(); set => _onClick = value; }

        /// <summary>
        /// A click: fires onClick when the button is active and interactable.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                onClick.Invoke();
        }
    }

    /// <summary>
    /// A value chosen between minValue and maxValue.
    /// </summary>
    public class Slider : Selectable
    {
        /// <summary>
        /// Event fired with the new value.
        /// </summary>
        [Serializable]
        public class SliderEvent : UnityEvent<float>
        {
        }

        [SerializeField]
        private float _minValue;
        [SerializeField]
        private float _maxValue = 1f;
        [SerializeField]
        private float _value;
        private SliderEvent _onValueChanged;

        /// <summary>
        /// Fired when the value changes through the value setter.
        /// </summary>
        public SliderEvent onValueChanged { get => _onValueChanged ??= new SliderEvent(); set => _onValueChanged = value; }

        /// <summary>
        /// Lowest value; the value is clamped again when it changes.
        /// </summary>
        public float minValue { get => _minValue; set { if (_minValue != value) { _minValue = value; Set(_value, true); } } }

        /// <summary>
        /// Highest value; the value is clamped again when it changes.
        /// </summary>
        public float maxValue { get => _maxValue; set { if (_maxValue != value) { _maxValue = value; Set(_value, true); } } }

        /// <summary>
        /// Current value (clamped); setting a new value fires onValueChanged.
        /// </summary>
        public virtual float value { get => _value; set => Set(value, true); }

        /// <summary>
        /// Sets the value without firing onValueChanged.
        /// </summary>
        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        private void Set(float input, bool sendCallback)
        {
            float newValue = _minValue <= _maxValue ? Mathf.Clamp(input, _minValue, _maxValue) : Mathf.Clamp(input, _maxValue, _minValue);
            if (_value == newValue)
                return;
            _value = newValue;
            if (sendCallback)
                onValueChanged.Invoke(newValue);
        }
    }

    /// <summary>
    /// An on/off switch.
    /// </summary>
    public class Toggle : Selectable, IPointerClickHandler
    {
        /// <summary>
        /// Event fired with the new state.
        /// </summary>
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        [SerializeField]
        private bool _isOn;
        private ToggleEvent _onValueChanged;

        /// <summary>
        /// Fired when the state changes through the isOn setter or a click.
        /// </summary>
        public ToggleEvent onValueChanged { get => _onValueChanged ??= new ToggleEvent(); set => _onValueChanged = value; }

        /// <summary>
        /// Current state; setting a new state fires onValueChanged.
        /// </summary>
        public bool isOn { get => _isOn; set => Set(value); }

        /// <summary>
        /// A click flips the state when the toggle is active and interactable.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable())
                isOn = !isOn;
        }

        private void Set(bool value)
        {
            if (_isOn == value)
                return;
            _isOn = value;
            onValueChanged.Invoke(value);
        }
    }
}
