// Stand-in for the game engine (UnityEngine): a plain object model that lets the plug-in's code
// run outside the engine. Objects, components and game objects with a parent chain, destroy
// semantics (a destroyed object compares equal to null), a clock and a keyboard that the host
// drives. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        private string ownName;
        internal bool destroyed;

        public virtual string name { get => ownName; set => ownName = value; }

        public int GetInstanceID() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => id;

        public override string ToString() => name;

        /// <summary>Destroys a game object with all its components and children, or one component.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here: OnDestroy runs and the object compares equal to
            // null immediately. The engine defers it to the end of the current frame.
            if (obj is GameObject go)
            {
                go.DestroyAll();
            }
            else if (obj is Component component && !component.destroyed)
            {
                component.gameObject.RemoveComponent(component);
            }
            else if (obj != null)
            {
                obj.destroyed = true;
            }
        }

        internal static readonly List<Component> Live = new List<Component>();

        /// <summary>Every live component of a type, in the order they were added.</summary>
        public static T[] FindAll<T>() where T : Component => Live.Where(c => !c.destroyed).OfType<T>().ToArray();

        internal static void Call(object target, string method)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try
                    {
                        m.Invoke(target, null);
                    }
                    catch (TargetInvocationException e) when (e.InnerException != null)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
        }

        public Transform transform { get; }

        /// <summary>Adds a component and wakes it, as the engine does.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Only Awake is called. OnEnable and Start never run, and nothing in this stub calls
            // Update as the clock advances, unlike the engine.
            Component component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            Live.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public Component GetComponent(string typeName) =>
            components.FirstOrDefault(c => !c.destroyed && (c.GetType().Name == typeName || c.GetType().FullName == typeName));

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found is Object o && o != null)
                {
                    return found;
                }
            }
            return default;
        }

        internal void RemoveComponent(Component component)
        {
            Call(component, "OnDestroy");
            component.destroyed = true;
            components.Remove(component);
            Live.Remove(component);
        }

        internal void DestroyAll()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in transform.Children.ToList())
            {
                child.gameObject.DestroyAll();
            }
            foreach (Component component in components.ToList())
            {
                if (!(component is Transform))
                {
                    Call(component, "OnDestroy");
                }
                component.destroyed = true;
                Live.Remove(component);
            }
            transform.SetParent(null);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject go) => owner = go;

        /// <summary>
        /// A destroyed component gives null here, while the engine throws MissingReferenceException
        /// when gameObject is read on a destroyed component.
        /// </summary>
        public GameObject gameObject => destroyed ? null : owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>A position in the world and a place in the parent chain. Positions are world positions.</summary>
    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// Position is stored per transform, so moving a parent does not move its children, unlike
        /// the engine, where children follow their parent.
        /// </summary>
        public Vector3 position { get; set; }
        public Transform parent { get => parentTransform; set => SetParent(value); }
        internal IReadOnlyList<Transform> Children => children;

        public void SetParent(Transform newParent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>A child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f);
        public static Color red => new Color(1f, 0f, 0f);

        /// <summary>
        /// Channels are compared exactly here. The engine compares colours as vectors with a small
        /// tolerance, so nearly equal colours count as equal there.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.r == y.r && x.g == y.g && x.b == y.b && x.a == y.a;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object other) => other is Color c && this == c;
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    /// <summary>The engine's clock. The host advances it one frame at a time.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>Host side: ends the current frame and advances the clock.</summary>
        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            frameCount++;
            Input.EndFrame();
        }
    }

    /// <summary>The keyboard. Keys are named as the engine names them; an unknown name throws.</summary>
    public static class Input
    {
        private static readonly HashSet<string> Known = BuildKnown();
        private static readonly HashSet<string> Held = new HashSet<string>();
        private static readonly HashSet<string> Down = new HashSet<string>();

        private static HashSet<string> BuildKnown()
        {
            var names = new HashSet<string> { "left shift", "right shift", "left ctrl", "right ctrl", "left alt", "right alt",
                "space", "return", "enter", "escape", "tab", "backspace", "delete", "insert", "home", "end",
                "up", "down", "left", "right", "page up", "page down", "left cmd", "right cmd",
                "mouse 0", "mouse 1", "mouse 2" };
            for (char c = 'a'; c <= 'z'; c++) names.Add(c.ToString());
            for (char c = '0'; c <= '9'; c++) names.Add(c.ToString());
            for (int f = 1; f <= 15; f++) names.Add("f" + f);
            return names;
        }

        private static string Check(string name)
        {
            if (name == null || !Known.Contains(name))
            {
                throw new ArgumentException("Input Key named: " + name + " is unknown");
            }
            return name;
        }

        public static bool GetKey(string name) => Held.Contains(Check(name));
        public static bool GetKeyDown(string name) => Down.Contains(Check(name));

        /// <summary>Host side: holds or releases a key.</summary>
        public static void SetKey(string name, bool held)
        {
            if (held && Held.Add(Check(name))) Down.Add(name);
            if (!held) Held.Remove(Check(name));
        }

        /// <summary>Host side: releases every key.</summary>
        public static void ReleaseAll()
        {
            Held.Clear();
            Down.Clear();
        }

        internal static void EndFrame() => Down.Clear();
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();
        /// <summary>
        /// Any parameter name is stored and read here, with false for an unset one. The engine's
        /// animator only knows its controller's parameters and warns for others.
        /// </summary>
        public bool GetBool(string name) => bools.TryGetValue(name, out bool v) && v;
        public void SetBool(string name, bool value) => bools[name] = value;
    }
}

namespace UnityEngine.UI
{
    /// <summary>An image element; the namespace needs one type for the plug-in's using to resolve.</summary>
    public class Image : MonoBehaviour
    {
    }
}

namespace TMPro
{
    /// <summary>A text element: the text and the colour it is drawn in.</summary>
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
        public UnityEngine.Color color { get; set; } = UnityEngine.Color.white;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>A text input field: the text typed into it.</summary>
    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
    }
}
