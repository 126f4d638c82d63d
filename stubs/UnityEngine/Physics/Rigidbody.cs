// Stand-in for UnityEngine's Rigidbody (engine not available here): position/rotation are the transform's pose;
// forces are gathered and applied by Physics.Simulate, which integrates velocity, gravity and drag.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        internal int physIndex = -1;
        internal int physId;
        internal Vector3 pendingLinear;                   // velocity change for the next step
        internal Vector3 pendingForce;                    // force-like (× dt / mass)
        internal Vector3 lastPosition;                    // for kinematic velocity estimates
        internal bool hasLastPosition;
        internal Vector3 m_Velocity, m_AngularVelocity;
        internal int simSlot = -1, simFirstEntry = -1;
        internal bool simDynamic;
        internal Vector3 simVel;                          // velocity used by contacts (kinematic: estimated)
        bool m_Kinematic;
        float m_Mass = 1f;

        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get => m_Kinematic; set { if (m_Kinematic != value) { m_Kinematic = value; hasLastPosition = false; } } }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public bool detectCollisions { get; set; } = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void WakeUp() { }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: pendingForce += force / m_Mass; break;
                case ForceMode.Acceleration: pendingForce += force; break;
                case ForceMode.Impulse: pendingLinear += force / m_Mass; break;
                default: pendingLinear += force; break;
            }
        }

        internal override void OnAttach() { base.OnAttach(); hasLastPosition = false; Physics.Register(this); }
        internal override void OnDetach() { Physics.Unregister(this); base.OnDetach(); }
    }
}
