/*
 * Plays hover and click sounds for UI elements through one AudioSource that every instance shares.
 * The first instance to run Awake creates that source on a persistent object and sets its base
 * volume, and later instances reuse it through the static field. Pointer enter and pointer click
 * play a one-shot clip only when the matching flag is on, a clip is assigned and the button is
 * interactable. A static helper lets other code play a clip through the same source.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace FirstGearGames.FPSLand.UI
{
    public class ButtonAudio : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
    {
        [Header("Audio Clips")]
        [SerializeField] private AudioClip _hoverSound;
        [SerializeField] private AudioClip _clickSound;
        
        [Header("Settings")]
        [SerializeField] private float _volume = 0.5f;
        [SerializeField] private bool _playHoverSound = true;
        [SerializeField] private bool _playClickSound = true;
        
        // Static audio source instead of per-object
        private static AudioSource _sharedAudioSource;

        /// <summary>
        /// This is optional: when the object has no Button, the element counts as always
        /// interactable.
        /// </summary>
        private Button _button;

        private void Awake()
        {
            _button = GetComponent<Button>();
            
            // Create shared audio source if it doesn't exist
            if (_sharedAudioSource == null)
            {
                // Unity's null check also treats a destroyed source as null, so a new one is built
                // if the persistent object was destroyed.
                GameObject audioGO = new GameObject("ButtonAudioSource");
                _sharedAudioSource = audioGO.AddComponent<AudioSource>();
                _sharedAudioSource.playOnAwake = false;
                // The base volume comes from whichever instance wakes first. PlayOneShot
                // multiplies it by each call's volume scale, so the defaults give 0.5 × 0.5 =
                // 0.25.
                _sharedAudioSource.volume = _volume;
                // Keeps the source alive across scene loads, so the static reference stays valid
                // for buttons in later scenes.
                DontDestroyOnLoad(audioGO);
                
                Debug.Log("[ButtonAudio] Created shared audio source");
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (_playHoverSound && _hoverSound != null && IsButtonInteractable())
            {
                _sharedAudioSource.PlayOneShot(_hoverSound, _volume);
                Debug.Log("[ButtonAudio] Playing hover sound for " + gameObject.name);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_playClickSound && _clickSound != null && IsButtonInteractable())
            {
                _sharedAudioSource.PlayOneShot(_clickSound, _volume);
                Debug.Log("[ButtonAudio] Playing click sound for " + gameObject.name);
            }
        }

        private bool IsButtonInteractable()
        {
            return _button == null || _button.interactable;
        }

        // Method to assign audio clips
        public void SetAudioClips(AudioClip hoverSound, AudioClip clickSound, float volume = 0.5f)
        {
            _hoverSound = hoverSound;
            _clickSound = clickSound;
            _volume = volume;
            
            // Update shared audio source volume
            if (_sharedAudioSource != null)
            {
                // This changes the base volume for every button that shares the source, not only
                // this one. With 0.8 passed here, this button's own plays sound at 0.8 × 0.8 =
                // 0.64.
                _sharedAudioSource.volume = volume;
            }
            
            Debug.Log($"[ButtonAudio] Audio clips set for {gameObject.name} - Hover: {hoverSound?.name}, Click: {clickSound?.name}, Volume: {volume}");
        }

        // Static method to play audio clips without needing a component
        public static void PlayClickSound(AudioClip clip, float volume = 0.5f)
        {
            // Does nothing until some instance has run Awake, because only Awake creates the
            // shared source.
            if (_sharedAudioSource != null && clip != null)
            {
                _sharedAudioSource.PlayOneShot(clip, volume);
            }
        }

        // Debug method to check audio clips
        [ContextMenu("Debug Audio Setup")]
        public void DebugAudioSetup()
        {
            Debug.Log($"=== ButtonAudio Debug for {gameObject.name} ===");
            Debug.Log($"Hover Sound: {(_hoverSound != null ? _hoverSound.name : "NULL")}");
            Debug.Log($"Click Sound: {(_clickSound != null ? _clickSound.name : "NULL")}");
            Debug.Log($"Volume: {_volume}");
            Debug.Log($"Play Hover: {_playHoverSound}");
            Debug.Log($"Play Click: {_playClickSound}");
            Debug.Log($"Button Interactable: {IsButtonInteractable()}");
            Debug.Log($"Shared Audio Source: {(_sharedAudioSource != null ? "EXISTS" : "NULL")}");
        }
    }
}
