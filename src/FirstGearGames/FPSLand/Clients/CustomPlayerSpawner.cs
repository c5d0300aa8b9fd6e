/*
 * Spawns and respawns one networked character per owning client, plus a pooled bullet tracer. The
 * owning client asks the server for a spawn through TryRespawn, then CmdRequestRespawn, then
 * ForceRespawn. It asks once at start if the active scene is not a lobby, and again one second
 * after each non-lobby scene loads. The server either instantiates the prefab at a spawn point and
 * spawns it owned by that client, or moves the existing character and restores its vitals. After a
 * new spawn, a TargetRpc lets the owner cache the same component references in
 * SpawnedCharacterData and raise OnCharacterUpdated. Tracer moves each frame and returns itself to
 * the pool once a linecast ahead hits the default or hitbox layer.
 */
using FishNet.Connection;
using FishNet.Managing.Logging;
using FishNet.Managing.Object;
using FishNet.Object;
using FirstGearGames.FPSLand.Characters.Vitals;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Managers.Gameplay;
using FirstGearGames.FPSLand.Teams;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FirstGearGames.FPSLand.Clients
{

    public class CustomPlayerSpawner : NetworkBehaviour
    {
        /// <summary>
        /// Component references of the current character, filled by SetupSpawnedCharacterData on
        /// the server and on the owning client; a field stays null when the character lacks that
        /// component.
        /// </summary>
        [System.Serializable]
        public class PlayerData
        {
            public NetworkObject NetworkObject;
            public Health Health;
            public Stamina Stamina;
            public PlayerTeam PlayerTeam;
            public PlayerStats PlayerStats;
        }

        [Header("Spawning")]
        [Tooltip("Character prefab to spawn.")]
        [SerializeField]
        public GameObject _characterPrefab;

        [Header("Team Settings")]
        private TeamType _assignedTeam = TeamType.None;

        /// <summary>
        /// Created up front so code can read NetworkObject without a null check on the container; a
        /// non-null NetworkObject is what marks that a character exists.
        /// </summary>
        public PlayerData SpawnedCharacterData { get; private set; } = new PlayerData();

        private string _playerDisplayName = "";
        private string _playerId = "";

        /// <summary>
        /// Static, so one subscriber list is shared by every spawner; it is raised only on the
        /// owning client after its character arrives.
        /// </summary>
        public static event Action<GameObject> OnCharacterUpdated;

        public event Action<TeamType> OnTeamAssigned;

        public TeamType AssignedTeam => _assignedTeam;
        public bool HasCharacter => SpawnedCharacterData.NetworkObject != null;
        public NetworkConnection Owner => base.Owner;

        public override void OnStartServer()
        {
            base.OnStartServer();
            Debug.Log($"[CustomPlayerSpawner] OnStartServer - Owner: {Owner?.ClientId}");
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            Debug.Log($"[CustomPlayerSpawner] OnStartClient - Owner: {Owner?.ClientId}, IsOwner: {IsOwner}");

            // Only the owner registers and requests spawns, so each client asks only for its own
            // connection's character.
            if (IsOwner)
            {
                var clientInstance = GetComponent<ClientInstance>();
                if (clientInstance != null)
                {
                    clientInstance.SetCustomPlayerSpawner(this);
                }

                // Removed again in OnStopClient so scene loads after the client stops no longer
                // trigger spawn requests.
                SceneManager.sceneLoaded += OnSceneLoaded;

                string currentScene = SceneManager.GetActiveScene().name;
                // The scene already active at startup does not raise sceneLoaded for this new
                // subscription, so the request is sent directly here.
                if (!IsLobbyScene(currentScene))
                {
                    Debug.Log($"[CustomPlayerSpawner] Auto-spawning in game scene: {currentScene}");
                    TryRespawn();
                }
                else
                {
                    Debug.Log($"[CustomPlayerSpawner] In lobby scene - waiting for game scene");
                }
            }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            if (IsOwner)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!IsOwner) return;

            if (!IsLobbyScene(scene.name))
            {
                Debug.Log($"[CustomPlayerSpawner] Scene loaded: {scene.name} - auto-spawning character");
                // Every non-lobby load schedules another request; the server repositions an
                // existing character instead of creating a second one.
                StartCoroutine(DelayedAutoSpawn());
            }
        }

        private IEnumerator DelayedAutoSpawn()
        {
            yield return new WaitForSeconds(1f);
            TryRespawn();
        }

        public void ForceRespawn()
        {
            // Spawning and moving characters is server authority; on a client this only logs a
            // warning.
            if (!IsServer)
            {
                Debug.LogWarning($"[CustomPlayerSpawner] ForceRespawn called but not server");
                return;
            }

            string currentScene = SceneManager.GetActiveScene().name;
            Debug.Log($"[CustomPlayerSpawner] ForceRespawn called for client {Owner?.ClientId} in scene {currentScene}");

            if (IsLobbyScene(currentScene))
            {
                Debug.Log("[CustomPlayerSpawner] In lobby scene - not spawning");
                return;
            }

            // Fetched before branching so both paths abort when no point exists; SpawnCharacter
            // fetches its own point again, which with the random tag fallback may differ.
            var spawnPoint = GetSpawnPointWithFallback();

            if (spawnPoint == null)
            {
                Debug.LogError("[CustomPlayerSpawner] No spawn point available for respawn");
                return;
            }

            if (SpawnedCharacterData.NetworkObject == null)
            {
                Debug.Log($"[CustomPlayerSpawner] No existing character - spawning new one");
                SpawnCharacter();
            }
            else
            {
                Debug.Log($"[CustomPlayerSpawner] Respawning existing character at {spawnPoint.position}");
                SpawnedCharacterData.NetworkObject.transform.position = spawnPoint.position;
                // Keeps only yaw so the character stays upright on a tilted spawn point, e.g.
                // euler (10, 90, 5) becomes (0, 90, 0).
                SpawnedCharacterData.NetworkObject.transform.rotation = Quaternion.Euler(0, spawnPoint.eulerAngles.y, 0);
                // Pushes the moved transform into the physics scene now, so colliders and queries
                // see the new position before the next simulation step.
                Physics.SyncTransforms();

                if (SpawnedCharacterData.Health != null)
                {
                    SpawnedCharacterData.Health.RestoreHealth();
                    SpawnedCharacterData.Health.Respawned();
                }
                if (SpawnedCharacterData.Stamina != null)
                {
                    SpawnedCharacterData.Stamina.RestoreStamina();
                    SpawnedCharacterData.Stamina.Respawned();
                }

                Debug.Log("[CustomPlayerSpawner] Character respawned successfully");
            }
        }

        /// <summary>
        /// Always false in a lobby scene; elsewhere true only while no character is cached.
        /// </summary>
        public bool NeedsSpawn()
        {
            string currentScene = SceneManager.GetActiveScene().name;
            if (IsLobbyScene(currentScene))
                return false;

            return SpawnedCharacterData.NetworkObject == null;
        }

        private bool IsLobbyScene(string sceneName)
        {
            // Contains already covers the equality check; the match is ordinal and case-sensitive,
            // so "MainLobby" counts but "lobby" does not.
            return sceneName.Contains("Lobby") || sceneName == "Lobby";
        }

        private void SpawnCharacter()
        {
            Debug.Log($"[CustomPlayerSpawner] SpawnCharacter for client {Owner.ClientId}");

            if (_characterPrefab == null)
            {
                Debug.LogError("[CustomPlayerSpawner] No character prefab assigned!");
                return;
            }

            // Prevents a second character for the same connection.
            if (SpawnedCharacterData.NetworkObject != null)
            {
                Debug.Log($"[CustomPlayerSpawner] Character already exists for client {Owner.ClientId}");
                return;
            }

            var spawnPoint = GetSpawnPointWithFallback();

            if (spawnPoint == null)
            {
                Debug.LogError("[CustomPlayerSpawner] No spawn point available");
                return;
            }

            GameObject playerObject = UnityEngine.Object.Instantiate(
                _characterPrefab,
                spawnPoint.position,
                Quaternion.Euler(0, spawnPoint.eulerAngles.y, 0)
            );

            // Spawn must come before TargetCharacterSpawned, because the RPC sends this
            // NetworkObject reference for the client to resolve; SetupSpawnedCharacterData follows
            // SetupCharacterComponents so the cached PlayerStats and PlayerTeam include any
            // components added there.
            Spawn(playerObject, Owner);
            SetupCharacterComponents(playerObject);
            SetupSpawnedCharacterData(playerObject);
            TargetCharacterSpawned(Owner, SpawnedCharacterData.NetworkObject);
        }

        /// <summary>
        /// Tries the SpawnManager first, refreshing dependencies if it is missing, then a random
        /// object tagged "SpawnPoint"; returns null if neither yields a point, and both callers
        /// then abort.
        /// </summary>
        private Transform GetSpawnPointWithFallback()
        {
            try
            {
                if (OfflineGameplayDependencies.SpawnManager == null)
                {
                    OfflineGameplayDependencies.RefreshDependencies();
                }

                if (OfflineGameplayDependencies.SpawnManager != null)
                {
                    var point = OfflineGameplayDependencies.SpawnManager.ReturnSpawnPoint();
                    if (point != null)
                        return point;
                }
            }
            catch (Exception e)
            {
                // A failure in the manager is logged and falls through to the tag search instead
                // of stopping the spawn.
                Debug.LogWarning($"[CustomPlayerSpawner] SpawnManager error: {e.Message}");
            }

            var spawnPoints = GameObject.FindGameObjectsWithTag("SpawnPoint");
            if (spawnPoints.Length > 0)
            {
                // The integer overload excludes the max, so with three points the index is 0, 1 or
                // 2.
                int randomIndex = UnityEngine.Random.Range(0, spawnPoints.Length);
                return spawnPoints[randomIndex].transform;
            }

            Debug.LogWarning("[CustomPlayerSpawner] Using fallback spawn at origin");
            return null;
        }

        [Server]
        private void SetupPlayerIdentity(GameObject playerObject)
        {
            var conn = Owner;
            string baseName = $"Player";
            string uniqueName = $"{baseName}_C{conn.ClientId}";

            playerObject.name = uniqueName;
            _playerId = conn.ClientId.ToString();
            _playerDisplayName = baseName;

            var identity = playerObject.GetComponent<PlayerIdentityData>();
            if (identity == null)
                identity = playerObject.AddComponent<PlayerIdentityData>();

            identity.Setup(conn.ClientId.ToString(), uniqueName, baseName);

            ObserversSetPlayerName(playerObject, uniqueName);
        }

        [ObserversRpc]
        private void ObserversSetPlayerName(GameObject playerObject, string playerName)
        {
            if (playerObject != null)
            {
                playerObject.name = playerName;
            }
        }

        [TargetRpc]
        private void TargetCharacterSpawned(NetworkConnection conn, NetworkObject character)
        {
            // A null reference ends the call without touching the cache or raising the event.
            GameObject playerObject = character == null ? null : character.gameObject;
            if (playerObject != null)
            {
                Debug.Log($"[CustomPlayerSpawner] CLIENT: Character spawned - {playerObject.name}");
                // Gives the owning client its own cached references, so HasCharacter and
                // AssignTeam work there too.
                SetupSpawnedCharacterData(playerObject);
                OnCharacterUpdated?.Invoke(playerObject);
            }
        }

        private void SetupSpawnedCharacterData(GameObject playerObject)
        {
            SpawnedCharacterData.NetworkObject = playerObject.GetComponent<NetworkObject>();
            SpawnedCharacterData.Health = playerObject.GetComponent<Health>();
            SpawnedCharacterData.Stamina = playerObject.GetComponent<Stamina>();
            SpawnedCharacterData.PlayerTeam = playerObject.GetComponent<PlayerTeam>();
            SpawnedCharacterData.PlayerStats = playerObject.GetComponent<PlayerStats>();
        }

        private void SetupCharacterComponents(GameObject playerObject)
        {
            if (playerObject.GetComponent<PlayerStats>() == null)
            {
                playerObject.AddComponent<PlayerStats>();
            }

            var playerTeam = playerObject.GetComponent<PlayerTeam>();
            if (playerTeam == null)
            {
                playerTeam = playerObject.AddComponent<PlayerTeam>();
            }

            if (_assignedTeam != TeamType.None)
            {
                playerTeam.SetTeam(_assignedTeam);
            }
        }

        [Client(Logging = LoggingType.Off)]
        public void TryRespawn()
        {
            // Only the owner may request; the ServerRpc below is sent for this object's owner.
            if (!IsOwner) return;

            string currentScene = SceneManager.GetActiveScene().name;
            if (IsLobbyScene(currentScene))
                return;

            Debug.Log($"[CustomPlayerSpawner] Client {Owner?.ClientId} requesting respawn");
            CmdRequestRespawn();
        }

        [ServerRpc]
        private void CmdRequestRespawn()
        {
            ForceRespawn();
        }

        /// <summary>
        /// Stored for later spawns and, if a character is already cached on this side, applied to
        /// it immediately.
        /// </summary>
        public void AssignTeam(TeamType team)
        {
            _assignedTeam = team;
            if (SpawnedCharacterData.PlayerTeam != null)
            {
                SpawnedCharacterData.PlayerTeam.SetTeam(_assignedTeam);
            }
        }

        public bool CanSpawn() => true;

        public TeamType GetPlayerTeamType() => _assignedTeam;
        public string GetSpawnDebugInfo()
        {
            return $"CustomPlayerSpawner {Owner?.ClientId}: Team={_assignedTeam}, HasCharacter={HasCharacter}, Scene={SceneManager.GetActiveScene().name}";
        }
    }

}


