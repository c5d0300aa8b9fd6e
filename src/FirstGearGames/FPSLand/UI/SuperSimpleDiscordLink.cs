/*
 * Drives a clickable link element: it sets its label and tint, pulses its scale, and opens the
 * configured URL with an optional click sound and a brief shrink. Awake fills any unassigned
 * references from this object and its children. Start then applies text, colors and button setup
 * once every Awake has run. A click reaches the link either through the Button's onClick listener
 * or, when the button is not used, through the pointer click handler, so only one path is active.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;

namespace FirstGearGames.FPSLand.UI
{
    public class SuperSimpleDiscordLink : MonoBehaviour, IPointerClickHandler
    {
        [Header("Settings")]
        [SerializeField] private string _discordLink = "https://discord.gg/EXAMPLE";
        [SerializeField] private string _displayText = "Join Discord";
        [SerializeField] private bool _useButton = true;
        
        [Header("Colors")]
        [SerializeField] private Color _discordColor = new Color(0.35f, 0.39f, 0.96f); // Discord blue
        
        [Header("Components")]
        [SerializeField] private Button _button;
        [SerializeField] private Image _discordIcon;
        [SerializeField] private TextMeshProUGUI _discordText;
        [SerializeField] private RectTransform _pulseTarget;
        
        [Header("Simple Pulse")]
        [SerializeField] private bool _enablePulse = true;
        [SerializeField] private float _pulseSpeed = 1.2f;
        [SerializeField] private float _pulseAmount = 0.03f;
        
        [Header("Audio")]
        [SerializeField] private AudioClip _clickSound;
        
        private Vector3 _baseScale;
        private AudioSource _audioSource;
        private Coroutine _pulseCoroutine;

        private void Awake()
        {
            // Auto-assign references if not set
            if (_pulseTarget == null)
                _pulseTarget = GetComponent<RectTransform>();
                
            if (_discordText == null)
                _discordText = GetComponentInChildren<TextMeshProUGUI>();
                
            if (_discordIcon == null)
                _discordIcon = GetComponentInChildren<Image>();
                
            if (_useButton && _button == null)
                _button = GetComponent<Button>();
                
            // An AudioSource is only found or added when a clip is already assigned here; without
            // one, OpenDiscordLink skips the sound.
            if (_clickSound != null)
            {
                _audioSource = GetComponent<AudioSource>();
                if (_audioSource == null)
                {
                    _audioSource = gameObject.AddComponent<AudioSource>();
                    // Volume is set only on a newly added source; an existing AudioSource keeps
                    // its own settings.
                    _audioSource.volume = 0.4f;
                    _audioSource.playOnAwake = false;
                }
            }
        }

        private void Start()
        {
            Initialize();
        }

        private void OnDestroy()
        {
            // Removes the listener that Initialize added, so the Button stops invoking this
            // destroyed component.
            if (_useButton && _button != null)
                _button.onClick.RemoveListener(OpenDiscordLink);
                
            if (_pulseCoroutine != null)
                StopCoroutine(_pulseCoroutine);
        }

        /// <summary>
        /// Runs once from Start. The scale read here is the fixed base for both scaling coroutines,
        /// so any later change to the target's scale is overwritten on each pulse frame.
        /// </summary>
        private void Initialize()
        {
            // Store base scale
            if (_pulseTarget != null)
                _baseScale = _pulseTarget.localScale;

            // Setup colors and text
            if (_discordText != null)
            {
                _discordText.text = _displayText;
                _discordText.color = _discordColor;
            }

            if (_discordIcon != null)
                _discordIcon.color = _discordColor;

            // Setup button if used
            if (_useButton && _button != null)
            {
                _button.onClick.AddListener(OpenDiscordLink);
                
                // Simple color states - no hover effects
                ColorBlock colors = _button.colors;
                // ColorBlock is a struct, so the copy is edited and assigned back. The tint
                // multiplies the target graphic's color, so white leaves the applied color
                // unchanged and highlight darkens it by 10%.
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(0.9f, 0.9f, 0.9f, 1f);
                colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
                _button.colors = colors;
            }

            // Start simple pulse
            if (_enablePulse && _pulseTarget != null)
                _pulseCoroutine = StartCoroutine(SimplePulse());

            Debug.Log("[SuperSimpleDiscordLink] Initialized - No hover spam!");
        }

        // Simple continuous pulse - no problematic events
        private IEnumerator SimplePulse()
        {
            while (_pulseTarget != null)
            {
                // With the defaults the factor swings between 0.97 and 1.03, one cycle every 2π /
                // 1.2 ≈ 5.2 seconds.
                float scaleMultiplier = 1f + Mathf.Sin(Time.time * _pulseSpeed) * _pulseAmount;
                _pulseTarget.localScale = _baseScale * scaleMultiplier;
                // Yields once per frame; the loop ends when the pulse target is destroyed.
                yield return null;
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Acts only when no Button is used, so a click does not open the link twice when
            // onClick is also wired.
            if (!_useButton)
                OpenDiscordLink();
        }

        private void OpenDiscordLink()
        {
            Debug.Log($"[SuperSimpleDiscordLink] Opening Discord: {_discordLink}");
            
            // Play click sound
            if (_audioSource != null && _clickSound != null)
            {
                _audioSource.PlayOneShot(_clickSound);
            }
            
            // Simple visual feedback
            if (_pulseTarget != null)
            {
                StartCoroutine(QuickClickFeedback());
            }

            // Open Discord
            try
            {
                // Any exception from opening the URL is logged instead of escaping the click
                // handler.
                Application.OpenURL(_discordLink);
            }
            catch (System.Exception e)
            {
                Debug.LogError($"[SuperSimpleDiscordLink] Failed to open Discord: {e.Message}");
            }
        }

        private IEnumerator QuickClickFeedback()
        {
            // Quick scale down and up for click feedback, from the base scale so that quick
            // repeated clicks do not compound
            Vector3 originalScale = _baseScale;
            _pulseTarget.localScale = originalScale * 0.95f;
            
            yield return new WaitForSeconds(0.1f);
            
            _pulseTarget.localScale = originalScale;
        }

        // Public methods
        [ContextMenu("Test Discord Link")]
        public void TestLink()
        {
            OpenDiscordLink();
        }

        public void SetDiscordLink(string newLink)
        {
            _discordLink = newLink;
        }
    }
}
