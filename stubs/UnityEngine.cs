// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): a plain object world that
// lets the plug-in run outside the game. Only the members the plug-in, the stand-ins and the example
// host call. Engine is the host's handle on it: one frame at a time, and a cleared world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        internal bool keptOnLoad;

        public virtual string name { get; set; }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Here destruction is immediate, with OnDisable and OnDestroy running inside the call, and
        /// a component passed alone is ignored. Unity defers destruction to the end of the frame
        /// and can destroy a single component.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go && go != null) Engine.DestroyObject(go);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            if (o is GameObject go) go.keptOnLoad = true;
            else if (o is Component c) c.gameObject.keptOnLoad = true;
        }

        /// <summary>
        /// Only each object's own active flag is checked, so a component under an inactive parent
        /// is still found. Unity skips objects that are inactive in the hierarchy.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.objects.Where(go => go.activeSelf).SelectMany(go => go.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Engine.objects.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// No OnEnable or OnDisable runs here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs at once here, even on an inactive object, and OnEnable and Start never
            // run. Unity delays Awake until the object is active and also calls OnEnable and
            // Start.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            Engine.objects.Where(go => (includeInactive || go.activeSelf) && go.transform.IsUnder(transform))
                .SelectMany(go => go.components).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        /// <summary>
        /// Setting a position here leaves the children where they were, whereas in Unity a child
        /// moves with its parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get; set; }

        internal bool IsUnder(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t.parent)
            {
                if (ReferenceEquals(t, ancestor)) return true;
            }
            return false;
        }
    }

    /// <summary>The host's handle on the world: it runs frames and clears everything.</summary>
    public static class Engine
    {
        public const float FrameSeconds = 0.05f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static long frames;
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame: time moves on, then Update and LateUpdate run on every live behaviour.</summary>
        public static void Frame()
        {
            frames++;
            foreach (string message in new[] { "Update", "LateUpdate" })
            {
                foreach (Component c in objects.ToArray().Where(go => go.activeSelf).SelectMany(go => go.components.ToArray()))
                {
                    if (c != null) Call(c, message);
                }
            }
        }

        /// <summary>Destroys every object, sets the clock to 0 and goes back to the title scene.</summary>
        public static void Clear()
        {
            // A child is gone with its parent by the time the loop reaches it, and Destroy skips it.
            foreach (GameObject go in objects.ToArray()) Object.Destroy(go);
            frames = 0;
            SceneManagement.SceneManager.LoadScene("Title");
        }

        internal static void LoadScene()
        {
            foreach (GameObject go in objects.ToArray())
            {
                if (go.transform.parent == null && !go.keptOnLoad) DestroyObject(go);
            }
        }

        internal static void DestroyObject(GameObject go)
        {
            foreach (GameObject child in objects.Where(o => o != go && o.transform.parent == go.transform).ToArray())
            {
                DestroyObject(child);
            }
            // Every component is still there while the object's OnDisable and OnDestroy run.
            Component[] components = go.components.ToArray();
            foreach (string message in go.activeSelf ? new[] { "OnDisable", "OnDestroy" } : new[] { "OnDestroy" })
            {
                foreach (Component c in components) Call(c, message);
            }
            foreach (Component c in components) c.destroyed = true;
            go.destroyed = true;
            objects.Remove(go);
        }

        // The engine finds its messages by name, private or public, on the type or a base type.
        internal static void Call(Component target, string message)
        {
            Type type = target.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Methods[(type, message)] = method;
            }
            if (method == null) return;
            // An exception thrown by a message reaches the caller here and stops the frame. Unity
            // logs it and goes on with the other behaviours.
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public static class Time
    {
        public static float time => (float)(Engine.frames * (double)Engine.FrameSeconds);
    }

    public static class Random
    {
        private static System.Random _random = new System.Random(0);

        public static void InitState(int seed) => _random = new System.Random(seed);
        public static float Range(float min, float max) => min + (float)_random.NextDouble() * (max - min);
        // The upper bound is excluded for ints, as in the engine.
        public static int Range(int min, int max) => max <= min ? min : _random.Next(min, max);

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = _random.NextDouble() * 2 * Math.PI, length = Math.Sqrt(_random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * length), (float)(Math.Sin(angle) * length));
            }
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
        // Equal when closer than the engine's tolerance.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }
        public bool IsValid() => handle > 0;
    }

    public static class SceneManager
    {
        private static Scene _active;
        private static int _loads;

        /// <summary>Every object not kept across loads goes; the new scene becomes the active one.</summary>
        public static void LoadScene(string sceneName)
        {
            // The load completes inside the call here, whereas Unity finishes it at the next
            // frame.
            Engine.LoadScene();
            _active = new Scene { name = sceneName, handle = ++_loads };
        }

        public static Scene GetActiveScene() => _active;
    }
}
