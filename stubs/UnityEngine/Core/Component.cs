// Stand-in for UnityEngine's Component and Behaviour (engine not available here): owner GameObject and component lookups.
namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_go;

        public GameObject gameObject { get { return m_go; } }
        public Transform transform { get { return m_go.m_transform; } }
        public override string name { get { return m_go != null ? m_go.name : base.name; } set { if (m_go != null) m_go.name = value; else base.name = value; } }

        // Cross-area hooks: after the component is attached (AddComponent / Instantiate) and on real destruction.
        internal virtual void OnAttach() { }
        internal virtual void OnDetach() { }

        public T GetComponent<T>() { return m_go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_go.GetComponentInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>() { return m_go.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_go.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set { if (_enabled == value) return; _enabled = value; OnEnabledChanged(); }
        }
        public bool isActiveAndEnabled { get { return _enabled && m_go != null && m_go.m_activeInHierarchy; } }
        // Called after `enabled` changed (MonoBehaviour runs OnEnable/OnDisable; other areas may override).
        internal virtual void OnEnabledChanged() { }
    }
}
