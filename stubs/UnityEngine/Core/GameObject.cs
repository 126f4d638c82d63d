// Stand-in for UnityEngine.GameObject (engine not available here): component list, activation, messages, primitives.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>(4);
        internal Transform m_transform;
        internal bool m_activeSelf = true, m_activeInHierarchy = true;
        string m_tag = "Untagged";
        int m_layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            m_transform = new Transform();
            m_transform.m_go = this;
            m_components.Add(m_transform);
            Host.RegisterGameObject(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get { return m_transform; } }
        public GameObject gameObject { get { return this; } }
        public int layer { get { return m_layer; } set { m_layer = value; } }
        public string tag { get { return m_tag; } set { m_tag = value ?? "Untagged"; } }
        public bool CompareTag(string tag) { return m_tag == tag; }
        public bool activeSelf { get { return m_activeSelf; } }
        public bool activeInHierarchy { get { return m_activeInHierarchy; } }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            Host.RefreshActive(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) return null;
            if (componentType == typeof(Transform)) return m_transform;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_go = this;
            m_components.Add(c);
            Host.Attach(c);
            return c;
        }

        public T GetComponent<T>()
        {
            var cs = m_components;
            for (int i = 0; i < cs.Count; i++) if (cs[i] is T t && !cs[i].m_destroyed) return t;
            return default(T);
        }
        public Component GetComponent(Type type)
        {
            var cs = m_components;
            for (int i = 0; i < cs.Count; i++) if (type.IsInstanceOfType(cs[i]) && !cs[i].m_destroyed) return cs[i];
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_components) if ((c.GetType().Name == type || c.GetType().FullName == type) && !c.m_destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) results.Add(t);
        }
        public Component[] GetComponents(Type type)
        {
            var l = new List<Component>();
            foreach (var c in m_components) if (type.IsInstanceOfType(c) && !c.m_destroyed) l.Add(c);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !m_activeInHierarchy) return default(T);
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var ch in m_transform.m_children)
            {
                var r = ch.m_go.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default(T);
        }
        public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !m_activeInHierarchy) return null;
            var own = GetComponent(type);
            if (own != null) return own;
            foreach (var ch in m_transform.m_children)
            {
                var r = ch.m_go.GetComponentInChildren(type, includeInactive);
                if (r != null) return r;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); CollectChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); CollectChildren(false, results); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); CollectChildren(includeInactive, results); }
        void CollectChildren<T>(bool includeInactive, List<T> l)
        {
            if (!includeInactive && !m_activeInHierarchy) return;
            foreach (var c in m_components) if (c is T t && !c.m_destroyed) l.Add(t);
            foreach (var ch in m_transform.m_children) ch.m_go.CollectChildren(includeInactive, l);
        }
        public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var all = new List<Component>(); CollectChildren(includeInactive, all);
            return all.FindAll(c => type.IsInstanceOfType(c)).ToArray();
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.m_activeInHierarchy) continue;
                var c = t.m_go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        public Component GetComponentInParent(Type type) { return GetComponentInParent(type, false); }
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.m_activeInHierarchy) continue;
                var c = t.m_go.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>() { return GetComponentsInParent<T>(false); }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var l = new List<T>();
            for (var t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.m_activeInHierarchy) continue;
                foreach (var c in t.m_go.m_components) if (c is T x && !c.m_destroyed) l.Add(x);
            }
            return l.ToArray();
        }

        // ---- messages ----
        static readonly Dictionary<(Type, string, Type), MethodInfo> s_msgCache = new Dictionary<(Type, string, Type), MethodInfo>();
        static readonly object[] s_noArgs = new object[0];
        public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
        public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (m_destroyed) return;
            bool found = false;
            Component[] cs = m_components.ToArray();
            foreach (var c in cs)
            {
                var mb = c as MonoBehaviour;
                if (mb == null || mb.m_destroyed) continue;
                var key = (mb.GetType(), methodName, value == null ? null : value.GetType());
                MethodInfo mi;
                if (!s_msgCache.TryGetValue(key, out mi))
                {
                    mi = (value != null ? MonoBehaviour.FindMethod(key.Item1, methodName, key.Item3) : null) ?? MonoBehaviour.FindMethod(key.Item1, methodName, null);
                    if (mi == null && value == null)
                        foreach (var m in key.Item1.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (m.Name == methodName && m.GetParameters().Length == 1 && !m.GetParameters()[0].ParameterType.IsValueType) { mi = m; break; }
                    s_msgCache[key] = mi;
                }
                if (mi == null) continue;
                found = true;
                try { mi.Invoke(mb, mi.GetParameters().Length == 0 ? s_noArgs : new[] { value }); }
                catch (TargetInvocationException e) { Host.Report(e.InnerException ?? e); }
            }
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            SendMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
            foreach (var ch in m_transform.m_children.ToArray()) ch.m_go.BroadcastMessage(methodName, parameter, SendMessageOptions.DontRequireReceiver);
        }

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.IndexOf('/') >= 0)
            {
                string trimmed = name.TrimStart('/');
                int slash = trimmed.IndexOf('/');
                string rootName = slash < 0 ? trimmed : trimmed.Substring(0, slash);
                foreach (var go in Host.s_gameObjects)
                    if (go.m_transform.m_parent == null && go.name == rootName && go.m_activeInHierarchy)
                    {
                        if (slash < 0) return go;
                        var t = go.m_transform.Find(trimmed.Substring(slash + 1));
                        if (t != null && t.m_go.m_activeInHierarchy) return t.m_go;
                    }
                return null;
            }
            foreach (var go in Host.s_gameObjects) if (go.m_activeInHierarchy && !go.m_destroyed && go.name == name) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type) { return Primitives.Create(type); }
    }
}
