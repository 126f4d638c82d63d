// Stand-in for UnityEngine's Rigidbody (engine not available here): position/rotation are the transform's pose;
// forces are gathered and applied by Physics.Simulate, which integrates velocity, gravity and drag.
namespace UnityEngine
{
    public class Rigidbody : Component, IPhysicsSlot
    {
        int IPhysicsSlot.PhysIndex { get; set; } = -1;
        internal int _physId;
        internal Vector3 _pendingLinear;                  // velocity change for the next step
        internal Vector3 _pendingForce;                   // force-like (× dt / mass)
        internal Vector3 _lastPosition;                   // for kinematic velocity estimates
        internal bool _hasLastPosition;
        internal Vector3 _velocity, _angularVelocity;
        internal int _simSlot = -1, _simFirstEntry = -1;
        internal bool _simDynamic;
        internal Vector3 _simVel;                         // velocity used by contacts (kinematic: estimated)
        bool _kinematic;
        float _mass = 1f;

        public Vector3 velocity { get => _velocity; set => _velocity = value; }
        public Vector3 angularVelocity { get => _angularVelocity; set => _angularVelocity = value; }
        public float mass { get => _mass; set => _mass = Mathf.Max(1e-7f, value); }
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get => _kinematic; set { if (_kinematic != value) { _kinematic = value; _hasLastPosition = false; } } }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        /// <summary>
        /// Stays zero unless set in this stub, whereas Unity computes the centre of mass from the
        /// attached colliders until it is assigned.
        /// </summary>
        public Vector3 centerOfMass { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public bool detectCollisions { get; set; } = true;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's WakeUp forces a sleeping body awake.
        /// </summary>
        public void WakeUp() { }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: _pendingForce += force / _mass; break;
                case ForceMode.Acceleration: _pendingForce += force; break;
                case ForceMode.Impulse: _pendingLinear += force / _mass; break;
                default: _pendingLinear += force; break;
            }
        }

        internal override void OnAttach() { base.OnAttach(); _hasLastPosition = false; Physics.Register(this); }
        internal override void OnDetach() { Physics.Unregister(this); base.OnDetach(); }
    }
}
