// Stand-in for the Unity engine's input (Input, KeyCode, Cursor), written from the plug-in's calls.
// The host sets the held keys and mouse axes; "down" and "up" compare with the previous frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Space, Return, Escape, Tab, Backspace, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), previous = new HashSet<KeyCode>();
        static float mouseX, mouseY;

        internal static void Set(IEnumerable<KeyCode> keys, float mx, float my)
        {
            held = new HashSet<KeyCode>(keys ?? new KeyCode[0]);
            mouseX = mx;
            mouseY = my;
        }
        internal static void EndFrame() => previous = new HashSet<KeyCode>(held);
        internal static void Reset()
        {
            held = new HashSet<KeyCode>();
            previous = new HashSet<KeyCode>();
            mouseX = mouseY = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !held.Contains(key) && previous.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        public static float GetAxisRaw(string axis)
        {
            switch (axis)
            {
                case "Mouse X": return mouseX;
                case "Mouse Y": return mouseY;
                case "Horizontal": return (GetKey(KeyCode.D) || GetKey(KeyCode.RightArrow) ? 1f : 0f) - (GetKey(KeyCode.A) || GetKey(KeyCode.LeftArrow) ? 1f : 0f);
                case "Vertical": return (GetKey(KeyCode.W) || GetKey(KeyCode.UpArrow) ? 1f : 0f) - (GetKey(KeyCode.S) || GetKey(KeyCode.DownArrow) ? 1f : 0f);
                // Any other axis name gives 0 here, while Unity throws an ArgumentException for an
                // axis that is not set up.
                default: return 0f;
            }
        }
        /// <summary>
        /// Nothing is smoothed or scaled by sensitivity, so unlike Unity the keyboard axes jump
        /// straight between -1, 0 and 1.
        /// </summary>
        public static float GetAxis(string axis) => GetAxisRaw(axis);
    }
}
