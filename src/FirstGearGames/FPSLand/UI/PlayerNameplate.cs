/*
 * Shows a floating name tag over other players' characters and keeps each character's name and
 * team synced from the server. On the server, a startup coroutine reads the team and sets the name
 * for bots and for the host's own character, while each owning client sends its own name through a
 * server call that writes the synced name and pushes it to observers. Clients that do not own the
 * object build a world-space canvas and run a repeating coroutine that checks distance, line of
 * sight and screen position to fade and scale it. The owning client never builds a tag for its own
 * character.
 */
using UnityEngine;
using FishNet.Object;
using TMPro;
using FirstGearGames.FPSLand.GameModes;
using FirstGearGames.FPSLand.Teams;
using FirstGearGames.FPSLand.Clients;
using FirstGearGames.FPSLand.AI;

namespace FirstGearGames.FPSLand.UI
{
    /// <summary>
    /// Network-synced player nameplate that displays player name and team.
    /// Server-Authoritative Implementation
    /// </summary>
    public class PlayerNameplate : NetworkBehaviour
    {
        [Header("Nameplate Settings")]
        [SerializeField] private Vector3 _nameplateOffset = Vector3.up * 2.2f;
        /// <summary>
        /// Optional; when empty a 200 by 50 canvas with a background and a text label is built in
        /// code instead.
        /// </summary>
        [SerializeField] private GameObject _nameplatePrefab;
        [SerializeField] private Transform _nameplateAnchor;

        [Header("Visibility Settings")]
        [SerializeField] private float _maxVisibilityDistance = 50f;
        /// <summary>
        /// Alpha stays at 1 up to this distance and falls linearly to 0 at the maximum distance;
        /// with 35 and 50, a distance of 42.5 gives alpha 0.5.
        /// </summary>
        [SerializeField] private float _fadeStartDistance = 35f;
        [SerializeField] private bool _requireLineOfSight = true;
        /// <summary>
        /// -1 sets every bit of the mask, so the sight ray is tested against all layers.
        /// </summary>
        [SerializeField] private LayerMask _lineOfSightLayers = -1;
        /// <summary>
        /// Seconds between visibility ticks; the fade and the distance scaling are only updated on
        /// these ticks.
        /// </summary>
        [SerializeField] private float _lineOfSightCheckInterval = 0.2f;

        [Header("UI Animation")]
        [SerializeField] private bool _enableFadeAnimation = true;
        [SerializeField] private float _fadeSpeed = 5f;
        [SerializeField] private bool _enableScaleWithDistance = true;
        /// <summary>
        /// Input is distance divided by the maximum distance; the default maps 0 to full size and 1
        /// to half size, so at 25 of 50 units the tag is 0.75 of its base scale.
        /// </summary>
        [SerializeField] private AnimationCurve _scaleDistanceCurve = AnimationCurve.Linear(0f, 1f, 1f, 0.5f);

        [Header("Team Display")]
        [SerializeField] private bool _showTeamPrefix = true;
        /// <summary>
        /// When on, the background takes the team color but keeps the alpha of the default
        /// background color.
        /// </summary>
        [SerializeField] private bool _useTeamBackgroundColor = true;
        [SerializeField] private Color _defaultBackgroundColor = new Color(0f, 0f, 0f, 0.7f);

        // Private references
        private GameObject _nameplateInstance;
        /// <summary>
        /// The UI references below are filled only on clients that built a tag; they stay null on a
        /// dedicated server and on the owning client.
        /// </summary>
        private Canvas _nameplateCanvas;
        private TextMeshProUGUI _nameText;
        private UnityEngine.UI.Image _backgroundImage;
        private CanvasGroup _canvasGroup;
        private Camera _localPlayerCamera;
        private Transform _localPlayerTransform;
        /// <summary>
        /// Set from ownership when the client starts; true means this client controls the
        /// character, so no tag is built or updated.
        /// </summary>
        private bool _isLocalPlayer;
        private bool _isVisible;
        /// <summary>
        /// Starts at 0, so a newly built tag fades in from invisible on the first ticks.
        /// </summary>
        private float _currentAlpha;
        private Coroutine _visibilityUpdateCoroutine;
        /// <summary>
        /// Scale that distance scaling multiplies, so the curve works relative to the prefab's own
        /// size rather than to unit scale.
        /// </summary>
        private Vector3 _basePrefabScale = Vector3.one;

        // Player info references
        private PlayerTeam _playerTeam;
        /// <summary>
        /// Its presence on the object is what marks the character as a bot.
        /// </summary>
        private AIPlayerIdData _aiPlayerData;
        private bool _isAIBot;

