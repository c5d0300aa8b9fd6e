// Stand-in for FishNet (networking): connection states and their event arguments.
namespace FishNet.Transporting
{
    /// <summary>
    /// State of the local server or client connection.
    /// </summary>
    public enum LocalConnectionState : byte
    {
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3
    }

    /// <summary>
    /// Arguments of ServerManager.OnServerConnectionState.
    /// </summary>
    public struct ServerConnectionStateArgs
    {
        /// <summary>
        /// New state of the server.
        /// </summary>
        public LocalConnectionState ConnectionState;

        public ServerConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }

    /// <summary>
    /// Arguments of ClientManager.OnClientConnectionState.
    /// </summary>
    public struct ClientConnectionStateArgs
    {
        /// <summary>
        /// New state of the local client.
        /// </summary>
        public LocalConnectionState ConnectionState;

        public ClientConnectionStateArgs(LocalConnectionState connectionState)
        {
            ConnectionState = connectionState;
        }
    }
}
