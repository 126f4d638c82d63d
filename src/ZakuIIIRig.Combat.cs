/*
 * Holds the rig's combat effects and throwaway visuals. The melee starters set 0..1 timers that
 * Simulate advances and Animate reads. The impact methods run overlap queries, and every hit,
 * including ram contacts and tracer hits, goes through ApplyHit, which filters self, team and a
 * 0.3 s per-target cooldown before applying damage and a push. Shake only merges requests;
 * LateUpdate puts a noise offset on top of the camera's pose and undoes it on the next LateUpdate.
 * The jet, wind, dust and spark systems are built on first use, simulate in world space and get
 * particles only from Emit. OnDied and CorpseStep bring the wreck down onto the deck.
 */
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

namespace HorizonCar
{
    public partial class ZakuIIIRig
    {
        /// <summary>
        /// Requests are merged, not queued. A running shake is extended only if the new one
        /// outlasts the time left, and the stronger magnitude wins. Example: 0.1 s into a 0.3 s
        /// shake, a 0.35 s request makes it end at 0.45 s. Nothing happens unless a driver is
        /// seated.
        /// </summary>
        public void Shake(float duration, float magnitude)
        {
            if (!Driving)
            {
                return;
            }
            // With no shake running, the clock restarts so the new duration counts from now.
            if (_shakeDur <= 0f) _shakeT = 0f;
            if (duration > _shakeDur - _shakeT)
            {
                _shakeDur = _shakeT + duration;
            }
            _shakeMag = Mathf.Max(_shakeMag, magnitude);
        }

        /// <summary>
        /// The rotation offset applied last frame, compared against the camera in RevertShake.
        /// </summary>
        private Quaternion _shakeRot = Quaternion.identity;
        private void RevertShake()
        {
            // The flag stops a second call in the same frame from restoring twice.
            if (!_shakeApplied)
            {
                return;
            }
            if (_shakeCam != null)
            {
                // Restore only a pose the camera has not moved since, so its fresh pose is not reverted.
                if (_shakeCam.localPosition == _shakeLocalPos + _shakeLocalRot * _shakePos)
                {
                    _shakeCam.localPosition = _shakeLocalPos;
                }
                if (_shakeCam.localRotation == _shakeLocalRot * _shakeRot)
                {
                    _shakeCam.localRotation = _shakeLocalRot;
                }
            }
            _shakeApplied = false;
        }

        private void LateUpdate()
        {
            // Last frame's offset is undone first so offsets never stack. The camera's current
            // local pose is then recorded as the base, and the new offset goes on top of it.
            RevertShake();
            if (_shakeDur <= 0f)
            {
                return;
            }
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null)
            {
                return;
            }
            _shakeCam = cam;
            _shakeLocalPos = cam.localPosition;
            _shakeLocalRot = cam.localRotation;
            // Unscaled time keeps the shake running at any time scale.
            _shakeT += Time.unscaledDeltaTime;
            // Strength falls with the square of the remaining fraction: a quarter at half time and
            // zero at the end.
            float u = Mathf.Clamp01(1f - _shakeT / _shakeDur);
            float mag = _shakeMag * u * u;
            // Perlin samples in 0..1 are recentred to −1..1, with each axis at its own frequency
            // and offset so the axes do not move in step. The rotation jitter reaches 11·mag
            // degrees of pitch and 7·mag of yaw.
            _shakePos = new Vector3((Mathf.PerlinNoise(_shakeT * 31f, 0f) - 0.5f) * 2f,
                                    (Mathf.PerlinNoise(0f, _shakeT * 37f) - 0.5f) * 2f,
                                    (Mathf.PerlinNoise(_shakeT * 23f, 7f) - 0.5f) * 2f) * mag;
            _shakeRot = Quaternion.Euler((Mathf.PerlinNoise(_shakeT * 41f, 3f) - 0.5f) * mag * 22f,
                                         (Mathf.PerlinNoise(9f, _shakeT * 43f) - 0.5f) * mag * 14f,
                                         0f);
            cam.localPosition = _shakeLocalPos + _shakeLocalRot * _shakePos;
            cam.localRotation = _shakeLocalRot * _shakeRot;
            _shakeApplied = true;
            // Once the time is up the shake is cleared. The offset applied this frame is still
            // undone on the next LateUpdate.
            if (_shakeT >= _shakeDur)
            {
                _shakeDur = 0f;
                _shakeMag = 0f;
            }
        }

