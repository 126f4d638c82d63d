/*
 * Drives the rig's combat, its physical feedback and a few pose helpers: melee starts, hit
 * resolution, ramming, camera shake and recoil, wing swapping, two-bone leg IK and ground probes.
 * The Start methods arm per-limb timers and cooldowns. The Impact, Stomp and Ram methods query
 * physics overlaps and pass every DataHandler found to ApplyHit. ApplyHit drops self, teammates,
 * dead units and repeat hits within 0.3 s, then deals damage and knockback. Shake and Kick only
 * store shake and recoil state; LateUpdate first undoes the previous frame's camera offset, then
 * captures the camera's current pose and applies a new offset on top of it.
 */
using System.Collections.Generic;
using BepInEx;
using Unity.Entities;
using UnityEngine;

namespace HorizonCar
{
    using Sf = StrikeFreedomProfile;

    public partial class StrikeFreedomRig : MonoBehaviour
    {
        /// <summary>
        /// Picks a wing state: 2 for the funnel asset, 1 for the expanded asset, 0 for the
        /// procedural wings. Funnel tuck above 0.02 wins over spread, so tuck 0 with spread 0.7
        /// gives 1. An asset is built on the first frame it is wanted. If the build returns null,
        /// the field stays null, the state falls back to 0 and the build is tried again on the next
        /// call.
        /// </summary>
        private void UpdateWingSwap(float spread)
        {
            int want = _funnelTuck > 0.02f ? 2 : spread > 0.5f ? 1 : 0;
            if (want == 2 && _wingFunnel == null) _wingFunnel = BuildWingAsset("G_wingFunnel", StrikeFreedomWingModel.Funnel);
            if (want == 1 && _wingExpanded == null) _wingExpanded = BuildWingAsset("G_wingExpanded", StrikeFreedomWingModel.Open);
            if (want == 2 && _wingFunnel == null) want = 0;
            if (want == 1 && _wingExpanded == null) want = 0;
            // Visibility is touched only when the state changes, so a steady state costs nothing
            // per frame.
            if (_wingState == want) return;
            _wingState = want;
            _wingFunnelShown = want == 2;
            _wingExpandedShown = want == 1;
            if (_wingFunnel != null) _wingFunnel.gameObject.SetActive(_wingFunnelShown);
            if (_wingExpanded != null) _wingExpanded.gameObject.SetActive(_wingExpandedShown);
            // The procedural wing renderers are the state-0 look, so they are disabled whenever
            // either asset is shown.
            for (int i = 0; i < _wingProcRenderers.Count; i++)
            {
                MeshRenderer r = _wingProcRenderers[i];
                if (r != null) r.enabled = want == 0;
            }
        }

        /// <summary>
        /// Builds one GameObject that carries the model's shared mesh, with one material slot per
        /// split part in part order. It returns null, leaving the caller's field empty, if the
        /// model is null, PumpBuild returns false, the parts are missing or either expanded-wing
        /// material is missing. The object attaches to the backpack, or to the pelvis when there is
        /// no backpack, with zero local offset, so it moves with that bone.
        /// </summary>
        private Transform BuildWingAsset(string name, StrikeFreedomWingModel model)
        {
            if (model == null || !model.PumpBuild()) return null;
            StrikeFreedomWingModel.Part[] parts = model.Split;
            if (parts == null || _wingExpandedMats == null || _wingExpandedMats[0] == null || _wingExpandedMats[1] == null) return null;
            var wing = new GameObject(name);
            Transform parent = _backpack != null ? _backpack : _pelvis;
            wing.transform.SetParent(parent, false);
            wing.transform.localPosition = Vector3.zero;
            wing.transform.localRotation = Quaternion.identity;
            MeshFilter filter = wing.AddComponent<MeshFilter>();
            filter.sharedMesh = model.Shared;
            MeshRenderer rend = wing.AddComponent<MeshRenderer>();
            var mats = new Material[parts.Length];
            // Parts named "mini_bim" take the second expanded material and every other part takes
            // the first.
            for (int i = 0; i < parts.Length; i++) mats[i] = parts[i].Material == "mini_bim" ? _wingExpandedMats[1] : _wingExpandedMats[0];
            rend.sharedMaterials = mats;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            rend.receiveShadows = true;
            return wing.transform;
        }

