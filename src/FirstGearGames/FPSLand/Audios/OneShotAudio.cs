using FirstGearGames.FPSLand.Players;
using GameKit.Utilities.ObjectPooling;
using UnityEngine;

namespace FirstGearGames.FPSLand.Audios
{

    public class OneShotAudio : MonoBehaviour
    {

        /// <summary>
        /// Time when the current audio stops playing.
        /// </summary>
        private float _audioEndTime = -1f;

        [Tooltip("AudioSource on this object.")]
        [SerializeField] private AudioSource _audioSource;

        private void Update() {
            // The -1 sentinel means Play never set an end time, so the object goes straight back
            // to the pool. Unscaled time keeps pauses and time scale from delaying its return.
            if (_audioEndTime == -1f || Time.unscaledTime > _audioEndTime)
                ObjectPool.Store(gameObject, true);
        }

        /// <summary>
        /// Plays an AudioClip, returning this instance to the pool upon completion.
        /// </summary>
        public void Play(AudioClip clip)
        {
            if (clip == null)
                return;
            // A null clip leaves the end time unchanged.
            _audioEndTime = Time.unscaledTime + clip.length;
            _audioSource.clip = clip;
            _audioSource.Play();
        }
    }
}
