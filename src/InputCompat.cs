using UnityEngine;

namespace MotionLink
{
    /// <summary>
    /// Wraps UnityEngine.Input so the legacy input calls live in one place.
    /// </summary>
    public static class InputCompat
    {
        public static bool KeyDown(KeyCode k)   { return Input.GetKeyDown(k); }
        public static bool MouseHeld(int b)     { return Input.GetMouseButton(b); }
        public static bool MouseDown(int b)     { return Input.GetMouseButtonDown(b); }
        public static Vector3 MousePosition     { get { return Input.mousePosition; } }
        public static int TouchCount            { get { return Input.touchCount; } }
        /// <summary>
        /// GetTouch throws for an index at or beyond TouchCount, so check TouchCount first.
        /// </summary>
        public static Vector2 TouchPosition(int i) { return Input.GetTouch(i).position; }
    }
}