        /// <summary>
        /// Counts down with scaled frame time and writes at most one line per 1.5 s. Hand and
        /// weapon offsets are rotated by the inverse pelvis rotation, so they read in pelvis axes
        /// and do not change when the rig turns.
        /// </summary>
        private void LogPoseThrottled(Quaternion pelvisRot)
        {
            _poseLogT -= Time.deltaTime;
            if (_poseLogT > 0f) return;
            _poseLogT = 1.5f;
            Quaternion inv = Quaternion.Inverse(pelvisRot);
            string s = "[StrikeFreedom] pose w=" + _weapon + " sw=" + _swingT.ToString("F2")
                + " pu=" + _punchT[0].ToString("F2") + "/" + _punchT[1].ToString("F2")
                + " st=" + _stompT.ToString("F2") + " kk=" + _kickT.ToString("F2")
                + " swi=" + _switchT.ToString("F2")
                + " gnd=" + (_grounded ? 1 : 0) + (_flightMode ? "F" : "") + " hip=" + _hipHSmooth.ToString("F2")
                + " pelEul=" + pelvisRot.eulerAngles.ToString("F0");
            for (int i = 0; i < 2; i++)
            {
                Transform h = _hand[i];
                if (h != null) s += " hand" + i + "=" + (inv * (h.position - _pelvis.position)).ToString("F2");
            }
            for (int w = 0; w < _weaponGo.Length; w++)
            {
                Transform g = _weaponGo[w];
                if (g != null)
                    s += " w" + w + "=" + (inv * (g.position - _pelvis.position)).ToString("F2")
                        + " rod" + (inv * WeaponRodWorld(w)).ToString("F2");
            }
            CarLog.Log(s);
        }

        /// <summary>
        /// Probes from 2.2*K above the body's current height at the given x/z, with a reach of 8*K.
        /// It returns the hit height, or the caller's fallback when nothing is found within reach.
        /// </summary>
        private float GroundYAt(Vector3 xz, float fallback)
        {
            float K = Sf.K;
            Vector3 from = new Vector3(xz.x, _rb.position.y + 2.2f * K, xz.z);
            GroundInfo info;
            if (TryGroundFrom(from, 8f * K, out info)) return info.Point.y;
            return fallback;
        }

        /// <summary>
        /// Looks for a deck from 2*K above the body. The reach is the flight altitude cap plus
        /// 16*K, so a deck is found anywhere the rig can fly above it.
        /// </summary>
        private bool DeckUnderMe()
        {
            GroundInfo info;
            return TryDeckFrom(_rb.position + Vector3.up * (2f * Sf.K), Sf.FlightMaxAlt + 16f * Sf.K, out info);
        }

        /// <summary>
        /// Two-bone IK worked out in root-local space. The knee bends about the root's local X
        /// axis, and the bone rotations come from MapBone with the caller's hinge axis. The hip
        /// angle comes from the law of cosines: with L1 = L2 = 1 and a reach of 1.5, cos = (1 +
        /// 2.25 - 1) / 3 = 0.75, so the angle is about 41.4°.
        /// </summary>
        private void SolveLeg(int s, Vector3 targetWorld, Vector3 hipWorld, float footPitchDeg, Vector3 hingeAxis, bool rigidFoot)
        {
            LegData L = _leg[s];
            Vector3 hipL = _root.InverseTransformPoint(hipWorld);
            Vector3 toT = _root.InverseTransformPoint(targetWorld) - hipL;
            float dist = toT.magnitude;
            // The reach is clamped just inside |L1-L2| and L1+L2 so a valid triangle always exists
            // and the acos argument stays in range. The calf still aims at the unclamped target,
            // so the foot lands on the target even when it is out of reach.
            float dc = Mathf.Clamp(dist, Mathf.Abs(L.L1 - L.L2) + 0.001f, L.L1 + L.L2 - 0.001f);
            // At zero distance the leg points straight down, which avoids dividing by zero.
            Vector3 dir = dist > 1e-5f ? toT / dist : Vector3.down;
            float ang = Mathf.Acos(Mathf.Clamp((L.L1 * L.L1 + dc * dc - L.L2 * L.L2) / (2f * L.L1 * dc), -1f, 1f)) * Mathf.Rad2Deg;
            Vector3 thighDir = Quaternion.AngleAxis(-ang, Vector3.right) * dir;
            Vector3 hingeL = hipL + thighDir * L.L1;
            Vector3 footDirL = (_root.InverseTransformPoint(targetWorld) - hingeL).normalized;
            Vector3 hingeW = _root.TransformPoint(hingeL);
            Quaternion rootRot = _root.rotation;
            // Toe-out shrinks from the full ToeOut angle at rest to 28% of it at smoothed speed 1;
            // the sign of Splay picks the side.
            float splay = Mathf.Sign(L.Splay) * Sf.ToeOut * Mathf.Lerp(1f, 0.28f, Mathf.Clamp01(_speedNSmooth));
            Quaternion calfWorld = MapBone(L.CalfBindQ, footDirL, rootRot, hingeAxis);
            // A rigid foot turns with the calf. Otherwise the foot keeps the root's orientation,
            // with splay about world up and pitch about the root's X axis.
            Quaternion foot = rigidFoot
                ? calfWorld * Quaternion.AngleAxis(splay, Vector3.up) * Quaternion.AngleAxis(footPitchDeg, Vector3.right)
                : Quaternion.AngleAxis(splay, Vector3.up) * rootRot * Quaternion.AngleAxis(footPitchDeg, Vector3.right);
            _thigh[s].SetPositionAndRotation(hipWorld, MapBone(L.ThighBindQ, thighDir, rootRot, hingeAxis));
            _shin[s].SetPositionAndRotation(hingeW, calfWorld);
            _foot[s].SetPositionAndRotation(targetWorld, foot);
        }

