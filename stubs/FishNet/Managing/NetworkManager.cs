// Stand-in for FishNet (networking): the NetworkManager component that holds the server, client, time and scene managers.
using System.Collections.Generic;
using FishNet.Managing.Client;
using FishNet.Managing.Scened;
using FishNet.Managing.Server;
using FishNet.Managing.Timing;
using FishNet.Object;
using UnityEngine;

namespace FishNet.Managing
{
    /// <summary>
    /// Kept across scenes; one per process (a newer one destroys itself). Its player prefab is
    /// spawned for every client connection that starts, owned by it.
    /// </summary>
    public sealed class NetworkManager : MonoBehaviour
    {
        [SerializeField] private NetworkObject _playerPrefab;

        private static readonly List<NetworkManager> _instances = new List<NetworkManager>();

        /// <summary>
        /// Object spawned for each client connection, owned by it; may be null.
        /// </summary>
        public NetworkObject PlayerPrefab
        {
            get => _playerPrefab;
            set => _playerPrefab = value;
        }
        /// <summary>
        /// True once Awake has set the managers up.
        /// </summary>
        [field: System.NonSerialized]
        public bool Initialized { get; private set; }
        /// <summary>
        /// Server side.
        /// </summary>
        [field: System.NonSerialized]
        public ServerManager ServerManager { get; private set; }
        /// <summary>
        /// Client side.
        /// </summary>
        [field: System.NonSerialized]
        public ClientManager ClientManager { get; private set; }
        /// <summary>
        /// Round trip time.
        /// </summary>
        [field: System.NonSerialized]
        public TimeManager TimeManager { get; private set; }
        /// <summary>
        /// Networked scene loading.
        /// </summary>
        [field: System.NonSerialized]
        public FishNet.Managing.Scened.SceneManager SceneManager { get; private set; }
        /// <summary>
        /// True while the server is started.
        /// </summary>
        public bool IsServer => ServerManager != null && ServerManager.Started;
        /// <summary>
        /// True while the local client is started.
        /// </summary>
        public bool IsClient => ClientManager != null && ClientManager.Started;

        /// <summary>
        /// The first live NetworkManager, or null.
        /// </summary>
        internal static NetworkManager First
        {
            get
            {
                _instances.RemoveAll(m => m == null);
                return _instances.Count > 0 ? _instances[0] : null;
            }
        }

        private void Awake()
        {
            if (First != null)
            {
                Debug.Log("[NetworkManager] Another NetworkManager exists; destroying the newest.");
                Destroy(gameObject);
                return;
            }
            _instances.Add(this);
            DontDestroyOnLoad(gameObject);
            ServerManager = new ServerManager(this);
            ClientManager = new ClientManager(this);
            TimeManager = new TimeManager();
            SceneManager = new FishNet.Managing.Scened.SceneManager(this);
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneManager.UnitySceneLoaded;
            Engine.AfterLateUpdate -= CheckSyncVars;
            Engine.AfterLateUpdate += CheckSyncVars;
            Initialized = true;
        }

        private void OnDestroy()
        {
            if (!_instances.Remove(this))
                return;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneManager.UnitySceneLoaded;
            Engine.AfterLateUpdate -= CheckSyncVars;
            ServerManager.StopConnection(true);
            ClientManager.StopConnection();
        }

        private void CheckSyncVars()
        {
            foreach (NetworkObject nob in ServerManager.Spawned.ToArray())
            {
                if (nob != null)
                    nob.CheckSyncVars();
            }
        }
    }
}
