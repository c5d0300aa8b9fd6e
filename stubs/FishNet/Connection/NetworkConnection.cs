// Stand-in for FishNet (networking): a client's connection as the server sees it.
using System.Collections.Generic;
using FishNet.Object;

namespace FishNet.Connection
{
    /// <summary>
    /// A connection to one client. An unowned object's Owner is an invalid connection with ClientId -1.
    /// </summary>
    public class NetworkConnection
    {
        /// <summary>
        /// Id of the client; -1 for the empty connection.
        /// </summary>
        public int ClientId { get; private set; }
        /// <summary>
        /// Objects this connection owns.
        /// </summary>
        public HashSet<NetworkObject> Objects { get; } = new HashSet<NetworkObject>();
        /// <summary>
        /// True for a real client (ClientId 0 or more).
        /// </summary>
        public bool IsValid => ClientId >= 0;
        /// <summary>
        /// True when this is the connection of this process's own client.
        /// </summary>
        internal bool IsLocalClient { get; set; }
        /// <summary>
        /// First object spawned for this connection that is still spawned, or null.
        /// </summary>
        public NetworkObject FirstObject
        {
            get
            {
                NetworkObject first = null;
                foreach (NetworkObject nob in Objects)
                {
                    if (nob != null && (first == null || nob.ObjectId < first.ObjectId))
                        first = nob;
                }
                return first;
            }
        }

        /// <summary>
        /// The invalid connection that owns unowned objects.
        /// </summary>
        internal static readonly NetworkConnection Empty = new NetworkConnection(-1, false);

        internal NetworkConnection(int clientId, bool isLocalClient)
        {
            ClientId = clientId;
            IsLocalClient = isLocalClient;
        }

        /// <summary>
        /// Shows the client id.
        /// </summary>
        public override string ToString()
        {
            return $"Id [{ClientId}]";
        }
    }
}