        /// <summary>
        /// Runs only while driven or battle-armed. Dust grows with normalized speed. At speedN 0.45
        /// or more, and once the foot's 0.35 s cooldown has passed, it also deals stomp damage: at
        /// speedN 0.5 that is 40 + 60 = 100 damage with knockback (5 + 2.5)*K*0.7 = 5.25*K.
        /// </summary>
        private void OnFootStrike(int s, float speedN)
        {
            if (!Driving && !_battleArmed) return;
            float K = Sf.K;
            bool left = s == 0;
            if (_audio != null) _audio.Footstep(left, speedN);
            Vector3 fp = _foot[s].position;
            EmitDust(new Vector3(fp.x, _groundY + 0.08f * K, fp.z), Mathf.Lerp(12f, 26f, speedN), (1f + speedN * 1.1f) * K);
            if (speedN >= 0.45f && _footState[s].StompCd <= 0f)
            {
                // The foot state is copied out, edited and stored back so the new cooldown
                // persists in the array.
                FootState fs = _footState[s];
                fs.StompCd = 0.35f;
                _footState[s] = fs;
                StompBox(fp, new Vector3(1f, 0.45f, 1.25f) * K, 40f + speedN * 120f, (5f + speedN * 5f) * K * 0.7f);
                Shake(Mathf.Lerp(0.1f, 0.16f, speedN), Mathf.Lerp(0.12f, 0.28f, speedN));
            }
        }

        /// <summary>
        /// Critically damped spring (damping term 2w) stepped with semi-implicit Euler: velocity is
        /// updated first, then position using the new velocity. At 2 Hz, w is about 12.57.
        /// </summary>
        static void Spring(ref float value, ref float vel, float target, float dt, float hz)
        {
            if (dt <= 0f) return;
            // Frame time is capped at 0.05 s so a long hitch cannot make the explicit step
            // overshoot and blow up.
            dt = Mathf.Min(dt, 0.05f);
            float w = 2f * Mathf.PI * hz;
            vel += (-(w * w) * (value - target) - 2f * w * vel) * dt;
            value += vel * dt;
        }

        /// <summary>
        /// A new shake never shortens the current one. With 0.2 s left, a 0.15 s request changes
        /// only the magnitude, while a 0.35 s request moves the end to 0.35 s from now. Magnitude
        /// keeps the larger of the two values.
        /// </summary>
        public void Shake(float duration, float magnitude)
        {
            if (!Driving) return;
            // With no shake active the clock restarts, so the end time is measured from now.
            if (_shakeDur <= 0f) _shakeT = 0f;
            if (duration > (_shakeDur - _shakeT)) _shakeDur = _shakeT + duration;
            _shakeMag = Mathf.Max(_shakeMag, magnitude);
        }

        /// <summary>
        /// Merges with any running recoil by taking the larger amount and duration, and restarts
        /// the recoil clock so the kick peaks again.
        /// </summary>
        public void Kick(float amount, float duration)
        {
            _recKickAmt = Mathf.Max(_recKickAmt, amount);
            _recKickDur = Mathf.Max(_recKickDur, duration);
            _recKickT = 0f;
        }

        /// <summary>
        /// Sets the hit marker's 0.24 s window, which LateUpdate counts down.
        /// </summary>
        private void HitMark()
        {
            _hitMarkerT = 0.24f;
            if (_audio != null) _audio.CueHit();
            Shake(0.1f, 0.1f);
        }

