// Stand-in for UnityEngine's physics enums and value types (engine not available here): ForceMode,
// QueryTriggerInteraction, CollisionDetectionMode, RigidbodyInterpolation, RigidbodyConstraints, RaycastHit,
// ContactPoint, Collision and PhysicMaterial.
namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    /// <summary>
    /// Only the two continuous modes exist in this stub; Unity also has Discrete (0), its default,
    /// and Continuous (1).
    /// </summary>
    public enum CollisionDetectionMode { ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    /// <summary>
    /// Unity also defines Interpolate and Extrapolate, which are absent here.
    /// </summary>
    public enum RigidbodyInterpolation { None = 0 }

    [System.Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction { get; set; } = 0.6f;
    }

    public struct RaycastHit
    {
        internal Collider _collider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => _collider;
        public Rigidbody rigidbody => _collider != null ? _collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        internal Vector3 _point;
        public Vector3 point => _point;
    }

    public class Collision
    {
        internal Collider _collider;
        internal Vector3 _relativeVelocity;
        internal ContactPoint[] _contacts = new ContactPoint[0];

        public Vector3 relativeVelocity => _relativeVelocity;
        public Collider collider => _collider;
        public ContactPoint[] contacts => _contacts;
    }
}