        private void Landing(float impact)
        {
            if (_audio != null)
            {
                // The landing sound gets the impact as a 0..1 fraction of JumpVel.
                _audio.Land(Mathf.Clamp01(impact / ZakuIIIProfile.JumpVel));
            }
            float k = ZakuIIIProfile.K;
            Vector3 p = _rb.position;
            // Three dust puffs spread across the body.
            for (int i = -1; i <= 1; i++)
            {
                // Three puffs at steps −1, 0 and +1, each offset 0.9·K sideways and 0.3·K along z.
                EmitDust(new Vector3(p.x + i * 0.9f * k, _groundY + 0.1f * k, p.z + 0.3f * k * i), 22f, 2.2f * k);
            }
            float n = Mathf.Clamp01(impact / ZakuIIIProfile.JumpVel);
            // Only landings with an impact above 3.5 hurt nearby units. A box with half extents
            // 3.1, 0.9 and 3.1 (times K) on the ground deals 220 + 500·n, which is 720 when the
            // impact equals JumpVel.
            if (impact > 3.5f)
            {
                StompBox(new Vector3(p.x, _groundY + 0.3f * k, p.z), new Vector3(3.1f, 0.9f, 3.1f) * k,
                         220f + n * 500f, (8f + n * 9f) * k * 0.7f);
            }
            CarLog.Log("[Zaku3] landing impact=" + impact.ToString("F1"));
        }

