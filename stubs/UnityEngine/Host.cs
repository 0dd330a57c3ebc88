// Stand-in for the Unity engine's player loop and scene, driven by the host (the example or a test):
// RunFrame plays one frame, MakePrefab turns a GameObject into an asset, Reset empties the scene.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// The host sets both clocks through RunFrame and Reset, whereas in Unity scripts can only
        /// read Time.time and Time.deltaTime, which the engine takes from its own clock.
        /// </summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Host
    {
        struct Pending
        {
            public Object Target;
            public MonoBehaviour Caller;
            public string Method;
            public float Due;
        }

        static readonly List<GameObject> s_objects = new List<GameObject>();
        static readonly List<Pending> s_destroys = new List<Pending>();
        static readonly List<Pending> s_invokes = new List<Pending>();
        static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();

        // Marks a GameObject and its children as a prefab asset. Call it before adding components,
        // since a prefab never wakes.
        public static GameObject MakePrefab(GameObject go)
        {
            go.m_prefab = true;
            return go;
        }

        // One frame of dt seconds, in the engine's order.
        public static void RunFrame(float dt)
        {
            Time.deltaTime = dt;
            // Any dt is taken whole, so RunFrame(2f) is one 2 s frame, unlike Unity, which caps
            // deltaTime at Time.maximumDeltaTime.
            Time.time += dt;

            // Scripts made during this frame wait for the next one.
            var scripts = new List<MonoBehaviour>();
            foreach (GameObject go in LiveObjects())
                foreach (Component c in go.Components)
                    if (c is MonoBehaviour && c.m_awoken) scripts.Add((MonoBehaviour)c);

            foreach (MonoBehaviour b in scripts)
                if (Runs(b) && !b.m_started) { b.m_started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in scripts)
                if (Runs(b) && b.m_started) Call(b, "Update");

            foreach (Pending p in TakeDue(s_invokes))
                if (p.Caller != null) Call(p.Caller, p.Method);

            foreach (MonoBehaviour b in scripts)
                if (Runs(b) && b.m_started) Call(b, "LateUpdate");

            // Destroying can schedule more destroys (BeamVisual takes its projectile with it).
            for (List<Pending> due = TakeDue(s_destroys); due.Count > 0; due = TakeDue(s_destroys))
                foreach (Pending p in due) DestroyNow(p.Target);
        }

        // Empties the scene and resets the clock, so each test starts alone.
        public static void Reset()
        {
            foreach (GameObject go in s_objects)
            {
                foreach (Component c in go.Components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
            s_objects.Clear();
            s_destroys.Clear();
            s_invokes.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        static bool Runs(MonoBehaviour b)
        {
            return !b.IsDestroyed && b.enabled && b.gameObject.activeInHierarchy;
        }

        static List<Pending> TakeDue(List<Pending> list)
        {
            var due = new List<Pending>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Due > Time.time) continue;
                due.Add(list[i]);
                list.RemoveAt(i--);
            }
            return due;
        }

        internal static void Register(GameObject go) { s_objects.Add(go); }

        internal static List<GameObject> LiveObjects()
        {
            var live = new List<GameObject>();
            foreach (GameObject go in s_objects) if (go.IsLive) live.Add(go);
            return live;
        }

        internal static void ScheduleDestroy(Object obj, float due)
        {
            s_destroys.Add(new Pending { Target = obj, Due = due });
        }

        internal static void ScheduleInvoke(MonoBehaviour caller, string method, float due)
        {
            s_invokes.Add(new Pending { Caller = caller, Method = method, Due = due });
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            GameObject go = obj as GameObject;
            Component comp = obj as Component;
            if (go != null)
            {
                var tree = go.GetComponentsInChildren<Transform>(true);
                bool[] active = new bool[tree.Length];
                for (int i = 0; i < tree.Length; i++) active[i] = tree[i].gameObject.activeInHierarchy;
                for (int i = 0; i < tree.Length; i++)
                    foreach (Component c in tree[i].gameObject.Components.ToArray()) Retire(c, active[i]);
                if (go.transform.parent != null) go.transform.SetParent(null, true);
                foreach (Transform t in tree)
                {
                    t.gameObject.MarkDestroyed();
                    s_objects.Remove(t.gameObject);
                }
            }
            else if (comp != null)
            {
                // The engine never removes a Transform on its own.
                if (comp is Transform) return;
                Retire(comp, comp.gameObject.activeInHierarchy);
                comp.gameObject.Components.Remove(comp);
            }
            else obj.MarkDestroyed();
        }

        static void Retire(Component c, bool active)
        {
            if (c.IsDestroyed) return;
            var b = c as MonoBehaviour;
            if (b != null && b.m_awoken)
            {
                if (b.enabled && active) Call(b, "OnDisable");
                Call(b, "OnDestroy");
            }
            c.MarkDestroyed();
        }

        // Engine messages are found by name, whatever their visibility, as the engine does.
        internal static void Call(Component c, string method)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = FindMethod(c.GetType(), method, false, null);
            if (m == null) return;
            // An exception from a script message leaves RunFrame here and stops the rest of the
            // frame, unlike Unity, which logs it and goes on to the other scripts.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        // A method of that name with no parameter, or (withArg) with one that takes arg.
        internal static MethodInfo FindMethod(Type type, string name, bool withArg, object arg)
        {
            string key = type.FullName + ":" + name + ":" + withArg + ":" + (arg == null ? "" : arg.GetType().FullName);
            MethodInfo found;
            if (s_methods.TryGetValue(key, out found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && found == null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name != name) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    bool fits = withArg && ps.Length == 1 && (arg == null || ps[0].ParameterType.IsInstanceOfType(arg));
                    if (fits || (ps.Length == 0 && found == null)) found = m;
                    if (fits) break;
                }
            }
            s_methods[key] = found;
            return found;
        }
    }
}