        // Network synchronized variables
        [SyncVar(OnChange = nameof(OnPlayerNameChanged))]
        public string _playerName = "";

        /// <summary>
        /// The server copies this from the team component at startup and on each team assignment
        /// event; clients redraw the tag when it arrives.
        /// </summary>
        [SyncVar(OnChange = nameof(OnTeamChanged))]
        public TeamType _currentTeam = TeamType.None;

        /// <summary>
        /// Not synced, so each peer keeps its own flag; it is set by the server paths that write a
        /// name and on clients by the name callbacks and the forced update.
        /// </summary>
        private bool _nameResolved = false;

        /// <summary>
        /// Returns the synced name, or "Unknown Player" when it is still empty.
        /// </summary>
        public string GetPlayerName()
        {
            string name = this._playerName;
            Debug.Log($"[PlayerNameplate] GetPlayerName() returning: '{name}' (resolved: {_nameResolved})");

            if (!string.IsNullOrEmpty(name))
            {
                return name;
            }
            return "Unknown Player";
        }

        /// <summary>
        /// A fallback of the form "Player_&lt;id&gt;" counts as resolved only when the flag was
        /// set, so "Player_3" with the flag false gives false, while "Alice" gives true; "Unknown
        /// Player" and empty never count.
        /// </summary>
        public bool IsNameResolved()
        {
            bool resolved = !string.IsNullOrEmpty(_playerName) &&
                           _playerName != "Unknown Player" &&
                           _playerName != "" &&
                           (!_playerName.StartsWith("Player_") || _nameResolved);

            Debug.Log($"[PlayerNameplate] IsNameResolved() returning: {resolved} (name: '{_playerName}', flag: {_nameResolved})");
            return resolved;
        }

        /// <summary>
        /// Builds the same text the tag shows, but works on any peer, even one without UI; team Red
        /// and name "Alice" give "[RED] Alice".
        /// </summary>
        public string GetDisplayName()
        {
            string displayName = _playerName;
            if (_showTeamPrefix && _currentTeam != TeamType.None)
            {
                displayName = $"[{_currentTeam.ToString().ToUpper()}] {_playerName}";
            }
            return displayName;
        }

        #region Server and Client Initialization

        /// <summary>
        /// Name and team setup runs in a coroutine so it can wait a frame and, for the host, a
        /// further second before writing the synced name.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            Debug.Log($"[PlayerNameplate] Server started for {gameObject.name}");
            StartCoroutine(InitializeServerDataEnhanced());
        }

