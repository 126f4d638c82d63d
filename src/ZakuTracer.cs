using UnityEngine;

namespace HorizonCar
{
    // A fast-travelling rifle round: stretched bright "laser dart" instead of a
    // little ball. Body is a long thin cylinder oriented along the flight path
    // (primitive cylinder axis = local Y, so it's pitched to the direction) with
    // an emissive colour-cored centre + a soft saturated outer jacket in the rig
    // colour. It raycasts each frame (so it never tunnels) and on impact
    // hands the hit to the rig, either as a character hit or as a surface impact.
    public class ZakuTracer : MonoBehaviour
    {
        private ZakuRig _rig;
        private Vector3 _dir = Vector3.forward;
        private float _speed = ZakuProfile.GunSpeed;
        private float _age;
        private float _life = ZakuProfile.GunLife;
        // Max travel distance per round.
        private float _range = ZakuProfile.GunRange;
        private float _travel;
        private static Material _coreMat;
        private static Material _glowMat;

        public void Init(ZakuRig rig, Vector3 origin, Vector3 dir, float speed, float life, float range)
        {
            _rig = rig;
            // LookRotation needs a non-zero vector, so a near-zero direction falls back to
            // forward.
            _dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            _speed = speed;
            _life = life;
            _range = range;
            transform.position = origin;
            transform.rotation = Quaternion.LookRotation(_dir);
            EnsureMats();

            // Bright colour core (laser-dart cylinder, axis = flight dir).
            var core = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The colliders are removed because the cylinders sit ahead of the ray origin and
            // would otherwise be hit by the round's own raycast.
            Object.Destroy(core.GetComponent<Collider>());
            core.transform.SetParent(transform, false);
            core.transform.localRotation = Quaternion.Euler(90f, 0f, 0f); // +Y -> +Z
            // The cylinder is 2.1 long (2 × 1.05), so this offset makes it span z 0 to 2.1, ahead
            // of the position.
            core.transform.localPosition = new Vector3(0f, 0f, 1.05f);
            core.transform.localScale = new Vector3(0.10f, 1.05f, 0.10f);
            var cr = core.GetComponent<MeshRenderer>();
            cr.sharedMaterial = _coreMat;
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cr.receiveShadows = false;

            // Wider saturated jacket.
            var shell = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(shell.GetComponent<Collider>());
            shell.transform.SetParent(transform, false);
            shell.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            shell.transform.localPosition = new Vector3(0f, 0f, 1.15f);
            shell.transform.localScale = new Vector3(0.26f, 1.25f, 0.26f);
            var sr = shell.GetComponent<MeshRenderer>();
            sr.sharedMaterial = _glowMat;
            sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            sr.receiveShadows = false;
        }

        // Bright near-white core + very saturated yellow jacket.
        private static void EnsureMats()
        {
            // Both materials are static and shared by every round, so they are built once.
            if (_coreMat != null) return;
            Shader sh = Shader.Find("Standard");
            _coreMat = new Material(sh);
            _coreMat.color = new Color(1f, 0.94f, 0.45f);
            _coreMat.EnableKeyword("_EMISSION");
            _coreMat.SetColor("_EmissionColor", new Color(1f, 0.86f, 0.20f) * 5.0f);
            _glowMat = new Material(sh);
            _glowMat.color = new Color(1f, 0.88f, 0.30f);
            _glowMat.EnableKeyword("_EMISSION");
            _glowMat.SetColor("_EmissionColor", new Color(1f, 0.78f, 0.12f) * 1.6f);
        }

        private void Update()
        {
            // Capping the step at 0.05 s keeps a frame hitch from moving the round too far in one
            // go; at 115 speed that is at most 5.75 units per frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 1e-5f) return;
            _age += dt;
            float step = _speed * dt;
            RaycastHit hit;
            // The ray covers this frame's step plus 0.2 margin, so nothing in the path is skipped;
            // it checks every layer and ignores triggers.
            if (Physics.Raycast(transform.position, _dir, out hit, step + 0.2f, ~0,
                QueryTriggerInteraction.Ignore))
            {
                // A hit on our own rig's hierarchy does not stop the round; it still advances this
                // frame.
                bool self = _rig != null && hit.collider.transform.root == _rig.transform.root;
                if (!self)
                {
                    DataHandler dh = hit.collider.GetComponentInParent<DataHandler>();
                    if (dh != null)
                    { if (_rig != null) _rig.TracerHit(dh, hit.point); }
                    else
                    { if (_rig != null) _rig.RoundImpact(hit.point, hit.normal); }
                    Destroy(gameObject);
                    return;
                }
                // Hit something of our own — ignore it and keep flying rather
                // than burning out instantly.
            }
            transform.position += _dir * step;
            _travel += step;
            // Either limit ends the round. With the field defaults, time wins: 1.6 s × 115 = 184,
            // which is under 190.
            if (_age >= _life || _travel >= _range) Destroy(gameObject);
        }
    }

    // Brief point light at the muzzle that fades out over its lifetime.
    public class ZakuTracerFlash : MonoBehaviour
    {
        private Light _light;
        private float _life;
        private float _maxLife;
        private const float Peak = 4f;

        public void Run(float life, float range, Color color)
        {
            // A life of zero or less is destroyed on the first Update before the division runs.
            _life = _maxLife = life;
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = range;
            _light.color = color;
            _light.intensity = Peak;
        }

        private void Update()
        {
            if (_light == null) { Destroy(gameObject); return; }
            _life -= Time.deltaTime;
            if (_life <= 0f) { Destroy(gameObject); return; }
            float t = _life / _maxLife;
            // Squaring t gives a quadratic fade. At half life, t = 0.5 and the intensity is 1 of
            // 4.
            _light.intensity = Peak * t * t;
        }
    }
}
