// Stand-in for UnityEngine.GameObject (engine not available here): component list, activation, messages, primitives.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// GameObject keeps its components in a list that starts with its Transform and registers
    /// itself with Host when constructed. It hands activation changes, added components and cleanup
    /// to Host. SendMessage finds receivers by reflection and caches each lookup per type, method
    /// name and argument type. PrimitiveType here lacks Unity's Plane and Quad.
    /// </summary>
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3 }

    public sealed class GameObject : Object
    {
        internal List<Component> _components = new List<Component>(4);
        internal Transform _transform;
        internal bool _activeSelf = true, _activeInHierarchy = true;
        string _tag = "Untagged";
        int _layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform._go = this;
            _components.Add(_transform);
            Host.RegisterGameObject(this);
        }

        public Transform transform { get { return _transform; } }
        /// <summary>
        /// There is no range check here, while Unity rejects layers outside 0 to 31 with an error.
        /// </summary>
        public int layer { get { return _layer; } set { _layer = value; } }
        /// <summary>
        /// Any string is accepted and null becomes Untagged, whereas Unity throws for a tag that is
        /// not defined.
        /// </summary>
        public string tag { get { return _tag; } set { _tag = value ?? "Untagged"; } }
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy { get { return _activeInHierarchy; } }

        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed) return;
            _activeSelf = value;
            Host.RefreshActive(this);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (_destroyed) return null;
            if (componentType == typeof(Transform)) return _transform;
            var c = (Component)Activator.CreateInstance(componentType, true);
            c._go = this;
            _components.Add(c);
            Host.Attach(c);
            return c;
        }

        public T GetComponent<T>()
        {
            var cs = _components;
            for (int i = 0; i < cs.Count; i++) if (cs[i] is T t && !cs[i]._destroyed) return t;
            return default(T);
        }
        public T[] GetComponents<T>() { var l = new List<T>(); GetComponents(l); return l.ToArray(); }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in _components) if (c is T t && !c._destroyed) results.Add(t);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !_activeInHierarchy) return default(T);
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var ch in _transform._children)
            {
                var r = ch._go.GetComponentInChildren<T>(includeInactive);
                if (r != null) return r;
            }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var l = new List<T>(); CollectChildren(includeInactive, l); return l.ToArray(); }
        void CollectChildren<T>(bool includeInactive, List<T> l)
        {
            if (!includeInactive && !_activeInHierarchy) return;
            foreach (var c in _components) if (c is T t && !c._destroyed) l.Add(t);
            foreach (var ch in _transform._children) ch._go.CollectChildren(includeInactive, l);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._go._activeInHierarchy) continue;
                var c = t._go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }

        // ---- messages ----
        static readonly Dictionary<(Type, string, Type), MethodInfo> _msgCache = new Dictionary<(Type, string, Type), MethodInfo>();
        static readonly object[] _noArgs = new object[0];
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            if (_destroyed) return;
            bool found = false;
            Component[] cs = _components.ToArray();
            foreach (var c in cs)
            {
                var mb = c as MonoBehaviour;
                if (mb == null || mb._destroyed) continue;
                var key = (mb.GetType(), methodName, value == null ? null : value.GetType());
                MethodInfo mi;
                if (!_msgCache.TryGetValue(key, out mi))
                {
                    mi = (value != null ? MonoBehaviour.FindMethod(key.Item1, methodName, key.Item3) : null) ?? MonoBehaviour.FindMethod(key.Item1, methodName, null);
                    if (mi == null && value == null)
                        foreach (var m in key.Item1.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (m.Name == methodName && m.GetParameters().Length == 1 && !m.GetParameters()[0].ParameterType.IsValueType) { mi = m; break; }
                    _msgCache[key] = mi;
                }
                if (mi == null) continue;
                found = true;
                try { mi.Invoke(mb, mi.GetParameters().Length == 0 ? _noArgs : new[] { value }); }
                catch (TargetInvocationException e) { Host.Report(e.InnerException ?? e); }
            }
            if (!found && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        public static GameObject CreatePrimitive(PrimitiveType type) { return Primitives.Create(type); }
    }
}
