// Stand-in for UnityEngine (Unity engine): Mathf float maths.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Float maths helpers.
    /// </summary>
    public static class Mathf
    {
        /// <summary>Pi.</summary>
        public const float PI = (float)Math.PI;
        /// <summary>Positive infinity.</summary>
        public const float Infinity = float.PositiveInfinity;
        /// <summary>Degrees to radians factor.</summary>
        public const float Deg2Rad = PI / 180f;
        /// <summary>Radians to degrees factor.</summary>
        public const float Rad2Deg = 180f / PI;
        /// <summary>Smallest positive float.</summary>
        public const float Epsilon = float.Epsilon;

        /// <summary>Sine.</summary>
        public static float Sin(float f) => (float)Math.Sin(f);
        /// <summary>Arc-sine.</summary>
        public static float Asin(float f) => (float)Math.Asin(f);
        /// <summary>Arc-tangent of y/x.</summary>
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        /// <summary>Absolute value.</summary>
        public static float Abs(float f) => Math.Abs(f);
        /// <summary>Power.</summary>
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        /// <summary>Sign: 1 for zero or positive, -1 for negative.</summary>
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        /// <summary>Smaller of two.</summary>
        public static float Min(float a, float b) => a < b ? a : b;
        /// <summary>Smaller of two.</summary>
        public static int Min(int a, int b) => a < b ? a : b;
        /// <summary>Larger of two.</summary>
        public static float Max(float a, float b) => a > b ? a : b;
        /// <summary>Larger of two.</summary>
        public static int Max(int a, int b) => a > b ? a : b;
        /// <summary>Smallest of several (0 when none).</summary>
        public static int Min(params int[] values)
        {
            if (values.Length == 0)
                return 0;
            int best = values[0];
            foreach (int v in values)
                best = v < best ? v : best;
            return best;
        }
        /// <summary>Rounds down.</summary>
        public static float Floor(float f) => (float)Math.Floor(f);
        /// <summary>Rounds down to int.</summary>
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        /// <summary>Rounds up to int.</summary>
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>Rounds to nearest int (halves to even, as Unity).</summary>
        public static int RoundToInt(float f) => (int)Math.Round(f);

        /// <summary>Clamps between min and max.</summary>
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        /// <summary>Clamps between min and max.</summary>
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        /// <summary>Clamps between 0 and 1.</summary>
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        /// <summary>Linear interpolation, t clamped to 0..1.</summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        /// <summary>Moves current towards target by at most maxDelta.</summary>
        public static float MoveTowards(float current, float target, float maxDelta)
        {
            if (Math.Abs(target - current) <= maxDelta)
                return target;
            return current + Sign(target - current) * maxDelta;
        }

        /// <summary>Shortest difference between two angles in degrees (-180..180].</summary>
        public static float DeltaAngle(float current, float target)
        {
            float delta = Repeat(target - current, 360f);
            if (delta > 180f)
                delta -= 360f;
            return delta;
        }

        /// <summary>Loops t in 0..length.</summary>
        public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);

        /// <summary>Smoothly moves current towards target (critically damped spring) with a time step.</summary>
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Math.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float k = omega * deltaTime;
            float exp = 1f / (1f + k + 0.48f * k * k + 0.235f * k * k * k);
            float originalTo = target;
            float maxChange = maxSpeed * smoothTime;
            float change = Clamp(current - target, -maxChange, maxChange);
            target = current - change;
            float temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * exp;
            float output = target + (change + temp) * exp;
            if (originalTo - current > 0f == output > originalTo)
            {
                output = originalTo;
                currentVelocity = 0f;
            }
            return output;
        }

        /// <summary>SmoothDamp for angles in degrees.</summary>
        public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed = Infinity)
        {
            return SmoothDampAngle(current, target, ref currentVelocity, smoothTime, maxSpeed, Time.deltaTime);
        }

        /// <summary>SmoothDamp for angles in degrees with a time step.</summary>
        public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            target = current + DeltaAngle(current, target);
            return SmoothDamp(current, target, ref currentVelocity, smoothTime, maxSpeed, deltaTime);
        }
    }
}
