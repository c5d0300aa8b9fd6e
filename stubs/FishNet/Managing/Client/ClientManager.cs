// Stand-in for FishNet (networking): the local client; joins this process's server (host mode) or a TCP server.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading.Tasks;
using FishNet.Connection;
using FishNet.Managing.Server;
using FishNet.Object;
using FishNet.Transporting;

namespace FishNet.Managing.Client
{
    /// <summary>
    /// Starts and stops the local client. With this process's server running on the port it joins
    /// it at once (host mode); otherwise it opens a TCP connection and only measures round trip time.
    /// </summary>
    public sealed class ClientManager
    {
        /// <summary>
        /// True while the client is started.
        /// </summary>
        public bool Started { get; private set; }
        /// <summary>
        /// The local client's connection; invalid (ClientId -1) when not started.
        /// </summary>
        public NetworkConnection Connection { get; private set; } = NetworkConnection.Empty;
        /// <summary>
        /// Raised when the client's state changes.
        /// </summary>
        public event Action<ClientConnectionStateArgs> OnClientConnectionState;

        /// <summary>
        /// True while joined to this process's own server.
        /// </summary>
        internal bool IsHostClient { get; private set; }

        private readonly NetworkManager _networkManager;
        private TcpClient _tcp;

        internal ClientManager(NetworkManager networkManager)
        {
            _networkManager = networkManager;
        }

        /// <summary>
        /// Starting, then Started when joined or connected, or Stopped when the server cannot be reached.
        /// </summary>
        public bool StartConnection(string address, ushort port)
        {
            if (Started || _tcp != null)
                return false;
            SetState(LocalConnectionState.Starting);
            ServerManager server = _networkManager.ServerManager;
            if (server.Started && server.Port == port)
            {
                IsHostClient = true;
                Connection = server.AddClient(true);
                _networkManager.TimeManager.RoundTripTime = 0;
                Started = true;
                SetState(LocalConnectionState.Started);
                foreach (NetworkObject nob in server.Spawned.ToArray())
                    nob.StartClient();
                server.SpawnPlayer(Connection);
                return true;
            }
            _tcp = new TcpClient();
            Connect(_tcp, address, port);
            return true;
        }

        /// <summary>
        /// Stopping, the client's objects stopped (its owned objects despawned in host mode), then Stopped.
        /// </summary>
        public bool StopConnection()
        {
            if (!Started && _tcp == null)
                return false;
            SetState(LocalConnectionState.Stopping);
            if (IsHostClient)
            {
                ServerManager server = _networkManager.ServerManager;
                foreach (NetworkObject nob in server.Spawned.ToArray())
                    nob.StopClient();
                Connection.IsLocalClient = false;
                server.RemoveClient(Connection);
                IsHostClient = false;
            }
            Close();
            return true;
        }

        private async void Connect(TcpClient tcp, string address, ushort port)
        {
            byte[] id = new byte[4];
            try
            {
                await tcp.ConnectAsync(address, port);
                await tcp.GetStream().ReadExactlyAsync(id);
            }
            catch (Exception)
            {
                if (_tcp == tcp)
                    Close();
                return;
            }
            if (_tcp != tcp)
                return;
            Connection = new NetworkConnection(BitConverter.ToInt32(id), true);
            Started = true;
            SetState(LocalConnectionState.Started);
            Ping(tcp);
        }

        /// <summary>
        /// Sends one byte a second and times the echo; the client stops when the link breaks.
        /// </summary>
        private async void Ping(TcpClient tcp)
        {
            byte[] buffer = new byte[1];
            try
            {
                NetworkStream stream = tcp.GetStream();
                while (_tcp == tcp)
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    await stream.WriteAsync(buffer);
                    if (await stream.ReadAsync(buffer) != 1)
                        break;
                    _networkManager.TimeManager.RoundTripTime = watch.ElapsedMilliseconds;
                    await Task.Delay(1000);
                }
            }
            catch (Exception)
            {
            }
            if (_tcp == tcp)
                StopConnection();
        }

        private void Close()
        {
            if (_tcp != null)
            {
                _tcp.Close();
                _tcp = null;
            }
            Connection = NetworkConnection.Empty;
            _networkManager.TimeManager.RoundTripTime = 0;
            Started = false;
            SetState(LocalConnectionState.Stopped);
        }

        private void SetState(LocalConnectionState state)
        {
            OnClientConnectionState?.Invoke(new ClientConnectionStateArgs(state));
        }
    }
}
