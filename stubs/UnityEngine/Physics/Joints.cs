// Stand-in for UnityEngine's joints (engine not available here): Joint and ConfigurableJoint (the only joint type
// used). Physics.Simulate keeps the anchors together unless all linear motions are Free, and keeps the relative
// rotation when all angular motions are Locked; the connected bodies do not collide with each other.
namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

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
        public bool enableCollision { get; set; }

        internal virtual bool LocksRotation => false;
        internal virtual bool FreePosition => false;
        internal void SetConnectedAnchorAuto(Vector3 v) { m_ConnectedAnchor = v; }

        internal override void OnAttach() { base.OnAttach(); configured = false; Physics.Register(this); }
        internal override void OnDetach() { Physics.Unregister(this); base.OnDetach(); }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;

        internal override bool LocksRotation => angularXMotion == ConfigurableJointMotion.Locked
            && angularYMotion == ConfigurableJointMotion.Locked && angularZMotion == ConfigurableJointMotion.Locked;
        internal override bool FreePosition => xMotion == ConfigurableJointMotion.Free && yMotion == ConfigurableJointMotion.Free
            && zMotion == ConfigurableJointMotion.Free;
    }
}
