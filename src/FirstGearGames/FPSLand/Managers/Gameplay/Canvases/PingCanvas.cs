/*
 * Shows the FishNet round-trip time as text every fixed-step tick and tints it by how high it is.
 */
using FishNet;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FirstGearGames.FPSLand.Managers.Gameplay.Canvases
{


    public class PingCanvas : MonoBehaviour
    {
        [Tooltip("Text to show ping.")]
        [SerializeField]
        private TextMeshProUGUI _pingText;

        private void FixedUpdate()
        {
            long ping = InstanceFinder.TimeManager.RoundTripTime;
            _pingText.text = ping.ToString() + "ms";
            // Checked highest first, so 250 is red, 150 yellow and 99 white; exactly 100 and 200
            // take the higher band.
            if (ping >= 200)
                _pingText.color = Color.red;
            else if (ping >= 100)
                _pingText.color = Color.yellow;
            else
                _pingText.color = Color.white;
        }
    }


}
