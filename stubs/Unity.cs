// Stand-in for the Unity engine, not a rebuild of it: plain objects, components, scenes, a frame
// loop that the host drives (Engine), input, time and a GUI that only keeps the text drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None, HideAndDontSave }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum KeyCode { BackQuote, F8, F9, F10, F11, F12 }
    public enum TextAnchor { MiddleCenter }
    public enum FontStyle { Normal, Bold }

    public class Object
    {
        private static int _lastId;
        // Every live object, in creation order; a destroyed one leaves it.
        internal static readonly List<Object> Live = new();
        // Destroy waits for the end of the frame, as in Unity.
        internal static readonly List<Object> Pending = new();
        private readonly int _id = ++_lastId;
        private bool _destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static void Destroy(Object obj)
        {
            if (obj != null && !Pending.Contains(obj)) Pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            obj.OnDestroying();
            obj._destroyed = true;
            Live.Remove(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? ((Component)target).gameObject;
            go.scene = SceneManager.DontDestroyOnLoadScene;
        }

        internal virtual void OnDestroying()
        {
        }

        // Unity's null rule: a destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            (a is null || a._destroyed) && (b is null || b._destroyed) || ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        /// <summary>
        /// A new GameObject here has no components; in Unity it always starts with a Transform.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
        }

        public Scene scene { get; internal set; }

        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            component.gameObject = this;
            _components.Add(component);
            (component as MonoBehaviour)?.Send("OnEnable");
            return component;
        }

        public T GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();

        internal void Remove(Component component) => _components.Remove(component);

        internal override void OnDestroying()
        {
            foreach (var component in _components.ToArray()) DestroyImmediate(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal override void OnDestroying() => gameObject.Remove(this);
    }

    public class MonoBehaviour : Component
    {
        private readonly List<Invocation> _invocations = new();

        public MonoBehaviour()
        {
        }

        public MonoBehaviour(IntPtr handle)
        {
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            _invocations.Add(new Invocation { Method = methodName, Due = Time.unscaledTime + time, Rate = repeatRate });

        public void CancelInvoke(string methodName) => _invocations.RemoveAll(i => i.Method == methodName);

        // Calls one of Unity's messages (OnEnable, Update, ...) or an invoked method, where the
        // behaviour declares it.
        internal void Send(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        internal void RunDueInvocations()
        {
            foreach (var invocation in _invocations.ToArray())
            {
                if (invocation.Due > Time.unscaledTime) continue;
                invocation.Due += invocation.Rate;
                Send(invocation.Method);
            }
        }

        internal override void OnDestroying()
        {
            // Only OnDisable is sent; Unity follows it with OnDestroy.
            Send("OnDisable");
            _invocations.Clear();
            base.OnDestroying();
        }

        private sealed class Invocation
        {
            public string Method;
            public float Due;
            public float Rate;
        }
    }

    /// <summary>
    /// Not a Unity API: the game's side of the stand-in. The host presses keys and runs frames
    /// through it.
    /// </summary>
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        private static readonly HashSet<KeyCode> _pressed = new();

        /// <summary>The key is down in the next frame.</summary>
        public static void Press(KeyCode key) => _pressed.Add(key);

        /// <summary>
        /// One frame: the due timers, then Update, then OnGUI of every live behaviour, then the
        /// objects destroyed in it go.
        /// </summary>
        public static void Frame(float seconds = FrameSeconds)
        {
            Time.unscaledTime += seconds;
            Time.frameCount++;
            Input.Down.Clear();
            Input.Down.UnionWith(_pressed);
            _pressed.Clear();
            GUI.Drawn.Clear();

            foreach (var b in Behaviours()) b.RunDueInvocations();
            foreach (var b in Behaviours()) b.Send("Update");
            foreach (var b in Behaviours()) b.Send("OnGUI");
            foreach (var o in Object.Pending.ToArray()) Object.DestroyImmediate(o);
            Object.Pending.Clear();
        }

        /// <summary>Frames of FrameSeconds for that much game time, without waiting.</summary>
        public static void Run(float seconds)
        {
            for (float t = 0; t < seconds; t += FrameSeconds) Frame();
        }

        private static MonoBehaviour[] Behaviours() => Object.Live.OfType<MonoBehaviour>().ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 here; Unity reports the real width of the game window.
        /// </summary>
        public static int width { get; } = 1920;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0})");
    }

    public struct Rect
    {
        /// <summary>
        /// The arguments are dropped; Unity's Rect stores them as its position and size.
        /// </summary>
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }

        // Nothing is laid out here.
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
        }

        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new();
    }

    public static class GUI
    {
        // The text drawn in the latest frame: what is on screen.
        public static readonly List<string> Drawn = new();

        public static GUISkin skin { get; } = new();

        public static void Box(Rect position, GUIContent content)
        {
        }

        /// <summary>
        /// Only the text is kept, for the host and tests to read; the position and style, which
        /// Unity uses to draw, are ignored.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// Only holds the settings; Unity's CanvasScaler also sets the canvas's scale factor from them.
    /// </summary>
    public class CanvasScaler : Component
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name, int buildIndex, int handle)
        {
            this.name = name;
            this.buildIndex = buildIndex;
            this.handle = handle;
        }

        public string name { get; }
        public int buildIndex { get; }
        public int handle { get; }
    }

    public static class SceneManager
    {
        // Scene names in the order they were first loaded, standing in for the build list.
        private static readonly List<string> _buildList = new() { "Main" };
        private static int _lastHandle;
        private static Scene _active = new("Main", 0, ++_lastHandle);

        internal static readonly Scene DontDestroyOnLoadScene = new("DontDestroyOnLoad", -1, ++_lastHandle);

        public static Scene GetActiveScene() => _active;

        /// <summary>Makes a new active scene and destroys the old scene's objects.</summary>
        public static void LoadScene(string sceneName)
        {
            var old = _active;
            if (!_buildList.Contains(sceneName)) _buildList.Add(sceneName);
            // The scene switches at once and any name is accepted; Unity finishes a LoadScene in
            // the next frame and loads only scenes listed in the build settings.
            _active = new Scene(sceneName, _buildList.IndexOf(sceneName), ++_lastHandle);
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.scene.handle == old.handle).ToArray())
                Object.DestroyImmediate(go);
        }
    }
}
