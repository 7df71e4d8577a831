// Stand-in for the Unity engine's object model and frame loop (UnityEngine): objects with
// Unity's null rules, game objects and components, the transform hierarchy, Time, and the
// engine's own loop (Awake on AddComponent, Start once, FixedUpdate/Update, animator update,
// LateUpdate), which the host program drives through EngineLoop.Step.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        // Unity's rule: a destroyed object compares equal to null and reads false.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        /// <summary>
        /// Destruction takes effect at once here, while Unity defers it until after the current
        /// frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.DestroyAll();
            else if (o is Component c) { c.OnDestroyed(); c.gameObject.components.Remove(c); }
            else if (o is not null) o.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Only Awake runs here, while Unity also calls OnEnable right after it.
            if (c is Behaviour b) b.Attached();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components)
                if (c is T t && !c.destroyed) return t;
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, list);
            return list.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> into)
        {
            foreach (var c in t.gameObject.components)
                if (c is T v && !c.destroyed) into.Add(v);
            foreach (var child in t.children) Collect(child, into);
        }

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal void DestroyAll()
        {
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyAll();
            foreach (var c in components.ToArray()) c.OnDestroyed();
            transform.SetParent(null, false);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal virtual void OnDestroyed() { destroyed = true; }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing this calls neither OnEnable nor OnDisable here, unlike Unity, which calls them.
        /// </summary>
        public bool enabled { get; set; } = true;
        internal virtual void Attached() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void Attached()
        {
            EngineLoop.behaviours.Add(this);
            EngineLoop.Call(this, "Awake");
        }

        internal override void OnDestroyed()
        {
            if (destroyed) return;
            EngineLoop.Call(this, "OnDestroy");
            base.OnDestroyed();
        }
    }

    public enum Space { World, Self }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        // Rotate turns in local space, as Unity's default does.
        public void Rotate(Vector3 eulers) => localRotation = localRotation * Quaternion.Euler(eulers);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        public void Translate(Vector3 translation) => Translate(translation, Space.Self);
        public void Translate(Vector3 translation, Space relativeTo)
            => position += relativeTo == Space.World ? translation : rotation * translation;

        /// <summary>
        /// Scale is not modelled, so these conversions skip the scaling Unity applies.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + rotation * p;
        public Vector3 InverseTransformPoint(Vector3 p) => Quaternion.Inverse(rotation) * (p - position);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.children.Find(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentTransform)
                if (t == p) return true;
            return false;
        }
    }

    public static class Time
    {
        // Starts above 0: the game treats 0 as "never".
        public static float time { get; internal set; } = 1f;
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
    }

    /// <summary>The engine's frame loop, driven by the host program at a fixed step.</summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static void Step(float dt)
        {
            Time.deltaTime = dt;
            // Time moves only by the host's step, never by real elapsed time as in Unity.
            Time.time += dt;
            Time.frameCount++;
            behaviours.RemoveAll(b => b.destroyed);
            var now = behaviours.ToArray();
            foreach (var b in now)
                if (Live(b) && !b.started) { b.started = true; Call(b, "Start"); }
            // There is exactly one FixedUpdate per frame, with the frame's own dt; Unity runs as
            // many fixed steps as have come due, possibly none.
            foreach (var b in now) if (Live(b)) Call(b, "FixedUpdate");
            foreach (var b in now) if (Live(b)) Call(b, "Update");
            foreach (var a in Animator.all.ToArray())
                if (a && a.enabled) a.Update(dt);
            foreach (var b in now) if (Live(b)) Call(b, "LateUpdate");
        }

        /// <summary>Runs frames of dt until the given time has passed.</summary>
        public static void Run(float seconds, float dt)
        {
            for (float t = 0f; t < seconds - dt * 0.5f; t += dt) Step(dt);
        }

        private static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled;

        internal static void Call(Component target, string method)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, method), out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null) return;
            // Only parameterless methods are found; a Start written as a coroutine would be
            // invoked but its enumerator never run, unlike in Unity.
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(type.Name + "." + method + ": " + e.InnerException); }
        }
    }
}
