// Stand-in for UnityEngine (Unity UI module): plain Canvas, CanvasGroup and RectTransform.

namespace UnityEngine
{
    /// <summary>
    /// How a canvas is drawn.
    /// </summary>
    public enum RenderMode
    {
        WorldSpace = 2
    }

    /// <summary>
    /// Root of a UI tree. Nothing is drawn; the settings are kept.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        /// <summary>
        /// How the canvas is drawn.
        /// </summary>
        public RenderMode renderMode { get; set; }

        /// <summary>
        /// Camera of a world-space or camera-space canvas.
        /// </summary>
        public Camera worldCamera { get; set; }

        /// <summary>
        /// Draw order among canvases.
        /// </summary>
        public int sortingOrder { get; set; }

        /// <summary>
        /// Whether a nested canvas uses its own sorting order.
        /// </summary>
        public bool overrideSorting { get; set; }

        /// <summary>
        /// Brings layouts up to date (nothing to do here).
        /// </summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    /// <summary>
    /// Fades and locks a UI subtree.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField]
        private float _alpha = 1f;
        [SerializeField]
        private bool _interactable = true;
        [SerializeField]
        private bool _blocksRaycasts = true;

        /// <summary>
        /// Opacity of the subtree.
        /// </summary>
        public float alpha { get => _alpha; set => _alpha = value; }

        /// <summary>
        /// Whether controls under this group accept input (see <c>Selectable.IsInteractable</c>).
        /// </summary>
        public bool interactable { get => _interactable; set => _interactable = value; }

        /// <summary>
        /// Whether the subtree receives pointer events.
        /// </summary>
        public bool blocksRaycasts { get => _blocksRaycasts; set => _blocksRaycasts = value; }
    }

    /// <summary>
    /// Transform of a UI element: a rectangle placed relative to its parent's anchors.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        [SerializeField]
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField]
        private Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField]
        private Vector2 _pivot = new Vector2(0.5f, 0.5f);
        [SerializeField]
        private Vector2 _sizeDelta = new Vector2(100f, 100f);
        [SerializeField]
        private Vector2 _anchoredPosition;

        /// <summary>
        /// Lower-left anchor, as a fraction of the parent's size.
        /// </summary>
        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }

        /// <summary>
        /// Upper-right anchor, as a fraction of the parent's size.
        /// </summary>
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }

        /// <summary>
        /// Size beyond the distance between the anchors.
        /// </summary>
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }

        /// <summary>
        /// Position of the pivot relative to the anchors.
        /// </summary>
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        /// <summary>
        /// Offset of the lower-left corner from the lower-left anchor.
        /// </summary>
        public Vector2 offsetMin
        {
            get => new Vector2(_anchoredPosition.x - _sizeDelta.x * _pivot.x, _anchoredPosition.y - _sizeDelta.y * _pivot.y);
            set
            {
                Vector2 old = offsetMin;
                float dx = value.x - old.x;
                float dy = value.y - old.y;
                _sizeDelta = new Vector2(_sizeDelta.x - dx, _sizeDelta.y - dy);
                _anchoredPosition = new Vector2(_anchoredPosition.x + dx * (1f - _pivot.x), _anchoredPosition.y + dy * (1f - _pivot.y));
            }
        }

        /// <summary>
        /// Offset of the upper-right corner from the upper-right anchor.
        /// </summary>
        public Vector2 offsetMax
        {
            get => new Vector2(_anchoredPosition.x + _sizeDelta.x * (1f - _pivot.x), _anchoredPosition.y + _sizeDelta.y * (1f - _pivot.y));
            set
            {
                Vector2 old = offsetMax;
                float dx = value.x - old.x;
                float dy = value.y - old.y;
                _sizeDelta = new Vector2(_sizeDelta.x + dx, _sizeDelta.y + dy);
                _anchoredPosition = new Vector2(_anchoredPosition.x + dx * _pivot.x, _anchoredPosition.y + dy * _pivot.y);
            }
        }
    }
}
