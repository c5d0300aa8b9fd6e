/*
 * Finds UI Button components in the loaded scene, adds a ButtonAudio component to any that lack
 * one, and one frame later gives each the configured hover clip, click clip and volume.
 * SetupAllButtonsInScene handles the whole scene, SetupButtonsInCanvas handles one canvas's
 * children, and the static SetupNewButtons finds an instance and reruns the scene-wide pass. Every
 * path sends each button through SetupButtonAudio, which counts a button as configured only once
 * its clip assignment is queued as a coroutine on this component.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using FirstGearGames.FPSLand.UI;

namespace FirstGearGames.FPSLand.Managers
{
    /// <summary>
    /// Universal solution to add button sounds to ALL UI buttons in scene
    /// Attach this to a GameObject in your scene or ExitModalUI hierarchy
    /// </summary>
    public class UniversalButtonAudioSetup : MonoBehaviour
    {
        [Header("Default Audio Settings")]
        [SerializeField] private AudioClip _defaultHoverSound;
        [SerializeField] private AudioClip _defaultClickSound;
        [SerializeField] private float _defaultVolume = 0.4f;
        /// <summary>
        /// When true, buttons that already have ButtonAudio keep that component but get their clips
        /// overwritten instead of being skipped.
        /// </summary>
        [SerializeField] private bool _overrideExistingAudio = false;

        [Header("Setup Options")]
        [SerializeField] private bool _setupOnAwake = true;
        /// <summary>
        /// Used by both the scene search and the canvas search, so disabled buttons are set up too.
        /// </summary>
        [SerializeField] private bool _includeInactiveButtons = true;

        private void Awake()
        {
            // Setup in Awake only covers buttons that exist at that moment; later buttons need
            // SetupNewButtons or the context menu.
            if (_setupOnAwake)
            {
                SetupAllButtonsInScene();
            }
        }

        [ContextMenu("Setup All Buttons")]
        public void SetupAllButtonsInScene()
        {
            Debug.Log("[UniversalButtonAudio] Starting universal button audio setup...");

            // Find ALL buttons in the scene
            Button[] allButtons = FindObjectsOfType<Button>(_includeInactiveButtons);

            // configured counts buttons whose clip assignment was queued; skipped counts null
            // buttons, buttons that already have audio, and the no-clips case.
            int configured = 0;
            int skipped = 0;

            foreach (Button button in allButtons)
            {
                if (SetupButtonAudio(button))
                    configured++;
                else
                    skipped++;
            }

            Debug.Log($"[UniversalButtonAudio] Setup complete! Configured: {configured}, Skipped: {skipped}");
        }

        private bool SetupButtonAudio(Button button)
        {
            if (button == null)
                return false;

            // Skip if no audio clips assigned
            if (_defaultHoverSound == null && _defaultClickSound == null)
            {
                // This check runs per button, so with both clips unassigned every button logs this
                // warning and is counted as skipped.
                Debug.LogWarning($"[UniversalButtonAudio] No audio clips assigned in {gameObject.name}! Please assign clips in the inspector.");
                return false;
            }

            // Add ButtonAudio component
            ButtonAudio buttonAudio = button.GetComponent<ButtonAudio>();
            // Example: with override false, a button that already has ButtonAudio returns here
            // untouched; with override true it falls through, keeps its component and is queued
            // for new clips.
            if (buttonAudio != null && !_overrideExistingAudio)
            {
                Debug.Log($"[UniversalButtonAudio] Skipping {button.name} - already has ButtonAudio");
                return false;
            }

            if (buttonAudio == null)
            {
                buttonAudio = button.gameObject.AddComponent<ButtonAudio>();
                Debug.Log($"[UniversalButtonAudio] Added ButtonAudio component to {button.name}");
            }

            // Set audio clips with delay to ensure component initialization
            StartCoroutine(SetAudioClipsDelayed(buttonAudio, button.name));

            // True only means the assignment was scheduled; the clips arrive after the coroutine's
            // one-frame wait.
            return true;
        }

        private IEnumerator SetAudioClipsDelayed(ButtonAudio buttonAudio, string buttonName)
        {
            yield return null; // Wait one frame

            // A Unity component destroyed during the wait compares equal to null, so a removed
            // button is skipped.
            if (buttonAudio != null)
            {
                // The fields are read when the coroutine resumes, not when it was queued, so
                // values changed in between are what get applied.
                buttonAudio.SetAudioClips(_defaultHoverSound, _defaultClickSound, _defaultVolume);
                Debug.Log($"[UniversalButtonAudio] Audio clips set for {buttonName} - Hover: {_defaultHoverSound?.name ?? "NULL"}, Click: {_defaultClickSound?.name ?? "NULL"}");

                // Debug the setup
                buttonAudio.DebugAudioSetup();
            }
        }

        /// <summary>
        /// Setup buttons in a specific canvas/hierarchy
        /// </summary>
        public void SetupButtonsInCanvas(Canvas targetCanvas)
        {
            if (targetCanvas == null)
                return;

            Button[] buttons = targetCanvas.GetComponentsInChildren<Button>(_includeInactiveButtons);

            Debug.Log($"[UniversalButtonAudio] Setting up {buttons.Length} buttons in canvas: {targetCanvas.name}");

            foreach (Button button in buttons)
            {
                // The result is ignored here, so this path reports no configured or skipped
                // totals.
                SetupButtonAudio(button);
            }
        }

        /// <summary>
        /// Static method to easily setup all buttons (call from anywhere)
        /// </summary>
        public static void SetupNewButtons()
        {
            // With no argument this search ignores inactive objects; if none is found, nothing
            // happens.
            UniversalButtonAudioSetup setup = FindObjectOfType<UniversalButtonAudioSetup>();
            if (setup != null)
            {
                setup.SetupAllButtonsInScene();
            }
        }

        [ContextMenu("Debug All Button Audio")]
        public void DebugAllButtonAudio()
        {
            Debug.Log("=== DEBUGGING ALL BUTTON AUDIO ===");

            // Check this setup component
            Debug.Log("UniversalButtonAudioSetup Settings:");
            Debug.Log($"  - Default Hover: {_defaultHoverSound?.name ?? "NULL"}");
            Debug.Log($"  - Default Click: {_defaultClickSound?.name ?? "NULL"}");
            Debug.Log($"  - Default Volume: {_defaultVolume}");

            // Check all ButtonAudio components
            ButtonAudio[] buttonAudios = FindObjectsOfType<ButtonAudio>();
            // This search also excludes inactive objects, so it can list fewer components than the
            // setup pass configured when inactive buttons are included.
            Debug.Log($"Found {buttonAudios.Length} ButtonAudio components:");

            foreach (ButtonAudio audio in buttonAudios)
            {
                Debug.Log($"--- {audio.gameObject.name} ---");
                audio.DebugAudioSetup();
            }

            Debug.Log("=== END DEBUG ===");
        }
    }
}
