/*
 * Stand-in for the Unity engine (UnityEngine): objects, components and their messages, transforms
 * with rectangle geometry (no rotation), coroutines, the math types the plugin uses, JsonUtility,
 * Application and Time. Frame.Step is the host's frame: Update, LateUpdate, one step of each
 * coroutine, then the dirty graphics are rebuilt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }
        internal bool destroyed;

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, null) || ReferenceEquals(b, null) ? !Alive(a) && !Alive(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object target)
        {
            if (!Alive(target)) return;
            // Unity defers Destroy until the end of the current frame, so the object still answers
            // for the rest of that frame; this stub removes components, sends OnDisable and
            // OnDestroy, and makes the object compare equal to null at once.
            if (target is GameObject go) go.DestroyTree();
            else if (target is Component component) component.gameObject.Remove(component);
        }

        /// <summary>Calls a message method (Awake, OnEnable, ...) declared on the type or a base type.</summary>
        internal static void Send(object target, string message)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(target, null); return; }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        bool active = true;

        public Transform transform { get; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            All.Add(this);
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            foreach (Type type in types)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Refresh();
        }

        /// <summary>Sends OnEnable or OnDisable to every behaviour below whose state changed.</summary>
        internal void Refresh()
        {
            foreach (Behaviour behaviour in components.OfType<Behaviour>().ToList()) behaviour.Refresh();
            foreach (Transform child in transform) child.gameObject.Refresh();
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            Send(component, "Awake");
            (component as Behaviour)?.Refresh();
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal void Remove(Component component)
        {
            if (component is Behaviour behaviour) { behaviour.enabled = false; }
            Send(component, "OnDestroy");
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform) child.gameObject.DestroyTree();
            foreach (Component component in components.Where(c => !(c is Transform)).ToList()) Remove(component);
            transform.SetParent(null);
            destroyed = transform.destroyed = true;
            All.Remove(this);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
                if (at.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Collect(Transform at)
            {
                if (!includeInactive && !at.gameObject.activeInHierarchy) return;
                found.AddRange(at.gameObject.GetComponents<T>());
                foreach (Transform child in at) Collect(child);
            }
            Collect(transform);
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        internal static readonly List<Behaviour> All = new List<Behaviour>();
        bool enabledSelf = true, live;

        public bool enabled { get => enabledSelf; set { enabledSelf = value; Refresh(); } }
        public bool isActiveAndEnabled => live;

        internal void Refresh()
        {
            bool now = enabledSelf && !destroyed && gameObject.activeInHierarchy;
            if (now == live) return;
            live = now;
            if (now) { All.Add(this); Send(this, "OnEnable"); }
            else { All.Remove(this); Send(this, "OnDisable"); }
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();

        /// <summary>Runs the routine to its first yield at once, then one step each frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            // Yielded values are ignored in this stub, so null, a wait object or a nested routine
            // each cost exactly one frame; Unity honours the yield instruction, for example
            // waiting out WaitForSeconds or running a nested routine to its end first.
            if (routine.MoveNext()) Running.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>Host: the engine's player loop.</summary>
    public static class Frame
    {
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                // Unity calls Update and LateUpdate only on MonoBehaviours and resumes coroutines
                // between Update and LateUpdate; this stub calls them on any enabled Behaviour and
                // resumes coroutines only after LateUpdate.
                foreach (Behaviour b in Behaviour.All.ToList()) if (b.isActiveAndEnabled) Object.Send(b, "Update");
                foreach (Behaviour b in Behaviour.All.ToList()) if (b.isActiveAndEnabled) Object.Send(b, "LateUpdate");
                foreach (Coroutine c in MonoBehaviour.Running.ToList())
                    if (!c.owner || !c.owner.isActiveAndEnabled || !c.routine.MoveNext()) MonoBehaviour.Running.Remove(c);
                foreach (Graphic g in Behaviour.All.OfType<Graphic>().ToList()) g.Rebuild();
            }
        }

        /// <summary>Host: destroys every object, as loading a new scene does.</summary>
        public static void Clear()
        {
            foreach (GameObject go in GameObject.All.ToList()) Object.Destroy(go);
            MonoBehaviour.Running.Clear();
        }
    }

    public class Transform : Component, IEnumerable
    {
        readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            // worldPositionStays is ignored here, so localPosition and localScale are kept as they
            // are; Unity, by default, changes them so that the world position and scale do not
            // move.
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
            gameObject.Refresh();
        }

        /// <summary>
        /// A root transform always reports 0 here; Unity returns its index among the scene's root
        /// objects.
        /// </summary>
        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(Math.Min(index, parent.children.Count), this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
                if ((at = at.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return at;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + Vector3.Scale(localScale, point);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parent == null ? point : parent.InverseTransformPoint(point);
            return Vector3.Divide(inParent - localPosition, localScale);
        }
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = Vector3.Scale(localScale, vector);
            return parent == null ? inParent : parent.TransformVector(inParent);
        }
        public Vector3 InverseTransformVector(Vector3 vector) =>
            Vector3.Divide(parent == null ? vector : parent.InverseTransformVector(vector), localScale);
    }

    /// <summary>
    /// A rectangle of sizeDelta around its pivot, placed at anchoredPosition from the parent's
    /// origin; anchors are kept but not used.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100, 100);
        public Vector2 anchoredPosition { get => localPosition; set => localPosition = new Vector3(value.x, value.y, localPosition.z); }
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100;

        /// <summary>Host: a sprite of the given pixel size and nine-slice border.</summary>
        public static Sprite Create(string name, Rect rect, Vector4 border = default) =>
            new Sprite { name = name, rect = rect, border = border };
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform at = transform.parent; at != null; at = at.parent)
                    if (at.GetComponent<Canvas>() is Canvas outer) root = outer;
                return root;
            }
        }
    }

    public sealed class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 up => new Vector2(0, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object other) => other is Vector2 v && this == v;
        public override int GetHashCode() => (x, y).GetHashCode();
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => default;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public Vector3 min => center - size * 0.5f;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(params int[] values) => values.Min();
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        /// <summary>
        /// This tolerance is looser than Unity's, which allows a relative error of about 1e-6 and
        /// an absolute floor of a few float epsilons; here values below 1 may differ by up to 1e-5
        /// and still count as equal.
        /// </summary>
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < 1e-5f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Random
    {
        static readonly System.Random source = new System.Random();
        /// <summary>An int from min (inclusive) to max (exclusive).</summary>
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
    }

    public static class Application
    {
        /// <summary>The game's version; the host sets it.</summary>
        public static string version { get; set; } = "";
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
    }

    /// <summary>
    /// Public fields of [Serializable] classes, arrays, enums as numbers; properties and
    /// [NonSerialized] fields are left out. Handed on to System.Text.Json.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            IncludeFields = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        if (info.Kind != JsonTypeInfoKind.Object) return;
                        foreach (JsonPropertyInfo property in info.Properties.ToList())
                            if (!(property.AttributeProvider is FieldInfo field) || field.IsNotSerialized)
                                info.Properties.Remove(property);
                    }
                }
            }
        };
        public static string ToJson(object value) => value == null ? "" : JsonSerializer.Serialize(value, value.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}
