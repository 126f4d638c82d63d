// Stand-in for UnityEngine's joints (engine not available here): Joint, FixedJoint, HingeJoint, CharacterJoint,
// ConfigurableJoint and their value structs. Physics.Simulate keeps the anchors together (fixed/locked joints also
// keep the relative rotation); limits, springs, motors and drives are held values only.
namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public enum RotationDriveMode { XYAndZ = 0, Slerp = 1 }
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1, PositionOnly = 2 }

    public struct JointLimits { public float min, max, bounciness, bounceMinVelocity, contactDistance; }
    public struct JointSpring { public float spring, damper, targetPosition; }
    public struct JointMotor { public float targetVelocity, force; public bool freeSpin; }
    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }
    public struct SoftJointLimitSpring { public float spring, damper; }
    public struct JointDrive { public float positionSpring, positionDamper, maximumForce; }

    public class Joint : Component
    {
        internal int physIndex = -1;
        internal bool configured;
        internal Quaternion relRotation = Quaternion.identity;
        Rigidbody m_Connected;
        Vector3 m_ConnectedAnchor;

        public Rigidbody connectedBody { get => m_Connected; set { m_Connected = value; configured = false; } }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get => m_ConnectedAnchor; set => m_ConnectedAnchor = value; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enableCollision { get; set; }
        public bool enablePreprocessing { get; set; } = true;
        public float massScale { get; set; } = 1f;
        public float connectedMassScale { get; set; } = 1f;

        internal virtual bool LocksRotation => false;
        internal void SetConnectedAnchorAuto(Vector3 v) { m_ConnectedAnchor = v; }

        internal override void OnAttach() { base.OnAttach(); configured = false; Physics.Register(this); }
        internal override void OnDetach() { Physics.Unregister(this); base.OnDetach(); }
    }

    public class FixedJoint : Joint
    {
        internal override bool LocksRotation => true;
    }

    public class HingeJoint : Joint
    {
        public bool useLimits { get; set; }
        public JointLimits limits { get; set; }
        public bool useSpring { get; set; }
        public JointSpring spring { get; set; }
        public bool useMotor { get; set; }
        public JointMotor motor { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public SoftJointLimitSpring twistLimitSpring { get; set; }
        public SoftJointLimitSpring swingLimitSpring { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis { get; set; } = Vector3.up;
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public SoftJointLimit lowAngularXLimit { get; set; }
        public SoftJointLimit highAngularXLimit { get; set; }
        public SoftJointLimit angularYLimit { get; set; }
        public SoftJointLimit angularZLimit { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public JointDrive angularXDrive { get; set; }
        public JointDrive angularYZDrive { get; set; }
        public JointDrive slerpDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetAngularVelocity { get; set; }
        public Vector3 targetPosition { get; set; }
        public Vector3 targetVelocity { get; set; }
        public bool configuredInWorldSpace { get; set; }
        public bool swapBodies { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;

        internal override bool LocksRotation => angularXMotion == ConfigurableJointMotion.Locked
            && angularYMotion == ConfigurableJointMotion.Locked && angularZMotion == ConfigurableJointMotion.Locked;
        internal bool LocksPosition => xMotion == ConfigurableJointMotion.Locked && yMotion == ConfigurableJointMotion.Locked
            && zMotion == ConfigurableJointMotion.Locked;
    }
}
