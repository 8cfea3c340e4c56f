// Stand-in for Unity's UnityEngine: only the members that the plug-in and the host call.
// Objects live in one scene: adding a MonoBehaviour to an active GameObject runs its Awake,
// SendMessage("Update") is how the host runs a frame, and Destroy runs OnDestroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;

        public void Normalize()
        {
            float length = MathF.Sqrt(sqrMagnitude);
            this = length > 1e-5f ? this * (1f / length) : zero;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    // The stand-in turns only about the up axis: yaw in radians, 0 facing +z.
    public struct Quaternion
    {
        internal float yaw;

        public static Quaternion identity => default;
        public static Quaternion LookRotation(Vector3 forward) => new Quaternion { yaw = MathF.Atan2(forward.x, forward.z) };
    }

    /// <summary>
    /// A plain class with fields and no parent here; in Unity, Transform is a Component with
    /// position and rotation as properties.
    /// </summary>
    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 forward => new Vector3(MathF.Sin(rotation.yaw), 0f, MathF.Cos(rotation.yaw));
    }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        private bool _destroyed;

        public string name { get; set; }

        public static implicit operator bool(Object obj) => !ReferenceEquals(obj, null) && !obj._destroyed;

        // Live scene objects only: prefabs (inactive) and destroyed objects are not found.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => GameObject.Scene.SelectMany(go => go.Components.Prepend<Object>(go)).OfType<T>().ToArray();

        /// <summary>
        /// Destruction is immediate here, with OnDestroy only for a GameObject still in the scene;
        /// Unity defers it until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            if (obj is GameObject go && GameObject.Scene.Remove(go))
                go.SendMessage("OnDestroy");
        }
    }

    public class Sprite : Object { }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private readonly bool _active;

        public GameObject(string name, bool active = true)
        {
            this.name = name;
            _active = active;
            if (active)
                Scene.Add(this);
        }

        public Transform transform { get; } = new Transform();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            // Unity would also call OnEnable and later Start; only Awake runs here.
            if (_active)
                component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public void SendMessage(string methodName)
        {
            foreach (var component in Components.ToArray())
                component.Call(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal void Call(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Component { }

    /// <summary>
    /// Unity's unscaledTime is read-only; here the host sets it.
    /// </summary>
    public static class Time
    {
        // The game clock; the host advances it each frame.
        public static float unscaledTime { get; set; }
    }

    public static class Input
    {
        /// <summary>
        /// Settable here, unlike Unity's read-only Input.mousePosition.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
    }
}
