// Stand-in for FishNet (networking): base class of networked scripts, with the network callbacks.
using FishNet.Connection;
using FishNet.Managing;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>
    /// A script on a NetworkObject (itself or a parent). RPCs run in place; the callbacks are called
    /// by the NetworkObject when it is spawned and despawned.
    /// </summary>
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [System.NonSerialized] private NetworkObject _networkObject;

        /// <summary>
        /// The NetworkObject on this object or its nearest parent.
        /// </summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null)
                {
                    for (Transform t = transform; t != null && _networkObject == null; t = t.parent)
                        _networkObject = t.GetComponent<NetworkObject>();
                }
                return _networkObject;
            }
        }
        /// <summary>
        /// The NetworkManager of the object, else the one InstanceFinder finds.
        /// </summary>
        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject nob = NetworkObject;
                if (nob != null && nob.NetworkManager != null)
                    return nob.NetworkManager;
                return InstanceFinder.NetworkManager;
            }
        }
        /// <summary>
        /// Owner of the object; never null (ClientId -1 when unowned).
        /// </summary>
        public NetworkConnection Owner => NetworkObject == null ? NetworkConnection.Empty : NetworkObject.Owner;
        /// <summary>
        /// True when the local client owns the object.
        /// </summary>
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        /// <summary>
        /// True while the object is spawned on the server.
        /// </summary>
        public bool IsServer => NetworkObject != null && NetworkObject.IsServer;
        /// <summary>
        /// True while the object is started on the local client.
        /// </summary>
        public bool IsClient => NetworkObject != null && NetworkObject.IsClient;

        /// <summary>
        /// Unity's Awake; overrides call the NetworkInitialize hooks as FishNet's weaving would.
        /// </summary>
        public virtual void Awake() { }
        /// <summary>
        /// Woven early network initialisation; nothing to do here.
        /// </summary>
        public virtual void NetworkInitialize___Early() { }
        /// <summary>
        /// Woven late network initialisation; nothing to do here.
        /// </summary>
        public virtual void NetworkInitialize__Late() { }
        /// <summary>
        /// First callback when spawned, on server or client.
        /// </summary>
        public virtual void OnStartNetwork() { }
        /// <summary>
        /// Called when the object is spawned on the server.
        /// </summary>
        public virtual void OnStartServer() { }
        /// <summary>
        /// Called when the object is started on the local client.
        /// </summary>
        public virtual void OnStartClient() { }
        /// <summary>
        /// Called when the object is despawned on the server.
        /// </summary>
        public virtual void OnStopServer() { }
        /// <summary>
        /// Called when the object stops on the local client.
        /// </summary>
        public virtual void OnStopClient() { }
        /// <summary>
        /// Last callback when despawned.
        /// </summary>
        public virtual void OnStopNetwork() { }

        /// <summary>
        /// Spawns an object on the server, optionally owned by a connection.
        /// </summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null)
            {
                Debug.LogWarning($"[NetworkBehaviour] Cannot spawn {go?.name}: no NetworkManager.");
                return;
            }
            manager.ServerManager.Spawn(go, ownerConnection);
        }

        /// <summary>
        /// Despawns an object on the server.
        /// </summary>
        public void Despawn(GameObject go)
        {
            NetworkManager manager = NetworkManager;
            if (manager != null)
                manager.ServerManager.Despawn(go);
        }
    }
}
