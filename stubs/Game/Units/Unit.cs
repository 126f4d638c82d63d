// Stand-in for the game's unit (Landfall.TABS.Unit, Team, SpawnFreezeBody; game not available here): the unit
// root component with its data, blueprint and team, and the brief freeze of a freshly spawned body.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team
    {
        Red,
        Blue
    }

    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitBlueprint unitBlueprint;
        public Team Team;

        // Patched by the plug-in (postfix adds its rigs); runs as the normal Start message.
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Start()
        {
            if (data == null) data = GetComponent<DataHandler>();
            if (data != null) data.unit = this;
        }

        public void DestroyUnit()
        {
            Destroy(gameObject);
        }
    }

    // Holds the unit's bodies still for a moment after spawning, then switches itself off.
    public class SpawnFreezeBody : MonoBehaviour
    {
        public float freezeTime = 0.5f;
        float _left;

        void Awake() { _left = freezeTime; }

        void FixedUpdate()
        {
            foreach (Rigidbody rb in GetComponentsInChildren<Rigidbody>())
            {
                if (rb.isKinematic) continue;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
            _left -= Time.fixedDeltaTime;
            if (_left <= 0f) enabled = false;
        }
    }
}
