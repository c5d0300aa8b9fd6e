/*
 * Drives the local player's combat feedback on a UI canvas: a hitmarker image that flashes and
 * then fades, with a hit or kill sound, and floating "+N XP" text popups drawn from a reused pool.
 * It listens to CustomPlayerSpawner.OnCharacterUpdated so it can attach to each spawned player's
 * PlayerStats and detach on despawn. After a spawn it waits until the stats report initialized,
 * then a further fixed delay, and records a baseline XP; from then on it turns each rise in XP
 * into a popup. Hitmarkers are triggered from outside through ShowHitmarker or OnDamageDealt,
 * while popups come through the stats change event. Each popup is an XPFeedbackElement animated by
 * its own coroutine and tracked in an active list until it goes back to the queue.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using FirstGearGames.FPSLand.Clients;
using FirstGearGames.FPSLand.Utilities;

namespace FirstGearGames.FPSLand.Managers.Gameplay.Canvases
{
    /// <summary>
    /// Handles hitmarker feedback and XP gain notifications with sound effects.
    /// </summary>
    public class HitmarkerXPFeedback : MonoBehaviour
    {
        [Header("Hitmarker Settings")]
        [SerializeField] private Image _hitmarkerImage;
        [SerializeField] private Color _hitmarkerColor = Color.white;
        [SerializeField] private Color _killHitmarkerColor = Color.red;
        /// <summary>
        /// Seconds the hitmarker holds its full flash color before the fade begins.
        /// </summary>
        [SerializeField] private float _hitmarkerFlashDuration = 0.2f;
        /// <summary>
        /// Fade progress gained per second, so the fade lasts about 1 / speed seconds; with 5 the
        /// image goes from full color to clear in roughly 0.2 s, after the 0.2 s hold.
        /// </summary>
        [SerializeField] private float _hitmarkerFadeSpeed = 5f;
        
        [Header("Hitmarker Audio")]
        [SerializeField] private AudioClip _hitSound;
        [SerializeField] private AudioClip _killSound;
        [SerializeField] private float _hitSoundVolume = 0.7f;
        [SerializeField] private float _killSoundVolume = 0.9f;
        [SerializeField] private bool _randomizePitch = true;
        /// <summary>
        /// Lower (x) and upper (y) bounds for the random pitch chosen for each sound when
        /// _randomizePitch is on.
        /// </summary>
        [SerializeField] private Vector2 _pitchRange = new Vector2(0.9f, 1.1f);
        
        [Header("XP Feedback Settings")]
        [SerializeField] private GameObject _xpFeedbackPrefab;
        /// <summary>
        /// Parent for every popup instance; if left empty, FirstInitialize builds one anchored to
        /// the centre of this object.
        /// </summary>
        [SerializeField] private Transform _xpFeedbackParent;
        [SerializeField] private float _xpFeedbackDuration = 2f;
        /// <summary>
        /// How far, in anchored units, a popup rises over its lifetime.
        /// </summary>
        [SerializeField] private float _xpFeedbackMoveDistance = 50f;
        /// <summary>
        /// Maps the popup's time fraction (0 to 1) to its fraction of the rise; the default eases
        /// in and out.
        /// </summary>
        [SerializeField] private AnimationCurve _xpFeedbackCurve = AnimationCurve.EaseInOut(0, 0, 1, 1);
        
        /// <summary>
        /// The offset below is applied only when the popup parent is created at runtime; an
        /// assigned parent keeps its own position.
        /// </summary>
        [Header("Positioning")]
        [SerializeField] private Vector2 _xpFeedbackStartOffset = new Vector2(0f, -100f);
        
        /// <summary>
        /// Inactive popups waiting for reuse, handed out first-in, first-out.
        /// </summary>
        private Queue<XPFeedbackElement> _xpFeedbackPool = new Queue<XPFeedbackElement>();
        /// <summary>
        /// Popups currently animating; CleanupAllXPFeedback uses it to send all of them back to the
        /// pool at once.
        /// </summary>
        private List<XPFeedbackElement> _activeXPFeedback = new List<XPFeedbackElement>();
        /// <summary>
        /// CanvasGroup on this object, fetched or added in FirstInitialize.
        /// </summary>
        private CanvasGroup _canvasGroup;
        /// <summary>
        /// Stats of the current local player; null between a despawn and the next spawn.
        /// </summary>
        private PlayerStats _localPlayerStats;
        /// <summary>
        /// Handle of the running flash, kept so a new hit can stop it and restart from full color.
        /// </summary>
        private Coroutine _hitmarkerCoroutine;
        private Coroutine _initializeCoroutine;
        /// <summary>
        /// Set while this component is subscribed to _localPlayerStats.OnStatsChanged, so the
        /// handler is removed only when it was added.
        /// </summary>
        private bool _isSubscribedToStats = false;
        private AudioSource _audioSource;
        /// <summary>
        /// Gate for popups: false from each spawn until InitializeWithDelay has taken a baseline,
        /// so stat changes during spawn produce no popup.
        /// </summary>
        private bool _readyForXPFeedback = false;
        /// <summary>
        /// XP value at the last handled stats change; each gain is measured against it.
        /// </summary>
        private int _lastKnownXP = 0;
        /// <summary>
        /// Seconds waited after PlayerStats reports initialized before the baseline is taken; not
        /// exposed in the Inspector.
        /// </summary>
        private float _initializationDelay = 1f;

        private void Awake()
        {
            FirstInitialize();
        }

        private void OnDestroy()
        {
            // The spawner event is static and keeps a reference to this handler; removing it here
            // keeps a destroyed component from being called on later spawns.
            CustomPlayerSpawner.OnCharacterUpdated -= PlayerSpawner_OnCharacterUpdated;
            if (_localPlayerStats != null && _isSubscribedToStats)
            {
                _localPlayerStats.OnStatsChanged -= PlayerStats_OnStatsChanged;
                _isSubscribedToStats = false;
            }
            // Stops this component's coroutines and disables any popups still on screen.
            CleanupAllXPFeedback();
        }

        private void FirstInitialize()
        {
            // Get or add CanvasGroup
            _canvasGroup = GetComponent<CanvasGroup>();
            if (_canvasGroup == null)
            {
                _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            }

            FirstGearGames.FPSLand.Utilities.Canvases.SetActive(_canvasGroup, true, true);

            // Setup audio source for hitmarker sounds
            _audioSource = GetComponent<AudioSource>();
            // The 2D setup below applies only to an AudioSource this method adds; an AudioSource
            // already on the object keeps its own settings.
            if (_audioSource == null)
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
                _audioSource.playOnAwake = false;
                _audioSource.spatialBlend = 0f; // 2D sound
            }

            // Subscribe to player spawning
            CustomPlayerSpawner.OnCharacterUpdated += PlayerSpawner_OnCharacterUpdated;

            // Hide hitmarker initially
            if (_hitmarkerImage != null)
            {
                // Uses the normal hit color with zero alpha so the image starts invisible.
                Color hitmarkerClear = _hitmarkerColor;
                hitmarkerClear.a = 0f;
                _hitmarkerImage.color = hitmarkerClear;
            }

            // Create XP feedback parent if it doesn't exist
            if (_xpFeedbackParent == null)
            {
                // The generated parent sits at the centre anchor shifted by
                // _xpFeedbackStartOffset, by default 100 units below the centre.
                GameObject parentObj = new GameObject("XP Feedback Parent");
                parentObj.transform.SetParent(transform);
                _xpFeedbackParent = parentObj.transform;
                RectTransform parentRect = parentObj.AddComponent<RectTransform>();
                parentRect.anchorMin = new Vector2(0.5f, 0.5f);
                parentRect.anchorMax = new Vector2(0.5f, 0.5f);
                parentRect.anchoredPosition = _xpFeedbackStartOffset;
            }

            // Create XP feedback prefab if not assigned
            if (_xpFeedbackPrefab == null)
            {
                // The generated object serves as the template that GetPooledXPFeedback
                // instantiates.
                _xpFeedbackPrefab = CreateDefaultXPFeedbackPrefab();
            }

            Debug.Log("[HitmarkerXPFeedback] Initialized with audio support");
        }

        /// <summary>
        /// Creates a default XP feedback prefab if none is assigned.
        /// </summary>
        private GameObject CreateDefaultXPFeedbackPrefab()
        {
            GameObject prefab = new GameObject("XP Feedback");
            
            // Add RectTransform
            RectTransform rect = prefab.AddComponent<RectTransform>();
            // A 200 by 50 box; the placeholder text is replaced by Initialize on every use.
            rect.sizeDelta = new Vector2(200f, 50f);
            
            // Add CanvasGroup
            prefab.AddComponent<CanvasGroup>();
            
            // Add TextMeshProUGUI component
            TextMeshProUGUI tmpText = prefab.AddComponent<TextMeshProUGUI>();
            tmpText.text = "+50 XP";
            tmpText.fontSize = 24f;
            tmpText.fontStyle = FontStyles.Bold;
            tmpText.color = Color.yellow;
            tmpText.alignment = TextAlignmentOptions.Center;
            
            // Add XPFeedbackElement component
            prefab.AddComponent<XPFeedbackElement>();
            
            return prefab;
        }

        /// <summary>
        /// Called when the player is spawned or despawned.
        /// </summary>
        private void PlayerSpawner_OnCharacterUpdated(GameObject playerObject)
        {
            // A null player object means the local character despawned.
            if (playerObject == null)
            {
                // Player despawned - cleanup
                if (_localPlayerStats != null && _isSubscribedToStats)
                {
                    _localPlayerStats.OnStatsChanged -= PlayerStats_OnStatsChanged;
                    _isSubscribedToStats = false;
                }
                _localPlayerStats = null;
                _readyForXPFeedback = false;
                // The next spawn takes a fresh baseline in InitializeWithDelay, so this zero is
                // never compared against a live value.
                _lastKnownXP = 0;
                
                // Clear any active XP feedback
                CleanupAllXPFeedback();
                return;
            }

            // Get player stats component
            PlayerStats newPlayerStats = playerObject.GetComponent<PlayerStats>();
            // If the new object has no PlayerStats, the earlier subscription and readiness are
            // left as they were.
            if (newPlayerStats == null)
            {
                Debug.LogWarning("[HitmarkerXPFeedback] No PlayerStats component found on player object");
                return;
            }

            // Unsubscribe from old player stats
            if (_localPlayerStats != null && _isSubscribedToStats)
            {
                // The flag stays true here because the subscription below sets it again.
                _localPlayerStats.OnStatsChanged -= PlayerStats_OnStatsChanged;
            }

            // Subscribe to new player stats
            _localPlayerStats = newPlayerStats;
            // The handler fires on every stat change, not only XP, and compares XP itself.
            _localPlayerStats.OnStatsChanged += PlayerStats_OnStatsChanged;
            _isSubscribedToStats = true;
            
            // Start initialization process; a wait begun for an earlier player object is dropped
            if (_initializeCoroutine != null)
                StopCoroutine(_initializeCoroutine);
            // Readiness drops to false at the start of the coroutine, so XP changes during the
            // spawn wait are ignored rather than shown.
            _initializeCoroutine = StartCoroutine(InitializeWithDelay());
            
            Debug.Log("[HitmarkerXPFeedback] Subscribed to new player stats");
        }

        /// <summary>
        /// Initialize XP tracking with delay to let player system settle.
        /// </summary>
        private IEnumerator InitializeWithDelay()
        {
            _readyForXPFeedback = false;
            
            // Wait for PlayerStats to be initialized
            while (_localPlayerStats != null && !_localPlayerStats.IsInitialized)
            {
                // Polls every 0.1 s; if the stats reference is cleared meanwhile, the loop ends
                // and the readiness step below is skipped.
                yield return new WaitForSeconds(0.1f);
            }
            
            // Extra delay to let all spawn-related XP messages pass
            yield return new WaitForSeconds(_initializationDelay);
            
            // Set baseline XP and enable feedback
            if (_localPlayerStats != null)
            {
                // Taking the baseline only now means XP granted during spawn is absorbed into it
                // instead of popping up.
                _lastKnownXP = _localPlayerStats.GetXP();
                _readyForXPFeedback = true;
                Debug.Log($"[HitmarkerXPFeedback] Ready for XP feedback. Baseline XP: {_lastKnownXP}");
            }
        }

        /// <summary>
        /// Called when player stats change (XP earned, level up, etc.)
        /// </summary>
        private void PlayerStats_OnStatsChanged()
        {
            // Before readiness the baseline is not updated either; it is taken fresh once
            // InitializeWithDelay finishes.
            if (!_readyForXPFeedback || _localPlayerStats == null)
            {
                Debug.Log($"[HitmarkerXPFeedback] Stats changed but not ready for feedback (ready: {_readyForXPFeedback}, stats: {_localPlayerStats != null})");
                return;
            }

            int currentXP = _localPlayerStats.GetXP();
            
            // Show XP feedback for XP increases
            if (currentXP > _lastKnownXP)
            {
                // Example: a baseline of 100 and a current value of 150 give a +50 popup.
                int xpGained = currentXP - _lastKnownXP;
                Debug.Log($"[HitmarkerXPFeedback] XP increased: {_lastKnownXP} -> {currentXP} (+{xpGained})");
                ShowXPFeedback(xpGained);
            }
            else if (currentXP < _lastKnownXP)
            {
                // XP decreased - likely a level up, don't show negative feedback
                Debug.Log($"[HitmarkerXPFeedback] XP decreased (likely level up): {_lastKnownXP} -> {currentXP}");
            }
            
            // The baseline follows every change, falls included: after a drop from 100 to 20, a
            // later rise to 35 shows +15.
            _lastKnownXP = currentXP;
        }

        /// <summary>
        /// Show hitmarker for hit or kill.
        /// </summary>
        public void ShowHitmarker(bool isKill = false)
        {
            // Without an image nothing happens, the sound included.
            if (_hitmarkerImage == null) return;

            Color hitmarkerColor = isKill ? _killHitmarkerColor : _hitmarkerColor;
            
            // Play hitmarker sound
            PlayHitmarkerSound(isKill);
            
            // Stop previous hitmarker animation
            if (_hitmarkerCoroutine != null)
            {
                // Stopping the old flash lets rapid hits restart from full color instead of two
                // coroutines writing to the image.
                StopCoroutine(_hitmarkerCoroutine);
            }

            _hitmarkerCoroutine = StartCoroutine(HitmarkerFlashCoroutine(hitmarkerColor));
        }

        /// <summary>
        /// Play hitmarker sound effect.
        /// </summary>
        private void PlayHitmarkerSound(bool isKill)
        {
            if (_audioSource == null) return;
            
            AudioClip soundToPlay = isKill ? _killSound : _hitSound;
            float volumeToUse = isKill ? _killSoundVolume : _hitSoundVolume;
            
            if (soundToPlay == null) return;
            
            // Volume is set on the shared source, which PlayOneShot uses to scale the clip, so
            // hits and kills each play at their own level.
            _audioSource.volume = volumeToUse;
            
            if (_randomizePitch)
            {
                // The float overload of Random.Range can return either bound; with (0.9, 1.1) each
                // sound plays between 0.9 and 1.1 times normal pitch.
                _audioSource.pitch = Random.Range(_pitchRange.x, _pitchRange.y);
            }
            else
            {
                // Reset so a pitch left by an earlier randomized call does not carry over.
                _audioSource.pitch = 1f;
            }
            
            _audioSource.PlayOneShot(soundToPlay);
            Debug.Log($"[HitmarkerXPFeedback] Playing {(isKill ? "KILL" : "HIT")} sound at volume {volumeToUse:F2}, pitch {_audioSource.pitch:F2}");
        }

        /// <summary>
        /// Show XP gain feedback.
        /// </summary>
        public void ShowXPFeedback(int xpAmount)
        {
            // Zero or negative amounts produce no popup.
            if (xpAmount <= 0) return;

            XPFeedbackElement feedbackElement = GetPooledXPFeedback();
            if (feedbackElement == null)
            {
                Debug.LogError("[HitmarkerXPFeedback] Failed to get XP feedback element");
                return;
            }

            // Ensure the feedback element has RectTransform before using it
            if (feedbackElement.RectTransform == null)
            {
                Debug.LogError("[HitmarkerXPFeedback] XP feedback element missing RectTransform");
                // The element goes back to the pool instead of being left active and untracked.
                ReturnXPFeedbackToPool(feedbackElement);
                return;
            }

            // Ensure CanvasGroup is available
            if (feedbackElement.CanvasGroup == null)
            {
                Debug.LogError("[HitmarkerXPFeedback] XP feedback element missing CanvasGroup");
                ReturnXPFeedbackToPool(feedbackElement);
                return;
            }

            // Initialize runs before the element joins the active list, so if it throws, the pool
            // return in the catch is the only step to undo.
            try
            {
                // Initialize BEFORE adding to active list to prevent null references
                feedbackElement.Initialize($"+{xpAmount} XP", _xpFeedbackDuration, _xpFeedbackMoveDistance, _xpFeedbackCurve);

                // Add to active list only after successful initialization
                _activeXPFeedback.Add(feedbackElement);

                // Start feedback animation
                Coroutine feedbackCoroutine = StartCoroutine(XPFeedbackCoroutine(feedbackElement));
                
                // Ensure coroutine started successfully
                if (feedbackCoroutine == null)
                {
                    Debug.LogWarning("[HitmarkerXPFeedback] Failed to start XP feedback coroutine");
                    // Undo both steps so the element is neither shown nor counted as active.
                    ReturnXPFeedbackToPool(feedbackElement);
                    _activeXPFeedback.Remove(feedbackElement);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[HitmarkerXPFeedback] Error showing XP feedback: {e.Message}");
                ReturnXPFeedbackToPool(feedbackElement);
                // Remove simply returns false if the failure came before the Add.
                _activeXPFeedback.Remove(feedbackElement);
            }
        }

        /// <summary>
        /// Called when local player deals damage to show hitmarker + XP feedback.
        /// </summary>
        public void OnDamageDealt(int damage, bool wasKill = false)
        {
            // The kill flag selects the kill color, sound and volume inside ShowHitmarker.
            ShowHitmarker(wasKill);
            
            // XP feedback will be triggered by the PlayerStats change event
        }

        /// <summary>
        /// Manually trigger XP feedback (useful for testing or special events).
        /// </summary>
        public void ManualShowXPFeedback(int xpAmount)
        {
            // Goes through the same path as stat-driven popups, so zero or negative amounts are
            // ignored, but the readiness gate is not checked.
            ShowXPFeedback(xpAmount);
        }

        /// <summary>
        /// Cleanup all XP feedback elements.
        /// </summary>
        private void CleanupAllXPFeedback()
        {
            // This stops every coroutine on this component, not only XP popups. That includes the
            // hitmarker flash, whose image is cleared here, and a pending InitializeWithDelay, so
            // readiness stays false until the next spawn starts a new one.
            StopAllCoroutines();
            // A flash stopped part-way would otherwise leave the image partly visible.
            if (_hitmarkerImage != null)
            {
                Color hitmarkerClear = _hitmarkerImage.color;
                hitmarkerClear.a = 0f;
                _hitmarkerImage.color = hitmarkerClear;
            }
            _hitmarkerCoroutine = null;
            
            // Each element still on screen is disabled and queued for reuse;
            // ReturnXPFeedbackToPool leaves the active list alone, so it is cleared in one step
            // afterwards.
            for (int i = _activeXPFeedback.Count - 1; i >= 0; i--)
            {
                if (_activeXPFeedback[i] != null)
                {
                    ReturnXPFeedbackToPool(_activeXPFeedback[i]);
                }
            }
            _activeXPFeedback.Clear();
            
            Debug.Log("[HitmarkerXPFeedback] Cleaned up all XP feedback elements");
        }

        /// <summary>
        /// Debug: Show current XP tracking state.
        /// </summary>
        [ContextMenu("Debug XP Feedback State")]
        public void DebugCurrentState()
        {
            // The ContextMenu attribute makes this method runnable from the component's menu in
            // the Inspector; it writes the tracking state to the console.
            Debug.Log($"=== HITMARKER XP FEEDBACK DEBUG ===");
            Debug.Log($"Ready for feedback: {_readyForXPFeedback}");
            Debug.Log($"Last known XP: {_lastKnownXP}");
            Debug.Log($"PlayerStats connected: {_localPlayerStats != null}");
            Debug.Log($"PlayerStats initialized: {(_localPlayerStats != null ? _localPlayerStats.IsInitialized.ToString() : "N/A")}");
            Debug.Log($"Active XP feedback count: {_activeXPFeedback.Count}");
            Debug.Log($"Pool count: {_xpFeedbackPool.Count}");
            Debug.Log($"XP Feedback Parent: {(_xpFeedbackParent != null ? _xpFeedbackParent.name : "NULL")}");
            Debug.Log($"XP Feedback Prefab: {(_xpFeedbackPrefab != null ? _xpFeedbackPrefab.name : "NULL")}");
            Debug.Log($"AudioSource: {(_audioSource != null ? "✓" : "✗")}");
            Debug.Log($"Hit Sound: {(_hitSound != null ? _hitSound.name : "NULL")}");
            Debug.Log($"Kill Sound: {(_killSound != null ? _killSound.name : "NULL")}");
            Debug.Log($"Hitmarker Image: {(_hitmarkerImage != null ? "✓" : "✗")}");
        }

        /// <summary>
        /// Test method - manually trigger XP feedback.
        /// </summary>
        [ContextMenu("Test XP Feedback")]
        public void TestXPFeedback()
        {
            // Calls ShowXPFeedback directly, so it works even before a player has spawned.
            ShowXPFeedback(25);
        }

        /// <summary>
        /// Test method - manually trigger hit marker.
        /// </summary>
        [ContextMenu("Test Hitmarker")]
        public void TestHitmarker()
        {
            ShowHitmarker(false);
        }

        /// <summary>
        /// Test method - manually trigger kill hit marker.
        /// </summary>
        [ContextMenu("Test Kill Hitmarker")]
        public void TestKillHitmarker()
        {
            ShowHitmarker(true);
        }

        /// <summary>
        /// Test method - manually trigger hit + XP.
        /// </summary>
        [ContextMenu("Test Hit + XP")]
        public void TestHitWithXP()
        {
            ShowHitmarker(false);
            // The popup here does not come from a stats change, so it also shows when no player is
            // attached.
            ShowXPFeedback(15);
        }

        /// <summary>
        /// Test method - manually trigger kill + XP.
        /// </summary>
        [ContextMenu("Test Kill + XP")]
        public void TestKillWithXP()
        {
            ShowHitmarker(true);
            ShowXPFeedback(50);
        }

        #region Coroutines

        private IEnumerator HitmarkerFlashCoroutine(Color flashColor)
        {
            if (_hitmarkerImage == null) yield break;

            // Set color immediately
            _hitmarkerImage.color = flashColor;

            // Phase 1: Flash at full alpha
            yield return new WaitForSeconds(_hitmarkerFlashDuration);

            // Phase 2: Fade out
            float fadeTimer = 0f;
            // Example with fade speed 5 at 60 fps: the timer grows by about 0.083 per frame, so
            // the color reaches clear in about 12 frames.
            Color startColor = flashColor;
            Color endColor = flashColor;
            endColor.a = 0f;

            while (fadeTimer < 1f)
            {
                fadeTimer += Time.deltaTime * _hitmarkerFadeSpeed;
                // fadeTimer can pass 1 on the last frame; Color.Lerp clamps it, and the line after
                // the loop sets the exact end color.
                _hitmarkerImage.color = Color.Lerp(startColor, endColor, fadeTimer);
                yield return null;
            }

            _hitmarkerImage.color = endColor;
            // Clearing the handle marks that no flash is running for the next ShowHitmarker.
            _hitmarkerCoroutine = null;
        }

        private IEnumerator XPFeedbackCoroutine(XPFeedbackElement element)
        {
            if (element == null) yield break;
            
            float timer = 0f;
            // Start is the element's current position, which GetPooledXPFeedback has reset to the
            // parent's origin.
            Vector2 startPos = element.RectTransform.anchoredPosition;
            Vector2 endPos = startPos + (Vector2.up * _xpFeedbackMoveDistance);
            
            // Ensure CanvasGroup is available
            CanvasGroup canvasGroup = element.CanvasGroup;
            if (canvasGroup == null)
            {
                yield break;
            }
            
            // Initialize alpha to visible
            canvasGroup.alpha = 1f;
            
            // Example with duration 2 and distance 50: at 1 s progress is 0.5, the default curve
            // gives 0.5 and the popup is 25 units up at full alpha; at 1.5 s progress is 0.75,
            // fade progress 0.5 and alpha 0.5.
            while (timer < _xpFeedbackDuration)
            {
                // Check if element was destroyed
                if (element == null || element.gameObject == null)
                {
                    yield break;
                }
                
                timer += Time.deltaTime;
                // On the final frame progress can pass 1; Vector2.Lerp and Mathf.Lerp both clamp
                // their factor, so position and alpha stop at their end values.
                float progress = timer / _xpFeedbackDuration;
                
                // Evaluate curve for smooth movement
                float curveValue = _xpFeedbackCurve.Evaluate(progress);
                
                // Update position
                element.RectTransform.anchoredPosition = Vector2.Lerp(startPos, endPos, curveValue);
                
                // Fade out in the last half
                if (progress > 0.5f)
                {
                    // Over the second half, alpha falls linearly from 1 to 0, independent of the
                    // movement curve.
                    float fadeProgress = (progress - 0.5f) / 0.5f;
                    canvasGroup.alpha = Mathf.Lerp(1f, 0f, fadeProgress);
                }
                
                yield return null;
            }
            
            // Ensure final alpha is 0
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }
            
            // Return to pool
            ReturnXPFeedbackToPool(element);
            // This step runs only when the coroutine reaches its end; a coroutine stopped by
            // CleanupAllXPFeedback leaves the return and removal to that method's loop.
            _activeXPFeedback.Remove(element);
        }

        #endregion

        #region Object Pooling

        private XPFeedbackElement GetPooledXPFeedback()
        {
            // Reuse an idle popup when one exists, otherwise make a new instance.
            if (_xpFeedbackPool.Count > 0)
            {
                XPFeedbackElement element = _xpFeedbackPool.Dequeue();
                // Reactivated before use because ReturnXPFeedbackToPool disabled it.
                element.gameObject.SetActive(true);
                
                // Ensure all required components exist
                EnsureRequiredComponents(element);
                
                // Reset element state
                element.CanvasGroup.alpha = 1f;
                // Zero puts the popup at the parent's origin, the common start point for every
                // popup.
                element.RectTransform.anchoredPosition = Vector2.zero;
                
                return element;
            }
            else
            {
                // New instances are parented under _xpFeedbackParent and stay there through later
                // reuse.
                GameObject obj = Instantiate(_xpFeedbackPrefab, _xpFeedbackParent);
                XPFeedbackElement element = obj.GetComponent<XPFeedbackElement>();
                
                // Add XPFeedbackElement if it doesn't exist
                if (element == null)
                {
                    // Covers an assigned prefab that lacks the component.
                    element = obj.AddComponent<XPFeedbackElement>();
                }
                
                // Ensure all required components exist
                EnsureRequiredComponents(element);
                
                // Reset position
                element.RectTransform.anchoredPosition = Vector2.zero;
                
                return element;
            }
        }

        /// <summary>
        /// Ensures an XPFeedbackElement has all required components.
        /// </summary>
        private void EnsureRequiredComponents(XPFeedbackElement element)
        {
            if (element == null) return;
            
            // Ensure RectTransform exists (should always exist on UI elements)
            RectTransform rectTransform = element.GetComponent<RectTransform>();
            // A missing RectTransform ends the check early, so neither CanvasGroup nor text is
            // added.
            if (rectTransform == null)
            {
                Debug.LogError("[HitmarkerXPFeedback] XP Feedback prefab missing RectTransform!");
                return;
            }
            
            // Ensure CanvasGroup exists
            CanvasGroup canvasGroup = element.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                Debug.Log("[HitmarkerXPFeedback] Adding missing CanvasGroup to XP feedback element");
                canvasGroup = element.gameObject.AddComponent<CanvasGroup>();
            }
            
            // Ensure Text component exists (TMP preferred)
            TextMeshProUGUI tmpText = element.GetComponent<TextMeshProUGUI>();
            // A legacy Text component counts as enough; TextMeshProUGUI is added only when neither
            // kind exists.
            if (tmpText == null)
            {
                Debug.LogWarning("[HitmarkerXPFeedback] XP Feedback prefab missing TextMeshProUGUI component!");
                // Try regular Text as fallback
                Text regularText = element.GetComponent<Text>();
                if (regularText == null)
                {
                    Debug.Log("[HitmarkerXPFeedback] Adding TextMeshProUGUI component to XP feedback element");
                    TextMeshProUGUI newTmpText = element.gameObject.AddComponent<TextMeshProUGUI>();
                    newTmpText.text = "+XP";
                    newTmpText.fontSize = 24f;
                    newTmpText.fontStyle = FontStyles.Bold;
                    newTmpText.color = Color.yellow;
                    newTmpText.alignment = TextAlignmentOptions.Center;
                }
            }
        }

        private void ReturnXPFeedbackToPool(XPFeedbackElement element)
        {
            // This method only disables and queues the element; callers remove it from
            // _activeXPFeedback themselves.
            if (element == null || element.gameObject == null) return;
            
            element.gameObject.SetActive(false);
            
            if (element.CanvasGroup != null)
            {
                // Alpha 0 keeps the element invisible until GetPooledXPFeedback sets it back to 1
                // on reuse.
                element.CanvasGroup.alpha = 0f;
            }
            
            _xpFeedbackPool.Enqueue(element);
        }

        #endregion
    }

    /// <summary>
    /// Component for XP feedback UI elements.
    /// </summary>
    public class XPFeedbackElement : MonoBehaviour
    {
        /// <summary>
        /// These three fields are cached on first access by the properties below.
        /// </summary>
        private RectTransform _rectTransform;
        private CanvasGroup _canvasGroup;
        private TextMeshProUGUI _text;
        
        public RectTransform RectTransform 
        { 
            get 
            { 
                // Looked up once and cached; UI objects normally carry a RectTransform.
                if (_rectTransform == null)
                    _rectTransform = GetComponent<RectTransform>();
                return _rectTransform;
            }
        }
        
        public CanvasGroup CanvasGroup 
        { 
            get 
            { 
                if (_canvasGroup == null)
                {
                    _canvasGroup = GetComponent<CanvasGroup>();
                    // Added on demand, so a missing CanvasGroup is created rather than returned as
                    // null.
                    if (_canvasGroup == null)
                    {
                        Debug.Log("[XPFeedbackElement] Adding missing CanvasGroup component");
                        _canvasGroup = gameObject.AddComponent<CanvasGroup>();
                    }
                }
                return _canvasGroup;
            }
        }
        
        public TextMeshProUGUI Text 
        { 
            get 
            { 
                if (_text == null)
                {
                    _text = GetComponent<TextMeshProUGUI>();
                    // The property returns a TextMeshProUGUI or null; a legacy Text only triggers
                    // a warning, and Initialize handles that case itself.
                    if (_text == null)
                    {
                        // Fallback to regular Text component
                        var regularText = GetComponent<Text>();
                        if (regularText != null)
                        {
                            Debug.LogWarning("[XPFeedbackElement] Using regular Text component instead of TextMeshProUGUI");
                        }
                    }
                }
                return _text;
            }
        }
        
        /// <summary>
        /// Sets only the displayed text; position, fade and timing are run by XPFeedbackCoroutine
        /// in HitmarkerXPFeedback.
        /// </summary>
        public void Initialize(string xpText, float duration, float moveDistance, AnimationCurve curve)
        {
            // Update text based on component type
            if (Text != null)
            {
                Text.text = xpText;
            }
            else
            {
                // Try regular Text component as fallback
                var regularText = GetComponent<Text>();
                // Fallback for elements built with a legacy Text component.
                if (regularText != null)
                {
                    regularText.text = xpText;
                }
                else
                {
                    Debug.LogWarning("[XPFeedbackElement] No text component found to display XP feedback!");
                }
            }
        }
    }
}
