// Stand-in for FishNet (networking): the example HUD canvas with server/client buttons; only its type is used.
using UnityEngine;

namespace FishNet.Example
{
    /// <summary>
    /// FishNet's example HUD; the game only finds and destroys it.
    /// </summary>
    public class NetworkHudCanvases : MonoBehaviour
    {
    }
}