        private void RevertShake()
        {
            if (!_shakeApplied) return;
            // Restores the pose captured before the last offset, so offsets never build up across
            // frames; only a pose the camera has not moved since is restored, so its fresh pose is kept.
            if (_shakeCam != null)
            {
                if (_shakeCam.localPosition == _shakeLocalPos + _shakeLocalRot * _shakePos) _shakeCam.localPosition = _shakeLocalPos;
                if (_shakeCam.localRotation == _shakeLocalRot * _shakeRot) _shakeCam.localRotation = _shakeLocalRot;
            }
            // Cleared even without a camera, so a stale offset is never reverted twice.
            _shakeApplied = false;
        }

        /// <summary>
        /// Blends the third-person offset toward a pulled-back, raised pose while dashing in
        /// flight. The blend takes CamPullTime to run from 0 to 1. The offset is always rebuilt
        /// from the stored base, so repeated calls never compound; with CamPullBack 0.5 at full
        /// pull, z becomes 1.5 times the base. A zero base offset skips the update entirely.
        /// </summary>
        private void UpdateDashCam(float dt)
        {
            if (_possCam == null || _camBaseOffset == Vector3.zero) return;
            float target = Driving && _flightMode && _dashOn && !_flightExit ? 1f : 0f;
            // Once the blend sits at its target the offset is left alone, so it is written only
            // while blending.
            if (_camPull == target) return;
            _camPull = Mathf.MoveTowards(_camPull, target, dt / CamPullTime);
            Vector3 off = _camBaseOffset;
            off.z *= 1f + CamPullBack * _camPull;
            off.y *= 1f + CamPullRise * _camPull;
            _possCam.thirdPersonOffset = off;
        }

        /// <summary>
        /// Reverting first means the pose captured below is the camera's own pose without the last
        /// offset. Shake and recoil use unscaled time so they still run when time scale is slowed;
        /// the hit marker uses scaled time.
        /// </summary>
        private void LateUpdate()
        {
            RevertShake();
            if (_hitMarkerT > 0f) _hitMarkerT -= Time.deltaTime;
            bool shaking = _shakeDur > 0f, kicking = _recKickDur > 0f;
            if (!shaking && !kicking) return;
            Transform cam = Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return;
            _shakeCam = cam;
            _shakeLocalPos = cam.localPosition;
            _shakeLocalRot = cam.localRotation;
            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            if (shaking)
            {
                _shakeT += Time.unscaledDeltaTime;
                float f = Mathf.Clamp01(1f - _shakeT / _shakeDur);
                // Falloff is quadratic: at half the duration f = 0.5, so a 0.2 magnitude gives m =
                // 0.05.
                float m = _shakeMag * f * f;
                // Each axis samples Perlin noise at its own frequency and offset, recentred to
                // about -1..1 so the axes move independently.
                pos = new Vector3(
                    (Mathf.PerlinNoise(_shakeT * 31f, 0f) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(0f, _shakeT * 37f) - 0.5f) * 2f,
                    (Mathf.PerlinNoise(_shakeT * 23f, 7f) - 0.5f) * 2f) * m;
                // Pitch swings about ±11*m degrees and yaw about ±7*m degrees; roll stays zero.
                rot = Quaternion.Euler((Mathf.PerlinNoise(_shakeT * 41f, 3f) - 0.5f) * m * 22f,
                    (Mathf.PerlinNoise(9f, _shakeT * 43f) - 0.5f) * m * 14f, 0f);
                if (_shakeT >= _shakeDur) { _shakeDur = 0f; _shakeMag = 0f; }
            }
            if (kicking)
            {
                _recKickT += Time.unscaledDeltaTime;
                float w = Mathf.Clamp01(1f - _recKickT / _recKickDur);
                float g = w * w;
                // Recoil pushes the camera back and slightly up and pitches it by 26*amount*g
                // degrees; it fades with the square of the remaining fraction.
                pos += new Vector3(0f, 0.22f, -1f) * (_recKickAmt * g);
                rot *= Quaternion.Euler(_recKickAmt * g * 26f, 0f, 0f);
                if (_recKickT >= _recKickDur) { _recKickDur = 0f; _recKickAmt = 0f; }
            }
            _shakePos = pos;
            _shakeRot = rot;
            // The offset is rotated by the captured local rotation, so it applies along the
            // camera's own axes. The applied values are stored for RevertShake's equality check.
            cam.localPosition = _shakeLocalPos + _shakeLocalRot * pos;
            cam.localRotation = _shakeLocalRot * rot;
            _shakeApplied = true;
        }