        private System.Collections.IEnumerator InitializeServerDataEnhanced()
        {
            // Waits one frame before looking up the sibling team and bot components.
            yield return null;

            _playerTeam = GetComponent<PlayerTeam>();
            _aiPlayerData = GetComponent<AIPlayerIdData>();
            _isAIBot = _aiPlayerData != null;

            Debug.Log($"[PlayerNameplate] Initializing {gameObject.name} - IsAI: {_isAIBot}, IsOwner: {IsOwner}");

            // Get team info
            if (_playerTeam != null)
            {
                // Writing the synced field on the server sends the initial team to clients.
                _currentTeam = _playerTeam.CurrentTeam;
                Debug.Log($"[PlayerNameplate] Initial team: {_currentTeam}");
            }

            // Only the server player (host) waits and resolves its own name locally
            if (!_isAIBot && IsOwner && IsServer)
            {
                Debug.Log($"[PlayerNameplate] This is the host player, getting authenticated name...");
                // Gives the sign-in step time before the host's own name is read; the host's
                // client-side start also sends its name through the server call.
                yield return new WaitForSeconds(1f); // Give time for authentication

                string playerName = GetLocalPlayerName();
                // A name starting with "Player_" is the ID fallback, so the synced name is left
                // unchanged and the other path decides it.
                if (!string.IsNullOrEmpty(playerName) && !playerName.StartsWith("Player_"))
                {
                    _playerName = playerName;
                    _nameResolved = true;
                    Debug.Log($"[PlayerNameplate] HOST set authenticated name: {_playerName}");

                    // Force broadcast to all clients
                    RpcForceNameUpdate(_playerName);
                }
                else
                {
                    Debug.Log($"[PlayerNameplate] HOST using fallback name: {playerName}");
                }
            }
            else if (_isAIBot)
            {
                // Handle AI bots normally
                string resolvedName = GetAIBotName();
                // The bot name lookup always returns a non-empty string, so this branch always
                // sets the name.
                if (!string.IsNullOrEmpty(resolvedName))
                {
                    _playerName = resolvedName;
                    _nameResolved = true;
                    Debug.Log($"[PlayerNameplate] AI bot name resolved: {_playerName}");
                }
            }
            else
            {
                // Non-host client players will be handled by receiving RPC from server
                Debug.Log($"[PlayerNameplate] Waiting for client to send name via RPC...");
            }

            // Listen for team changes
            if (_playerTeam != null)
            {
                // From here on, team changes reported by the team component are copied into the
                // synced team field.
                _playerTeam.OnTeamAssigned += OnTeamAssigned;
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            Debug.Log($"[PlayerNameplate] Client started for {gameObject.name}");

            // Ownership decides the role: the owner only reports its name, every other client
            // shows a tag.
            _isLocalPlayer = IsOwner;

            if (_isLocalPlayer)
            {
                Debug.Log("[PlayerNameplate] This is the local player - nameplate will be hidden");

                // Send this client's name to the server
                StartCoroutine(SendPlayerNameToServer());
                // Returning here means the owner never finds a camera, builds UI or starts the
                // visibility loop.
                return;
            }

            FindLocalPlayerCamera();
            CreateNameplateUI();

            // The guard keeps a second loop from starting if the client start runs again while one
            // is active.
            if (_visibilityUpdateCoroutine == null)
            {
                _visibilityUpdateCoroutine = StartCoroutine(UpdateVisibility());
            }
        }

        /// <summary>
        /// Polls the services flag every 0.1 seconds for up to 10 seconds, about 100 checks;
        /// elapsed counts the nominal step, not real time.
        /// </summary>
        private System.Collections.IEnumerator SendPlayerNameToServer()
        {
            // Wait for authentication with a timeout
            float timeout = 10f;
            float elapsed = 0f;

            while (elapsed < timeout && !BootstrapManager.ServicesReady)
            {
                yield return new WaitForSeconds(0.1f);
                elapsed += 0.1f;
            }

            // After a timeout this may still be the "Player_<id>" fallback, and it is sent anyway.
            string playerName = GetLocalPlayerName();
            Debug.Log($"[PlayerNameplate] Sending player name to server: {playerName}");

            // Always send the name, even if it's a fallback
            CmdSetPlayerName(playerName);

            // Also update locally for immediate feedback
            if (IsServer)
            {
                _playerName = playerName;
                _nameResolved = true;
                Debug.Log($"[PlayerNameplate] Server player immediately set name to: {_playerName}");
            }
        }

        /// <summary>
        /// Prefers the signed-in display name, skipping the "Not Signed In" text, then falls back
        /// to "Player_" plus the owner's client ID, then to "Unknown Player" without an owner.
        /// </summary>
        private string GetLocalPlayerName()
        {
            // Check if we're signed in and have a valid name
            if (BootstrapManager.IsSignedIn)
            {
                string authenticatedName = BootstrapManager.GetPlayerDisplayName();
                if (!string.IsNullOrEmpty(authenticatedName) && authenticatedName != "Not Signed In")
                {
                    Debug.Log($"[PlayerNameplate] Got local authenticated name: {authenticatedName}");
                    return authenticatedName;
                }
            }

            // Fallback to player ID
            if (Owner != null)
            {
                return $"Player_{Owner.ClientId}";
            }

            return "Unknown Player";
        }

        /// <summary>
        /// Runs on the server when the owning client calls it; the string is written into the
        /// synced name and also sent by observer call.
        /// </summary>
        [ServerRpc]
        private void CmdSetPlayerName(string clientPlayerName)
        {
            Debug.Log($"[PlayerNameplate] Server received name from client {Owner?.ClientId}: '{clientPlayerName}'");

            // Validate the name
            if (string.IsNullOrEmpty(clientPlayerName) || clientPlayerName.Trim() == "")
            {
                Debug.LogWarning($"[PlayerNameplate] Invalid name received, using fallback");
                clientPlayerName = $"Player_{Owner?.ClientId ?? -1}";
            }

            // Only update if it's not an AI bot
            if (!_isAIBot)
            {
                string oldName = _playerName;
                _playerName = clientPlayerName;
                // The flag is set even when the stored name is the ID fallback.
                _nameResolved = true;

                Debug.Log($"[PlayerNameplate] SERVER updated player name from '{oldName}' to '{_playerName}' for client {Owner?.ClientId}");

                // Force immediate sync to all clients
                RpcForceNameUpdate(_playerName);
            }
            else
            {
                Debug.LogWarning($"[PlayerNameplate] Attempted to set name on AI bot - ignored");
            }
        }

        // Forces name updates on all clients
        [ObserversRpc]
        private void RpcForceNameUpdate(string newName)
        {
            // The host is both server and client and already holds the value written by the server
            // path.
            if (IsServer) return; // Server already has the updated name

            Debug.Log($"[PlayerNameplate] CLIENT received forced name update: '{newName}' for {gameObject.name}");

            string oldName = _playerName;
            // Writes the local copy directly so the tag updates before or without the synced value
            // arriving.
            _playerName = newName;
            _nameResolved = true;

            UpdateNameplateDisplay();

            Debug.Log($"[PlayerNameplate] CLIENT name updated from '{oldName}' to '{_playerName}'");
        }

        /// <summary>
        /// The loop is stopped before the tag is destroyed; the loop also ends by itself once the
        /// tag reference becomes null.
        /// </summary>
        public override void OnStopClient()
        {
            if (_visibilityUpdateCoroutine != null)
            {
                StopCoroutine(_visibilityUpdateCoroutine);
                _visibilityUpdateCoroutine = null;
            }
            DestroyNameplateUI();
            base.OnStopClient();
        }

        /// <summary>
        /// Same setup as the startup coroutine, but it takes the name from the resolver directly,
        /// with no host wait and no client name.
        /// </summary>
        private System.Collections.IEnumerator InitializeServerData()
        {
            yield return null;

            _playerTeam = GetComponent<PlayerTeam>();
            _aiPlayerData = GetComponent<AIPlayerIdData>();
            _isAIBot = _aiPlayerData != null;

            Debug.Log($"[PlayerNameplate] Initializing {gameObject.name} - IsAI: {_isAIBot}, IsOwner: {IsOwner}");

            if (_playerTeam != null)
            {
                _currentTeam = _playerTeam.CurrentTeam;
                Debug.Log($"[PlayerNameplate] Initial team: {_currentTeam}");
            }

            // For players this yields "Player_<id>" or "Unknown Player"; for bots, the bot lookup.
            string resolvedName = ResolvePlayerName();
            if (!string.IsNullOrEmpty(resolvedName))
            {
                _playerName = resolvedName;
                _nameResolved = true;
                Debug.Log($"[PlayerNameplate] Name resolved: {_playerName}");
            }
            else
            {
                Debug.LogWarning($"[PlayerNameplate] Failed to resolve name for {gameObject.name}");
            }

            if (_playerTeam != null)
            {
                _playerTeam.OnTeamAssigned += OnTeamAssigned;
            }
        }

        /// <summary>
        /// Picks the bot lookup for bots and the ID fallback for everyone else; it never reads the
        /// signed-in name.
        /// </summary>
        private string ResolvePlayerName()
        {
            if (_isAIBot)
            {
                return GetAIBotName();
            }
            else
            {
                return GetFallbackPlayerName();
            }
        }

        private string GetFallbackPlayerName()
        {
            if (Owner != null)
            {
                return $"Player_{Owner.ClientId}";
            }
            return "Unknown Player";
        }

        /// <summary>
        /// Tries the spawner's record by player ID, then by this object, then builds "Bot_" plus
        /// the player ID, so a bot with ID 7 and no record becomes "Bot_7"; a random number is used
        /// only without bot data.
        /// </summary>
        private string GetAIBotName()
        {
            if (_aiPlayerData != null)
            {
                // Scans the scene for the spawner on each call.
                AISpawner aiSpawner = FindObjectOfType<AISpawner>();
                if (aiSpawner != null)
                {
                    var botData = aiSpawner.FindAIBotByPlayerId(_aiPlayerData.playerId);
                    if (botData != null && !string.IsNullOrEmpty(botData.botName))
                    {
                        Debug.Log($"[PlayerNameplate] Found AI bot name: {botData.botName}");
                        return botData.botName;
                    }

                    var botDataByObject = aiSpawner.FindAIBotByGameObject(gameObject);
                    if (botDataByObject != null && !string.IsNullOrEmpty(botDataByObject.botName))
                    {
                        Debug.Log($"[PlayerNameplate] Found AI bot name by object: {botDataByObject.botName}");
                        return botDataByObject.botName;
                    }
                }
            }

            return $"Bot_{_aiPlayerData?.playerId ?? Random.Range(1, 9999)}";
        }

        private void OnTeamAssigned(TeamType oldTeam, TeamType newTeam)
        {
            // Writing the synced field on the server sends the new team to clients, where the team
            // callback redraws the tag.
            _currentTeam = newTeam;
            Debug.Log($"[PlayerNameplate] Team changed from {oldTeam} to {newTeam}");
        }

        /// <summary>
        /// Builds the tag once per client; it is skipped if one exists or this client owns the
        /// character.
        /// </summary>
        private void CreateNameplateUI()
        {
            if (_nameplateInstance != null || _isLocalPlayer)
                return;

            // Create nameplate prefab instance
            if (_nameplatePrefab != null)
            {
                // The prefab's own scale is kept so later distance scaling multiplies it instead
                // of replacing it.
                _nameplateInstance = Instantiate(_nameplatePrefab);
                // Store the original prefab scale
                _basePrefabScale = _nameplatePrefab.transform.localScale;
            }
            else
            {
                _nameplateInstance = CreateDefaultNameplate();
                // Set a reasonable default scale for unknown objects
                _basePrefabScale = Vector3.one * 0.01f;
            }

            // Set up positioning
            Transform parent = _nameplateAnchor != null ? _nameplateAnchor : transform;
            // Parenting makes the tag follow the character as it moves.
            _nameplateInstance.transform.SetParent(parent);

            _nameplateInstance.transform.localPosition = _nameplateOffset;

            // Use the preserved base scale instead of Vector3.one
            _nameplateInstance.transform.localScale = _basePrefabScale;

            // Get UI components
            _nameplateCanvas = _nameplateInstance.GetComponent<Canvas>();
            // Takes the first label found in the tag's hierarchy as the name label.
            _nameText = _nameplateInstance.GetComponentInChildren<TextMeshProUGUI>();
            if (_nameText != null)
            {
                // Player names are shown as plain text
                _nameText.richText = false;
            }
            // Takes the first image found, which is the background in the generated layout.
            _backgroundImage = _nameplateInstance.GetComponentInChildren<UnityEngine.UI.Image>();
            _canvasGroup = _nameplateInstance.GetComponent<CanvasGroup>();

            if (_canvasGroup == null)
            {
                // A canvas group is needed because fading sets its alpha.
                _canvasGroup = _nameplateInstance.AddComponent<CanvasGroup>();
            }

            // Set up canvas for world space
            if (_nameplateCanvas != null)
            {
                _nameplateCanvas.renderMode = RenderMode.WorldSpace;
                // Uses the camera found before the tag was built; this is null if no camera had
                // been found yet.
                _nameplateCanvas.worldCamera = _localPlayerCamera;

                // Disable GraphicRaycaster to prevent blocking player view
                var graphicRaycaster = _nameplateCanvas.GetComponent<UnityEngine.UI.GraphicRaycaster>();
                if (graphicRaycaster != null)
                {
                    // Turning the raycaster off stops the world-space canvas from catching pointer
                    // input.
                    graphicRaycaster.enabled = false;
                    Debug.Log("[PlayerNameplate] Disabled GraphicRaycaster to prevent UI blocking");
                }

                // Add billboard component
                var billboard = _nameplateInstance.GetComponent<BillboardUI>();
                if (billboard == null)
                {
                    billboard = _nameplateInstance.AddComponent<BillboardUI>();
                }
                // Given the same camera the canvas uses.
                billboard.targetCamera = _localPlayerCamera;
            }

            // Additional blocking prevention
            if (_canvasGroup != null)
            {
                // Keeps the tag out of UI raycasts even if a prefab's children have raycast
                // targets turned on.
                _canvasGroup.blocksRaycasts = false;
                _canvasGroup.interactable = false;
                Debug.Log("[PlayerNameplate] Set CanvasGroup to non-interactive");
            }

            // Shows the current name and team right away instead of waiting for the next change.
            UpdateNameplateDisplay();
            Debug.Log($"[PlayerNameplate] Created nameplate UI for {gameObject.name} with base scale: {_basePrefabScale}");
        }

        /// <summary>
        /// Builds a canvas holding a background holding a label, the same layout the prefab path
        /// looks for.
        /// </summary>
        private GameObject CreateDefaultNameplate()
        {
            GameObject nameplateGO = new GameObject("Nameplate");

            // Add canvas
            Canvas canvas = nameplateGO.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;

            // Remove GraphicRaycaster immediately
            var graphicRaycaster = canvas.GetComponent<UnityEngine.UI.GraphicRaycaster>();
            if (graphicRaycaster != null)
            {
                // Removes the raycaster at once rather than at the end of the frame, so it is
                // already gone when the tag is set up.
                DestroyImmediate(graphicRaycaster);
            }

            RectTransform canvasRect = canvas.GetComponent<RectTransform>();
            canvasRect.sizeDelta = new Vector2(200, 50);

            // Create background panel
            GameObject backgroundGO = new GameObject("Background");
            backgroundGO.transform.SetParent(nameplateGO.transform);

            UnityEngine.UI.Image background = backgroundGO.AddComponent<UnityEngine.UI.Image>();
            background.color = _defaultBackgroundColor;

            // Make sure background doesn't block raycasts
            background.raycastTarget = false;

            RectTransform bgRect = backgroundGO.GetComponent<RectTransform>();
            bgRect.sizeDelta = new Vector2(200, 50);
            // Centers the background on the canvas.
            bgRect.anchoredPosition = Vector2.zero;
            bgRect.localScale = Vector3.one;

            // Create text
            GameObject textGO = new GameObject("NameText");
            textGO.transform.SetParent(backgroundGO.transform);

            TextMeshProUGUI nameText = textGO.AddComponent<TextMeshProUGUI>();
            nameText.text = "Player Name";
            nameText.fontSize = 24;
            nameText.color = Color.white;
            nameText.alignment = TextAlignmentOptions.Center;

            // Make sure text doesn't block raycasts
            nameText.raycastTarget = false;

            RectTransform textRect = textGO.GetComponent<RectTransform>();
            // Anchors from 0 to 1 with zero offsets stretch the label to fill the background.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            textRect.localScale = Vector3.one;

            return nameplateGO;
        }

        /// <summary>
        /// Destroying the tag also ends the visibility loop, whose loop condition checks that the
        /// tag still exists.
        /// </summary>
        private void DestroyNameplateUI()
        {
            if (_nameplateInstance != null)
            {
                Destroy(_nameplateInstance);
                _nameplateInstance = null;
            }
        }

        // Network variable change callbacks
        private void OnPlayerNameChanged(string oldName, string newName, bool asServer)
        {
            Debug.Log($"[PlayerNameplate] Name changed: '{oldName}' -> '{newName}' (asServer: {asServer})");

            // Mark as resolved if we got a valid name
            if (!string.IsNullOrEmpty(newName) && newName != "Unknown Player" && !newName.StartsWith("Player_"))
            {
                _nameResolved = true;
                Debug.Log($"[PlayerNameplate] Name resolved flag set to TRUE for name: '{newName}'");
            }

            UpdateNameplateDisplay();
        }

        private void OnTeamChanged(TeamType oldTeam, TeamType newTeam, bool asServer)
        {
            Debug.Log($"[PlayerNameplate] Team changed: {oldTeam} -> {newTeam} (asServer: {asServer})");
            UpdateNameplateDisplay();
        }

        /// <summary>
        /// Skipped when there is no label, which covers the server and the owning client.
        /// </summary>
        private void UpdateNameplateDisplay()
        {
            if (_nameText == null || _isLocalPlayer)
                return;

            // Update nameResolved flag based on synchronized value
            if (!string.IsNullOrEmpty(_playerName) && _playerName != "Unknown Player" && !_playerName.StartsWith("Player_"))
            {
                _nameResolved = true;
                Debug.Log($"[PlayerNameplate] Setting nameResolved=true during display update for name: '{_playerName}'");
            }

            string displayName = _playerName;
            if (_showTeamPrefix && _currentTeam != TeamType.None)
            {
                displayName = $"[{_currentTeam.ToString().ToUpper()}] {_playerName}";
            }

            _nameText.text = displayName;

            // Update text color based on team
            _nameText.color = GetTeamTextColor(_currentTeam);

            // Update background color if enabled
            if (_backgroundImage != null && _useTeamBackgroundColor)
            {
                Color teamColor = PlayerTeam.GetTeamColor(_currentTeam);
                // Team color with default settings gets alpha 0.7, so the background stays
                // see-through whatever the team.
                teamColor.a = _defaultBackgroundColor.a; // Preserve background alpha
                _backgroundImage.color = teamColor;
            }

            Debug.Log($"[PlayerNameplate] Updated display: {displayName} (nameResolved: {_nameResolved})");
        }

        /// <summary>
        /// Every team case, and any other value, returns white.
        /// </summary>
        private Color GetTeamTextColor(TeamType team)
        {
            switch (team)
            {
                case TeamType.Red: return Color.white;
                case TeamType.Blue: return Color.white;
                case TeamType.None:
                default: return Color.white;
            }
        }

        /// <summary>
        /// Takes the camera from the character of the first spawner in the scene, but only when
        /// this client owns that spawner; otherwise the main camera is used.
        /// </summary>
        private void FindLocalPlayerCamera()
        {
            var playerSpawner = FindObjectOfType<CustomPlayerSpawner>();
            if (playerSpawner != null && playerSpawner.IsOwner)
            {
                var localPlayer = playerSpawner.SpawnedCharacterData?.NetworkObject;
                if (localPlayer != null)
                {
                    _localPlayerCamera = localPlayer.GetComponentInChildren<Camera>();
                    _localPlayerTransform = localPlayer.transform;
                }
            }

            if (_localPlayerCamera == null)
            {
                _localPlayerCamera = Camera.main;
            }

            Debug.Log($"[PlayerNameplate] Found local camera: {_localPlayerCamera?.name}");
        }

        /// <summary>
        /// Runs one tick per check interval while the tag exists and this client does not own the
        /// character.
        /// </summary>
        private System.Collections.IEnumerator UpdateVisibility()
        {
            while (!_isLocalPlayer && _nameplateInstance != null)
            {
                UpdateNameplateVisibility();
                yield return new WaitForSeconds(_lineOfSightCheckInterval);
            }
        }

        private void UpdateNameplateVisibility()
        {
            // A bot may start before the local character exists; look for its camera again until
            // found, or the tag would never fade or hide.
            if (_localPlayerCamera == null)
                FindLocalPlayerCamera();
            if (_localPlayerCamera == null || _nameplateInstance == null)
                return;

            // Determine if nameplate should be visible
            bool shouldBeVisible = ShouldNameplateBeVisible();

            // The visible flag only changes when the result differs from the last tick, and it
            // feeds the public read-only property.
            if (shouldBeVisible != _isVisible)
            {
                _isVisible = shouldBeVisible;
            }

            // Calculate target alpha
            float targetAlpha = _isVisible ? CalculateAlphaFromDistance() : 0f;

            // Animate alpha if enabled
            if (_enableFadeAnimation)
            {
                // Runs once per check interval, not every frame, so the fade steps by the
                // interval's length each tick.
                _currentAlpha = Mathf.Lerp(_currentAlpha, targetAlpha, _lineOfSightCheckInterval * _fadeSpeed);
            }
            else
            {
                _currentAlpha = targetAlpha;
            }

            // Apply alpha to canvas group
            if (_canvasGroup != null)
            {
                _canvasGroup.alpha = _currentAlpha;
            }

            // Update scale based on distance if enabled
            if (_enableScaleWithDistance)
            {
                UpdateScaleWithDistance();
            }
        }

        /// <summary>
        /// A tag is visible only if it is within range, not blocked, and on or near the screen; a
        /// missing camera counts as hidden.
        /// </summary>
        private bool ShouldNameplateBeVisible()
        {
            if (_localPlayerCamera == null)
                return false;

            Vector3 nameplatePos = _nameplateInstance.transform.position;
            Vector3 cameraPos = _localPlayerCamera.transform.position;

            // Distance check
            float distance = Vector3.Distance(cameraPos, nameplatePos);
            // Uses the tag's own position, not the character's, for range.
            if (distance > _maxVisibilityDistance)
                return false;

            // Line of sight check if required
            if (_requireLineOfSight)
            {
                Vector3 direction = nameplatePos - cameraPos;

                // The ray stops at the tag, so only things between the camera and the tag can
                // block it.
                if (Physics.Raycast(cameraPos, direction.normalized, out RaycastHit hit, distance, _lineOfSightLayers))
                {
                    // Colliders on this character or its children do not block, so the character's
                    // own body never hides its tag.
                    if (!IsPartOfThisCharacter(hit.collider.gameObject))
                    {
                        return false;
                    }
                }
            }

            // Check if nameplate is in camera's view frustum
            Vector3 viewportPoint = _localPlayerCamera.WorldToViewportPoint(nameplatePos);

            // z below 0 means the point is behind the camera; x and y get a margin of 0.1 past
            // each screen edge so tags just off-screen stay shown.
            if (viewportPoint.z < 0 ||
                viewportPoint.x < -0.1f || viewportPoint.x > 1.1f ||
                viewportPoint.y < -0.1f || viewportPoint.y > 1.1f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Walks up the parent chain from the hit object and returns true if it reaches this
        /// object.
        /// </summary>
        private bool IsPartOfThisCharacter(GameObject hitObject)
        {
            Transform current = hitObject.transform;
            while (current != null)
            {
                if (current.gameObject == gameObject)
                    return true;
                current = current.parent;
            }
            return false;
        }

        private float CalculateAlphaFromDistance()
        {
            if (_localPlayerCamera == null)
                return 0f;

            // Measures to the character's position, not the tag's, so the tag offset does not
            // change the fade.
            float distance = Vector3.Distance(_localPlayerCamera.transform.position, transform.position);

            if (distance <= _fadeStartDistance)
                return 1f;

            // If the fade start equals the maximum distance, every distance is caught by one of
            // these two checks, so the division below never uses zero.
            if (distance >= _maxVisibilityDistance)
                return 0f;

            // Linear fade
            float fadeRange = _maxVisibilityDistance - _fadeStartDistance;
            float fadeProgress = (distance - _fadeStartDistance) / fadeRange;
            return 1f - fadeProgress;
        }

        private void UpdateScaleWithDistance()
        {
            if (_localPlayerCamera == null || _nameplateInstance == null)
                return;

            float distance = Vector3.Distance(_localPlayerCamera.transform.position, transform.position);
            // At 60 units with a 50 unit maximum this is 1.2, past the end of the curve.
            float normalizedDistance = distance / _maxVisibilityDistance;

            // Get scale multiplier from curve
            float scaleMultiplier = _scaleDistanceCurve.Evaluate(normalizedDistance);

            // Apply scale relative to the preserved base prefab scale
            Vector3 targetScale = _basePrefabScale * scaleMultiplier;

            // Overwrites the scale set when the tag was built, on every tick while scaling is on.
            _nameplateInstance.transform.localScale = targetScale;
        }

        #endregion

        #region Public Interface

        /// <summary>
        /// Server only; skipped once the name is resolved, so it never replaces a name that was
        /// already set.
        /// </summary>
        [Server]
        public void ForceUpdatePlayerName()
        {
            if (_nameResolved) return;
            StartCoroutine(ForceNameUpdate());
        }

        /// <summary>
        /// Writes the resolved name at once and then yields a frame; for players the result is the
        /// "Player_&lt;id&gt;" fallback.
        /// </summary>
        private System.Collections.IEnumerator ForceNameUpdate()
        {
            string name = ResolvePlayerName();
            if (!string.IsNullOrEmpty(name))
            {
                _playerName = name;
                _nameResolved = true;
                Debug.Log($"[PlayerNameplate] Force updated name: {_playerName}");
            }
            yield return null;
        }

        /// <summary>
        /// Server only; the name is taken as is, with no empty check, and the synced field carries
        /// it to clients.
        /// </summary>
        [Server]
        public void SetPlayerName(string newName)
        {
            _playerName = newName;
            _nameResolved = true;
        }

        /// <summary>
        /// Client-side values; they keep their defaults on the server and on the owning client,
        /// which run no visibility loop.
        /// </summary>
        public bool IsNameplateVisible => _isVisible;
        public float CurrentAlpha => _currentAlpha;

        #endregion

        #region Debug Methods

        /// <summary>
        /// Listed in the component's context menu in the inspector; it logs this peer's view of the
        /// tag.
        /// </summary>
        [ContextMenu("Debug Nameplate Info")]
        public void DebugNameplateInfo()
        {
            Debug.Log("=== NAMEPLATE DEBUG INFO ===");
            Debug.Log($"GameObject: {gameObject.name}");
            Debug.Log($"Is Local Player: {_isLocalPlayer}");
            Debug.Log($"Is AI Bot: {_isAIBot}");
            Debug.Log($"Player Name: {_playerName}");
            Debug.Log($"Current Team: {_currentTeam}");
            Debug.Log($"Name Resolved: {_nameResolved}");
            Debug.Log($"Nameplate Visible: {_isVisible}");
            Debug.Log($"Current Alpha: {_currentAlpha}");
            Debug.Log($"IsOwner: {IsOwner}");
            Debug.Log($"Owner ClientId: {Owner?.ClientId}");

            if (_localPlayerCamera != null)
            {
                float distance = Vector3.Distance(_localPlayerCamera.transform.position, transform.position);
                Debug.Log($"Distance to Camera: {distance:F2}m");
            }
        }

        /// <summary>
        /// Runs the server's forced name step; other peers only log a message.
        /// </summary>
        [ContextMenu("Force Name Resolution")]
        public void DebugForceNameResolution()
        {
            if (IsServer)
            {
                ForceUpdatePlayerName();
            }
            else
            {
                Debug.Log("Must be server to force name resolution");
            }
        }

        /// <summary>
        /// Sends the local name through the server call again; only the owner may do so, other
        /// peers just log a message.
        /// </summary>
        [ContextMenu("Send Name to Server (Client Only)")]
        public void DebugSendNameToServer()
        {
            if (IsOwner)
            {
                string name = GetLocalPlayerName();
                Debug.Log($"[PlayerNameplate] Debug sending name: {name}");
                CmdSetPlayerName(name);
            }
            else
            {
                Debug.Log("Must be owner to send name to server");
            }
        }

        #endregion
    }
}
