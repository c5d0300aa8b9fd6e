// Stand-in for FishNet (networking): the server side; a TCP listener, client connections and spawned objects.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;

namespace FishNet.Managing.Server
{
    /// <summary>
    /// Starts and stops the server, keeps its client connections and spawns objects. Remote TCP
    /// peers are counted as connections but get no replication.
    /// </summary>
    public sealed class ServerManager
    {
        /// <summary>
        /// True while the server is started.
        /// </summary>
        public bool Started { get; private set; }
        /// <summary>
        /// Connected clients by ClientId.
        /// </summary>
        public Dictionary<int, NetworkConnection> Clients { get; } = new Dictionary<int, NetworkConnection>();
        /// <summary>
        /// Raised when the server's state changes.
        /// </summary>
        public event Action<ServerConnectionStateArgs> OnServerConnectionState;

        /// <summary>
        /// Spawned objects in spawn order.
        /// </summary>
        internal readonly List<NetworkObject> Spawned = new List<NetworkObject>();
        /// <summary>
        /// Port the server listens on.
        /// </summary>
        internal ushort Port { get; private set; }

        private readonly NetworkManager _networkManager;
        private readonly Dictionary<NetworkConnection, TcpClient> _peers = new Dictionary<NetworkConnection, TcpClient>();
        private TcpListener _listener;
        private int _nextClientId;
        private int _nextObjectId;

        internal ServerManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>
        /// Opens a TCP listener on the port: Starting, then Started (scene objects spawned) or Stopped.
        /// </summary>
        public bool StartConnection(ushort port)
        {
            if (Started)
                return true;
            SetState(LocalConnectionState.Starting);
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
            }
            catch (SocketException e)
            {
                Debug.LogError($"[ServerManager] Cannot listen on port {port}: {e.Message}");
                _listener = null;
                SetState(LocalConnectionState.Stopped);
                return false;
            }
            Port = port;
            _nextClientId = 0;
            Started = true;
            SpawnSceneObjects(null);
            SetState(LocalConnectionState.Started);
            AcceptPeers(_listener);
            return true;
        }

        /// <summary>
        /// Closes the server: Stopping, every object despawned and every client dropped, then Stopped.
        /// </summary>
        public bool StopConnection(bool sendDisconnectMessage)
        {
            if (!Started)
                return false;
            SetState(LocalConnectionState.Stopping);
            _listener.Stop();
            _listener = null;
            foreach (TcpClient peer in _peers.Values)
                peer.Close();
            _peers.Clear();
            while (Spawned.Count > 0)
                Despawn(Spawned[Spawned.Count - 1]);
            Clients.Clear();
            Started = false;
            SetState(LocalConnectionState.Stopped);
            if (_networkManager.ClientManager.IsHostClient)
                _networkManager.ClientManager.StopConnection();
            return true;
        }

        /// <summary>
        /// Spawns a GameObject's NetworkObject, optionally owned by a connection.
        /// </summary>
        public void Spawn(GameObject go, NetworkConnection ownerConnection = null)
        {
            NetworkObject nob = go == null ? null : go.GetComponent<NetworkObject>();
            if (nob == null)
            {
                Debug.LogError($"[ServerManager] Cannot spawn {(go == null ? "null" : go.name)}: it has no NetworkObject.");
                return;
            }
            Spawn(nob, ownerConnection);
        }

        /// <summary>
        /// Spawns a NetworkObject (and the NetworkObjects beneath it), optionally owned by a connection.
        /// </summary>
        public void Spawn(NetworkObject nob, NetworkConnection ownerConnection = null)
        {
            SpawnInternal(nob, ownerConnection, false);
        }

        /// <summary>
        /// Despawns a GameObject's NetworkObject.
        /// </summary>
        public void Despawn(GameObject go)
        {
            NetworkObject nob = go == null ? null : go.GetComponent<NetworkObject>();
            if (nob != null)
                Despawn(nob);
        }

