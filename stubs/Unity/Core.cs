// Stand-in for UnityEngine's core object model (not Unity's code): Object, GameObject, Component,
// Behaviour, MonoBehaviour, ScriptableObject, Transform, Time, Debug, Application and the scene.
// The frame loop, messages, copying and destroying live in StandIn.Engine (StandIn.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        protected internal virtual Object CloneObject() => (Object)MemberwiseClone();

        static bool IsNull(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object x, Object y) => IsNull(x) || IsNull(y) ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        /// <summary>
        /// Equals compares references only, so a destroyed object's Equals(null) is false here,
        /// while Unity's Equals treats a destroyed object as equal to null, as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static T Instantiate<T>(T original) where T : Object => Engine.Copy(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Copy(original, parent, false);
        public static void Destroy(Object obj) => Engine.DestroyLater(obj);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            // Only components on active live objects are collected, so asking for GameObject finds
            // nothing here, unlike Unity, which returns the active GameObjects.
            foreach (var g in Engine.Live)
                if (g.activeInHierarchy)
                    foreach (var c in g.components) if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool asset, activeFlag = true;
        internal string sceneName;

        public GameObject(string name) : this(name, false) { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var t in components) AddComponent(t);
        }

        internal GameObject(string name, bool asAsset)
        {
            this.name = name; asset = true;
            transform = new Transform();
            Attach(transform);
            if (!asAsset) Engine.AddLive(this);
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public Scene scene => new Scene(sceneName);
        /// <summary>
        /// activeSelf and activeInHierarchy are internal here, while Unity exposes both as public
        /// read-only properties.
        /// </summary>
        internal bool activeSelf => activeFlag;
        internal bool activeInHierarchy => activeFlag && (transform.parentT is null || transform.parentT.go.activeInHierarchy);

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (!asset)
            {
                Engine.Register(c);
                if (activeInHierarchy) Engine.Activate(c);
            }
            return c;
        }

        // A RectTransform (or other Transform subclass) takes the plain Transform's place.
        Transform ReplaceTransform(Type type)
        {
            var old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.go = this;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            t.parentT = old.parentT;
            if (t.parentT != null) t.parentT.children[t.parentT.children.IndexOf(old)] = t;
            t.children.AddRange(old.children);
            foreach (var child in t.children) child.parentT = t;
            components[components.IndexOf(old)] = t;
            transform = t; old.destroyed = true;
            return t;
        }

        public void SetActive(bool value)
        {
            if (activeFlag == value) return;
            var nodes = Engine.Tree(this).ToArray();
            var was = nodes.Select(n => n.activeInHierarchy).ToArray();
            activeFlag = value;
            if (asset || destroyed) return;
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i].activeInHierarchy == was[i]) continue;
                foreach (var c in nodes[i].components.ToArray())
                    if (value) Engine.Activate(c);
                    else if (c.awoken && Engine.Enabled(c)) Engine.Send(c, "OnDisable");
            }
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren<T>(includeInactive).ToArray();

        // Depth first in hierarchy order, this object first.
        internal IEnumerable<T> InChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            foreach (var c in components.ToArray()) if (c is T t) yield return t;
            foreach (var child in transform.children.ToArray())
                foreach (var t in child.go.InChildren<T>(includeInactive)) yield return t;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, started;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => go.InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parentT)
                if (t.go.activeInHierarchy && t.go.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        public bool enabled
        {
            get => enabledFlag;
            set
            {
                if (enabledFlag == value) return;
                enabledFlag = value;
                if (go != null && !go.asset && awoken && !destroyed && go.activeInHierarchy)
                    Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed here, while Unity's CreateInstance also calls the
        /// ScriptableObject's Awake and OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;

        internal Transform() { }

        /// <summary>
        /// parent has no setter here, unlike Unity's Transform.parent, so reparenting goes only
        /// through SetParent.
        /// </summary>
        public Transform parent => parentT;
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }

        public Vector3 position
        {
            get => parentT is null ? lp : parentT.TransformPoint(lp);
            set => lp = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? lr : parentT.rotation * lr;
            set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => parentT is null ? ls : Vector3.Scale(parentT.lossyScale, ls);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            var p = lp + lr * Vector3.Scale(ls, position);
            return parentT is null ? p : parentT.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var p = parentT is null ? position : parentT.InverseTransformPoint(position);
            return Vector3.Unscale(Quaternion.Inverse(lr) * (p - lp), ls);
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            var v = lr * Vector3.Scale(ls, vector);
            return parentT is null ? v : parentT.TransformVector(v);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            var v = parentT is null ? vector : parentT.InverseTransformVector(vector);
            return Vector3.Unscale(Quaternion.Inverse(lr) * v, ls);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!parent) parent = null;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                ls = parent is null ? ws : Vector3.Unscale(ws, parent.lossyScale);
            }
            if (parent != null && parent.go.asset && !go.asset) Engine.MakeAsset(go);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Time
    {
        internal static double now, fixedNow;
        internal static float delta;
        internal static bool inFixed;

        /// <summary>
        /// Fixed at 1/60 s and read-only here, while in Unity fixedDeltaTime defaults to 0.02 s and
        /// can be set.
        /// </summary>
        public static float fixedDeltaTime => Engine.Step;
        public static float fixedTime => (float)fixedNow;
        public static float time => inFixed ? (float)fixedNow : (float)now;
        public static float deltaTime => inFixed ? fixedDeltaTime : delta;
        public static float unscaledTime => (float)now;
        public static float unscaledDeltaTime => delta;
    }

    public static class Debug
    {
        public static void Log(object message) => StandIn.Log.Write("Info", message);
        public static void LogWarning(object message) => StandIn.Log.Write("Warning", message);
        public static void LogError(object message) => StandIn.Log.Write("Error", message);
        public static void LogException(Exception exception) => StandIn.Log.Write("Error", exception);
    }

    public static class Application
    {
        public static event Action quitting;
        // The host sets these: a window in the background is not focused; a run started with -batchmode is in batch mode.
        public static bool isBatchMode { get; internal set; }
        public static bool isFocused { get; internal set; } = true;
        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
    }
}
