using FirstGearGames.FPSLand.Game;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;


namespace FirstGearGames.FPSLand.Clients
{
    /// <summary>
    /// One per connected player; the server finds it through the connection, the owning client
    /// through Instance.
    /// </summary>
    public class ClientInstance : NetworkBehaviour
    {
        /// <summary>
        /// Local client's instance of their ClientInstance.
        /// This reference will return null when accessed server side or for other clients.
        /// </summary>
        public static ClientInstance Instance;
        /// <summary>
        /// CustomPlayerSpawner reference for this specific client.
        /// This is how we access the custom spawning system for respawn and character management.
        /// </summary>
        public CustomPlayerSpawner PlayerSpawner { get; private set; }
        /// <summary>
        /// Same reference as PlayerSpawner.
        /// </summary>
        public CustomPlayerSpawner CustomPlayerSpawner
        {
            get { return PlayerSpawner; }
        }
        /// <summary>
        /// Maximum allowed client delay until inputs are not replicated. For example, if set to 150MS then inputs
        /// will only be replicated when the end of the replication queue is less than 150MS away.
        /// </summary>
        public const double MAX_INPUTS_DELAY = 150d;

        private const int VERSION_CODE = 7;


        public override void OnStartClient()
        {
            base.OnStartClient();
            Debug.Log($"[ClientInstance] OnStartClient - Owner: {Owner?.ClientId}, IsOwner: {IsOwner}");

            // Set up instance reference for owner
            if (IsOwner)
            {
                // Only the owning client assigns this, so remote players' copies never overwrite
                // it; on a peer with no owned instance it stays null.
                Instance = this;
                // Get reference to CustomPlayerSpawner component directly
                PlayerSpawner = GetComponent<CustomPlayerSpawner>();
                Debug.Log($"[ClientInstance] Set as Instance for client {Owner?.ClientId}");
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            Debug.Log($"[ClientInstance] OnStartServer - Owner: {Owner?.ClientId}");
        }

        /// <summary>
        /// Sets the CustomPlayerSpawner reference.
        /// </summary>
        /// <param name="spawner">The CustomPlayerSpawner component reference</param>
        public void SetCustomPlayerSpawner(CustomPlayerSpawner spawner)
        {
            PlayerSpawner = spawner;
            Debug.Log($"[ClientInstance] Connected to CustomPlayerSpawner for client {Owner?.ClientId}");
        }


        /// <summary>
        /// Returns a ClientInstance for the specified connection.
        /// Server side this can be used to get a connections instance using just their connection, regardless of match conditions (server does not use matches).
        /// Client side this will also ignore match conditions and return the local client's ClientInstance.
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public static ClientInstance ReturnClientInstance(NetworkConnection conn)
        {
            //Server path.
            if (InstanceFinder.IsServer && conn != null)
            {
                // The server lookup only works if this component sits on the connection's first
                // owned object; any other first object yields null from GetComponent.
                NetworkObject nob = conn.FirstObject;
                if (nob == null)
                    return null;

                return nob.GetComponent<ClientInstance>();
            }
            //Client.
            else
            {
                // Reached by every non-server caller and also on the server when conn is null;
                // conn is then ignored and the local owner's instance (or null) is returned.
                return Instance;
            }
        }

        /// <summary>
        /// Gets the client's current character (if they have one).
        /// </summary>
        /// <returns>Current character GameObject or null</returns>
        public GameObject GetCurrentCharacter()
        {
            // Any null link (no spawner, no character data, no network object) gives null instead
            // of throwing.
            return PlayerSpawner?.SpawnedCharacterData?.NetworkObject?.gameObject;
        }

        /// <summary>
        /// Checks if the client currently has a character spawned.
        /// </summary>
        /// <returns>True if client has a character, false otherwise</returns>
        public bool HasCharacter()
        {
            // Comparing with true turns a missing spawner into false.
            return PlayerSpawner?.HasCharacter == true;
        }

        /// <summary>
        /// Requests an immediate character respawn (for testing or game logic).
        /// </summary>
        public void ForceRespawn()
        {
            // Silently does nothing when no spawner is set.
            PlayerSpawner?.TryRespawn();
        }

        /// <summary>
        /// Debug method to log ClientInstance state.
        /// </summary>
        [ContextMenu("Debug Client Instance")]
        public void DebugClientInstance()
        {
            Debug.Log("=== CLIENT INSTANCE DEBUG ===");
            Debug.Log($"Owner: {Owner?.ClientId}");
            Debug.Log($"IsOwner: {IsOwner}");
            Debug.Log($"IsServer: {IsServer}");
            Debug.Log($"IsGlobal: {NetworkObject?.IsGlobal}");
            Debug.Log($"HasPlayerSpawner: {PlayerSpawner != null}");
            Debug.Log($"HasCharacter: {HasCharacter()}");
            Debug.Log($"CurrentCharacter: {GetCurrentCharacter()?.name}");
            Debug.Log($"Current Scene: {SceneManager.GetActiveScene().name}");
            
            if (PlayerSpawner != null)
            {
                Debug.Log($"PlayerSpawner Debug: {PlayerSpawner.GetSpawnDebugInfo()}");
            }
        }
    }
}