        /// <summary>
        /// Despawns a NetworkObject: the stop callbacks run; an instantiated object is destroyed.
        /// </summary>
        public void Despawn(NetworkObject nob)
        {
            if (nob == null || !nob.IsServer)
                return;
            Spawned.Remove(nob);
            nob.StopServer();
            if (!nob.IsSceneObject)
                UnityEngine.Object.Destroy(nob.gameObject);
        }

        /// <summary>
        /// A spawned object was destroyed without a despawn.
        /// </summary>
        internal void ObjectDestroyed(NetworkObject nob)
        {
            Spawned.Remove(nob);
            nob.StopServer();
        }

        /// <summary>
        /// Spawns the unspawned NetworkObjects of a scene (every loaded scene when null).
        /// </summary>
        internal void SpawnSceneObjects(string sceneName)
        {
            if (!Started)
                return;
            foreach (NetworkObject nob in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            {
                if (nob.IsServer || (sceneName != null && nob.gameObject.scene.name != sceneName))
                    continue;
                SpawnInternal(nob, null, true);
            }
        }

        /// <summary>
        /// Adds a client connection and spawns the player prefab owned by it.
        /// </summary>
        internal NetworkConnection AddClient(bool isLocalClient)
        {
            NetworkConnection conn = new NetworkConnection(_nextClientId++, isLocalClient);
            Clients[conn.ClientId] = conn;
            return conn;
        }

        /// <summary>
        /// Spawns the NetworkManager's player prefab owned by the connection (FishNet's PlayerSpawner).
        /// </summary>
        internal void SpawnPlayer(NetworkConnection conn)
        {
            NetworkObject prefab = _networkManager.PlayerPrefab;
            if (prefab == null || !Started)
                return;
            GameObject player = UnityEngine.Object.Instantiate(prefab.gameObject);
            Spawn(player, conn);
        }

        /// <summary>
        /// Drops a client connection; the objects it owns are despawned.
        /// </summary>
        internal void RemoveClient(NetworkConnection conn)
        {
            if (!Clients.Remove(conn.ClientId))
                return;
            if (_peers.TryGetValue(conn, out TcpClient peer))
            {
                _peers.Remove(conn);
                peer.Close();
            }
            foreach (NetworkObject nob in new List<NetworkObject>(conn.Objects))
                Despawn(nob);
        }

        private void SpawnInternal(NetworkObject nob, NetworkConnection owner, bool sceneObject)
        {
            if (!Started)
            {
                Debug.LogWarning($"[ServerManager] Cannot spawn {nob?.name}: the server is not started.");
                return;
            }
            if (nob == null || nob.IsServer)
                return;
            List<NetworkObject> nobs = new List<NetworkObject>(nob.GetComponentsInChildren<NetworkObject>(true));
            nobs.Remove(nob);
            nobs.Insert(0, nob);
            foreach (NetworkObject child in nobs)
            {
                if (child.IsServer)
                    continue;
                Spawned.Add(child);
                child.StartServer(_networkManager, _nextObjectId++, owner, sceneObject);
            }
            if (_networkManager.ClientManager.IsHostClient)
            {
                foreach (NetworkObject child in nobs)
                    child.StartClient();
            }
        }

        private async void AcceptPeers(TcpListener listener)
        {
            while (_listener == listener)
            {
                TcpClient peer;
                try
                {
                    peer = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                if (_listener != listener)
                {
                    peer.Close();
                    return;
                }
                NetworkConnection conn = AddClient(false);
                _peers[conn] = peer;
                ServePeer(conn, peer);
                SpawnPlayer(conn);
            }
        }

        /// <summary>
        /// Sends the peer its ClientId, then echoes its ping bytes until it closes.
        /// </summary>
        private async void ServePeer(NetworkConnection conn, TcpClient peer)
        {
            try
            {
                NetworkStream stream = peer.GetStream();
                await stream.WriteAsync(BitConverter.GetBytes(conn.ClientId));
                byte[] buffer = new byte[1];
                while (await stream.ReadAsync(buffer) == 1)
                    await stream.WriteAsync(buffer);
            }
            catch (Exception)
            {
            }
            RemoveClient(conn);
        }

        private void SetState(LocalConnectionState state)
        {
            OnServerConnectionState?.Invoke(new ServerConnectionStateArgs(state));
        }
    }
}
