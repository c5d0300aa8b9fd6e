// Stand-in for FishNet (networking): NetworkTransform; one process shares one transform, so nothing is sent.
using FishNet.Object;
using UnityEngine;

namespace FishNet.Component.Transforming
{
    /// <summary>
    /// Would synchronise the transform to observers; here its settings are only kept.
    /// </summary>
    public class NetworkTransform : NetworkBehaviour
    {
        [SerializeField] private bool _clientAuthoritative = true;
        [SerializeField] private bool _serverAuthoritative;
        [SerializeField] private float _sendRate = 30f;
    }
}
