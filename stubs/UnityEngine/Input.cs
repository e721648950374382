// Stand-in for Unity's keyboard input: the keys that the host or a test holds or presses.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> s_held = new();
        private static readonly HashSet<KeyCode> s_down = new();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);

        /// <summary>Stand-in call: holds a key down until it is released.</summary>
        public static void Hold(KeyCode key)
        {
            if (s_held.Add(key))
            {
                s_down.Add(key);
            }
        }

        /// <summary>Stand-in call: lets go of a held key.</summary>
        public static void Release(KeyCode key) => s_held.Remove(key);

        public static void ReleaseAll() => s_held.Clear();

        internal static void EndFrame() => s_down.Clear();
    }
}
