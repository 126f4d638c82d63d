/*
 * Flies a glowing tracer round forward in a straight line and reports what it strikes to its
 * owning rig, and separately fades out a short point-light muzzle flash. ZakuIIITracer must get
 * Init before its first Update; Init sets position, direction and limits and builds two
 * collider-free cylinders that share two static emissive materials. Each frame it raycasts one
 * step ahead, skips anything in the owner's own hierarchy and, on a hit, calls TracerHit for a
 * DataHandler or RoundImpact otherwise, then destroys itself. ZakuIIITracerFlash works only after
 * Run adds its light.
 */
using UnityEngine;

namespace HorizonCar
{
    public class ZakuIIITracer : MonoBehaviour
    {
        /// <summary>
        /// Owner that receives hit reports; hits on its own transform hierarchy are ignored. May be
        /// null, in which case any hit just destroys the tracer.
        /// </summary>
        private ZakuIIIRig _rig;
        private Vector3 _dir = Vector3.forward;
        /// <summary>
        /// Profile defaults, replaced by the values passed to Init.
        /// </summary>
        private float _speed = ZakuIIIProfile.GunSpeed;
        private float _life = ZakuIIIProfile.GunLife;
        private float _range = ZakuIIIProfile.GunRange;
        private float _age;
        private float _travel;

        /// <summary>
        /// Shared by every tracer and created once by EnsureMats; renderers use sharedMaterial so
        /// no per-instance copies are made.
        /// </summary>
        private static UnityEngine.Material _coreMat;
        private static UnityEngine.Material _glowMat;

        public void Init(ZakuIIIRig rig, Vector3 origin, Vector3 dir, float speed, float life, float range)
        {
            _rig = rig;
            // A near-zero direction falls back to forward so LookRotation and the per-frame step
            // both get a unit vector.
            _dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
            _speed = speed;
            _life = life;
            _range = range;
            transform.position = origin;
            transform.rotation = Quaternion.LookRotation(_dir);
            EnsureMats();

            // The Unity cylinder is 2 units tall along Y; rotated 90° about X it lies along the
            // flight direction, and Y scale 1.05 with Z offset 1.05 makes it span 0 to 2.1 ahead
            // of the tracer origin.
            var core = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The primitive's collider is removed so the tracer's own raycast and other physics
            // queries don't strike the visual.
            Destroy(core.GetComponent<Collider>());
            core.transform.SetParent(transform, false);
            core.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            core.transform.localPosition = new Vector3(0f, 0f, 1.05f);
            core.transform.localScale = new Vector3(0.10f, 1.05f, 0.10f);
            var cr = core.GetComponent<MeshRenderer>();
            cr.sharedMaterial = _coreMat;
            cr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            cr.receiveShadows = false;

            // Wider, dimmer shell around the core: Y scale 1.25 centred at 1.15 spans about -0.1
            // to 2.4 along the flight direction, 0.26 across.
            var glow = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(glow.GetComponent<Collider>());
            glow.transform.SetParent(transform, false);
            glow.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            glow.transform.localPosition = new Vector3(0f, 0f, 1.15f);
            glow.transform.localScale = new Vector3(0.26f, 1.25f, 0.26f);
            var gr = glow.GetComponent<MeshRenderer>();
            gr.sharedMaterial = _glowMat;
            gr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            gr.receiveShadows = false;
        }

        private static void EnsureMats()
        {
            // Both materials are created together, so checking the core one is enough.
            if (_coreMat != null) return;
            var sh = UnityEngine.Shader.Find("Standard");
            _coreMat = new UnityEngine.Material(sh);
            _coreMat.color = new Color(1f, 0.94f, 0.45f);
            _coreMat.EnableKeyword("_EMISSION");
            _coreMat.SetColor("_EmissionColor", new Color(1f, 0.86f, 0.20f) * 5f);

            _glowMat = new UnityEngine.Material(sh);
            _glowMat.color = new Color(1f, 0.88f, 0.30f);
            _glowMat.EnableKeyword("_EMISSION");
            _glowMat.SetColor("_EmissionColor", new Color(1f, 0.78f, 0.12f) * 1.6f);
        }

        private void Update()
        {
            // Caps a long frame at 0.05 s so a hitch cannot move the round far past what the ray
            // checked; near-zero frames (such as a paused game) are skipped.
            var dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 1e-5f) return;
            _age += dt;
            float step = _speed * dt;

            // The ray covers this frame's step plus 0.2 on all layers, ignoring triggers; at speed
            // 400 and dt 0.05 the step is 20 and the ray 20.2.
            if (Physics.Raycast(transform.position, _dir, out RaycastHit hit, step + 0.2f, ~0,
                    QueryTriggerInteraction.Ignore))
            {
                // A hit on the owner's own hierarchy falls through, so the round keeps moving as
                // if nothing was hit.
                if (_rig == null || hit.collider.transform.root != _rig.transform.root)
                {
                    var dh = hit.collider.GetComponentInParent<DataHandler>();
                    if (dh != null)
                    {
                        if (_rig != null) _rig.TracerHit(dh, hit.point);
                    }
                    else if (_rig != null)
                    {
                        _rig.RoundImpact(hit.point, hit.normal);
                    }
                    Destroy(gameObject);
                    return;
                }
            }

            transform.position += _dir * step;
            _travel += step;
            // Whichever limit, time or distance, is reached first ends the tracer.
            if (_age >= _life || _travel >= _range)
                Destroy(gameObject);
        }
    }

    /// <summary>
    /// Point-light flash that fades to nothing over its life and then destroys its GameObject.
    /// </summary>
    public class ZakuIIITracerFlash : MonoBehaviour
    {
        private Light _light;
        private float _life;
        private float _maxLife;
        private const float Peak = 4f;

        public void Run(float life, float range, Color color)
        {
            _life = _maxLife = life;
            _light = gameObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = range;
            _light.color = color;
            _light.intensity = Peak;
        }

        private void Update()
        {
            // Without Run there is no light, so the object removes itself on its first frame.
            if (_light == null) { Destroy(gameObject); return; }
            _life -= Time.deltaTime;
            if (_life <= 0f) { Destroy(gameObject); return; }
            float t = _life / _maxLife;
            // Quadratic fade on the remaining fraction: halfway through, t is 0.5 and intensity is
            // 4 × 0.25 = 1.
            _light.intensity = Peak * t * t;
        }
    }

}
