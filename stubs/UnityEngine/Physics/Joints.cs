// Stand-in for UnityEngine's joints (engine not available here): Joint and ConfigurableJoint (the only joint type
// used). Physics.Simulate keeps the anchors together unless all linear motions are Free, and keeps the relative
// rotation when all angular motions are Locked; the connected bodies do not collide with each other.
namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Free = 2 }

    public class Joint : Component, IPhysicsSlot
    {
        int IPhysicsSlot.PhysIndex { get; set; } = -1;
        internal bool _configured;
        internal Quaternion _relRotation = Quaternion.identity;
        Rigidbody _connected;
        Vector3 _connectedAnchor;

        public Rigidbody connectedBody { get => _connected; set { _connected = value; _configured = false; } }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get => _connectedAnchor; set => _connectedAnchor = value; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }

        internal virtual bool LocksRotation => false;
        internal virtual bool FreePosition => false;
        internal void SetConnectedAnchorAuto(Vector3 v) { _connectedAnchor = v; }

        internal override void OnAttach() { base.OnAttach(); _configured = false; Physics.Register(this); }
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
