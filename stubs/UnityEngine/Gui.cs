// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle). Labels and buttons record
// the frame's screen text, which is printed as "[Window] ..." when it changes; GUI.Click is the
// stand-in call with which the host or a test clicks a button by its label.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft,
        MiddleCenter
    }

    public enum FontStyle
    {
        Normal,
        Bold
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
        }

        public TextAnchor alignment { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public bool wordWrap { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly List<string> s_frame = new();
        private static string s_lastScreen = "";
        private static string s_pendingClick;

        public static GUISkin skin { get; } = new();

        public static bool enabled { get; set; } = true;

        /// <summary>Stand-in call: the next frame's button with this label reports a click.</summary>
        public static void Click(string label) => s_pendingClick = label;

        /// <summary>
        /// Unlike Unity, no window is drawn: the title and whatever func records join the frame's
        /// text, and clientRect comes back unchanged.
        /// </summary>
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, string text)
        {
            s_frame.Add(text + ":");
            func(id);
            return clientRect;
        }

        /// <summary>
        /// Empty in this stub, unlike Unity, where it lets the mouse drag the window.
        /// </summary>
        public static void DragWindow()
        {
        }

        internal static void Record(string text) => s_frame.Add(text);

        internal static bool TakeClick(string label)
        {
            if (s_pendingClick != label || !enabled)
            {
                return false;
            }

            s_pendingClick = null;
            return true;
        }

        internal static void BeginFrame() => s_frame.Clear();

        internal static void EndFrame()
        {
            string screen = string.Join(" ", s_frame);
            if (screen != s_lastScreen && screen.Length > 0)
            {
                Engine.Print("[Window] " + screen);
            }

            s_lastScreen = screen;
            s_pendingClick = null;
        }
    }

    public static class GUILayout
    {
        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        /// <summary>
        /// The sizes given here are ignored, so no layout option has any effect in this stub.
        /// </summary>
        public static GUILayoutOption Width(float width) => new();

        public static GUILayoutOption Height(float height) => new();

        /// <summary>
        /// The style and options are ignored, unlike Unity; only the text is recorded.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Record("[" + text + "]");
            return GUI.TakeClick(text);
        }
    }
}