        /// <summary>
        /// Impact is normalized by jump velocity for audio volume and for stomp strength. Three
        /// dust puffs are laid along a short diagonal. Above 3.5 the landing also stomps; at impact
        /// equal to JumpVel, t = 1, giving 720 damage and 17*K*0.7 = 11.9*K knockback.
        /// </summary>
        private void Landing(float impact)
        {
            if (_audio != null) _audio.Land(Mathf.Clamp01(impact / Sf.JumpVel));
            float K = Sf.K;
            Vector3 c = _rb.position;
            for (int i = -1; i <= 1; i++)
                EmitDust(new Vector3(c.x + i * 0.9f * K, _groundY + 0.1f * K, c.z + 0.3f * K * i), 22f, 2.2f * K);
            float t = Mathf.Clamp01(impact / Sf.JumpVel);
            if (impact > 3.5f)
                StompBox(new Vector3(c.x, _groundY + 0.3f * K, c.z), new Vector3(3.1f, 0.9f, 3.1f) * K, 220f + t * 500f, (8f + t * 9f) * K * 0.7f);
            CarLog.Log("[StrikeFreedom] landing impact=" + impact.ToString("F1"));
        }

        /// <summary>
        /// World-aligned box over all layers, ignoring triggers. Colliders under this rig's own
        /// root are skipped. A unit with several colliders reaches ApplyHit more than once, and
        /// ApplyHit's 0.3 s per-target window drops the repeats.
        /// </summary>
        private void StompBox(Vector3 center, Vector3 half, float damage, float knock)
        {
            Collider[] hits = Physics.OverlapBox(center, half, Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            foreach (Collider col in hits)
            {
                if (col.transform.root == transform.root) continue;
                DataHandler dh = col.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, center, damage, knock, 0.55f);
            }
        }

