/*
 * Keeps a single music player alive across scene loads and plays an array of clips as a playlist
 * on one AudioSource. Awake keeps the first instance and destroys later copies, Start waits
 * _startDelay seconds, and PlayMusic then starts the track index saved in PlayerPrefs. Update
 * polls the source and advances when a clip has ended, while NextTrack and PreviousTrack move the
 * index and fade out and back in. The flags _isStopped and _isTransitioning gate that polling, so
 * a user stop or a running fade never triggers another advance. The mute state and the current
 * index are written to PlayerPrefs on each change and read back in Initialize.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace FirstGearGames.FPSLand.Audio
{
    /// <summary>
    /// Persistent music manager for menu music.
    /// </summary>
    public class MusicManager : MonoBehaviour
    {
        [Header("Music Tracks")]
        [SerializeField] private AudioClip[] _musicTracks;
        /// <summary>
        /// When false, Update stops advancing after the last track in playback order, as decided by
        /// HasNextTrack.
        /// </summary>
        [SerializeField] private bool _loopPlaylist = true;
        /// <summary>
        /// Shuffle order is a permutation built by SetupShuffle; _shufflePosition indexes into it
        /// and _currentTrackIndex holds the clip index found there.
        /// </summary>
        [SerializeField] private bool _shuffleMode = false;
        
        [Header("Audio Settings")]
        [SerializeField] private float _volume = 0.6f;
        /// <summary>
        /// Seconds for each of FadeOut and FadeIn, so a manual track change takes about twice this
        /// long; at 0 both fade loops are skipped.
        /// </summary>
        [SerializeField] private float _fadeTime = 1f;
        
        [Header("Auto-Play Settings")]
        [SerializeField] private bool _playOnStart = true;
        /// <summary>
        /// Seconds DelayedStart waits before PlayMusic; used only when _playOnStart is set and at
        /// least one track exists.
        /// </summary>
        [SerializeField] private float _startDelay = 2f;

        // Events
        public System.Action<bool> OnMuteChanged;
        public System.Action<AudioClip> OnTrackChanged;
        /// <summary>
        /// PlayCurrentTrack passes the index 1-based, so the first of 5 tracks is reported as (1,
        /// 5).
        /// </summary>
        public System.Action<int, int> OnTrackIndexChanged; // current index, total
        
        // Components
        private AudioSource _audioSource;
        
        // State
        private int _currentTrackIndex = 0;
        private bool _isMuted = false;
        /// <summary>
        /// Null until SetupShuffle runs; the shuffle branches index into it, so it has to exist
        /// whenever _shuffleMode is true.
        /// </summary>
        private List<int> _shuffledIndices;
        private int _shufflePosition = 0;
        /// <summary>
        /// Held for the whole of ChangeTrackWithFade so Update does not read the faded-out, stopped
        /// source as a finished track and start another one.
        /// </summary>
        private bool _isTransitioning = false;
        // Stopped until the delayed start or PlayMusic begins playback, so Update does not move
        // on from a clip the source held before then.
        private bool _isStopped = true;

        // Singleton
        public static MusicManager Instance { get; private set; }

        /// <summary>
        /// The first instance becomes Instance and survives scene loads; any later copy is
        /// destroyed before Initialize, so the saved settings are read once.
        /// </summary>
        void Awake()
        {
            // Simple singleton
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
                Initialize();
            }
            else
            {
                // The duplicate is removed without calling Initialize, so it never touches the
                // saved settings or an AudioSource.
                Destroy(gameObject);
                return;
            }
        }

        private void Start()
        {
            // With no tracks nothing is scheduled and _isStopped stays true, so Update never
            // advances.
            if (_playOnStart && _musicTracks.Length > 0)
            {
                StartCoroutine(DelayedStart());
            }
        }

        private IEnumerator DelayedStart()
        {
            // WaitForSeconds counts scaled time, so with Time.timeScale at 0 the start is held
            // back.
            yield return new WaitForSeconds(_startDelay);
            PlayMusic();
        }

        private void Initialize()
        {
            // An AudioSource already on the object is reused, otherwise one is added, so
            // _audioSource is non-null after this.
            _audioSource = GetComponent<AudioSource>();
            
            if (_audioSource == null)
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
            }

            // Configure for background music
            _audioSource.playOnAwake = false;
            // Looping is left to Update so that a finished clip moves on to the next one instead
            // of repeating itself.
            _audioSource.loop = false;
            _audioSource.volume = _volume;

            // Load settings
            _isMuted = PlayerPrefs.GetInt("MusicMuted", 0) == 1;
            
            // A saved index at or past the array length, e.g. 5 with 3 tracks, falls back to 0.
            _currentTrackIndex = PlayerPrefs.GetInt("CurrentMusicTrack", 0);
            if (_currentTrackIndex >= _musicTracks.Length)
                _currentTrackIndex = 0;

            // Shuffling runs after the index is loaded so SetupShuffle can place _shufflePosition
            // on the saved track.
            if (_shuffleMode)
                SetupShuffle();
                
            // Applies the saved mute state to the source: volume 0 when muted, otherwise _volume.
            UpdateAudioVolume();
            Debug.Log($"[MusicManager] Initialized with {_musicTracks.Length} tracks, muted: {_isMuted}");
        }

        /// <summary>
        /// A finished track is detected by polling: a track was started (a clip is set), not
        /// playing, not mid-fade and not stopped (by the user, or not yet started). With looping off, the last track
        /// simply ends here.
        /// </summary>
        private void Update()
        {
            // Check for track end
            if (_audioSource.clip != null && !_audioSource.isPlaying && !_isTransitioning && !_isStopped && _musicTracks.Length > 0)
            {
                // With looping on, MoveToNextTrack wraps from the last index to 0; without it,
                // HasNextTrack is false at the last track and nothing is started.
                if (_loopPlaylist || HasNextTrack())
                {
                    // PlayNextTrackWithFade has no yield before finishing, so the new clip is
                    // already playing when the next Update checks.
                    StartCoroutine(PlayNextTrackWithFade());
                }
            }
        }

        /// <summary>
        /// Start playing music from the beginning
        /// </summary>
        public void PlayMusic()
        {
            // Resumes at _currentTrackIndex, which is the saved track after Initialize, rather
            // than resetting it to 0.
            if (_musicTracks.Length == 0) return;
            
            _isStopped = false;
            // StopMusic can cancel a fade partway and leave the source at any level down to 0, so
            // the level is set again here.
            UpdateAudioVolume();
            PlayCurrentTrack();
        }

        /// <summary>
        /// Stop music completely
        /// </summary>
        public void StopMusic()
        {
            _isStopped = true;
            // A pending start or track change would start playback again, so it is cancelled.
            StopAllCoroutines();
            // Cleared here because the cancelled ChangeTrackWithFade can no longer reach its own
            // reset.
            _isTransitioning = false;
            
            if (_audioSource.isPlaying)
            {
                // Pause keeps the clip on the source; the next PlayMusic calls PlayCurrentTrack
                // for the current index.
                _audioSource.Pause(); // Use Pause instead of Stop
            }
        }

        /// <summary>
        /// Skip to next track
        /// </summary>
        public void NextTrack()
        {
            // With one track or none there is nothing to skip to, and the current track keeps
            // playing.
            if (_musicTracks.Length <= 1) return;
            
            _isStopped = false;
            MoveToNextTrack();
            // The index is moved and saved before the fade, so FadeOut lowers the old clip and
            // FadeIn raises the new one.
            StartCoroutine(ChangeTrackWithFade());
        }

        /// <summary>
        /// Go to previous track
        /// </summary>
        public void PreviousTrack()
        {
            if (_musicTracks.Length <= 1) return;
            
            _isStopped = false;
            
            if (_shuffleMode)
            {
                // Adding Count before the modulo keeps the result non-negative: at position 0 of
                // 4, (0 - 1 + 4) % 4 = 3, the last entry.
                _shufflePosition = (_shufflePosition - 1 + _shuffledIndices.Count) % _shuffledIndices.Count;
                _currentTrackIndex = _shuffledIndices[_shufflePosition];
            }
            else
            {
                // Same wrap in array order: from track 0 of 3 this gives 2.
                _currentTrackIndex = (_currentTrackIndex - 1 + _musicTracks.Length) % _musicTracks.Length;
            }
            
            // Saved here directly, because only the forward path goes through MoveToNextTrack,
            // which saves on its own.
            SaveCurrentTrack();
            StartCoroutine(ChangeTrackWithFade());
        }

        /// <summary>
        /// Toggle mute
        /// </summary>
        public void ToggleMute()
        {
            // State, saved preference and listeners are updated in that order, so a listener
            // reading IsMuted sees the new value.
            _isMuted = !_isMuted;
            UpdateAudioVolume();
            SaveMuteState();
            OnMuteChanged?.Invoke(_isMuted);
        }

        /// <summary>
        /// Set specific mute state
        /// </summary>
        public void SetMute(bool muted)
        {
            // Saves and raises OnMuteChanged even when the state is unchanged.
            _isMuted = muted;
            UpdateAudioVolume();
            SaveMuteState();            
            OnMuteChanged?.Invoke(_isMuted);
        }

        /// <summary>
        /// Set volume
        /// </summary>
        public void SetVolume(float volume)
        {
            // Clamped to 0..1, e.g. 1.4 becomes 1; the value is not written to PlayerPrefs, so the
            // next run starts from the serialized value.
            _volume = Mathf.Clamp01(volume);
            UpdateAudioVolume();
        }

        /// <summary>
        /// Enable/disable shuffle mode
        /// </summary>
        public void SetShuffleMode(bool shuffle)
        {
            // Turning shuffle off keeps _currentTrackIndex, so array order continues from the
            // current track; turning it on builds a fresh order positioned at that track.
            _shuffleMode = shuffle;
            if (shuffle)
            {
                SetupShuffle();
            }
        }

        // Properties
        public bool IsMuted => _isMuted;
        /// <summary>
        /// Also checks the flag, so this is false after StopMusic whatever the source reports.
        /// </summary>
        public bool IsPlaying => !_isStopped && _audioSource.isPlaying;
        /// <summary>
        /// Bounds-checked so this yields null rather than throwing, e.g. after SetTracks with an
        /// empty array, index 0 is not below length 0.
        /// </summary>
        public AudioClip CurrentTrack => _currentTrackIndex < _musicTracks.Length ? _musicTracks[_currentTrackIndex] : null;
        public int CurrentTrackIndex => _currentTrackIndex;
        public int TotalTracks => _musicTracks.Length;
        public float Volume => _volume;
        public bool ShuffleMode => _shuffleMode;

        // Private methods
        private void PlayCurrentTrack()
        {
            // A null slot only logs a warning; the source keeps whatever clip it had.
            if (_currentTrackIndex < _musicTracks.Length && _musicTracks[_currentTrackIndex] != null)
            {
                _audioSource.clip = _musicTracks[_currentTrackIndex];
                UpdateAudioVolume(); // Ensure volume is set
                _audioSource.Play();
                OnTrackChanged?.Invoke(CurrentTrack);
                OnTrackIndexChanged?.Invoke(_currentTrackIndex + 1, _musicTracks.Length);
                Debug.Log($"[MusicManager] Playing: {CurrentTrack.name} at volume: {_audioSource.volume}");
            }
            else
            {
                Debug.LogWarning($"[MusicManager] Cannot play track - Index: {_currentTrackIndex}, Total tracks: {_musicTracks.Length}");
            }
        }

        /// <summary>
        /// Fade-out, switch and fade-in run strictly in sequence because each nested StartCoroutine
        /// is awaited by its yield.
        /// </summary>
        private IEnumerator ChangeTrackWithFade()
        {
            _isTransitioning = true;
            
            yield return StartCoroutine(FadeOut());
            
            PlayCurrentTrack();
            yield return StartCoroutine(FadeIn());
            
            _isTransitioning = false;
        }

        /// <summary>
        /// Completes in the frame it is started and sets and clears _isTransitioning within that
        /// single call.
        /// </summary>
        private IEnumerator PlayNextTrackWithFade()
        {
            _isTransitioning = true;
            
            MoveToNextTrack();
            PlayCurrentTrack();
            // No fade out/in when track ends naturally - just seamless transition
            
            _isTransitioning = false;
            yield break;
        }

        /// <summary>
        /// Shared by NextTrack and the end-of-track path: steps once in shuffle or array order,
        /// wrapping at the end, and saves the index. With one track the index stays, so with
        /// looping on an ended single track is replayed from Update.
        /// </summary>
        private void MoveToNextTrack()
        {
            if (_musicTracks.Length <= 1) return;
            
            if (_shuffleMode)
            {
                // With order [2, 0, 1], position 2 wraps to 0 and the current track becomes 2.
                _shufflePosition = (_shufflePosition + 1) % _shuffledIndices.Count;
                _currentTrackIndex = _shuffledIndices[_shufflePosition];
            }
            else
            {
                _currentTrackIndex = (_currentTrackIndex + 1) % _musicTracks.Length;
            }
            
            SaveCurrentTrack();
        }

        /// <summary>
        /// Lowers the volume from its level at the moment of the call to 0 over _fadeTime seconds
        /// of frame time; Mathf.Lerp clamps t, so an overshooting last frame still gives 0.
        /// </summary>
        private IEnumerator FadeOut()
        {
            float startVolume = _audioSource.volume;
            float elapsed = 0f;

            while (elapsed < _fadeTime)
            {
                elapsed += Time.deltaTime;
                _audioSource.volume = Mathf.Lerp(startVolume, 0f, elapsed / _fadeTime);
                yield return null;
            }

            // Covers a _fadeTime of 0 or less, where the loop never runs.
            _audioSource.volume = 0f;
            _audioSource.Stop();
        }

        private IEnumerator FadeIn()
        {
            // Mute is read again on every step, so a mute change during the fade is kept.
            float targetVolume = _isMuted ? 0f : _volume;
            float elapsed = 0f;
            // FadeOut left the source at 0 but PlayCurrentTrack has just raised it to full, so it
            // is dropped to silence again before rising.
            _audioSource.volume = 0f;

            while (elapsed < _fadeTime)
            {
                elapsed += Time.deltaTime;
                targetVolume = _isMuted ? 0f : _volume;
                // With _volume 0.6 and _fadeTime 1, a frame at elapsed 0.5 gives 0.3.
                _audioSource.volume = Mathf.Lerp(0f, targetVolume, elapsed / _fadeTime);
                yield return null;
            }

            // Sets the exact final level, which also covers a _fadeTime of 0 where the loop never
            // runs.
            UpdateAudioVolume();
        }

        private IEnumerator FadeOutAndStop()
        {
            yield return StartCoroutine(FadeOut());
            // Already handled in FadeOut
        }

        /// <summary>
        /// Guards calls made before Initialize has assigned _audioSource.
        /// </summary>
        private void UpdateAudioVolume()
        {
            if (_audioSource != null)
            {
                _audioSource.volume = _isMuted ? 0f : _volume;
            }
        }

        /// <summary>
        /// Builds the list 0..n-1, permutes it in place, then points _shufflePosition at the
        /// current track so the next step moves away from it; each call produces a new order.
        /// </summary>
        private void SetupShuffle()
        {
            _shuffledIndices = new List<int>();
            for (int i = 0; i < _musicTracks.Length; i++)
                _shuffledIndices.Add(i);

            // Fisher-Yates shuffle
            for (int i = _shuffledIndices.Count - 1; i > 0; i--)
            {
                // The integer Random.Range excludes its upper bound, so i + 1 lets element i stay
                // in place, as a uniform shuffle needs.
                int randomIndex = Random.Range(0, i + 1);
                int temp = _shuffledIndices[i];
                _shuffledIndices[i] = _shuffledIndices[randomIndex];
                _shuffledIndices[randomIndex] = temp;
            }

            _shufflePosition = _shuffledIndices.IndexOf(_currentTrackIndex);
            // Occurs only when the current index is outside 0..n-1, as with an empty array;
            // position 0 is used then.
            if (_shufflePosition == -1) 
                _shufflePosition = 0;
        }

        /// <summary>
        /// Consulted only with looping off; false at the last position of the current order, e.g.
        /// position 3 of 4 in shuffle or index 2 of 3 in array order.
        /// </summary>
        private bool HasNextTrack()
        {
            if (_shuffleMode)
            {
                return _shufflePosition < _shuffledIndices.Count - 1;
            }
            else
            {
                return _currentTrackIndex < _musicTracks.Length - 1;
            }
        }

        /// <summary>
        /// PlayerPrefs.Save writes the preference to disk at once instead of waiting for the
        /// application to quit.
        /// </summary>
        private void SaveMuteState()
        {
            PlayerPrefs.SetInt("MusicMuted", _isMuted ? 1 : 0);
            PlayerPrefs.Save();
        }

        private void SaveCurrentTrack()
        {
            PlayerPrefs.SetInt("CurrentMusicTrack", _currentTrackIndex);
            PlayerPrefs.Save();
        }

        // Debug methods
        [ContextMenu("Play Music")]
        public void DebugPlayMusic()
        {
            PlayMusic();
        }

        [ContextMenu("Stop Music")]
        public void DebugStopMusic()
        {
            StopMusic();
        }

        [ContextMenu("Next Track")]
        public void DebugNextTrack()
        {
            NextTrack();
        }

        [ContextMenu("Toggle Mute")]
        public void DebugToggleMute()
        {
            ToggleMute();
        }

        /// <summary>
        /// Prints the state line by line; the clip name is guarded because the source has no clip
        /// before the first track plays.
        /// </summary>
        [ContextMenu("Debug Audio State")]
        public void DebugAudioState()
        {
            Debug.Log("=== MUSIC MANAGER DEBUG ===");
            Debug.Log($"Is Playing: {_audioSource.isPlaying}");
            Debug.Log($"Audio Volume: {_audioSource.volume}");
            Debug.Log($"Target Volume: {_volume}");
            Debug.Log($"Is Muted: {_isMuted}");
            Debug.Log($"Is Stopped: {_isStopped}");
            Debug.Log($"Is Transitioning: {_isTransitioning}");
            Debug.Log($"Current Track Index: {_currentTrackIndex}");
            Debug.Log($"Total Tracks: {_musicTracks.Length}");
            Debug.Log($"Current Clip: {(_audioSource.clip != null ? _audioSource.clip.name : "NULL")}");
        }

        /// <summary>
        /// Ignores null, appends by copying through a list, and with shuffle on rebuilds the whole
        /// order, so the rest of the shuffled sequence changes.
        /// </summary>
        public void AddTrack(AudioClip newTrack)
        {
            if (newTrack == null) return;
            
            var tracks = new List<AudioClip>(_musicTracks);
            tracks.Add(newTrack);
            _musicTracks = tracks.ToArray();
            
            if (_shuffleMode)
                SetupShuffle();
        }
        /// <summary>
        /// A null array becomes empty, and the index resets to 0 and is saved, but the source keeps
        /// its current clip until the next track change.
        /// </summary>
        public void SetTracks(AudioClip[] newTracks)
        {
            _musicTracks = newTracks ?? new AudioClip[0];
            _currentTrackIndex = 0;
            
            if (_shuffleMode)
                SetupShuffle();
                
            SaveCurrentTrack();
        }
    }
}
