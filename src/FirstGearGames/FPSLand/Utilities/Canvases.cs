using UnityEngine;

namespace FirstGearGames.FPSLand.Utilities
{
    /// <summary>
    /// Shows and hides panels that carry a CanvasGroup.
    /// </summary>
    public static class Canvases
    {
        /// <summary>
        /// Shows or hides the group's panel: its GameObject's active state and alpha follow active,
        /// so activeInHierarchy agrees. When setInteractable is true, interactable and
        /// blocksRaycasts follow active too. A null group does nothing.
        /// </summary>
        public static void SetActive(CanvasGroup canvasGroup, bool active, bool setInteractable)
        {
            if (canvasGroup == null)
                return;

            canvasGroup.gameObject.SetActive(active);
            canvasGroup.alpha = active ? 1f : 0f;
            if (setInteractable)
            {
                canvasGroup.interactable = active;
                canvasGroup.blocksRaycasts = active;
            }
        }
    }
}