        private void RamSweep(Vector3 pos, Quaternion rot)
        {
            float K = Sf.K;
            // The box sits 2.6*K above the given position and is rotated with the body, so it
            // sweeps the chest area in front of the rig.
            Vector3 c = pos + rot * (new Vector3(0f, 2.6f * K, 0f));
            Collider[] hits = Physics.OverlapBox(c, RamHalfRef * K, rot, ~0, QueryTriggerInteraction.Ignore);
            float spd = Mathf.Abs(_speed);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col.transform.root == transform.root) continue;
                DataHandler dh = col.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                // Damage grows by 55 per unit of speed above the ram minimum. Knockback is capped
                // at 16.
                ApplyHit(dh, c, (spd - Sf.RamMinSpeed) * 55f + 40f, Mathf.Min(16f, spd * 0.9f), 0.3f);
            }
        }

        /// <summary>
        /// Uses the larger of the contact's relative speed and the rig's own speed, so a moving
        /// target can trigger a ram too. At RamMinSpeed + 4, damage is 4*45 + 30 = 210, and
        /// knockback is 0.8 times speed, with no cap.
        /// </summary>
        public void HandleCollision(Collision c)
        {
            if (!Converted || _dead) return;
            float spd = Mathf.Max(c.relativeVelocity.magnitude, Mathf.Abs(_speed));
            if (spd < Sf.RamMinSpeed) return;
            DataHandler dh = c.collider.GetComponentInParent<DataHandler>();
            if (dh == null) return;
            // The first contact point is preferred; the collider's bounds centre is the fallback.
            Vector3 p = c.contacts.Length > 0 ? c.contacts[0].point : c.collider.bounds.center;
            ApplyHit(dh, p, (spd - Sf.RamMinSpeed) * 45f + 30f, spd * 0.8f, 0.3f);
        }

        /// <summary>
        /// Single entry for all damage. It skips null, self, dead and same-team targets and any
        /// target hit less than 0.3 s ago; the timestamp is recorded even when the target has no
        /// health handler. Knockback is horizontal, from the rig towards the target's main body,
        /// plus an upward part: knock 10 with up 0.55 adds 10 horizontally and 5.5 upward as a
        /// velocity change.
        /// </summary>
        internal void ApplyHit(DataHandler dh, Vector3 fromPoint, float damage, float knock, float up)
        {
            if (dh == null || dh == Data || dh.Dead) return;
            if (dh.team == Data.team) return;
            float now = Time.time;
            float prev;
            if (_hitCd.TryGetValue(dh, out prev) && now - prev < 0.3f) return;
            _hitCd[dh] = now;
            Vector3 c = _rb.position;
            Vector3 dir = (dh.mainRig != null ? dh.mainRig.position : fromPoint) - c;
            dir.y = 0f;
            // When the two are almost level-coincident (within 0.1 units), the rig's forward
            // direction is used instead of an undefined direction.
            if (dir.sqrMagnitude < 0.01f) dir = _rb.transform.forward;
            dir.Normalize();
            // Raw damage is capped at 900 before DamageScale is applied.
            float dmg = Mathf.Min(900f, damage) * Sf.DamageScale;
            if (dh.healthHandler != null) dh.healthHandler.TakeDamage(dmg, dir, Unit, DamageType.Impact);
            Rigidbody r = dh.mainRig;
            if (r != null && !r.isKinematic) r.AddForce(dir * knock + Vector3.up * up * knock, ForceMode.VelocityChange);
        }

        /// <summary>
        /// A hook uses the arm on the negative side and a jab the positive side. Punches share a
        /// 0.2 s cooldown and cannot start during a stomp. An arm can restart only while idle
        /// (negative timer) or once its timer reaches 0.95.
        /// </summary>
        private void StartPunch(bool hook)
        {
            if (_punchCd > 0f || _stompT >= 0f) return;
            int arm = ArmOnSide(hook ? -1f : 1f);
            if (_punchT[arm] >= 0f && _punchT[arm] < 0.95f) return;
            _punchHook[arm] = hook;
            _punchT[arm] = 0f;
            _punchHit[arm] = false;
            _punchCd = 0.2f;
            _punchAimDip[arm] = 0f;
            DataHandler tgt = _lockTarget;
            if (tgt != null && !tgt.Dead && tgt.mainRig != null)
            {
                Vector3 arm_pos = (_upper[arm] != null ? _upper[arm].position : _rb.position);
                Vector3 toTarget = tgt.mainRig.position - arm_pos;
                Vector3 horiz = new Vector3(toTarget.x, 0f, toTarget.z);
                float hdist = horiz.magnitude;
                if (hdist > 0.2f && hdist < 12f * Sf.K)
                {
                    // Aim dip is positive when the target is below the arm. A target 3 below and 3
                    // away horizontally gives 45°, which clamps to 42. The dip is set only when
                    // the target is between 0.2 and 12*K away horizontally.
                    float elev = -Mathf.Atan2(toTarget.y, hdist) * Mathf.Rad2Deg;
                    _punchAimDip[arm] = Mathf.Clamp(elev, 0f, 42f);
                }
            }
        }

        /// <summary>
        /// A stomp needs both arms idle. It uses the leg on the +x hip side and records that foot's
        /// current position so the stomp motion can blend from where the foot is.
        /// </summary>
        private void StartStomp()
        {
            if (_stompCd > 0f || _stompT >= 0f) return;
            if (_punchT[0] >= 0f || _punchT[1] >= 0f) return;
            _stompLeg = LegOnSide(1f);
            _stompT = 0f;
            _stompHit = false;
            _stompCd = 0.9f;
            FootState fs = _footState[_stompLeg];
            fs.Blend = _foot[_stompLeg] != null ? _foot[_stompLeg].position : _rb.position;
            fs.HasBlend = true;
            _footState[_stompLeg] = fs;
        }

        /// <summary>
        /// Mirrors StartStomp on the -x leg with a 1.1 s cooldown. A kick is also blocked during a
        /// stomp.
        /// </summary>
        private void StartKick()
        {
            if (_kickCd > 0f || _kickT >= 0f) return;
            if (_stompT >= 0f) return;
            if (_punchT[0] >= 0f || _punchT[1] >= 0f) return;
            _kickLeg = LegOnSide(-1f);
            _kickT = 0f;
            _kickHit = false;
            _kickCd = 1.1f;
            FootState fs = _footState[_kickLeg];
            fs.Blend = _foot[_kickLeg] != null ? _foot[_kickLeg].position : _rb.position;
            fs.HasBlend = true;
            _footState[_kickLeg] = fs;
        }

        /// <summary>
        /// Returns the first arm whose outward sign matches; if neither matches, a positive sign
        /// gives index 1 and any other gives 0.
        /// </summary>
        private int ArmOnSide(float sign)
        {
            for (int i = 0; i < 2; i++) if (_arm[i].OutSign * sign > 0f) return i;
            return sign > 0f ? 1 : 0;
        }

        /// <summary>
        /// Picks the leg by the sign of its hip x offset, with 0 as the fallback.
        /// </summary>
        private int LegOnSide(float sign)
        {
            for (int i = 0; i < 2; i++) if (_hipOff[i].x * sign > 0f) return i;
            return 0;
        }

        /// <summary>
        /// Hooks hit harder and lift more than jabs (460 against 380 damage). The sphere is lowered
        /// in proportion to the aim dip: a 21° dip drops it 0.3*K, and the full 42° drops it 0.6*K.
        /// Shake and sound play only if something was hit.
        /// </summary>
        private void PunchImpact(int s)
        {
            float K = Sf.K;
            Vector3 fist = _hand[s] != null
                ? _hand[s].position
                : _root.TransformPoint(new Vector3(0.7f * K, 2.2f * K, 1.6f * K));
            float dmg = _punchHook[s] ? 460f : 380f;
            float knock = (_punchHook[s] ? 15f : 12f) * K * 0.55f;
            float up = _punchHook[s] ? 0.85f : 0.55f;
            Vector3 aimed = fist + Vector3.down * (0.6f * K) * (_punchAimDip[s] / 42f);
            Collider[] hits = Physics.OverlapSphere(aimed, 1.35f * K, ~0, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col.transform.root == transform.root) continue;
                DataHandler dh = col.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, aimed, dmg, knock, up);
                any = true;
            }
            if (any)
            {
                Shake(0.18f, 0.22f);
                if (_audio != null) _audio.PunchImpact();
            }
        }

        /// <summary>
        /// The box is pinned to ground height under the stomping foot. Dust, shake and sound play
        /// whether or not anything was hit.
        /// </summary>
        private void StompImpact()
        {
            float K = Sf.K;
            Vector3 foot = _foot[_stompLeg] != null ? _foot[_stompLeg].position : _rb.position;
            Vector3 c = new Vector3(foot.x, _groundY + 0.3f * K, foot.z);
            StompBox(c, new Vector3(2.4f, 0.9f, 2.4f) * K, 620f, 14f * K * 0.6f);
            for (int i = -1; i <= 1; i++)
                EmitDust(new Vector3(c.x + i * 1.2f * K, _groundY + 0.12f * K, c.z + 0.6f * K * i), 26f, 2.6f * K);
            Shake(0.35f, 0.32f);
            if (_audio != null) _audio.StompImpact();
        }

        private void KickImpact()
        {
            float K = Sf.K;
            Vector3 foot = _foot[_kickLeg] != null ? _foot[_kickLeg].position : _rb.position;
            // The sphere sits 0.4*K ahead of the kicking foot along flat forward. The kick sound
            // always plays, but the shake plays only on a hit.
            Vector3 c = foot + fwdFlat() * (0.4f * K) + Vector3.up * (0.1f * K);
            Collider[] hits = Physics.OverlapSphere(c, 1.5f * K, ~0, QueryTriggerInteraction.Ignore);
            bool any = false;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider col = hits[i];
                if (col.transform.root == transform.root) continue;
                DataHandler dh = col.GetComponentInParent<DataHandler>();
                if (dh == null) continue;
                ApplyHit(dh, c, 520f, 16f * K * 0.55f, 0.42f);
                any = true;
            }
            if (any) Shake(0.22f, 0.24f);
            if (_audio != null) _audio.KickImpact();
        }

        private static string WeaponName(int w) { return w == 1 ? "SABER" : "RIFLE"; }

        /// <summary>
        /// Only 0 (rifle) and 1 (saber) are accepted; force re-applies the current weapon. Swing
        /// and saber timers go to -1, and hit flags go to true, the opposite of what StartSaberCut
        /// sets when a cut begins. The gun cooldown is raised to at least GunCooldown, and each
        /// hand's press, charge and laser state is cleared.
        /// </summary>
        private void SelectWeapon(int w, bool force = false)
        {
            if (w != 0 && w != 1) return;
            if (!force && w == _weapon) return;
            if (_dead) return;
            _switchFrom = _weapon;
            _weapon = w;
            _switchT = 0f;
            _swingT = -1f;
            _swingHit = true;
            _saberT[0] = -1f;
            _saberT[1] = -1f;
            _saberHit[0] = true;
            _saberHit[1] = true;
            _gunCd = Mathf.Max(_gunCd, Sf.GunCooldown);
            for (int h = 0; h < 2; h++)
            {
                _pressOn[h] = false;
                _pressT[h] = 0f;
                _chargeSnd[h] = false;
                _laserOn[h] = false;
                HideLaser(h);
            }
            ApplyWeaponVisibility();
            if (_audio != null) _audio.CueSaberSwitch(_weapon == 1);
            CarLog.Log("[StrikeFreedom] weapon -> " + WeaponName(_weapon));
        }

        private void ApplyWeaponVisibility()
        {
            for (int i = 0; i < 2; i++)
            {
                // Rifle objects show for any weapon other than 1.
                if (_weaponGo[i] != null) _weaponGo[i].gameObject.SetActive(_weapon != 1);
                if (_saberGo[i] != null) _saberGo[i].gameObject.SetActive(_weapon == 1);
            }
        }

        private static Vector3 Mirror(Vector3 v) { return new Vector3(-v.x, v.y, v.z); }

        /// <summary>
        /// Kind 4 times its motion with gun recoil; every other kind uses the melee swing time.
        /// </summary>
        private static float SwingDuration(int kind) { return kind == 4 ? Sf.GunRecoilTime : Sf.MeleeSwingTime; }

        private static Material SaberCoreMat() { return LaserLineMat(new Color(1f, 0.72f, 0.9f, 1f)); }
        private static Material SaberHaloMat() { return LaserLineMat(new Color(1f, 0.2f, 0.62f, 0.45f)); }

        /// <summary>
        /// Blocked during the first 0.45 s after a weapon switch. Any hand other than 1 is treated
        /// as 0. A hand can re-cut once its current cut is 0.3 s old. Both trail buffers and the
        /// shared drain reset for the new cut.
        /// </summary>
        private void StartSaberCut(int hand)
        {
            if (_dead || _weapon != 1) return;
            if (_switchT >= 0f && _switchT < 0.45f) return;
            if (hand != 1) hand = 0;
            if (_saberT[hand] >= 0f && _saberT[hand] < 0.3f) return;
            _saberT[hand] = 0f;
            _saberHit[hand] = false;
            _trailA[hand].Clear();
            _trailB[hand].Clear();
            _trailDrain = 0f;
            if (_audio != null) _audio.CueSaberSwing();
        }

        /// <summary>
        /// t runs from the saber's local origin (0) to its tip (1) and is clamped to that range.
        /// Without a saber object, the body position is returned.
        /// </summary>
        private Vector3 SaberPoint(int w, float t)
        {
            Transform g = w >= 0 && w < _saberGo.Length ? _saberGo[w] : null;
            if (g == null) return _rb.position;
            return g.TransformPoint(_saberTipLocal[w] * Mathf.Clamp01(t));
        }

        /// <summary>
        /// Samples the blade at the quarter, half, three-quarter and tip points, each with radius
        /// 0.9*K. The list makes sure each unit is hit once per call even if several samples
        /// overlap it. The blast spawns at the last point that landed a hit.
        /// </summary>
        private void SaberImpact(int w)
        {
            if (w < 0 || w >= _saberGo.Length || _saberGo[w] == null) return;
            float K = Sf.K;
            List<DataHandler> done = new List<DataHandler>();
            bool any = false;
            Vector3 hit = Vector3.zero;
            for (int k = 1; k <= 4; k++)
            {
                Vector3 p = SaberPoint(w, k / 4f);
                Collider[] hits = Physics.OverlapSphere(p, 0.9f * K, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i];
                    if (col.transform.root == transform.root) continue;
                    DataHandler dh = col.GetComponentInParent<DataHandler>();
                    if (dh == null || dh.Dead || done.Contains(dh)) continue;
                    done.Add(dh);
                    ApplyHit(dh, p, Sf.SaberDamage, 17f * K * 0.55f, 0.45f);
                    any = true;
                    hit = p;
                }
            }
            if (!any) return;
            EmitVanillaBlast(hit, K * 1.15f);
            HitMark();
            Shake(0.26f, 0.3f);
            if (_audio != null) _audio.CueSaberHit();
        }

        /// <summary>
        /// Created once and unparented, so its mesh vertices live in world space. The mesh is
        /// marked dynamic for per-frame rebuilding, and the renderer starts disabled.
        /// </summary>
        private void EnsureSaberTrail()
        {
            if (_trailGo != null) return;
            GameObject go = new GameObject("HZD_SaberTrail");
            go.transform.SetParent(null);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            _trailMesh = new Mesh();
            _trailMesh.MarkDynamic();
            mf.sharedMesh = _trailMesh;
            _trailMr = go.AddComponent<MeshRenderer>();
            _trailMr.material = LaserLineMat(new Color(1f, 0.34f, 0.7f, 0.85f));
            _trailMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _trailMr.receiveShadows = false;
            _trailMr.enabled = false;
            _trailGo = go.transform;
        }
    }
}
