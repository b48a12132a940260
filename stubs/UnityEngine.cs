/*
 * Stand-in for the Unity engine: only the members the plug-in calls, plus Engine, the frame loop
 * that the host program drives. Nothing is rendered: the Repaint pass records the texts drawn and
 * counts the ring textures, so a run can print the screen. The screen is 1330×850.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        /// <summary>
        /// Marks the object destroyed; a behaviour leaves the frame loop and gets its OnDestroy.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null)
                return;
            // Takes effect at once and calls OnDestroy right away in this stub; Unity marks the
            // object and destroys it only after the current frame's Update loop.
            target.destroyed = true;
            if (target is MonoBehaviour behaviour && Engine.Behaviours.Remove(behaviour))
                Engine.Message(behaviour, "OnDestroy");
        }

        public static bool operator ==(Object a, Object b)
        {
            bool noA = a is null || a.destroyed, noB = b is null || b.destroyed;
            return noA || noB ? noA && noB : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
    }

    public class Behaviour : Object
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class GameObject : Object
    {
        /// <summary>
        /// Creates the component, puts it in the frame loop and calls its Awake.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            // Only Awake is sent here; Unity also calls OnEnable right after Awake and Start
            // before the component's first Update.
            Engine.Behaviours.Add(component);
            Engine.Message(component, "Awake");
            return component;
        }
    }

    /// <summary>
    /// The engine's frame, as the host program runs it (not a Unity API): Update on every live,
    /// enabled behaviour, then the OnGUI passes, then the frame's key presses end and time moves on.
    /// </summary>
    public static class Engine
    {
        public const float FrameTime = 0.02f;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        /// <summary>
        /// The texts of the last Repaint pass, in drawing order, and the ring textures it drew.
        /// </summary>
        public static readonly List<string> Texts = new List<string>();
        public static int Rings;

        public static void Frame(Vector2? click = null)
        {
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                if (behaviour.enabled) Message(behaviour, "Update");
            Texts.Clear();
            Rings = 0;
            Pass(EventType.Layout, click);
            if (click != null)
                Pass(EventType.MouseDown, click);
            Pass(EventType.Repaint, click);
            Keyboard.current.pressed.Clear();
            Time.unscaledTime += FrameTime;
        }

        private static void Pass(EventType type, Vector2? mouse)
        {
            Event.current = new Event { type = type, mousePosition = mouse ?? new Vector2(-1f, -1f) };
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                if (behaviour.enabled) Message(behaviour, "OnGUI");
        }

        /// <summary>
        /// Calls a message method by name, private ones included, as Unity does.
        /// </summary>
        internal static void Message(Object target, string name)
        {
            MethodInfo method = target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(target, null);
        }
    }

    public static class Time
    {
        /// <summary>
        /// A writable field that Engine.Frame moves on by 0.02 each frame; Unity's is read-only and
        /// follows real time.
        /// </summary>
        public static float unscaledTime;
    }

    public static class Application
    {
        /// <summary>
        /// Stays true unless set; Unity's is read-only and follows the window's focus.
        /// </summary>
        public static bool isFocused = true;
    }

    public static class Screen
    {
        public static int width = 1330, height = 850;
    }

    public static class Mathf
    {
        public const float PI = 3.14159274f;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Abs(float value) => Math.Abs(value);
        public static float Sqrt(float value) => (float)Math.Sqrt(value);
        public static float Sin(float value) => (float)Math.Sin(value);
        public static float Cos(float value) => (float)Math.Cos(value);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
        }
    }

    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 identity => Scale(new Vector3(1f, 1f, 1f));
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { scale = v };
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum ScaleMode { StretchToFill }
    public enum EventType { MouseDown, Repaint, Layout }
    public enum TextureFormat { RGBA32 }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextClipping clipping;
        public bool wordWrap, richText;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            padding = other.padding; clipping = other.clipping; wordWrap = other.wordWrap; richText = other.richText;
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            normal.textColor = other.normal.textColor; hover.textColor = other.hover.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class Event
    {
        public static Event current;
        public EventType type;
        public Vector2 mousePosition;
    }

    public static class GUI
    {
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static int depth;
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint)
                Engine.Texts.Add(text);
        }

        /// <summary>
        /// True in the mouse pass when the click lies in the rect.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            // Ignores content and style and answers on the mouse-down pass; Unity's button draws
            // itself and reports the click when the mouse is released over it.
            return Event.current.type == EventType.MouseDown && position.Contains(Event.current.mousePosition);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            if (Event.current.type == EventType.Repaint)
                Engine.Rings++;
        }

        /// <summary>
        /// Draws and counts nothing, unlike the shorter overload here and unlike Unity, which draws
        /// the texture.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
            Color color, float borderWidth, float borderRadius) { }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static readonly Texture2D whiteTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        /// <summary>
        /// Size and format are ignored and pixels are never stored; Unity keeps the pixels that
        /// SetPixels32 and Apply set.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixels32(Color32[] colors) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    /// <summary>
    /// Looks at the world's origin from in front: 20 pixels a unit around the screen's centre.
    /// </summary>
    public class Camera
    {
        public static Camera main = new Camera();
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return new Vector3(Screen.width * 0.5f + position.x * 20f, Screen.height * 0.5f + position.y * 20f, 10f - position.z);
        }
    }
}
