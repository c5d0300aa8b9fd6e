// Stand-in for FishNet (networking): the component that makes a GameObject a networked object.
using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace FishNet.Object
{
    /// <summary>
    /// A networked object: it is spawned by the server, may be owned by a connection, and runs the
    /// network callbacks of the NetworkBehaviours beneath it.
    /// </summary>
    public sealed class NetworkObject : MonoBehaviour
    {
        [SerializeField] private bool _isGlobal;

        /// <summary>
        /// Id given when spawned; -1 before.
        /// </summary>
        [field: NonSerialized]
        internal int ObjectId { get; private set; } = -1;
        /// <summary>
        /// Owner; the empty connection (ClientId -1) when unowned. Never null.
        /// </summary>
        [field: NonSerialized]
        public NetworkConnection Owner { get; private set; } = NetworkConnection.Empty;
        /// <summary>
        /// ClientId of the owner; -1 when unowned.
        /// </summary>
        public int OwnerId => Owner.ClientId;
        /// <summary>
        /// True when the local client owns this object.
        /// </summary>
        public bool IsOwner => IsClient && Owner.IsLocalClient;
        /// <summary>
        /// True while spawned on the server.
        /// </summary>
        [field: NonSerialized]
        public bool IsServer { get; private set; }
        /// <summary>
        /// True while started on the local client.
        /// </summary>
        [field: NonSerialized]
        public bool IsClient { get; private set; }
        /// <summary>
        /// True while spawned.
        /// </summary>
        public bool IsSpawned => IsServer || IsClient;
        /// <summary>
        /// True when the object is kept across scenes (DontDestroyOnLoad once spawned).
        /// </summary>
        public bool IsGlobal
        {
            get => _isGlobal;
            set
            {
                _isGlobal = value;
                if (value && IsSpawned)
                    DontDestroyOnLoad(gameObject);
            }
        }
        /// <summary>
        /// True when the object was placed in a scene rather than instantiated and spawned.
        /// </summary>
        [field: NonSerialized]
        internal bool IsSceneObject { get; private set; }
        /// <summary>
        /// The NetworkManager that spawned this object.
        /// </summary>
        [field: NonSerialized]
        public NetworkManager NetworkManager { get; private set; }

        [NonSerialized] private List<NetworkBehaviour> _behaviours = new List<NetworkBehaviour>();
        [NonSerialized] private List<SyncVarTracker> _syncVars = new List<SyncVarTracker>();

        private void OnDestroy()
        {
            if (IsServer && NetworkManager != null)
                NetworkManager.ServerManager.ObjectDestroyed(this);
        }

        /// <summary>
        /// Starts the object on the server: OnStartNetwork, then OnStartServer of every behaviour.
        /// </summary>
        internal void StartServer(NetworkManager manager, int objectId, NetworkConnection owner, bool sceneObject)
        {
            NetworkManager = manager;
            ObjectId = objectId;
            IsSceneObject = sceneObject;
            Owner = owner ?? NetworkConnection.Empty;
            if (Owner.IsValid)
                Owner.Objects.Add(this);

            _behaviours.Clear();
            _syncVars.Clear();
            foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
            {
                if (behaviour.NetworkObject != this)
                    continue;
                _behaviours.Add(behaviour);
                SyncVarTracker tracker = SyncVarTracker.Create(behaviour);
                if (tracker != null)
                    _syncVars.Add(tracker);
            }

            IsServer = true;
            if (_isGlobal && transform.parent == null)
                DontDestroyOnLoad(gameObject);
            Run(b => b.OnStartNetwork());
            Run(b => b.OnStartServer());
        }

        /// <summary>
        /// Starts the object on the local client: OnStartClient of every behaviour.
        /// </summary>
        internal void StartClient()
        {
            if (IsClient || !IsServer)
                return;
            IsClient = true;
            Run(b => b.OnStartClient());
        }

        /// <summary>
        /// Stops the object on the local client: OnStopClient of every behaviour.
        /// </summary>
        internal void StopClient()
        {
            if (!IsClient)
                return;
            Run(b => b.OnStopClient());
            IsClient = false;
        }

        /// <summary>
        /// Stops the object: OnStopServer, OnStopClient, then OnStopNetwork; releases the owner.
        /// </summary>
        internal void StopServer()
        {
            if (!IsServer)
                return;
            Run(b => b.OnStopServer());
            StopClient();
            Run(b => b.OnStopNetwork());
            IsServer = false;
            Owner.Objects.Remove(this);
            Owner = NetworkConnection.Empty;
            _syncVars.Clear();
        }

        /// <summary>
        /// Calls the OnChange callbacks of SyncVars changed since the last check.
        /// </summary>
        internal void CheckSyncVars()
        {
            for (int i = 0; i < _syncVars.Count; i++)
                _syncVars[i].Check();
        }

        private void Run(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour behaviour in _behaviours.ToArray())
            {
                if (behaviour == null)
                    continue;
                try
                {
                    callback(behaviour);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[NetworkObject] {name}: {e}");
                }
            }
        }
    }
}