namespace FirstGearGames.FPSLand.Characters.Weapons
{
    using FirstGearGames.Managers.Global;
    using GameKit.Utilities.ObjectPooling;
    using UnityEngine;

    /// <summary>
    /// Pooled projectile visual whose motion comes only from Initialize; before that call its
    /// direction is zero and it stays still.
    /// </summary>
    public class Tracer : MonoBehaviour
    {
        private Vector3 _direction;
        private float _moveRate;
        private TrailRenderer _trailRenderer;

        private void Awake()
        {
            _trailRenderer = GetComponent<TrailRenderer>();
        }

        private void Update()
        {
            MoveTracer();
        }

        /// <summary>
        /// The linecast reaches 1.1 times this frame's step, so a hit just beyond the move is
        /// caught before passing through it, e.g. rate 100 and delta 0.02 check 2.2 units while
        /// moving 2.
        /// </summary>
        private void MoveTracer()
        {
            //If something was hit then return the tracer to the pool.
            if (Physics.Linecast(transform.position, transform.position + _direction * _moveRate * Time.deltaTime * 1.1f, GlobalManager.LayerManager.DefaultLayer | GlobalManager.LayerManager.HitboxLayer))
            {
                ObjectPool.Store(gameObject, true);
                return;
            }

            // Direction is not normalized here, so speed scales with its length as well as with
            // rate.
            transform.position += _direction * Time.deltaTime * _moveRate;
        }

        public void Initialize(Vector3 direction, float rate)
        {
            // Clears trail points left from the tracer's previous use, so a reused pooled tracer
            // draws no streak from where it was last stored.
            _trailRenderer.Clear();
            _direction = direction;
            _moveRate = rate;
        }
    }


}
