// Stand-in for UnityEngine.UI (Unity UI): plain graphics (Image, Text) that keep their settings; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Base of every drawn UI element.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField]
        private Color _color = Color.white;
        [SerializeField]
        private bool _raycastTarget = true;

        /// <summary>
        /// Tint of the element.
        /// </summary>
        public virtual Color color { get => _color; set => _color = value; }

        /// <summary>
        /// Whether the element takes pointer events.
        /// </summary>
        public virtual bool raycastTarget { get => _raycastTarget; set => _raycastTarget = value; }
    }

    /// <summary>
    /// A graphic that masks can clip.
    /// </summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>
    /// Shows a sprite.
    /// </summary>
    public class Image : MaskableGraphic
    {
        [SerializeField]
        private Sprite _sprite;
        [SerializeField]
        private float _fillAmount = 1f;

        /// <summary>
        /// The sprite shown (may be null).
        /// </summary>
        public Sprite sprite { get => _sprite; set => _sprite = value; }

        /// <summary>
        /// Filled part of a filled image, from 0 to 1.
        /// </summary>
        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
    }

    /// <summary>
    /// Legacy UI text.
    /// </summary>
    public class Text : MaskableGraphic
    {
        [SerializeField]
        private string _text = "";

        /// <summary>
        /// The text shown.
        /// </summary>
        public virtual string text { get => _text; set => _text = value ?? ""; }
    }

    /// <summary>
    /// Finds the graphics under the pointer; kept as a plain component.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
