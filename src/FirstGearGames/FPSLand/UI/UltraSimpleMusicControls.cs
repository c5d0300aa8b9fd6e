using FirstGearGames.FPSLand.Audio;
using UnityEngine;
using UnityEngine.UI;

namespace FirstGearGames.FPSLand.UI
{
    /// <summary>
    /// Play/stop button and volume slider for MusicManager. With _hideWhenNoTracks set, the whole
    /// object hides when there is no manager or it has no tracks.
    /// </summary>
    public class UltraSimpleMusicControls : MonoBehaviour
    {
        [Header("UI References")]
        [SerializeField] private Button _playPauseButton;
        [SerializeField] private Slider _volumeSlider;
        
        [Header("Settings")]
        [SerializeField] private bool _hideWhenNoTracks = true;
        
        [Header("Button Icons")]
        [SerializeField] private Sprite _playIcon;
        [SerializeField] private Sprite _pauseIcon;
        
        private Image _playPauseImage;

        private void Start()
        {
            Initialize();
        }

        /// <summary>
        /// Initialize the UI controls.
        /// </summary>
        private void Initialize()
        {
            // Setup button listeners
            if (_playPauseButton != null)
            {
                _playPauseButton.onClick.AddListener(TogglePlayPause);
            }

            if (_volumeSlider != null)
            {
                _volumeSlider.onValueChanged.AddListener(OnVolumeChanged);
                
                // Set default values
                _volumeSlider.minValue = 0f;
                // A 0 to 1 range, because the slider value goes unscaled to SetVolume.
                _volumeSlider.maxValue = 1f;
                
                // Wait for music manager to initialize
                // We'll set the correct value in UpdateVolumeFromMusicManager
            }
            
            // Setup button icon for play/pause
            SetupButtonIcon();
            
            // Now initialize from music manager
            if (MusicManager.Instance != null)
            {
                UpdateVolumeFromMusicManager();
            }
            else
            {
                // Retry after a delay
                Invoke(nameof(RetryInitialize), 0.1f);
            }

            // Check visibility
            CheckVisibility();
        }
        
        /// <summary>
        /// Retry initialization after delay.
        /// </summary>
        private void RetryInitialize()
        {
            if (MusicManager.Instance != null)
            {
                UpdateUIFromMusicManager();
                CheckVisibility();
            }
        }
        
        /// <summary>
        /// Setup the button image and cache reference.
        /// </summary>
        private void SetupButtonIcon()
        {
            if (_playPauseButton != null)
            {
                _playPauseImage = _playPauseButton.GetComponent<Image>();
                if (_playPauseImage == null)
                {
                    // Try to find image in children
                    _playPauseImage = _playPauseButton.GetComponentInChildren<Image>();
                }
                
                // Set initial icon
                if (_playPauseImage != null && _pauseIcon != null)
                {
                    // Starts on the pause icon, as if music were playing. RetryInitialize replaces
                    // it with the manager's real state.
                    _playPauseImage.sprite = _pauseIcon;
                }
            }
        }

        /// <summary>
        /// Update UI from music manager state.
        /// </summary>
        private void UpdateUIFromMusicManager()
        {
            // Ensure we have MusicManager instance
            if (MusicManager.Instance == null)
                return;
                
            UpdateVolumeFromMusicManager();
            UpdatePlayPauseButton();
        }
        
        /// <summary>
        /// Update volume slider from music manager.
        /// </summary>
        private void UpdateVolumeFromMusicManager()
        {
            MusicManager musicManager = MusicManager.Instance;
            if (musicManager == null)
                return;
                
            // Update UI (without triggering events)
            if (_volumeSlider != null)
            {
                // SetValueWithoutNotify keeps OnVolumeChanged from firing, so loading the stored
                // volume does not send it straight back through SetVolume.
                _volumeSlider.SetValueWithoutNotify(musicManager.Volume);
            }
        }

        /// <summary>
        /// Check if UI should be visible based on track count.
        /// </summary>
        private void CheckVisibility()
        {
            if (_hideWhenNoTracks)
            {
                MusicManager musicManager = MusicManager.Instance;
                bool visible = musicManager != null && musicManager.TotalTracks > 0;
                // Visibility is only changed here when hiding is enabled. Otherwise SetVisible is
                // the only thing that hides it.
                gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Toggle play/pause state.
        /// </summary>
        private void TogglePlayPause()
        {
            MusicManager musicManager = MusicManager.Instance;
            if (musicManager == null)
                return;
                
            if (musicManager.IsPlaying)
            {
                musicManager.StopMusic();
            }
            else
            {
                musicManager.PlayMusic();
            }
            
            // IsPlaying has just flipped, so the icon is read again from the manager.
            UpdatePlayPauseButton();
        }

        /// <summary>
        /// Handle volume slider change.
        /// </summary>
        private void OnVolumeChanged(float value)
        {
            MusicManager.Instance?.SetVolume(value);
        }

        /// <summary>
        /// Update play/pause button icon.
        /// </summary>
        private void UpdatePlayPauseButton()
        {
            if (_playPauseImage == null)
                return;
                
            MusicManager musicManager = MusicManager.Instance;
            if (musicManager == null)
                return;
                
            bool isPlaying = musicManager.IsPlaying;
            
            // Update icon based on state
            if (isPlaying && _pauseIcon != null)
            {
                _playPauseImage.sprite = _pauseIcon;
            }
            else if (!isPlaying && _playIcon != null)
            {
                _playPauseImage.sprite = _playIcon;
            }
        }
        
        /// <summary>
        /// Public method to show/hide the UI.
        /// </summary>
        public void SetVisible(bool visible)
        {
            gameObject.SetActive(visible);
        }
        
        /// <summary>
        /// Public method to manually refresh UI.
        /// </summary>
        public void RefreshUI()
        {
            // Refreshes volume and icon only. Visibility is not checked again.
            UpdateUIFromMusicManager();
        }
        
        /// <summary>
        /// Public method to set custom icons.
        /// </summary>
        public void SetIcons(Sprite playIcon, Sprite pauseIcon)
        {
            _playIcon = playIcon;
            _pauseIcon = pauseIcon;
            UpdatePlayPauseButton();
        }
    }
}
