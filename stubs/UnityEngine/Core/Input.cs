// Stand-in for UnityEngine (Unity engine): keyboard, mouse buttons and axes set by the host.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Input state; the host sets it with Engine.SetKey / Engine.SetAxis.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingDown = new HashSet<KeyCode>();
        private static HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> _axes = new Dictionary<string, float>();

        /// <summary>True while the key is held.</summary>
        public static bool GetKey(KeyCode key)
        {
            return _held.Contains(key);
        }

        /// <summary>True in the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return _down.Contains(key);
        }

        /// <summary>True while mouse button 0, 1 or 2 is held.</summary>
        public static bool GetMouseButton(int button)
        {
            return GetKey(KeyCode.Mouse0 + button);
        }

        /// <summary>True in the frame the mouse button went down.</summary>
        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(KeyCode.Mouse0 + button);
        }

        /// <summary>Axis value set by the host (0 when never set).</summary>
        public static float GetAxis(string axisName)
        {
            return _axes.TryGetValue(axisName, out float v) ? v : 0f;
        }

        internal static void SetKey(KeyCode key, bool down)
        {
            if (down && _held.Add(key))
                _pendingDown.Add(key);
            else if (!down)
                _held.Remove(key);
        }

        internal static void SetAxis(string name, float value)
        {
            _axes[name] = value;
        }

        internal static void BeginFrame()
        {
            _down = new HashSet<KeyCode>(_pendingDown);
            _pendingDown.Clear();
        }

        internal static void Reset()
        {
            _held.Clear();
            _pendingDown.Clear();
            _down.Clear();
            _axes.Clear();
        }
    }

    /// <summary>
    /// Key codes (Unity's values).
    /// </summary>
    public enum KeyCode
    {
        /// <summary>No key.</summary>
        None = 0,
        /// <summary>Backspace.</summary>
        Backspace = 8,
        /// <summary>Tab.</summary>
        Tab = 9,
        /// <summary>Return.</summary>
        Return = 13,
        /// <summary>Escape.</summary>
        Escape = 27,
        /// <summary>Space bar.</summary>
        Space = 32,
        /// <summary>Digit keys.</summary>
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        /// <summary>Letter keys.</summary>
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        /// <summary>Arrow keys.</summary>
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        /// <summary>Function keys.</summary>
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        /// <summary>Modifier keys.</summary>
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        /// <summary>Mouse buttons.</summary>
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>How the cursor is held.</summary>
    public enum CursorLockMode
    {
        /// <summary>Free.</summary>
        None = 0,
        /// <summary>Locked to the window centre.</summary>
        Locked = 1
    }

    /// <summary>
    /// Cursor state (recorded only).
    /// </summary>
    public static class Cursor
    {
        /// <summary>Lock mode.</summary>
        public static CursorLockMode lockState { get; set; }
        /// <summary>Whether the cursor shows.</summary>
        public static bool visible { get; set; } = true;
    }
}
