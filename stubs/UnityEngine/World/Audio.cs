// Stand-in for UnityEngine (Unity engine): plain audio (no sound; play state follows the clip's length in time).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A blank sound asset with a name and a length.
    /// </summary>
    public sealed class AudioClip : Object
    {
        private AudioClip()
        {
        }

        /// <summary>Length in seconds.</summary>
        public float length { get; private set; }

        /// <summary>Creates a clip of lengthSamples / frequency seconds.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, length = frequency > 0 ? lengthSamples / (float)frequency : 0f };
        }
    }

    /// <summary>
    /// Plays clips: isPlaying stays true for the clip's length (unscaled time, divided by pitch).
    /// </summary>
    public class AudioSource : Behaviour
    {
        /// <summary>Every clip given to PlayOneShot, in order (the stand-in's record for tests and the host).</summary>
        public static readonly List<AudioClip> PlayedOneShots = new List<AudioClip>();

        private float _endTime = float.NegativeInfinity;
        private float _oneShotEndTime = float.NegativeInfinity;
        private bool _playing;

        /// <summary>The clip Play uses.</summary>
        public AudioClip clip { get; set; }
        /// <summary>Volume 0..1.</summary>
        public float volume { get; set; } = 1f;
        /// <summary>Playback speed.</summary>
        public float pitch { get; set; } = 1f;
        /// <summary>Repeat the clip until stopped.</summary>
        public bool loop { get; set; }
        /// <summary>Play the clip when the source is enabled.</summary>
        public bool playOnAwake { get; set; } = true;
        /// <summary>0 = 2D, 1 = 3D.</summary>
        public float spatialBlend { get; set; }

        /// <summary>True while the clip (or a one-shot) is still sounding.</summary>
        public bool isPlaying => (_playing && (loop || Time.unscaledTime < _endTime)) || Time.unscaledTime < _oneShotEndTime;

        /// <summary>Plays the clip from the start.</summary>
        public void Play()
        {
            if (clip == null)
                return;
            _playing = true;
            _endTime = Time.unscaledTime + Duration(clip);
        }

        /// <summary>Stops playing.</summary>
        public void Stop()
        {
            _playing = false;
            _oneShotEndTime = float.NegativeInfinity;
        }

        /// <summary>Pauses playing (Play starts again from the start).</summary>
        public void Pause()
        {
            _playing = false;
        }

        /// <summary>Plays a clip once over whatever is playing; recorded in PlayedOneShots.</summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null)
            {
                Debug.LogWarning("PlayOneShot was called with a null AudioClip.");
                return;
            }
            PlayedOneShots.Add(clip);
            _oneShotEndTime = Mathf.Max(_oneShotEndTime, Time.unscaledTime + Duration(clip));
        }

        private float Duration(AudioClip c) => c.length / Mathf.Max(Mathf.Abs(pitch), 0.01f);

        private void OnEnable()
        {
            if (playOnAwake && clip != null)
                Play();
        }

        private void OnDisable()
        {
            Stop();
        }
    }
}
