// Stand-in for UnityEngine.EventSystems (Unity UI): pointer handler interfaces the host calls on click and hover.

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Base of the UI components.
    /// </summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        /// <summary>
        /// True when the component is enabled and its object active in the hierarchy.
        /// </summary>
        public virtual bool IsActive()
        {
            return enabled && gameObject.activeInHierarchy;
        }
    }

    /// <summary>
    /// Data of an event sent by the event system.
    /// </summary>
    public class BaseEventData
    {
    }

    /// <summary>
    /// Data of a pointer event (click or hover).
    /// </summary>
    public class PointerEventData : BaseEventData
    {
    }

    /// <summary>
    /// Marker of every event handler interface.
    /// </summary>
    public interface IEventSystemHandler
    {
    }

    /// <summary>
    /// Receives clicks (the host's <c>click</c>).
    /// </summary>
    public interface IPointerClickHandler : IEventSystemHandler
    {
        /// <summary>
        /// Called when the object is clicked.
        /// </summary>
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>
    /// Receives the pointer entering (the host's <c>hover</c>).
    /// </summary>
    public interface IPointerEnterHandler : IEventSystemHandler
    {
        /// <summary>
        /// Called when the pointer enters the object.
        /// </summary>
        void OnPointerEnter(PointerEventData eventData);
    }
}
