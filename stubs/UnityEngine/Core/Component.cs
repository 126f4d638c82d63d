// Stand-in for UnityEngine's Component and Behaviour (engine not available here): owner GameObject and component lookups.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _go;

        public GameObject gameObject { get { return _go; } }
        public Transform transform { get { return _go._transform; } }
        public override string name { get { return _go != null ? _go.name : base.name; } set { if (_go != null) _go.name = value; else base.name = value; } }

        // Cross-area hooks: after the component is attached (AddComponent / Instantiate) and on real destruction.
        internal virtual void OnAttach() { }
        internal virtual void OnDetach() { }

        public T GetComponent<T>() { return _go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return _go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return _go.GetComponentInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>() { return _go.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return _go.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set { if (_enabled == value) return; _enabled = value; OnEnabledChanged(); }
        }
        public bool isActiveAndEnabled { get { return _enabled && _go != null && _go._activeInHierarchy; } }
        // Called after `enabled` changed (MonoBehaviour runs OnEnable/OnDisable; other areas may override).
        internal virtual void OnEnabledChanged() { }
    }
}
