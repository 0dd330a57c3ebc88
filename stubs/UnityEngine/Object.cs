// Stand-in for the Unity engine's object model (Object, Component, Behaviour, MonoBehaviour, GameObject):
// just enough of the engine's rules for the mod's components to live, be cloned and die as they do in the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        string m_name = "";
        bool m_destroyed;

        public virtual string name { get { return m_name; } set { m_name = value; } }

        internal bool IsDestroyed { get { return m_destroyed; } }
        internal void MarkDestroyed() { m_destroyed = true; }

        // A destroyed Object compares equal to null, as in the engine; src relies on it.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.m_destroyed;
            bool bNull = ReferenceEquals(b, null) || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object && this == (Object)o; }
        public override int GetHashCode() { return base.GetHashCode(); }

        // Takes effect at the end of the frame (or after t seconds), like the engine's.
        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (obj != null) Host.ScheduleDestroy(obj, Time.time + Mathf.Max(t, 0f));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj != null) Host.DestroyNow(obj);
        }

        // Clones a GameObject, or a component's whole GameObject, and hands back the matching copy.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject;
            Component comp = original as Component;
            if (comp != null) source = comp.gameObject;
            if (source == null) throw new ArgumentException("Instantiate takes a GameObject or a component");

            var map = new Dictionary<Object, Object>();
            GameObject copy = GameObject.CloneHierarchy(source, map);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.WakeTree();
            return (T)map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Host.LiveObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T) found.Add(go as T);
                foreach (Component c in go.Components) if (c is T) found.Add(c as T);
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken;

        public GameObject gameObject { get { return m_gameObject; } }
        public Transform transform { get { return m_gameObject.transform; } }
        public override string name { get { return m_gameObject.name; } set { m_gameObject.name = value; } }

        public T GetComponent<T>() { return m_gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return m_gameObject.GetComponentInParent<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            m_gameObject.SendMessage(methodName, value, options);
        }

        // For engine components: AddComponent calls it once the component is on its object.
        internal virtual void OnAdded() { }

        // For engine components: Instantiate made this by MemberwiseClone; copy what must not be shared.
        internal virtual void OnCloned(Component original) { }

        internal Component ShallowCopy() { return (Component)MemberwiseClone(); }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                // Only OnDisable is sent. Switching a behaviour back on calls no OnEnable here,
                // where Unity would.
                if (!value && m_awoken && gameObject.activeInHierarchy) Host.Call(this, "OnDisable");
            }
        }

        internal void SetEnabledQuietly(bool value) { m_enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_started;

        // Calls the named method (any visibility) once the time has passed, during a frame.
        public void Invoke(string methodName, float time)
        {
            Host.ScheduleInvoke(this, methodName, Time.time + time);
        }
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> m_components = new List<Component>();
        readonly Transform m_transform;
        bool m_activeSelf = true;
        internal bool m_prefab;

        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_transform.m_awoken = true;
            m_components.Add(m_transform);
            Host.Register(this);
        }

        public Transform transform { get { return m_transform; } }
        internal List<Component> Components { get { return m_components; } }
        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get { return m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy); }
        }

        // A prefab is an asset: it and its children never wake, update or get found.
        internal bool IsPrefab
        {
            get { return m_prefab || (m_transform.parent != null && m_transform.parent.gameObject.IsPrefab); }
        }

        internal bool IsLive { get { return !IsDestroyed && !IsPrefab; } }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            if (!value && was)
                foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(false))
                    if (b.enabled && b.m_awoken) Host.Call(b, "OnDisable");
            m_activeSelf = value;
            // Reactivation wakes only components never woken before; Unity would also send
            // OnEnable to enabled behaviours that were already awake.
            if (value && !was) WakeTree();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (Component)Activator.CreateInstance(typeof(T), true);
            c.m_gameObject = this;
            m_components.Add(c);
            c.OnAdded();
            if (IsLive && activeInHierarchy) Wake(c);
            return (T)(object)c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T) return (T)(object)c;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_components) if (c is T) found.Add((T)(object)c);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_components) if (c is T) found.Add((T)(object)c);
            foreach (Transform child in go.m_transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        // Calls the named method on this object's MonoBehaviours, with the argument when it takes one.
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            foreach (Component c in m_components.ToArray())
            {
                if (!(c is MonoBehaviour) || c.IsDestroyed) continue;
                MethodInfo m = Host.FindMethod(c.GetType(), methodName, true, value);
                if (m == null) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0) m.Invoke(c, null);
                else m.Invoke(c, new[] { value });
                received = true;
            }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver on " + name);
        }

        internal void WakeTree()
        {
            if (!IsLive || !activeInHierarchy) return;
            foreach (Component c in m_components.ToArray()) if (!c.m_awoken) Wake(c);
            foreach (Transform child in m_transform.Children.ToArray()) child.gameObject.WakeTree();
        }

        static void Wake(Component c)
        {
            c.m_awoken = true;
            // Only Awake is called. Unity follows it with OnEnable for an enabled behaviour, both
            // on AddComponent and on Instantiate.
            if (c is MonoBehaviour) Host.Call(c, "Awake");
        }

        // Copies the hierarchy without waking it; map takes each original to its copy.
        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject copy = CopyObjects(source, null, map);
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
            {
                var original = pair.Key as Component;
                if (original == null || original is Transform) continue;
                CopyFields(original, (Component)pair.Value, map);
            }
            return copy;
        }

        static GameObject CopyObjects(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(parent == null ? source.name + "(Clone)" : source.name);
            copy.m_activeSelf = source.m_activeSelf;
            map[source] = copy;
            map[source.m_transform] = copy.m_transform;
            if (parent != null) copy.m_transform.SetParent(parent, false);
            copy.m_transform.localPosition = source.m_transform.localPosition;
            copy.m_transform.localRotation = source.m_transform.localRotation;
            copy.m_transform.localScale = source.m_transform.localScale;

            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.IsDestroyed) continue;
                // A script starts as a new instance leaves it; an engine component copies its settings.
                Component cc = c is MonoBehaviour ? (Component)Activator.CreateInstance(c.GetType(), true) : c.ShallowCopy();
                cc.m_gameObject = copy;
                cc.m_awoken = false;
                if (cc is MonoBehaviour) ((MonoBehaviour)cc).m_started = false;
                copy.m_components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.m_transform.Children) CopyObjects(child.gameObject, copy.m_transform, map);
            return copy;
        }

        // Scripts get their public fields (the engine's serialisation); engine components had all of
        // theirs copied already and only need references into the hierarchy pointed at the copies.
        static void CopyFields(Component original, Component copy, Dictionary<Object, Object> map)
        {
            bool script = original is MonoBehaviour;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            Type stop = script ? typeof(MonoBehaviour) : typeof(Component);
            for (Type t = original.GetType(); t != null && t != stop && t != typeof(Behaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    // Only public fields of a script are copied. Unity also copies private fields
                    // marked SerializeField, and leaves out public fields marked NonSerialized or
                    // of types it does not serialise; here those are copied too, objects by
                    // reference.
                    if (script && !f.IsPublic) continue;
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    f.SetValue(copy, Remap(f.GetValue(original), map, script));
                }
            }
            if (original is Behaviour) ((Behaviour)copy).SetEnabledQuietly(((Behaviour)original).enabled);
            if (!script) copy.OnCloned(original);
        }

        static object Remap(object value, Dictionary<Object, Object> map, bool deep)
        {
            Object o = value as Object;
            if (!ReferenceEquals(o, null)) { Object mapped; return map.TryGetValue(o, out mapped) ? mapped : o; }
            if (!deep || value == null) return value;
            // Serialised arrays and lists are copies, with their references remapped too.
            Array arr = value as Array;
            if (arr != null)
            {
                Array a = (Array)arr.Clone();
                for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map, false), i);
                return a;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(Remap(item, map, false));
                return list;
            }
            // Any other object, such as an instance of a serialisable class, comes back as the
            // same reference, so copy and original share it; Unity gives the copy its own
            // instance.
            return value;
        }
    }
}
