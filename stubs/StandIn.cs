// Stand-in host machinery (not Unity's code): the frame loop, live objects versus prefab assets,
// message dispatch, copying and destroying objects, and the shared log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Log
    {
        public static readonly List<string> Lines = new List<string>();

        public static void Write(string level, object message)
        {
            string line = "[" + level + "] " + message;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public static class Engine
    {
        internal const float Step = 1f / 60;
        public static readonly List<GameObject> Created = new List<GameObject>();
        public static IEnumerable<GameObject> Live => live.ToArray();

        internal static string scene = "main";
        static readonly List<GameObject> live = new List<GameObject>();
        static readonly List<Component> receivers = new List<Component>(); // sorted by execution order, then creation
        static readonly List<Object> pending = new List<Object>();
        static long frames, fixedSteps;

        public static void SetScene(string name) => scene = name;
        public static void Quit() => Application.RaiseQuitting();
        public static void Run(float seconds) { for (int i = (int)Math.Round(seconds / Step); i > 0; i--) Frame(); }

        public static void Frame()
        {
            frames++;
            // Each frame advances the clock by exactly Step (1/60 s), so deltaTime never varies
            // here, unlike Unity, where it is the measured length of the previous frame.
            Time.now = frames / 60.0; Time.delta = Step;
            Graphics.BeginFrame();
            while ((fixedSteps + 1) / 60.0 <= Time.now + 1e-9)
            {
                fixedSteps++; Time.fixedNow = fixedSteps / 60.0; Time.inFixed = true;
                try { RunStarts(); Pass("FixedUpdate"); } finally { Time.inFixed = false; }
            }
            RunStarts();
            Pass("Update");
            Pass("LateUpdate");
            Camera.PreCullAll();
            GUI.BeginFrame();
            Pass("OnGUI");
            // Objects passed to Destroy are removed here, after OnGUI, while Unity removes them
            // after the current Update loop but before rendering.
            for (int round = 0; pending.Count > 0 && round < 100; round++)
            {
                var batch = pending.ToArray(); pending.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        internal static GameObject NewAsset(string name) => new GameObject(name, true);

        internal static T InstantiateAsset<T>(T original) where T : Object => Copy(original, null, true);

        // ---- live objects and messages ----

        internal static void AddLive(GameObject g)
        {
            g.asset = false; g.sceneName = scene;
            live.Add(g); Created.Add(g);
        }

        // A live subtree put under an asset becomes an asset: no messages, not found, not listed.
        internal static void MakeAsset(GameObject root)
        {
            foreach (var g in Tree(root))
            {
                g.asset = true; live.Remove(g); Created.Remove(g);
                foreach (var c in g.components) receivers.Remove(c);
            }
        }

        internal static void Register(Component c)
        {
            var t = c.GetType();
            if (!Passes.Any(m => Method(t, m) != null)) return;
            int order = Order(t), i = receivers.Count;
            while (i > 0 && Order(receivers[i - 1].GetType()) > order) i--;
            receivers.Insert(i, c);
        }

        static readonly string[] Passes = { "Start", "FixedUpdate", "Update", "LateUpdate", "OnGUI" };
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();

        static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        internal static void Send(Component c, string message)
        {
            var m = Method(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static bool Enabled(Component c) => !(c is Behaviour b) || b.enabledFlag;

        static void SendDisable(Component c) { if (c.awoken && Enabled(c) && c.go.activeInHierarchy) Send(c, "OnDisable"); }

        static bool Eligible(Component c) =>
            !c.destroyed && c.awoken && !c.go.asset && Enabled(c) && c.go.activeInHierarchy;

        // Awake once, then OnEnable if enabled; used when a live, active component appears or is activated.
        internal static void Activate(Component c)
        {
            if (!c.awoken) { c.awoken = true; Send(c, "Awake"); }
            if (!c.destroyed && Enabled(c) && c.go.activeInHierarchy) Send(c, "OnEnable");
        }

        static void RunStarts()
        {
            foreach (var c in receivers.ToArray())
                if (!c.started && Eligible(c)) { c.started = true; Send(c, "Start"); }
        }

        static void Pass(string message)
        {
            foreach (var c in receivers.ToArray())
                if (c.started && Eligible(c)) Send(c, message);
        }

        internal static IEnumerable<GameObject> Tree(GameObject g)
        {
            yield return g;
            foreach (var child in g.transform.children.ToArray())
                foreach (var d in Tree(child.go)) yield return d;
        }

        // ---- destroying ----

        internal static void DestroyLater(Object o) { if (o) pending.Add(o); }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            switch (o)
            {
                case Transform _:
                    Debug.LogError("Can't destroy a Transform; destroy its GameObject instead.");
                    return;
                case GameObject g:
                    var nodes = Tree(g).ToArray();
                    bool isLive = !g.asset;
                    if (isLive)
                    {
                        foreach (var n in nodes)
                            foreach (var c in n.components.ToArray()) SendDisable(c);
                        foreach (var n in nodes)
                            foreach (var c in n.components.ToArray())
                                if (c.awoken) Send(c, "OnDestroy");
                    }
                    g.transform.parentT?.children.Remove(g.transform);
                    foreach (var n in nodes)
                    {
                        n.destroyed = true; live.Remove(n);
                        foreach (var c in n.components) { c.destroyed = true; receivers.Remove(c); }
                    }
                    return;
                case Component comp:
                    if (!comp.go.asset)
                    {
                        SendDisable(comp);
                        if (comp.awoken) Send(comp, "OnDestroy");
                    }
                    comp.go.components.Remove(comp); comp.destroyed = true; receivers.Remove(comp);
                    return;
                default:
                    o.destroyed = true;
                    return;
            }
        }

        // ---- copying ----

        internal static T Copy<T>(T original, Transform parent, bool asAsset) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!parent) parent = null;
            if (original is GameObject g) return (T)(Object)CopyTree(g, parent, asAsset, out _);
            if (original is Component c) { CopyTree(c.go, parent, asAsset, out var map); return (T)map[c]; }
            // Any other Object, such as a ScriptableObject, is copied with MemberwiseClone, so its
            // lists, arrays and class-typed fields stay shared with the original; Unity's
            // Instantiate copies their serialised contents instead.
            var o = original.CloneObject();
            o.name = original.name + "(Clone)";
            return (T)o;
        }

        static GameObject CopyTree(GameObject src, Transform parent, bool asAsset, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var nodes = new List<GameObject>();
            var root = CopyNode(src, map, pairs, nodes);
            root.name = src.name + "(Clone)";
            foreach (var (from, to) in pairs)
            {
                if (from is Behaviour b) ((Behaviour)to).enabledFlag = b.enabledFlag;
                CopyFields(from, to, map);
            }
            var rt = root.transform;
            if (parent != null) { rt.parentT = parent; parent.children.Add(rt); }
            else { rt.localPosition = src.transform.position; rt.localRotation = src.transform.rotation; }
            if (asAsset || (parent != null && parent.go.asset)) return root;
            foreach (var n in nodes) { AddLive(n); foreach (var c in n.components) Register(c); }
            foreach (var n in nodes)
                foreach (var c in n.components.ToArray())
                    if (!c.destroyed && n.activeInHierarchy) Activate(c);
            return root;
        }

        static GameObject CopyNode(GameObject s, Dictionary<Object, Object> map, List<(Component, Component)> pairs, List<GameObject> nodes)
        {
            var d = new GameObject(s.name, true) { layer = s.layer, activeFlag = s.activeFlag };
            nodes.Add(d); map[s] = d;
            Transform st = s.transform, dt = st.GetType() == typeof(Transform) ? d.transform : (Transform)d.AddComponent(st.GetType());
            dt.localPosition = st.localPosition; dt.localRotation = st.localRotation; dt.localScale = st.localScale;
            map[st] = dt; pairs.Add((st, dt));
            foreach (var c in s.components)
            {
                if (c == st) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                d.Attach(n); map[c] = n; pairs.Add((c, n));
            }
            foreach (var child in st.children)
            {
                var dc = CopyNode(child.go, map, pairs, nodes);
                dc.transform.parentT = dt; dt.children.Add(dc.transform);
            }
            return d;
        }

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly HashSet<Type> core = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(object) };

        // Fields Unity would serialise: public or [SerializeField] (also the backing field of an
        // auto-property with a setter), not readonly or [NonSerialized], of a serialisable type;
        // declared below the stand-in's own bookkeeping classes.
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && !core.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && Serializable(f.FieldType)
                        && (f.IsPublic || f.IsDefined(typeof(SerializeField)) || AutoProperty(t, f)))
                        list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        static bool AutoProperty(Type t, FieldInfo f)
        {
            if (!f.Name.StartsWith("<") || !f.Name.EndsWith(">k__BackingField")) return false;
            var p = t.GetProperty(f.Name.Substring(1, f.Name.IndexOf('>') - 1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            return p?.SetMethod != null;
        }

        static bool Serializable(Type t)
        {
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            // Any value type is accepted here, and arrays or lists of arrays or lists pass through
            // the recursion, while Unity serialises only primitive, enum, built-in and
            // [Serializable] structs and skips nested arrays and lists.
            if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            return t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map, 0));
        }

        static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            switch (v)
            {
                // A null field of a [Serializable] class type stays null in the copy here, while
                // Unity's serialiser fills such a field with a new default instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var et = a.GetType().GetElementType();
                    if (et.IsPrimitive || et.IsEnum) return a.Clone();
                    var na = Array.CreateInstance(et, a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), map, depth), i);
                    return na;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 10) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) nl.Add(CopyValue(e, map, depth));
                return nl;
            }
            if (t.IsValueType)
            {
                // v is already a boxed copy; remap whatever references it holds.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive) f.SetValue(v, CopyValue(f.GetValue(v), map, depth + 1));
                return v;
            }
            if (!Serializable(t)) return v;
            var n = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : FormatterServices.GetUninitializedObject(t);
            foreach (var f in Fields(t)) f.SetValue(n, CopyValue(f.GetValue(v), map, depth + 1));
            return n;
        }
    }
}
