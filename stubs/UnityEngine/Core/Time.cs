// Stand-in for UnityEngine (Unity engine): frame time, advanced by Engine.Frame.
namespace UnityEngine
{
    /// <summary>
    /// Frame time. Real time is the sum of the unscaled frame steps the host passes.
    /// </summary>
    public static class Time
    {
        private static float _deltaTime;
        internal static bool _inFixedStep;

        /// <summary>Scaled game time at the start of this frame.</summary>
        public static float time { get; private set; }
        /// <summary>Scaled seconds since the last frame (fixedDeltaTime inside FixedUpdate).</summary>
        public static float deltaTime => _inFixedStep ? fixedDeltaTime : _deltaTime;
        /// <summary>Unscaled seconds since the last frame.</summary>
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>Unscaled time at the start of this frame.</summary>
        public static float unscaledTime { get; private set; }
        /// <summary>Unscaled seconds since start.</summary>
        public static float realtimeSinceStartup => unscaledTime;
        /// <summary>Frames run so far.</summary>
        public static int frameCount { get; private set; }
        /// <summary>Speed of game time (0 pauses it).</summary>
        public static float timeScale { get; set; } = 1f;
        /// <summary>Step of FixedUpdate.</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void BeginFrame(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            _deltaTime = dt * timeScale;
            time += _deltaTime;
        }

        internal static void Reset()
        {
            time = 0f;
            _deltaTime = 0f;
            unscaledDeltaTime = 0f;
            unscaledTime = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            _inFixedStep = false;
        }
    }
}
