// Stand-in for UnityEngine's Rigidbody (engine not available here): position/rotation are the transform's pose;
// forces are gathered and applied by Physics.Simulate, which integrates velocity, gravity and drag.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        internal int physIndex = -1;
        internal int physId;
        internal Vector3 pendingLinear, pendingAngular;   // velocity changes for the next step
        internal Vector3 pendingForce, pendingTorque;     // force-like (× dt / mass)
        internal Vector3 lastPosition;                    // for kinematic velocity estimates
        internal bool hasLastPosition;
        internal bool sleeping;
        internal Vector3 m_Velocity, m_AngularVelocity;
        internal int simSlot = -1, simFirstEntry = -1;
        internal bool simDynamic;
        internal Vector3 simVel;                          // velocity used by contacts (kinematic: estimated)
        bool m_Kinematic;
        float m_Mass = 1f;

        public Vector3 velocity { get => m_Velocity; set { m_Velocity = value; sleeping = false; } }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; sleeping = false; } }
        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(1e-7f, value); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get => m_Kinematic; set { if (m_Kinematic != value) { m_Kinematic = value; hasLastPosition = false; sleeping = false; } } }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public float maxAngularVelocity { get; set; } = 7f;
        public bool detectCollisions { get; set; } = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public void MovePosition(Vector3 position) { transform.position = position; }
        public void MoveRotation(Quaternion rot) { transform.rotation = rot; }

        public void WakeUp() { sleeping = false; }
        public void Sleep() { sleeping = true; m_Velocity = Vector3.zero; m_AngularVelocity = Vector3.zero; }
        public bool IsSleeping() => sleeping;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            sleeping = false;
            switch (mode)
            {
                case ForceMode.Force: pendingForce += force / m_Mass; break;
                case ForceMode.Acceleration: pendingForce += force; break;
                case ForceMode.Impulse: pendingLinear += force / m_Mass; break;
                default: pendingLinear += force; break;
            }
        }

        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            sleeping = false;
            float inertia = Inertia();
            switch (mode)
            {
                case ForceMode.Force: pendingTorque += torque / inertia; break;
                case ForceMode.Acceleration: pendingTorque += torque; break;
                case ForceMode.Impulse: pendingAngular += torque / inertia; break;
                default: pendingAngular += torque; break;
            }
        }


        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 com = worldCenterOfMass;
            Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
            Vector3 d = com - from;
            float dist = (com - explosionPosition).magnitude;
            if (explosionRadius > 0f && dist > explosionRadius) return;
            float k = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
            Vector3 dir = d.sqrMagnitude > 1e-8f ? d.normalized : Vector3.up;
            AddForce(dir * (explosionForce * k), mode);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => m_Velocity + Vector3.Cross(m_AngularVelocity, worldPoint - worldCenterOfMass);

        // Scalar inertia from the body's collider sizes (solid-sphere estimate).
        internal float Inertia()
        {
            float r = 0.5f;
            Bounds b = default(Bounds); bool any = false;
            foreach (Collider c in Physics.CollidersOf(this))
            {
                if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
            }
            if (any) r = Mathf.Max(0.1f, (b.extents.x + b.extents.y + b.extents.z) / 3f);
            return Mathf.Max(1e-6f, 0.4f * m_Mass * r * r);
        }

        internal override void OnAttach() { base.OnAttach(); hasLastPosition = false; Physics.Register(this); }
        internal override void OnDetach() { Physics.Unregister(this); base.OnDetach(); }
    }
}
