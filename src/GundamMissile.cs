/*
 * Builds a small rocket out of primitive meshes, flies it each frame and removes it when it
 * detonates or expires. Init must run first: it builds the model, gets a smoke trail from the rig
 * and sets the launch velocity. Update then steers the missile toward a point, or toward a live
 * target, and calls the rig's MissileImpact only on a hit. Every missile shares one set of lazily
 * created static materials and one cone mesh. GundamMissileFlash is a separate point light whose
 * brightness fades out over the lifetime passed to Run.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HorizonCar
{
    //Missile: a small rocket built from primitives, with a body, a cone nose, a rear motor, four fins and a
    //flickering flame cone. It flies toward a fixed point, or toward a live target when homing. It detonates on a
    //close hit or on contact with static ground, and expires after 7 s.
    public class GundamMissile : MonoBehaviour
    {
        /// <summary>
        /// One generator shared by all missiles; it supplies the flicker seed and the sideways
        /// launch spread.
        /// </summary>
        private static readonly System.Random _rng = new System.Random();

        private GundamRig _rig;
        private Vector3 _target;
        private Vector3 _vel;
        private DataHandler _homing;
        private float _age;
        private ParticleSystem _trail;
        /// <summary>
        /// Size factor that sets the model scale, the homing aim height, the hit radius, the turn
        /// falloff distance and the ground clearance.
        /// </summary>
        private float _kScale = 1f;
        /// <summary>
        /// Launch speed; Update eases it toward 40 when homing or 54 otherwise at 32 units/s², so
        /// reaching 54 takes about 1.2 s.
        /// </summary>
        private float _speed = 16f;
        private Transform _flame;
        private Vector3 _flameBase;
        private float _flickerSeed;

        // --- statics, so every instance shares one material each and the cone mesh is built once
        private static Material _bodyMat, _noseMat, _finMat, _flameMat;
        private static Mesh _coneMesh;

        public void Init(GundamRig rig, Vector3 target, Vector3 start, float k, DataHandler homing)
        {
            _rig = rig;
            _target = target;
            _homing = homing;
            _kScale = k;
            // Model scale from k: k=1 gives s=0.78, and k=0 gives 0.62.
            float s = 0.62f + 0.16f * k;

            EnsureMats();
            var art = new GameObject("art");
            art.transform.SetParent(transform, false);
            // Rotating 90° about X turns the primitives' local up axis into the object's forward
            // axis, so the nose points along the flight direction.
            art.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Colliders are removed so the missile's own parts never block the ground raycast in
            // Update.
            Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(art.transform, false);
            // The Unity cylinder is 2 units tall, so a Y scale of 0.43*s puts its ends at ±0.43*s,
            // where the nose and motor are placed.
            body.transform.localScale = new Vector3(0.085f * s, 0.43f * s, 0.085f * s);
            body.GetComponent<MeshRenderer>().sharedMaterial = _bodyMat;
            var nose = new GameObject("nose");
            nose.transform.SetParent(art.transform, false);
            // The cone mesh has its base at its origin, so the nose base sits on the top end of
            // the body.
            nose.transform.localPosition = new Vector3(0, 0.43f * s, 0f);
            nose.transform.localScale = new Vector3(0.085f * s, 0.3f * s, 0.085f * s);
            nose.AddComponent<MeshFilter>().sharedMesh = ConeMesh;
            nose.AddComponent<MeshRenderer>().sharedMaterial = _noseMat;
            //the motor at the rear end of the body
            var motor = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(motor.GetComponent<Collider>());
            motor.transform.SetParent(art.transform, false);
            motor.transform.localPosition = new Vector3(0, -0.43f * s, 0f);
            motor.transform.localScale = new Vector3(0.075f * s, 0.035f * s, 0.075f * s);
            motor.GetComponent<MeshRenderer>().sharedMaterial = _finMat;
            for (int i = 0; i < 4; ++i)
            {
                //four fins at 90° steps
                float a = i * 90f * Mathf.Deg2Rad;
                Vector3 radial = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                var fin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(fin.GetComponent<Collider>());
                fin.transform.SetParent(art.transform, false);
                // LookRotation turns the fin's 0.13*s depth outward along the radial, so each fin
                // spans 0.02*s to 0.15*s from the axis.
                fin.transform.localPosition = radial * (0.085f * s) + new Vector3(0, -0.34f * s, 0f);
                fin.transform.localRotation = Quaternion.LookRotation(radial, Vector3.up);
                fin.transform.localScale = new Vector3(0.03f * s, 0.2f * s, 0.13f * s);
                fin.GetComponent<MeshRenderer>().sharedMaterial = _finMat;
            }
            float flame = 0.46f * s;
            var fl = new GameObject("flame");
            fl.transform.SetParent(art.transform, false);
            // The cone is scaled to length `flame`, so its apex lands at -0.43*s, touching the
            // motor, and its base trails behind.
            fl.transform.localPosition = new Vector3(0, -0.43f * s - flame, 0f);
            fl.transform.localScale = new Vector3(0.09f * s, flame, 0.09f * s);
            fl.AddComponent<MeshFilter>().sharedMesh = ConeMesh;
            fl.AddComponent<MeshRenderer>().sharedMaterial = _flameMat;
            _flame = fl.transform;
            // Keeps the unflickered scale so Update scales from it each frame instead of
            // compounding.
            _flameBase = fl.transform.localScale;
            _flickerSeed = (float)(_rng.NextDouble() * 10.0); //two rockets fired together don't pulse together

            _trail = rig.NewMissileTrail(transform);

            //launch climbing steeply, with a little random sideways spread
            Vector3 d = rig.transform.forward;
            d.y = 0f;
            if (d.sqrMagnitude < 0.01f) d = Vector3.back;
            d.Normalize();
            // Homing missiles launch up and forward, others launch up and 4 units backward; the
            // sideways spread is at most ±1.5.
            _vel = homing != null ? Vector3.up * 11f + d * 5f + rig.transform.right * (float)((_rng.NextDouble() - 0.5) * 3.0)
                                  : Vector3.up * 11f - d * 4f + rig.transform.right * (float)((_rng.NextDouble() - 0.5) * 3.0);
            transform.rotation = Quaternion.LookRotation(_vel.normalized);
        }

        private void Update()
        {
            // Capping dt at 0.05 s keeps a frame hitch from carrying the missile far past its
            // target or through the ground; a paused frame does nothing.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            if (dt <= 0.00001f) return;
            _age += dt;
            DataHandler target = _homing;
            // Homing waits 0.3 s so the launch climb shows, and falls back to the fixed point
            // whenever the target is missing or dead.
            bool homed = target != null && target.mainRig != null && !target.Dead && _age > 0.3f;
            _speed = Mathf.MoveTowards(_speed, homed ? 40f : 54f, 32f * dt);
            // When homing, the missile aims 0.55*k above the target's pivot.
            Vector3 toTarget = (homed ? target.mainRig.position + Vector3.up * (0.55f * _kScale) : _target) - transform.position;
            float dist = toTarget.magnitude;
            Vector3 fwd = _vel.sqrMagnitude > 0.01f ? _vel.normalized : transform.forward;
            if (dist > 0.01f)
            {
                //a homing missile turns harder the closer it gets
                float turn = homed ? Mathf.Lerp(430f, 150f, Mathf.Clamp01(dist / (22f * _kScale))) : 320f;
                fwd = Vector3.RotateTowards(fwd, toTarget / dist, Mathf.Deg2Rad * turn * dt, 0f);
            }
            _vel = fwd * _speed;
            // This sag feeds into the next frame's heading, because fwd is taken from _vel.
            if (!homed) _vel.y -= 3.5f * dt;
            transform.position += _vel * dt;
            transform.rotation = Quaternion.LookRotation(fwd);
            //flame wobbles
            if (_flame != null)
            {
                // Perlin noise keeps w at about 0.8–1.2; the seed offsets the noise for each
                // missile.
                float w = 0.8f + 0.4f * Mathf.PerlinNoise(Time.time * 16f + _flickerSeed, 0.37f);
                _flame.localScale = new Vector3(_flameBase.x, _flameBase.y * w, _flameBase.z * w);
            }
            bool boom = false;
            // Ground is checked only while descending; the ray starts 3 units up, so it still
            // finds the surface if the missile has already dipped slightly below it.
            if (fwd.y < 0f && Physics.Raycast(transform.position + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 300f, -1, QueryTriggerInteraction.Ignore))
            {
                bool rigHit = hit.collider.attachedRigidbody != null; //only static ground counts here
                if (!rigHit && transform.position.y <= hit.point.y + 0.5f * _kScale) boom = true;
            }
            //detonate on a close hit, on reaching the target height, on ground contact, or expire after 7 s
            bool hitNow = homed ? dist < 2.6f * _kScale : dist < 2.4f || transform.position.y <= _target.y + 0.25f && _age > 0.4f;
            // Expiry after 7 s removes the missile without calling MissileImpact.
            if (hitNow || boom || _age > 7f)
            {
                if (hitNow || boom)
                {
                    if (_rig != null) _rig.MissileImpact(transform.position);
                }
                Cleanup();
            }
        }

        private void Cleanup()
        {
            if (_trail != null)
            {
                _trail.transform.SetParent(null, true); //let the smoke die in place
                _trail.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // The delay gives the emitted smoke 0.9 s to play out before the trail object
                // goes.
                Object.Destroy(_trail.gameObject, 0.9f);
            }
            Object.Destroy(gameObject);
        }

        private static void EnsureMats()
        {
            // All four materials are made together, so checking one is enough.
            if (_bodyMat != null) return;
            Shader std = Shader.Find("Standard");
            _bodyMat = new Material(std);
            _bodyMat.color = new Color(0.8f, 0.81f, 0.84f);
            _bodyMat.SetFloat("_Glossiness", 0.62f); _bodyMat.SetFloat("_Metallic", 0.25f);
            _noseMat = new Material(std);
            _noseMat.color = new Color(0.62f, 0.09f, 0.07f); _noseMat.SetFloat("_Glossiness", 0.55f);
            _finMat = new Material(std);
            _finMat.color = new Color(0.16f, 0.17f, 0.19f); _finMat.SetFloat("_Glossiness", 0.45f); _finMat.SetFloat("_Metallic", 0.4f);

            _flameMat = new Material(std); _flameMat.color = new Color(1f, 0.55f, 0.18f);
            _flameMat.EnableKeyword("_EMISSION");
            _flameMat.SetColor("_EmissionColor", new Color(1f, 0.42f, 0.1f) * 2.4f);
        }

        /// <summary>
        /// Cone with its apex at (0,1,0) and a radius-0.5 base at y=0, split into 16 segments.
        /// </summary>
        private static Mesh ConeMesh
        {
            get
            {
                if (_coneMesh != null) return _coneMesh;
                var verts = new List<Vector3>(); var uvs = new List<Vector2>(); var tris = new List<int>();
                verts.Add(new Vector3(0, 1, 0));
                // Every side triangle shares the apex vertex, so RecalculateNormals gives the
                // sides smooth shading.
                uvs.Add(new Vector2(0.5f, 1)); //apex
                for (int i = 0; i < 16; ++i)
                {
                    float a = i / 16f * Mathf.PI * 2f;
                    verts.Add(new Vector3(0.5f * Mathf.Cos(a), 0, 0.5f * Mathf.Sin(a)));
                    uvs.Add(new Vector2(i / 16f, 0));
                }
                for (int i = 0; i < 16; ++i)
                {
                    int a = 1 + i, b = 1 + (i + 1) % 16;
                    tris.Add(0); tris.Add(b); tris.Add(a);
                }
                //base disc, once for each winding
                for (int b = 0; b < 2; ++b)
                {
                    int c = verts.Count; verts.Add(Vector3.zero); uvs.Add(new Vector2(0.5f, 0.5f));
                    int ring = verts.Count;
                    for (int i = 0; i < 16; ++i)
                    {
                        float a = i / 16f * Mathf.PI * 2f;
                        verts.Add(new Vector3(0.5f * Mathf.Cos(a), 0, 0.5f * Mathf.Sin(a))); uvs.Add(new Vector2(i / 16f, 0));
                    }
                    for (int i = 0; i < 16; ++i)
                    {
                        int a = ring + i, bb = ring + (i + 1) % 16;
                        if (b == 0) { tris.Add(c); tris.Add(a); tris.Add(bb); }
                        else { tris.Add(c); tris.Add(bb); tris.Add(a); }
                    }
                }
                var mesh = new Mesh { name = "GND_cone" };
                mesh.SetVertices(verts);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                _coneMesh = mesh;
                return mesh;
            }
        }


    }

    //A short-lived point light for a missile's muzzle flash.
    public class GundamMissileFlash : MonoBehaviour
    {
        /// <summary>
        /// Run must be called right after the component is added; an Update that finds no light
        /// destroys the object.
        /// </summary>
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
            if (_light == null) { Destroy(gameObject); return; }
            _life -= Time.deltaTime;
            if (_life <= 0f) { Destroy(gameObject); return; }
            float t = _life / _maxLife;
            // t runs from 1 to 0, so at half the lifetime the intensity is 7 × 0.25 = 1.75.
            _light.intensity = Peak * t * t; //quadratic fade-out
        }

        private Light _light;
        private float _life, _maxLife;
        private const float Peak = 7f;
    }
}
