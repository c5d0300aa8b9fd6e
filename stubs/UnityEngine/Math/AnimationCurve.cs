// Stand-in for UnityEngine (Unity engine): AnimationCurve and Keyframe.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A key of an AnimationCurve: time, value and tangents.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        /// <summary>Time of the key.</summary>
        public float time;
        /// <summary>Value at the key.</summary>
        public float value;
        /// <summary>Slope arriving at the key.</summary>
        public float inTangent;
        /// <summary>Slope leaving the key.</summary>
        public float outTangent;

        /// <summary>
        /// Creates a key with flat tangents.
        /// </summary>
        public Keyframe(float time, float value) : this(time, value, 0f, 0f)
        {
        }

        /// <summary>
        /// Creates a key with tangents.
        /// </summary>
        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    /// <summary>
    /// A curve of keys evaluated with Hermite interpolation, clamped at its ends.
    /// </summary>
    [Serializable]
    public class AnimationCurve
    {
        /// <summary>The keys, sorted by time.</summary>
        public Keyframe[] keys;

        /// <summary>
        /// Creates a curve from keys.
        /// </summary>
        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys ?? new Keyframe[0];
            Array.Sort(this.keys, (a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>A straight line between two keys.</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd == timeStart ? 0f : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        /// <summary>An S-shaped ease between two keys (flat tangents).</summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        /// <summary>The curve's value at time.</summary>
        public float Evaluate(float time)
        {
            if (keys == null || keys.Length == 0)
                return 0f;
            if (time <= keys[0].time)
                return keys[0].value;
            Keyframe last = keys[keys.Length - 1];
            if (time >= last.time)
                return last.value;
            int i = 1;
            while (keys[i].time < time)
                i++;
            Keyframe k0 = keys[i - 1], k1 = keys[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f)
                return k1.value;
            float t = (time - k0.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * k0.value + (t3 - 2f * t2 + t) * dt * k0.outTangent
                + (-2f * t3 + 3f * t2) * k1.value + (t3 - t2) * dt * k1.inTangent;
        }
    }
}
