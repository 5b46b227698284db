// Stand-in for Unity (UnityEngine, UnityEngine.UI, TMPro), not Unity itself: a small scene of
// GameObjects and components that the engine loop in Engine calls as Unity does (Awake on
// AddComponent, Start before the first Update, FixedUpdate and Update each frame, OnDestroy on
// Destroy). Only the members that src/ calls, plus the loop the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> All = new List<Object>();
        internal bool destroyed, dying;
        public string name;

        public Object() { All.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        internal Object Copy()
        {
            Object copy = (Object)MemberwiseClone();
            All.Add(copy);
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // For a component, this copies only the component object, without its GameObject, and
            // runs no Awake. Unity instead clones the component's whole GameObject and returns the
            // copied component.
            return original is GameObject go ? (T)(Object)Engine.Clone(go, go.transform.position, go.transform.rotation) : (T)original.Copy();
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The original is cast to GameObject, so passing a component throws here, unlike
            // Unity, which clones that component's GameObject.
            return (T)(Object)Engine.Clone((GameObject)(Object)original, position, rotation);
        }

        /// <summary>
        /// This stub destroys at once, so the object reads as null right after the call, unlike
        /// Unity, which waits until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);
        public static void Destroy(Object obj, float t) => Engine.Later.Add((Time.time + t, obj));
        /// <summary>
        /// A component passed here is ignored, unlike Unity, which keeps that component's
        /// GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.kept = true; }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            // sortMode is ignored, and only each GameObject's own active flag is checked. In
            // Unity, InstanceID sorts the result, and objects under an inactive parent are left
            // out.
            return Engine.Scene.Where(go => go.active).SelectMany(go => go.components).OfType<T>().ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool active = true, kept, asset;
        private Transform root;
        public Transform transform => root;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            root = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            root.go = this;
            this.components.Add(root);
            Engine.Scene.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.go = this;
            c.name = name;
            components.Add(c);
            // Awake runs even on an inactive GameObject, and OnEnable never runs. Unity calls both
            // on AddComponent, and only when the GameObject is active.
            if (!asset) Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!active && !includeInactive) return new T[0];
            return components.OfType<T>().Concat(root.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        /// <summary>
        /// This only sets the flag. No OnEnable or OnDisable runs, and children keep their own
        /// flags, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool startCalled;
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal List<Transform> children = new List<Transform>();
        /// <summary>
        /// position is a plain world value, so moving or rotating a parent leaves its children
        /// where they are, unlike Unity.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            // Only the parent's position is added; its rotation and scale are ignored, unlike
            // Unity.
            if (p != null && !worldPositionStays) position = p.position + position;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    // The engine's loop, which the host drives (not a Unity API).
    internal static class Engine
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal static readonly List<(float at, Object obj)> Later = new List<(float, Object)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string message)
        {
            if (!methods.TryGetValue((c.GetType(), message), out MethodInfo method))
            {
                for (Type t = c.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(c.GetType(), message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error  : Unity] " + c.GetType().Name + "." + message + ": " + e.InnerException); }
        }

        // One frame: Start for new behaviours, then FixedUpdate and Update, then timed Destroys.
        internal static void Frame(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            List<MonoBehaviour> live = Scene.Where(g => g.active).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.startCalled))
            {
                // A behaviour that is disabled in its first frame is marked as started without
                // running Start, so it never gets Start. Unity calls Start when the behaviour is
                // first enabled.
                b.startCalled = true;
                if (b && b.enabled) Call(b, "Start");
            }
            // FixedUpdate runs exactly once per frame whatever dt is, and LateUpdate never runs,
            // unlike Unity's fixed timestep.
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour b in live)
                    if (b && b.enabled && b.go.active) Call(b, message);
            foreach ((float at, Object obj) in Later.Where(l => l.at <= Time.time).ToList())
            {
                Later.Remove((at, obj));
                Destroy(obj);
            }
        }

        // A level change destroys every object that is not kept across levels.
        internal static void Unload()
        {
            foreach (GameObject go in Scene.Where(g => !g.kept && g.transform.parent == null).ToList()) Destroy(go);
        }

        internal static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name) { asset = true };
            Scene.Remove(go);
            return go;
        }

        // OnDestroy runs on every part of a GameObject and its children before any of them reads as null.
        internal static void Destroy(Object obj)
        {
            if (obj is Transform t) obj = t.go;
            if (obj == null || obj.dying) return;
            obj.dying = true;
            List<Object> parts = new List<Object> { obj };
            if (obj is GameObject go)
            {
                go.transform.parent?.children.Remove(go.transform);
                List<GameObject> tree = go.GetComponentsInChildren<Transform>(true).Select(x => x.go).ToList();
                parts = tree.SelectMany(g => g.components).Cast<Object>().Concat(tree).ToList();
                foreach (GameObject g in tree) Scene.Remove(g);
            }
            foreach (Component c in parts.OfType<Component>())
                if (!c.go.asset && !(c is Transform)) Call(c, "OnDestroy");
            if (obj is Component part) part.go.components.Remove(part);
            foreach (Object o in parts)
            {
                o.destroyed = true;
                Object.All.Remove(o);
            }
        }

        // Instantiate: the object, its components and children are copied, and references
        // inside the copy point at the copy, as in Unity.
        internal static GameObject Clone(GameObject original, Vector3 position, Quaternion rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            void Collect(GameObject g)
            {
                map[g] = g.Copy();
                foreach (Component c in g.components) map[c] = c.Copy();
                foreach (Transform child in g.transform.children) Collect(child.gameObject);
            }
            Collect(original);
            foreach (Object copy in map.Values) Remap(copy, map);

            GameObject clone = (GameObject)map[original];
            clone.transform.parent = null;
            foreach (GameObject g in map.Values.OfType<GameObject>())
            {
                g.asset = false;
                Scene.Add(g);
                // Children are moved by their offset but not turned by the new rotation, unlike
                // Unity, which rotates the whole hierarchy.
                g.transform.position = position + (g.transform.position - original.transform.position);
                foreach (MonoBehaviour b in g.components.OfType<MonoBehaviour>()) b.startCalled = false;
            }
            clone.transform.rotation = rotation;
            foreach (GameObject g in map.Values.OfType<GameObject>())
                foreach (Component c in g.components.ToList()) Call(c, "Awake");
            return clone;
        }

        private static void Remap(Object copy, Dictionary<Object, Object> map)
        {
            object Map(object v) => v is Object o && map.TryGetValue(o, out Object n) ? n : v;
            for (Type t = copy.GetType(); t != null; t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(copy);
                    if (value is Array array)
                    {
                        Array fresh = (Array)array.Clone();
                        for (int i = 0; i < fresh.Length; i++) fresh.SetValue(Map(fresh.GetValue(i)), i);
                        f.SetValue(copy, fresh);
                    }
                    else if (value is IList list && value.GetType().IsGenericType)
                    {
                        IList fresh = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) fresh.Add(Map(item));
                        f.SetValue(copy, fresh);
                    }
                    else f.SetValue(copy, Map(value));
                }
            }
        }

        // What a player reads: rich-text tags left out, one line.
        internal static string Plain(string text)
        {
            return System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "").Replace("\n", " | ");
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        private static readonly System.Random rng = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble never reaches 1, so maxInclusive is never returned, unlike Unity, whose float
        /// Range includes it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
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
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        private static Quaternion Axis(float degrees, float ax, float ay, float az)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(half));
        }

        // Z, then X, then Y, as Unity applies Euler angles.
        public static Quaternion Euler(float x, float y, float z) => Axis(y, 0f, 1f, 0f) * Axis(x, 1f, 0f, 0f) * Axis(z, 0f, 0f, 1f);

        public static Quaternion LookRotation(Vector3 forward)
        {
            float yaw = (float)(Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI);
            float flat = (float)Math.Sqrt(forward.x * forward.x + forward.z * forward.z);
            float pitch = (float)(-Math.Atan2(forward.y, flat) * 180.0 / Math.PI);
            return Euler(pitch, yaw, 0f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Quaternion r = q * new Quaternion(v.x, v.y, v.z, 0f) * new Quaternion(-q.x, -q.y, -q.z, q.w);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
    }

    public class Shader : Object
    {
        /// <summary>
        /// This always returns a shader, even for an unknown name, unlike Unity, which returns
        /// null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Shader shader;
        public Color color;
        public Material(Shader shader) { this.shader = shader; }
        /// <summary>
        /// This is true for every property name, but only when the shader is named Standard; Unity
        /// checks the shader for that property. The setters below change nothing.
        /// </summary>
        public bool HasProperty(string name) => shader != null && shader.name == "Standard";
        public void SetFloat(string name, float value) { }
        public void SetColor(string name, Color value) { }
        public void EnableKeyword(string keyword) { }
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range, intensity;
        public LightShadows shadows;
    }

    public class ParticleSystem : Component
    {
        public void Play() => Console.WriteLine("[Effect] " + name);
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object o) ? o as T : null;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All.OfType<T>().Where(o => o).ToArray();
    }

    public class ScriptableObject : Object { }

    public class Collider : Component
    {
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
    }

    public enum PhysicsMaterialCombine { Average, Minimum, Multiply, Maximum }

    public class PhysicsMaterial : Object
    {
        public float bounciness, dynamicFriction, staticFriction;
        public PhysicsMaterialCombine bounceCombine, frictionCombine;
        public PhysicsMaterial(string name) { this.name = name; }
    }

    public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public float mass = 1f;
        /// <summary>
        /// ForceMode is ignored: every call adds force divided by mass to linearVelocity at once,
        /// like Impulse. Nothing moves the object by that velocity, unlike Unity.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => linearVelocity = linearVelocity + force * (1f / mass);
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_FontAsset : ScriptableObject { }

    public enum TextAlignmentOptions { TopLeft, Top, Center }

    // An on-screen text: each change is printed, as the player would see it.
    public class TextMeshProUGUI : MonoBehaviour
    {
        private string shown;
        public TMP_FontAsset font;
        public float fontSize, outlineWidth;
        public TextAlignmentOptions alignment;
        public Color color, outlineColor;
        public bool raycastTarget;
        public RectTransform rectTransform => transform as RectTransform;

        public string text
        {
            get => shown;
            set
            {
                if (value != shown) Console.WriteLine("[Screen] " + Engine.Plain(value));
                shown = value;
            }
        }
    }
}
