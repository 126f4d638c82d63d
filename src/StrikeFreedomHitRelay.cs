/*
 * Forwards collision-enter events on this object to its assigned rig, if any.
 */
using UnityEngine;

namespace HorizonCar
{
    public class StrikeFreedomHitRelay : MonoBehaviour
    {
        public StrikeFreedomRig Rig;

        void OnCollisionEnter(Collision c)
        {
            if (Rig != null) Rig.HandleCollision(c);
        }
    }
}