        private void StompBox(Vector3 center, Vector3 half, float damage, float knock)
        {
            // The box is axis-aligned, tests all layers and ignores triggers. Colliders under this
            // rig's own root are skipped. A unit with several colliders inside the box is still
            // hurt only once, because ApplyHit's cooldown blocks the repeats.
            Collider[] cols = Physics.OverlapBox(center, half, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (c.transform.root == transform.root)
                {
                    continue;
                }
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null)
                {
                    continue;
                }
                ApplyHit(dh, center, damage, knock, 0.55f);
            }
        }

        private void RamSweep(Vector3 pos, Quaternion rot)
        {
            float k = ZakuIIIProfile.K;
            // The box is centred 2.6·K above the body and turned with it. Damage is 40 plus 55 for
            // each unit of speed above RamMinSpeed, and the push is 0.9 × speed capped at 16.
            Vector3 center = pos + rot * new Vector3(0f, 2.6f * k, 0f);
            Collider[] cols = Physics.OverlapBox(center, RamHalfRef * k, rot, ~0, QueryTriggerInteraction.Ignore);
            float speedAbs = Mathf.Abs(_speed);
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (c.transform.root == transform.root)
                {
                    continue;
                }
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null)
                {
                    continue;
                }
                ApplyHit(dh, center, (speedAbs - ZakuIIIProfile.RamMinSpeed) * 55f + 40f,
                         Mathf.Min(16f, speedAbs * 0.9f), 0.3f);
            }
        }

        public void HandleCollision(Collision c)
        {
            if (!Converted || _dead)
            {
                return;
            }
            // Uses the larger of the contact's relative speed and the rig's own speed, so both
            // being struck and running into something count.
            float spd = Mathf.Max(c.relativeVelocity.magnitude, Mathf.Abs(_speed));
            if (spd < ZakuIIIProfile.RamMinSpeed)
            {
                return;
            }
            DataHandler dh = c.collider.GetComponentInParent<DataHandler>();
            if (dh == null)
            {
                return;
            }
            // The first contact point if there is one, otherwise the centre of the other
            // collider's bounds.
            Vector3 contact = c.contacts.Length != 0 ? c.contacts[0].point : c.collider.bounds.center;
            // Damage is 30 plus 45 per unit of speed above RamMinSpeed; the push is 0.8 × speed.
            ApplyHit(dh, contact, (spd - ZakuIIIProfile.RamMinSpeed) * 45f + 30f,
                     spd * 0.8f, 0.3f);
        }

        // Damage plus a push on an enemy, at most once per 0.3 s per target.
        private void ApplyHit(DataHandler dh, Vector3 fromPoint, float damage, float knock, float up)
        {
            // Null, the rig itself, the dead and its own team are ignored.
            if (dh == null || dh == Data || dh.Dead)
            {
                return;
            }
            if (dh.team == Data.team)
            {
                return;
            }
            // The hit marker lights even when the cooldown below then blocks the damage.
            _hitMarkerT = 0.24f;
            float now = Time.time;
            float last;
            // Per-target cooldown by Time.time: a unit hit less than 0.3 s ago is skipped, so
            // overlapping queries and units with several colliders are not hit twice.
            if (_hitCd.TryGetValue(dh, out last) && now - last < 0.3f)
            {
                return;
            }
            _hitCd[dh] = now;
            Vector3 selfPos = _rb.position;
            // The push direction is horizontal, from this body to the target's main rigidbody, or
            // to the hit point when there is none. When the two are closer than 0.1, the rig's own
            // forward is used.
            Vector3 dir = (dh.mainRig != null ? dh.mainRig.position : fromPoint) - selfPos;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = _rb.transform.forward;
            }
            dir.Normalize();

            if (dh.healthHandler != null)
            {
                // Damage is capped at 900 and then scaled by 0.8, so a single hit deals at most
                // 720.
                dh.healthHandler.TakeDamage(Mathf.Min(900f, damage) * 0.8f, dir, Unit, DamageType.Normal);
            }
            Rigidbody r = dh.mainRig;
            if (r != null && !r.isKinematic)
            {
                // VelocityChange ignores the target's mass. The vertical part is up × knock; knock
                // 10 with up 0.55 adds 5.5 upward.
                r.AddForce(dir * knock + Vector3.up * up * knock, ForceMode.VelocityChange);
            }
        }

        private void StartPunch(bool hook)
        {
            // The 0.2 s punch cooldown and a running stomp block a new punch.
            if (_punchCd > 0f || _stompT >= 0f)
            {
                return;
            }
            // A hook uses the arm with negative OutSign and a straight the positive one. That arm
            // must have no punch running, or be at least 95% through it.
            int side = ArmOnSide(hook ? -1f : 1f);
            if (_punchT[side] >= 0f && _punchT[side] < 0.95f)
            {
                return;
            }
            _punchHook[side] = hook;
            _punchT[side] = 0f;
            _punchHit[side] = false;
            _punchCd = 0.20f;
            _punchAimDip[side] = 0f;
            // With a live lock target between 0.2 and 12·K away horizontally, the strike dips by
            // the target's elevation angle below the shoulder, 0..42°. A target 2 lower and 4 away
            // gives about 26.6°.
            DataHandler target = _lockTarget;
            if (target != null && !target.Dead && target.mainRig != null)
            {
                Vector3 shoulder = _upper[side] != null ? _upper[side].position : _rb.position;
                Vector3 to = target.mainRig.position - shoulder;
                Vector3 flat = new Vector3(to.x, 0f, to.z);
                float dist = flat.magnitude;
                if (dist > 0.2f && dist < 12f * ZakuIIIProfile.K)
                {
                    // A target below the shoulder dips the strike.
                    float elev = -Mathf.Atan2(to.y, dist) * Mathf.Rad2Deg;
                    _punchAimDip[side] = Mathf.Clamp(elev, 0f, 42f);
                }
            }
        }

        private void StartStomp()
        {
            // A stomp needs no stomp running, its 0.9 s cooldown over and no punch active.
            if (_stompCd > 0f || _stompT >= 0f)
            {
                return;
            }
            if (_punchT[0] >= 0f || _punchT[1] >= 0f)
            {
                return;
            }
            // It uses the leg whose hip offset has positive x, and seeds that foot's blend with
            // its current position so Animate eases it from there.
            _stompLeg = LegOnSide(1f);
            _stompT = 0f;
            _stompHit = false;
            _stompCd = 0.9f;
            FootState fs = _footState[_stompLeg];
            fs.Blend = _foot[_stompLeg] != null ? _foot[_stompLeg].position : _rb.position;
            fs.HasBlend = true;
            _footState[_stompLeg] = fs;
        }

        private void StartKick()
        {
            // Same pattern as the stomp, using the leg on the negative-x side with a 1.1 s
            // cooldown; a running stomp or punch blocks it.
            if (_kickCd > 0f || _kickT >= 0f)
            {
                return;
            }
            if (_stompT >= 0f)
            {
                return;
            }
            if (_punchT[0] >= 0f || _punchT[1] >= 0f)
            {
                return;
            }
            _kickLeg = LegOnSide(-1f);
            _kickT = 0f;
            _kickHit = false;
            _kickCd = 1.1f;
            FootState fs = _footState[_kickLeg];
            fs.Blend = _foot[_kickLeg] != null ? _foot[_kickLeg].position : _rb.position;
            fs.HasBlend = true;
            _footState[_kickLeg] = fs;
        }

        private int ArmOnSide(float sign)
        {
            // Returns the first arm whose OutSign has the requested sign. If neither does, it
            // returns index 1 for a positive sign and 0 for a negative one.
            for (int i = 0; i < 2; i++)
            {
                if (_arm[i].OutSign * sign > 0f)
                {
                    return i;
                }
            }
            return sign > 0 ? 1 : 0;
        }

        private int LegOnSide(float sign)
        {
            // Returns the first leg whose hip offset x has the sign, or 0 if none does.
            for (int i = 0; i < 2; i++)
            {
                if (_hipOff[i].x * sign > 0f)
                {
                    return i;
                }
            }
            return 0;
        }

        private void PunchImpact(int s)
        {
            float k = ZakuIIIProfile.K;
            // Without a hand transform the fist is a fixed point in root space.
            Vector3 fist = _hand[s] != null ? _hand[s].position
                : _root.TransformPoint(new Vector3(0.7f * k, 2.2f * k, 1.6f * k));
            // A hook deals 460 and pushes harder and higher than a straight's 380. ApplyHit scales
            // these to 368 and 304.
            float damage = _punchHook[s] ? 460f : 380f;
            float knock = (_punchHook[s] ? 15f : 12f) * k * 0.55f;
            float up = _punchHook[s] ? 0.85f : 0.55f;

            // A dipped strike moves the hit sphere down with it.
            Vector3 hit = fist + Vector3.down * (0.6f * k) * (_punchAimDip[s] / 42f);
            // The hit sphere, radius 1.35·K, moves down by up to 0.6·K at the full 42° dip.
            Collider[] cols = Physics.OverlapSphere(hit, 1.35f * k, ~0, QueryTriggerInteraction.Ignore);
            // any becomes true when at least one collider belongs to another unit's DataHandler;
            // only then do the shake and sound run.
            bool any = false;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (c.transform.root == transform.root)
                {
                    continue;
                }
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null)
                {
                    continue;
                }
                ApplyHit(dh, hit, damage, knock, up);
                any = true;
            }
            if (any)
            {
                Shake(0.18f, 0.22f);
                if (_audio != null)
                {
                    _audio.PunchImpact();
                }
            }
        }

        private void StompImpact()
        {
            float k = ZakuIIIProfile.K;
            Vector3 foot = _foot[_stompLeg] != null ? _foot[_stompLeg].position : _rb.position;
            // A box at the stomping foot, 0.3·K above the last ground height, with half extents
            // 2.4, 0.9 and 2.4 times K, deals 620. The dust, shake and sound run whether or not
            // anything is hit.
            Vector3 center = new Vector3(foot.x, _groundY + 0.3f * k, foot.z);
            StompBox(center, new Vector3(2.4f, 0.9f, 2.4f) * k, 620f, 14f * k * 0.6f);
            for (int i = -1; i <= 1; i++)
            {
                EmitDust(new Vector3(center.x + i * 1.2f * k, _groundY + 0.12f * k, center.z + i * 0.6f * k),
                         26f, 2.6f * k);
            }
            Shake(0.35f, 0.32f);
            if (_audio != null)
            {
                _audio.StompImpact();
            }
        }

        private void KickImpact()
        {
            float k = ZakuIIIProfile.K;
            // The hit centre sits 0.4·K ahead of the kicking foot and 0.1·K up, with radius 1.5·K
            // and 520 damage. The sound always plays, but the shake only on a hit.
            Vector3 foot = (_foot[_kickLeg] != null ? _foot[_kickLeg].position : _rb.position)
                           + fwdFlat() * (0.4f * k)
                           + Vector3.up * (0.1f * k);
            Collider[] cols = Physics.OverlapSphere(foot, 1.5f * k, ~0, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < cols.Length; i++)
            {
                Collider c = cols[i];
                if (c.transform.root == transform.root)
                {
                    continue;
                }
                DataHandler dh = c.GetComponentInParent<DataHandler>();
                if (dh == null)
                {
                    continue;
                }
                ApplyHit(dh, foot, 520f, 16f * k * 0.55f, 0.42f);
                any = true;
            }
            if (any)
            {
                Shake(0.22f, 0.24f);
            }
            if (_audio != null)
            {
                _audio.KickImpact();
            }
        }

        private Vector3 fwdFlat()
        {
            // The heading with its height removed. Facing straight up or down falls back to world
            // forward.
            Vector3 f = _rb.transform.forward;
            f.y = 0f;
            return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
        }

        private void EnsureJets()
        {
            // Builds the four nozzle anchors under the root and one jet particle system. Each call
            // makes new objects, so EnsureJetsExists is the guarded way in. In root space before
            // multiplying by K, indices 0 and 1 are the outer pair and 2 and 3 the inner pair;
            // even indices sit on the negative-x side.
            float[] xs = new float[] { -0.565f, 0.565f, -0.28f, 0.28f };
            float[] ys = new float[] { 5.25f, 5.25f, 5.01f, 5.01f };
            float[] zs = new float[] { -1.175f, -1.175f, -1.23f, -1.23f };
            for (int i = 0; i < JetNozzleCount; i++)
            {
                GameObject n = new GameObject("HZD_ZNozzle" + i);
                n.transform.SetParent(_root, false);
                n.transform.localPosition = new Vector3(xs[i], ys[i], zs[i]) * ZakuIIIProfile.K;
                _nozzle[i] = n.transform;
            }

            GameObject go = new GameObject("HZD_ZJets");
            // The system is left unparented and simulates in world space, so emitted flames stay
            // where they were spawned as the body moves on.
            go.transform.SetParent(null);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Emission and looping are off, so particles come only from Emit calls.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 1600;
            m.startSpeed = 0f;
            m.duration = 4f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size swells to 0.85 early, then shrinks to nearly nothing. Colour runs from hot to
            // dark red, with alpha fading in over the first 10% and out after 55%.
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 0.58f);
            curve.AddKey(0.18f, 0.85f);
            curve.AddKey(1f, 0.04f);
            size.size = new ParticleSystem.MinMaxCurve(1f, curve);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(1f, 0.94f, 0.70f), 0f),
                    new GradientColorKey(new Color(1f, 0.52f, 0.16f), 0.16f),
                    new GradientColorKey(new Color(0.92f, 0.14f, 0.05f), 0.5f),
                    new GradientColorKey(new Color(0.40f, 0.03f, 0.01f), 1f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.1f),
                    new GradientAlphaKey(1f, 0.55f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = new ParticleSystem.MinMaxGradient(g);
            EnsureSoftDot();
            _jetMat = BuildParticleMaterial(true, _softDot);
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.material = _jetMat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            _jets = ps;
        }

        private void BurstJets()
        {
            // A one-off puff for jumps, flight start and spins: 20 particles per outer nozzle and
            // 12 per inner one, with the outer pair longer and wider.
            EnsureJetsExists();
            for (int i = 0; i < JetNozzleCount; i++)
            {
                Vector3 origin = _nozzle[i].position;
                int count = i < 2 ? 20 : 12;
                float len = i < 2 ? 1.8f : 1.35f;
                float rad = i < 2 ? 0.85f : 0.55f;
                // Even nozzles push outward toward negative x, and odd ones toward positive x.
                float side = (i % 2 == 0) ? -1f : 1f;
                for (int j = 0; j < count; j++)
                {
                    EmitJet(origin, len, rad, side);
                }
            }
        }

        private void EnsureJetsExists()
        {
            if (_jets == null)
            {
                EnsureJets();
            }
        }

        private void EmitJet(Vector3 origin, float len, float size, float side)
        {
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
            p.position = origin;
            // The direction is mostly backward in root space, tilted down by 0.04..0.36 and
            // outward by side, with a little jitter. len scales the speed, and K's square root
            // scales both speed and lifetime.
            Vector3 dir = _root.TransformDirection(new Vector3(
                side * Random.Range(0.10f, 0.38f) + Random.Range(-0.06f, 0.06f),
                Random.Range(-0.36f, -0.04f),
                -1f).normalized);
            p.velocity = dir * Random.Range(9f, 16f) * (len * 0.5f) * Mathf.Sqrt(ZakuIIIProfile.K);
            p.startSize = Random.Range(size * 0.85f, size * 1.7f) * ZakuIIIProfile.K;
            p.startLifetime = Random.Range(0.26f, 0.58f) * Mathf.Sqrt(ZakuIIIProfile.K);
            p.startColor = new Color(1f, 0.9f, 0.72f, 1f);
            _jets.Emit(p, 1);
        }

        private void UpdateJets(float dt)
        {
            if (!_thrustOn)
            {
                return;
            }
            _jets.transform.position = _nozzle[0].position;
            // Continuous jets run only while thrusting. A running carry turns 110 per second into
            // whole rounds of one particle per nozzle. At 60 fps about 1.8 accumulate per frame,
            // so frames alternate between one and two rounds, with at most 6 per frame; the
            // fraction carries over.
            _jetCarry += 110f * dt;
            int n = Mathf.Min(6, (int)_jetCarry);
            _jetCarry -= n;
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < JetNozzleCount; j++)
                {
                    EmitJet(_nozzle[j].position, j < 2 ? 1.7f : 1.3f, j < 2 ? 0.75f : 0.52f,
                            j % 2 == 0 ? -1f : 1f);
                }
            }
        }

        private void EnsureWind()
        {
            // Returns at once when the wind system exists, since UpdateWind calls this on every
            // emitting frame.
            if (_wind != null)
            {
                return;
            }
            GameObject go = new GameObject("HZD_ZWind");
            go.transform.SetParent(null);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 700;
            m.startSpeed = 0f;
            m.duration = 4f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 0.25f);
            curve.AddKey(0.35f, 1.0f);
            curve.AddKey(1f, 0.15f);
            size.size = new ParticleSystem.MinMaxCurve(1f, curve);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.86f, 0.95f, 1f), 0f),
                    new GradientColorKey(new Color(0.95f, 0.99f, 1f), 1f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.85f, 0.25f),
                    new GradientAlphaKey(0.55f, 0.7f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = new ParticleSystem.MinMaxGradient(g);
            EnsureSoftDot();
            _windMat = BuildParticleMaterial(false, _softDot);
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.material = _windMat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            _wind = ps;
        }

        private void UpdateWind(float dt)
        {
            float spd = Mathf.Abs(_speed);
            // Wind strength is zero on the ground. In the air it is at least 0.7 of the smoothed
            // air speed. In flight it is at least 0.35, rising to 1 as speed goes from 1.2× walk
            // speed up by a further 0.9× cruise speed. This local flight01 is not the _flight01
            // blend.
            float flight01 = Mathf.Clamp01((spd - ZakuIIIProfile.WalkSpeed * 1.2f)
                                           / (ZakuIIIProfile.FlightCruiseSpeed * 0.9f));
            float amt = _grounded
                ? 0f
                : Mathf.Max(_airSpeedSmooth * 0.7f, _flightMode ? 0.35f + 0.65f * flight01 : 0f);
            // Weak wind emits nothing and does not create the system.
            if (amt <= 0.03f)
            {
                return;
            }
            EnsureWind();
            // Uses the forward speed, or the flight velocity's size when the forward speed is near
            // zero. Below 0.5 nothing is emitted.
            float speed = spd > 0.1f ? spd : (_flightVel.magnitude > 0.1f ? _flightVel.magnitude : 0f);
            if (speed < 0.5f)
            {
                return;
            }
            // 12 to 58 particles per second depending on strength, carried like the jets and
            // capped at 9 per frame.
            _windCarry += (12f + 46f * amt) * dt;
            int n = Mathf.Min(9, (int)_windCarry);
            _windCarry -= n;
            Quaternion heading = Quaternion.Euler(0f, _yaw, 0f);
            for (int i = 0; i < n; i++)
            {
                EmitWind(heading, amt, speed);
            }
        }

        private void EmitWind(Quaternion rot, float amt, float speed)
        {
            float k = ZakuIIIProfile.K;
            // Streaks travel against the direction of motion, taken from the flight velocity when
            // moving and from the heading otherwise.
            Vector3 fwd = _flightVel.magnitude > 0.3f ? _flightVel.normalized : rot * Vector3.forward;
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
            Vector3 body = _rb != null ? _rb.position : transform.position;
            // Streaks spawn in a box around the body in heading space: ±1.9 wide, 0.5..5.7 high
            // and ±1.3 deep, before K. They move backward at 0.85..1.35 of the travel speed, so
            // they rush past.
            Vector3 local = new Vector3(
                Random.Range(-1f, 1f) * 1.90f,
                Random.Range(-2.6f, 2.6f) + 3.10f,
                Random.Range(-1.3f, 1.3f)) * k;
            p.position = body + rot * local;
            p.velocity = -fwd * Random.Range(0.85f, 1.35f) * speed
                         + Vector3.up * Random.Range(-0.6f, 0.6f) * k;
            p.startSize = Random.Range(0.42f, 1.05f) * k;
            p.startLifetime = Random.Range(0.28f, 0.55f);
            // Alpha runs 0.30..0.65 with strength.
            p.startColor = new Color(1f, 1f, 1f, Mathf.Clamp01(0.30f + 0.35f * amt));
            _wind.Emit(p, 1);
        }

        private void EnsureDust()
        {
            // Not guarded itself; EmitDust calls it only when no dust system exists yet.
            GameObject go = new GameObject("HZD_ZDust");
            go.transform.SetParent(null);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule m = ps.main;
            m.loop = false;
            m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.maxParticles = 400;
            m.startSpeed = 0f;
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // Dust drifts up at 0.25 with a little noise, growing to 1.3× its start size while it
            // fades.
            vel.y = new ParticleSystem.MinMaxCurve(0.25f);
            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.25f);
            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, 0.4f);
            curve.AddKey(1f, 1.3f);
            size.size = new ParticleSystem.MinMaxCurve(1f, curve);
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(new Color(0.66f, 0.58f, 0.44f), 0f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.9f, 0.25f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = new ParticleSystem.MinMaxGradient(g);
            EnsureSoftDot();
            _dustMat = BuildParticleMaterial(false, _softDot);
            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.material = _dustMat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            _dust = ps;
        }

        private void EnsureSoftDot()
        {
            // The texture is static, so one copy is shared by every rig and built once.
            if (_softDot != null)
            {
                return;
            }
            // 64×64 with mipmaps, clamped so the edge does not wrap.
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            // Soft radial falloff, fine for quads tinted per particle.
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres are mapped to −1..1. Alpha is full within radius 0.08,
                    // smoothsteps to 0 at radius 1 and is 0 in the corners, then is reshaped as
                    // a²·0.85 + a·0.15 to tighten the bright core.
                    float dx = ((x + 0.5f) / 64f) * 2f - 1f;
                    float dy = ((y + 0.5f) / 64f) * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 1f, r)));
                    px[y * 64 + x] = new Color(1f, 1f, 1f, a * a * 0.85f + a * 0.15f);
                }
            }
            t.SetPixels(px);
            t.Apply();
            _softDot = t;
        }

        /// <summary>
        /// One cached shader per blend kind. Being static, the search runs once per process.
        /// </summary>
        private static Shader _sAdd, _sAlpha;
        /// <summary>
        /// The tried flags also cache a failed search, so a missing shader is not searched for
        /// again.
        /// </summary>
        private static bool _sAddTried, _sAlphaTried;

        // Borrows a particle shader from the game's own particle renderers
        // (cached per blend kind), falling back to known shader names.
        private static Shader PickParticleShader(bool additive)
        {
            if (additive ? _sAddTried : _sAlphaTried)
            {
                return additive ? _sAdd : _sAlpha;
            }
            Shader best = additive ? _sAdd : _sAlpha;
            try
            {
                // Scans the loaded particle renderers for a shader whose name contains Particle
                // but not Premultiply, and contains Additive, or for the alpha kind Alpha without
                // Additive; the first match wins. Any exception during the scan is swallowed, and
                // the name list below is used instead.
                ParticleSystemRenderer[] renderers = Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>();
                for (int i = 0; i < renderers.Length; i++)
                {
                    Material material = renderers[i].sharedMaterial;
                    if (material == null || material.shader == null)
                    {
                        continue;
                    }
                    string n = material.shader.name ?? "";
                    bool particle = n.IndexOf("Particle", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && n.IndexOf("Premultiply", System.StringComparison.OrdinalIgnoreCase) < 0;
                    if (!particle)
                    {
                        continue;
                    }
                    bool isAdditive = n.IndexOf("Additive", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isAlpha = n.IndexOf("Alpha", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && !isAdditive;
                    if (additive ? isAdditive : isAlpha)
                    {
                        best = material.shader;
                        break;
                    }
                }
            }
            catch
            {
            }
            // Preference order for Shader.Find when the scan found nothing.
            string[] names = additive
                ? new string[] { "Particles/Additive (Soft)", "Particles/Additive",
                                 "Mobile/Particles/Additive", "Legacy Shaders/Particles/Additive",
                                 "Particles/Standard Unlit" }
                : new string[] { "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended",
                                 "Legacy Shaders/Particles/Alpha Blended",
                                 "Particles/Standard Unlit", "Sprites/Default" };
            if (best == null)
            {
                for (int i = 0; i < names.Length; i++)
                {
                    Shader s = Shader.Find(names[i]);
                    if (s != null)
                    {
                        best = s;
                        break;
                    }
                }
            }
            if (additive)
            {
                _sAdd = best;
                _sAddTried = true;
            }
            else
            {
                _sAlpha = best;
                _sAlphaTried = true;
            }
            CarLog.Log("[Zaku3] particle shader (" + (additive ? "add" : "alpha") + "): "
                       + (best != null ? best.name : "none -> Standard fallback"));
            return best;
        }

        private static Material BuildParticleMaterial(bool additive, Texture2D dot)
        {
            // When no particle shader was found, Standard is set up for transparent blending by
            // hand. Additive uses One/One and alpha uses SrcAlpha/OneMinusSrcAlpha, with no depth
            // writes and no gloss, and additive also gets a grey emission.
            Shader s = PickParticleShader(additive);
            Material m;
            if (s != null)
            {
                m = new Material(s);
            }
            else
            {
                // fallback
                m = new Material(Shader.Find("Standard"));
                m.SetFloat("_Mode", 2f);
                m.SetInt("_SrcBlend", additive ? (int)BlendMode.One : (int)BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", additive ? (int)BlendMode.One : (int)BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.SetFloat("_Glossiness", 0f);
                if (additive && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", new Color(0.55f, 0.55f, 0.55f));
                }
            }
            // Round dot as the particle texture, in whichever slot the shader has.
            if (dot != null)
            {
                if (m.HasProperty("_MainTex"))
                {
                    m.SetTexture("_MainTex", dot);
                }
                if (m.HasProperty("_BaseMap"))
                {
                    m.SetTexture("_BaseMap", dot);
                }
            }
            // A white tint goes into whichever colour slot exists, so per-particle colours come
            // through unchanged.
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", Color.white);
            }
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", Color.white);
            }
            m.renderQueue = (int)RenderQueue.Transparent;
            return m;
        }

        private void EmitDust(Vector3 origin, float count, float size)
        {
            if (_dust == null)
            {
                EnsureDust();
            }
            // count is rounded to whole particles. size is absolute and is not scaled here.
            int n = Mathf.RoundToInt(count);
            Vector3 fwd = _root.forward;
            float k = ZakuIIIProfile.K;
            for (int i = 0; i < n; i++)
            {
                ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
                // Particles spawn within 0.2·K of the origin and drift backward, sideways and up.
                // K's square root scales their speed and lifetime.
                p.position = origin + Random.insideUnitSphere * 0.2f * k;
                p.velocity = (-fwd * Random.Range(0.2f, 1.2f)
                              + _root.TransformDirection(Vector3.right) * Random.Range(-1f, 1f)
                              + Vector3.up * Random.Range(0.4f, 1.4f)) * Mathf.Sqrt(k);
                p.startSize = Random.Range(size * 0.5f, size * 1.2f);
                p.startLifetime = Random.Range(0.7f, 1.6f) * Mathf.Sqrt(k);
                p.startColor = new Color(0.66f, 0.58f, 0.44f, Random.Range(0.3f, 0.5f));
                _dust.Emit(p, 1);
            }
        }

        private void OnDied()
        {
            // Runs only once: the flag turns repeated calls from Update into no-ops.
            if (_dead)
            {
                return;
            }
            _dead = true;
            CarLog.Log("[Zaku3] destroyed");
            if (_shell != null)
            {
                for (int i = 0; i < _shell.Length; i++)
                {
                    if (_shell[i] != null)
                    {
                        _shell[i].gameObject.layer = 9;
                    }
                }
            }
            // The body leaves physics entirely, and CorpseStep moves it by hand from here on.
            _rb.isKinematic = true;
            _rb.useGravity = false;
            _rb.velocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            // The fall starts at a downward speed of 1.5, from the current position and the last
            // ground height.
            _corpsePhase = 0;
            _corpseVy = -1.5f;
            _corpsePos = _rb.position;
            _corpseFloor = _groundY;
            _corpseT = 0f;
            _corpseFrom = _rb.rotation;
            float y = _rb.rotation.eulerAngles.y;
            // The target pose keeps the heading, pitches 90° face-down and adds a random 5..13°
            // roll to either side.
            float roll = Random.Range(5f, 13f) * (Random.value < 0.5f ? -1f : 1f);
            _corpseTo = Quaternion.Euler(0f, y, 0f) * Quaternion.Euler(90f, 0f, roll);
            CarHooks.SpawnBlast(_rb.position + Vector3.up * (2.2f * ZakuIIIProfile.K), 2.4f);
            if (_audio != null)
            {
                _audio.Boom(0f);
            }
            // A driven rig reports the death to the manager and ejects the driver.
            if (Driving)
            {
                if (CarManager.Instance != null)
                {
                    CarManager.Instance.OnZakuDied(this);
                }
                EndDrive();
            }
        }

        private void CorpseStep(float dt)
        {
            // Called from Update after death until the wreck is parked: phase 0 falls, 1 settles
            // and 2 stops.
            if (_corpsePhase >= 2 || _rb == null)
            {
                return;
            }
            if (dt <= 0f)
            {
                return;
            }
            float k = ZakuIIIProfile.K;
            ZakuIIIRig.GroundInfo deck;
            // The floor is probed again every step, static surfaces only, from 4·K above the wreck
            // down 140·K. The wreck therefore lands on whatever deck is under it.
            if (TryDeckFrom(_corpsePos + Vector3.up * (4f * k), 140f * k, out deck))
            {
                _corpseFloor = deck.Point.y;
            }
            if (_corpsePhase == 0)
            {
                // Falls under a gravity of 21 units per second squared while turning toward
                // face-down over 0.75 s.
                _corpseVy -= 21f * dt;
                _corpsePos.y += _corpseVy * dt;
                _rb.position = _corpsePos;
                _corpseT = Mathf.Clamp01(_corpseT + dt / 0.75f);
                _rb.rotation = Quaternion.Slerp(_corpseFrom, _corpseTo, Mathf.SmoothStep(0f, 1f, _corpseT));
                // Stops 0.2·K above the floor and records the landing rotation. It then throws
                // three dust puffs, plays a full landing sound and moves to the settle phase.
                if (_corpsePos.y <= _corpseFloor + 0.2f * k)
                {
                    _corpsePos.y = _corpseFloor + 0.2f * k;
                    _rb.position = _corpsePos;
                    _corpseLand = _rb.rotation;
                    _corpseT = 0f;
                    _corpsePhase = 1;
                    for (int i = -1; i <= 1; i++)
                    {
                        EmitDust(new Vector3(_corpsePos.x + i * 1.4f * k, _corpseFloor + 0.1f * k,
                                             _corpsePos.z + i * 0.6f * k), 24f, 2.6f * k);
                    }
                    if (_audio != null)
                    {
                        _audio.Land(1f);
                    }
                    CarLog.Log("[Zaku3] wreck hit the deck at " + _corpsePos);
                }
                return;
            }
            // The wreck settles face-down onto the deck.
            _corpseT = Mathf.Min(1f, _corpseT + dt / 0.4f);
            // Settles over 0.4 s, from the landing rotation to face-down and from 0.2·K to 0.02·K
            // above the floor, then parks.
            float p = Mathf.SmoothStep(0f, 1f, _corpseT);
            _rb.rotation = Quaternion.Slerp(_corpseLand, _corpseTo, p);
            Vector3 settled = _corpsePos;
            settled.y = Mathf.Lerp(_corpsePos.y, _corpseFloor + 0.02f * k, p);
            _rb.position = settled;
            if (_corpseT >= 1f)
            {
                ParkCorpseOnDeck();
                _corpsePhase = 2;
                CarLog.Log("[Zaku3] wreck parked face-down on the deck");
            }
        }

        // Moves the wreck so the lowest point of the body renderer rests on the deck.
        private void ParkCorpseOnDeck()
        {
            if (_root == null || _pelvis == null)
            {
                return;
            }
            // Uses the world bounds of the body part's renderer after the final rotation.
            MeshRenderer shell = _pelvis.GetComponent<MeshRenderer>();
            if (shell == null)
            {
                return;
            }
            Bounds b = shell.bounds;
            if (b.size.sqrMagnitude < 1e-6f)
            {
                return;
            }
            // Shifts the body by the floor minus the lowest bound. A mesh whose lowest point sits
            // 0.4 above the floor moves down 0.4.
            float drop = _corpseFloor - b.min.y;
            Vector3 p = _rb.position;
            p.y += drop;
            _rb.position = p;
            _corpsePos = p;
            CarLog.Log("[Zaku3] wreck seat " + drop.ToString("F2"));
        }
    }
}
