// Stand-in for Unity's engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Events): objects, hierarchy,
// active state, messages called by name, scenes and a frame loop. Nothing is rendered. A frame lasts 0.1 s.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine.SceneManagement
{
    internal sealed class SceneData
    {
        internal string Name;
        internal int Handle;
        internal bool Loaded = true;
        internal readonly List<GameObject> Roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal SceneData data;
        public string name => data?.Name;
        public int handle => data?.Handle ?? 0;
        public bool IsValid() => data != null && data.Loaded;
        public GameObject[] GetRootGameObjects() => data == null ? new GameObject[0] : data.Roots.Where(o => o).ToArray();
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        static int lastHandle;
        internal static SceneData Active, Persistent;
        public static event UnityAction<Scene> sceneUnloaded;
        public static Scene GetActiveScene() => new Scene { data = Active };

        /// <summary>Unloads the active scene, destroying its objects, and makes a new empty scene active.</summary>
        public static void LoadScene(string name)
        {
            // The switch happens at once here, whereas Unity's LoadScene finishes loading on the
            // next frame.
            SceneData old = Active;
            Active = new SceneData { Name = name, Handle = ++lastHandle };
            if (old == null) return;
            foreach (GameObject root in old.Roots.ToArray()) Object.Destroy(root);
            old.Loaded = false;
            sceneUnloaded?.Invoke(new Scene { data = old });
        }

        internal static void Reset()
        {
            foreach (SceneData scene in new[] { Active, Persistent }.Where(s => s != null))
                foreach (GameObject root in scene.Roots.ToArray()) Object.Destroy(root);
            lastHandle = 0;
            Persistent = new SceneData { Name = "DontDestroyOnLoad", Handle = -1 };
            Active = null;
            LoadScene("Menu_Title");
        }
    }
}

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;
        public virtual string name { get; set; }
        public int GetInstanceID() => id;
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
        public override string ToString() => name;
        /// <summary>
        /// Destruction is immediate here, OnDestroy included; Unity defers Destroy until the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object o) { if (o) o.Destroyed(); }
        internal virtual void Destroyed() { destroyed = true; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData home;
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public int layer;

        public GameObject(string name) : this(name, SceneManager.Active) { }

        internal GameObject(string name, SceneData scene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            home = scene;
            scene.Roots.Add(this);
        }

        public Scene scene => new Scene { data = transform.root.gameObject.home };
        public bool activeInHierarchy => this && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Deactivating calls no OnDisable here, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) Enabled();
        }

        /// <summary>OnEnable on this object's enabled behaviours, then on its active children's.</summary>
        internal void Enabled()
        {
            foreach (Behaviour b in components.OfType<Behaviour>().ToArray())
                if (b.enabled) Engine.Send(b, "OnEnable");
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Enabled();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs even on an inactive object here; Unity waits until the object first
            // becomes active.
            Engine.Send(component, "Awake");
            if (component is Behaviour && activeInHierarchy) Engine.Send(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        internal override void Destroyed()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Destroyed();
            foreach (Component c in components) { Engine.Send(c, "OnDestroy"); c.destroyed = true; }
            destroyed = true;
            if (transform.parent) transform.parent.children.Remove(transform);
            else home.Roots.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting this calls neither OnEnable nor OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public sealed class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the first step now, then one step a frame, as Unity does.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // Each later step comes one frame after the last, whatever the routine yields; Unity
            // honours waits such as WaitForSeconds.
            if (routine.MoveNext()) Engine.Routines.Add((this, routine));
            return new Coroutine();
        }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>World position; it stays where it is when the parent changes.</summary>
        public Vector3 position;
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        internal Transform root => parent ? parent.root : this;

        /// <summary>
        /// worldPositionStays is ignored here: position is always kept as a world position, whereas
        /// Unity with false keeps the local position instead.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            SceneData scene = root.gameObject.home;
            if (parent) parent.children.Remove(this);
            else scene.Roots.Remove(gameObject);
            parent = newParent;
            if (parent) parent.children.Add(this);
            else { gameObject.home = scene; scene.Roots.Add(gameObject); }
            if (!was && gameObject.activeInHierarchy) gameObject.Enabled();
        }
    }

    public struct Vector2
    {
        public float x, y;
        public static Vector2 zero => new Vector2();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Matrix4x4
    {
        public Vector3 scale;
        public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { scale = v };
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
    }

    public static class LayerMask
    {
        static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "Terrain" };
        public static int NameToLayer(string layer) => Array.IndexOf(Layers, layer);
    }

    public sealed class Font : Object
    {
        /// <summary>No fonts are drawn here: the font takes the first name asked for.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font { name = names[0] };
    }

    public enum SystemLanguage { Chinese, ChineseSimplified, ChineseTraditional, English }

    public static class Application
    {
        /// <summary>
        /// Always English here; Unity reports the operating system's language.
        /// </summary>
        public static SystemLanguage systemLanguage => SystemLanguage.English;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1280 by 720 here; Unity reports the actual window size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt, Escape, Return, Space, Tab
    }

    public static class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), before = new HashSet<KeyCode>();
        /// <summary>Stand-in member for the start: these keys are held during the next frame.</summary>
        public static void Hold(IEnumerable<KeyCode> keys) => held.UnionWith(keys);
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !before.Contains(key);
        internal static void EndFrame() { before = held; held = new HashSet<KeyCode>(); }
    }

    /// <summary>Stand-in for the player loop: the start runs frames, and quits by resetting.</summary>
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Routines = new List<(MonoBehaviour, IEnumerator)>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls a Unity message, a method of that name on the type or its bases. Its errors are logged.</summary>
        internal static void Send(Object target, string message)
        {
            Type type = target.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { BepInEx.Logging.Logger.Listener?.Invoke("[Error  :      Unity] " + e.InnerException); }
        }

        static MonoBehaviour[] Live() => new[] { SceneManager.Persistent, SceneManager.Active }
            .SelectMany(s => s.Roots.ToArray()).SelectMany(r => r.GetComponentsInChildren<MonoBehaviour>(false))
            .Where(b => b && b.enabled).ToArray();

        /// <summary>One frame: Start where due, Update, OnGUI (Layout, then Repaint), LateUpdate, then one step of each coroutine.</summary>
        public static void Frame()
        {
            Time.unscaledTime += 0.1f;
            foreach (MonoBehaviour b in Live().Where(b => !b.started)) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Live()) if (b) Send(b, "Update");
            GuiRecorder.BeginFrame();
            // Unity resumes yield-null coroutines between Update and LateUpdate and calls OnGUI
            // after LateUpdate; here OnGUI comes before LateUpdate and coroutines come last.
            foreach (MonoBehaviour b in Live())
                foreach (EventType pass in new[] { EventType.Layout, EventType.Repaint })
                    if (b) { GuiRecorder.BeginPass(pass); Send(b, "OnGUI"); }
            GuiRecorder.EndFrame();
            foreach (MonoBehaviour b in Live()) if (b) Send(b, "LateUpdate");
            foreach (var routine in Routines.ToArray())
                if (!routine.Owner || !routine.Routine.MoveNext()) Routines.Remove(routine);
            Input.EndFrame();
        }

        /// <summary>Quits: every object is destroyed (OnDestroy runs) and a fresh menu scene is active.</summary>
        public static void Reset()
        {
            SceneManager.Reset();
            Routines.Clear();
            Time.unscaledTime = 0;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}
