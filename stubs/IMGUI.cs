// Stand-in for Unity's immediate-mode GUI (UnityEngine: GUI, GUILayout, GUIStyle, Event). Nothing
// is drawn: each pass numbers the controls it is given, so the stand-in game can list them and
// click one.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseUp = 1, Repaint = 7 }

    public class Event
    {
        public static Event current { get; } = new Event();
        public EventType rawType { get; internal set; }
    }

    public class GUIStyle { }

    public class GUISkin
    {
        public GUIStyle button { get; } = new GUIStyle();
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; } = new GUISkin();

        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        internal static List<string> drawn = new List<string>();
        internal static int click;
        internal static float clickValue;
        private static int count;

        // A pass with a click is the mouse's release; any other is a repaint.
        internal static void BeginPass()
        {
            Event.current.rawType = click > 0 ? EventType.MouseUp : EventType.Repaint;
            drawn = new List<string>();
            count = 0;
        }

        // Numbers the control and tells whether this pass's click is on it.
        private static bool Next(string line)
        {
            drawn.Add($"{++count,3} {line.Replace("\n", "\n      ")}");
            return count == click;
        }

        // Calls the window's function at once.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            drawn.Add("window " + text);
            func(id);
            return screenRect;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => Next("label " + text);
        public static bool Button(string text) => Next("button " + text);

        public static bool Toggle(bool value, string text, GUIStyle style = null) =>
            Next("toggle " + (value ? "[x]" : "[ ]") + text) ? !value : value;

        public static float HorizontalSlider(float value, float leftValue, float rightValue) =>
            Next($"slider {value:F3} ({leftValue}..{rightValue})") ? Math.Max(leftValue, Math.Min(rightValue, clickValue)) : value;

        public static int SelectionGrid(int selected, string[] texts, int xCount) =>
            Next("grid " + string.Join(" ", texts.Select((t, i) => i == selected ? "[" + t + "]" : t))) ? (int)clickValue : selected;

        public static void Space(float pixels) { }
        public static void BeginHorizontal() { }
        public static void EndHorizontal() { }
    }
}
