/*
 * Builds and drives two hand-held beam lasers and a set of wing-launched funnel pods for the rig,
 * creating their line renderers, lights and primitive meshes lazily and updating them every frame.
 * UpdateLasers raycasts from each weapon point and keeps the nearest hit outside the rig's own
 * hierarchy. It draws a flickering glow and core beam to that hit and applies damage on a fixed
 * tick. ToggleFunnels steps _funnelPhase through stowed (0), deployed (1) and volley (2), then
 * back to 0, behind a short cooldown. UpdateFunnels eases the pods between their captured wing
 * poses and firing poses through _funnelTuck. HideLiveFx resets all of this shared state at once.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace HorizonCar
{
    public partial class StrikeFreedomRig : MonoBehaviour
    {
        /// <summary>
        /// Creates the glow line, core line and point light for hand h on first use. Only the glow
        /// is checked because all three are assigned together here. Everything starts disabled, and
        /// UpdateLasers enables it each frame while the laser is on.
        /// </summary>
        private void EnsureLaser(int h)
        {
            if (_laserGlow[h] != null) return;
            float K = StrikeFreedomProfile.K;
            var g = new GameObject("HZD_LaserGlow" + h);
            // The objects are left at the scene root so the rig's own transform never moves or
            // scales them; with useWorldSpace the beam ends are set directly in world coordinates.
            g.transform.SetParent(null);
            var glow = g.AddComponent<LineRenderer>();
            glow.material = LaserLineMat(new Color(0.22f, 1f, 0.36f, 0.55f));
            glow.widthMultiplier = 0.30f * K;
            glow.numCapVertices = 3;
            glow.useWorldSpace = true;
            glow.positionCount = 2;
            glow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glow.receiveShadows = false;
            glow.enabled = false;
            _laserGlow[h] = glow;
            var c = new GameObject("HZD_LaserCore" + h);
            c.transform.SetParent(null);
            var core = c.AddComponent<LineRenderer>();
            core.material = LaserLineMat(new Color(0.74f, 1f, 0.76f, 1f));
            core.widthMultiplier = 0.11f * K;
            core.numCapVertices = 3;
            core.useWorldSpace = true;
            core.positionCount = 2;
            core.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            core.receiveShadows = false;
            core.enabled = false;
            _laserCore[h] = core;
            var l = new GameObject("HZD_LaserLamp" + h);
            l.transform.SetParent(null);
            var lamp = l.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(0.35f, 1f, 0.45f);
            lamp.range = 18f * K;
            lamp.intensity = 3.2f;
            lamp.enabled = false;
            _laserLamp[h] = lamp;
        }

        /// <summary>
        /// Disables rather than destroys, so EnsureLaser's objects are reused next time. The null
        /// checks let this run before anything has been built.
        /// </summary>
        private void HideLaser(int h)
        {
            if (_laserGlow[h] != null) _laserGlow[h].enabled = false;
            if (_laserCore[h] != null) _laserCore[h].enabled = false;
            if (_laserLamp[h] != null) _laserLamp[h].enabled = false;
        }

        /// <summary>
        /// Turns off every live effect for both hands and the funnels and zeroes their timers.
        /// _funnelTuck is zeroed directly, so pods vanish at once instead of easing back as they do
        /// in UpdateFunnels.
        /// </summary>
        private void HideLiveFx()
        {
            for (int h = 0; h < 2; h++)
            {
                _laserOn[h] = false;
                _pressOn[h] = false;
                _pressT[h] = 0f;
                HideLaser(h);
                if (_chargeOrb[h] != null) _chargeOrb[h].gameObject.SetActive(false);
                if (_chargeLamp[h] != null) _chargeLamp[h].enabled = false;
            }
            _trailA[0].Clear(); _trailB[0].Clear();
            _trailA[1].Clear(); _trailB[1].Clear();
            _trailDrain = 0f;
            if (_trailMr != null) _trailMr.enabled = false;
            // The mesh is cleared only when it holds vertices, which skips needless work when the
            // trail is already empty.
            if (_trailMesh != null && _trailMesh.vertexCount > 0) _trailMesh.Clear(false);
            _funnelPhase = 0f; _funnelT = 0f; _funnelTuck = 0f; _funnelCd = 0f;
            _funnelAutoT = 0f;
            for (int i = 0; i < StrikeFreedomProfile.FunnelCount; i++)
            {
                if (_funnelPodRend != null && _funnelPodRend[i] != null)
                    for (int j = 0; j < _funnelPodRend[i].Length; j++)
                        if (_funnelPodRend[i][j] != null) _funnelPodRend[i][j].enabled = false;
                if (_funnelBeamG[i] != null) _funnelBeamG[i].enabled = false;
                if (_funnelBeamC[i] != null) _funnelBeamC[i].enabled = false;
                if (_funnelLamp[i] != null) _funnelLamp[i].intensity = 0f;
            }
            UpdateWingSwap(_wingSpread);
            _dashOn = false;
            _lwGlowSet[0] = 0f; _lwGlowSet[1] = 0f;
            SetLightWingLamps(0f);
            if (_lwRoot != null && _lwRoot.gameObject.activeSelf) _lwRoot.gameObject.SetActive(false);
            _streakGlow = 0f;
            for (int k = 0; k < _wingStreakMr.Length; k++)
                if (_wingStreakMr[k] != null) _wingStreakMr[k].enabled = false;
            _camPull = 0f;
            // A zero _camBaseOffset is treated as "never recorded", so the camera offset is
            // restored only once a base has been captured.
            if (_possCam != null && _camBaseOffset != Vector3.zero) _possCam.thirdPersonOffset = _camBaseOffset;
        }

        /// <summary>
        /// Runs per frame for each hand. A laser that is off is hidden and skipped. A laser that is
        /// on is rebuilt if needed, aimed from WeaponPoint along WeaponRodWorld, clipped at the
        /// nearest foreign hit, and ticks damage.
        /// </summary>
        private void UpdateLasers(float dt)
        {
            float K = StrikeFreedomProfile.K;
            for (int h = 0; h < 2; h++)
            {
                if (!_laserOn[h]) { HideLaser(h); continue; }

                EnsureLaser(h);
                // The blast cooldown counts down only while this hand's laser is on.
                if (_laserBoomT[h] > 0f) _laserBoomT[h] -= dt;
                Vector3 start = WeaponPoint(h);
                Vector3 dir = WeaponRodWorld(h);
                float range = 70f * K;
                Vector3 end = start + dir * range;
                // RaycastAll hits every layer but ignores triggers. Its results come back
                // unordered, so the loop below picks the smallest distance itself.
                var hits = Physics.RaycastAll(start, dir, range, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                bool any = false;
                RaycastHit bhit = new RaycastHit();
                for (int j = 0; j < hits.Length; j++)
                {
                    // Colliders sharing the rig's root are skipped so the beam does not stop on
                    // the rig's own body.
                    if (hits[j].collider.transform.root == transform.root) continue;
                    if (hits[j].distance < best) { best = hits[j].distance; bhit = hits[j]; any = true; }
                }
                // Without a hit the beam is drawn to its full 70*K length.
                if (any) end = bhit.point;

                // flick swings between 0.64 and 1.0, and the h*2.1 phase keeps the two hands out
                // of step. For example, at flick 1 the glow width is 0.34*K, and at 0.64 it is
                // about 0.311*K.
                float flick = 0.82f + 0.18f * Mathf.Sin(Time.time * 46f + h * 2.1f);
                if (_laserGlow[h] != null)
                {
                    _laserGlow[h].enabled = true;
                    _laserGlow[h].SetPosition(0, start); _laserGlow[h].SetPosition(1, end);
                    _laserGlow[h].widthMultiplier = (0.26f + 0.08f * flick) * K;
                }
                if (_laserCore[h] != null)
                {
                    _laserCore[h].enabled = true;
                    _laserCore[h].SetPosition(0, start); _laserCore[h].SetPosition(1, end);
                    _laserCore[h].widthMultiplier = (0.09f + 0.03f * flick) * K;
                }
                if (_laserLamp[h] != null)
                {
                    _laserLamp[h].enabled = true;
                    _laserLamp[h].transform.position = start;
                    _laserLamp[h].intensity = 2.4f + 1.5f * flick;
                }

                // Every 0.085 s the laser kicks, shakes and, on a hit, flashes and deals damage. A
                // long frame still yields only one tick because the timer is reset rather than
                // accumulated.
                _laserTick[h] -= dt;
                if (_laserTick[h] <= 0f)
                {
                    _laserTick[h] = 0.085f;
                    Kick(0.032f * K, 0.05f);
                    Shake(0.05f, 0.07f);
                    if (any)
                    {
                        EmitMuzzleFlash(bhit.point, -dir);
                        // Blasts are rate-limited separately, to at most one every 0.55 s per
                        // hand.
                        if (_laserBoomT[h] <= 0f) { _laserBoomT[h] = 0.55f; EmitVanillaBlast(bhit.point, K); }
                        // Damage goes to the DataHandler found on the hit collider or its parents,
                        // and already-dead targets are ignored.
                        var d = bhit.collider != null ? bhit.collider.GetComponentInParent<DataHandler>() : null;
                        if (d != null && !d.Dead) { ApplyHit(d, bhit.point, 300f, 10f * K * 0.5f, 0.16f); _hitMarkerT = 0.22f; }
                    }
                }
            }
            // The beam sound stays on while either hand is firing.
            if (_audio != null) _audio.SetLaserBeam(_laserOn[0] || _laserOn[1]);
        }

        /// <summary>
        /// Clamps the horizontal yaw of d around +Z to within ±maxDeg while keeping its vertical
        /// component. For example, d=(1,0,1) has yaw 45; with maxDeg 30 it becomes about
        /// (0.354,0,0.612), which normalizes to (0.5,0,0.866). A near-zero input returns forward.
        /// </summary>
        private static Vector3 ClampAimCone(Vector3 d, float maxDeg)
        {
            if (d.sqrMagnitude < 1e-6f) return Vector3.forward;
            d = d.normalized;
            float yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            if (Mathf.Abs(yaw) <= maxDeg) return d;
            float by = Mathf.Clamp(yaw, -maxDeg, maxDeg) * Mathf.Deg2Rad;
            // The floor on the horizontal length keeps the rebuilt vector from collapsing entirely
            // to vertical when d points almost straight up or down.
            float horiz = Mathf.Max(0.0001f, new Vector2(d.x, d.z).magnitude);
            return new Vector3(Mathf.Sin(by) * horiz, d.y, Mathf.Cos(by) * horiz).normalized;
        }

        /// <summary>
        /// Advances the funnel cycle one step per call. Calls made while the cooldown is running
        /// are ignored, and the 0.5 and 1.5 thresholds read the float phase as a discrete state.
        /// </summary>
        private void ToggleFunnels()
        {
            if (_funnelCd > 0f) return;
            if (_funnelPhase < 0.5f)
            {
                EnsureFunnels();
                // If no pods could be built (missing wing or blades), the phase stays at 0.
                if (_funnelRoot == null) return;
                _funnelPhase = 1f; _funnelCd = 0.2f;
                if (_audio != null) _audio.CueFunnelDeploy(true);
                // For each pod, the deploy start is captured once: the world position of its wing
                // (pods 0–3 use wing 0, 4–7 use wing 1) and the wing rotation relative to the
                // rig's yaw. UpdateFunnels later rebuilds q * _funnelQLocal so the stowed
                // orientation follows the rig's turning, while the start position stays fixed in
                // the world.
                var qp = Quaternion.Euler(0f, _yaw, 0f);
                for (int i = 0; i < StrikeFreedomProfile.FunnelCount; i++)
                {
                    if (_funnelPod[i] == null) continue;
                    int wi = i / 4;
                    _funnelFrom[i] = _wingGO[wi] != null ? _wingGO[wi].position : _rb.position;
                    _funnelQLocal[i] = _wingGO[wi] != null
                        ? Quaternion.Inverse(qp) * _wingGO[wi].rotation : Quaternion.identity;
                }
            }
            else if (_funnelPhase < 1.5f)
            {
                // A volley can start only once the pods are at least 90% deployed; earlier presses
                // are dropped.
                if (_funnelTuck < 0.9f) return;
                _funnelPhase = 2f; _funnelT = 0f; _funnelCd = 0.2f;
                // Zeroing the timers makes every pod's first damage tick and blast land on the
                // first firing frame.
                for (int i = 0; i < StrikeFreedomProfile.FunnelCount; i++) { _funnelTick[i] = 0f; _funnelBoomT[i] = 0f; }
                Shake(0.22f, 0.2f);
                if (_audio != null) _audio.CueFunnelShot();
                CarLog.Log("[StrikeFreedom] DRAGOON volley");
            }
            else
            {
                // Stowing uses a longer cooldown than the other steps.
                _funnelPhase = 0f; _funnelCd = 0.35f;
                if (_audio != null) _audio.CueFunnelDeploy(false);
            }
        }

        /// <summary>
        /// Builds the funnel pods once, under a new root at the world origin. If wing 0 or the
        /// blade lists are missing, it returns and can be retried later.
        /// </summary>
        private void EnsureFunnels()
        {
            if (_funnelRoot != null) return;
            if (_wingGO[0] == null || _wingBlade == null) return;
            // The root takes wing 0's world scale so the unit-sized pod parts match the wing. A
            // degenerate scale falls back to K.
            float lossy = Mathf.Abs(_wingGO[0].lossyScale.y);
            if (lossy < 0.01f) lossy = StrikeFreedomProfile.K;
            float K = StrikeFreedomProfile.K;

            _funnelRoot = new GameObject("HZD_Funnels").transform;
            _funnelRoot.position = Vector3.zero;
            _funnelRoot.rotation = Quaternion.identity;
            _funnelRoot.localScale = Vector3.one * lossy;
            _funnelScale = lossy;

            for (int I = 0; I < 2; I++)
            {
                var list = _wingBlade[I];
                if (list == null) continue;
                for (int J = 0; J < 4; J++)
                {
                    // Each pod copies the slot of every other blade (indices 0, 2, 4, 6). Blades
                    // that are absent or meshless leave _funnelPod[k] null, and later loops skip
                    // those slots.
                    if (list.Count <= J * 2 || list[J * 2] == null) continue;
                    var part = list[J * 2].GetComponent<MeshFilter>();
                    if (part == null || part.sharedMesh == null) continue;

                    int k = I * 4 + J;
                    var pod = new GameObject("HZD_Funnel" + I + "_" + J).transform;
                    pod.SetParent(_funnelRoot, false);
                    pod.localScale = Vector3.one;
                    BuildFunnelPod(pod);
                    // The renderer table is allocated on the first built pod, so it stays null if
                    // no pod could be made.
                    if (_funnelPodRend == null) _funnelPodRend = new MeshRenderer[StrikeFreedomProfile.FunnelCount][];
                    _funnelPodRend[k] = pod.GetComponentsInChildren<MeshRenderer>();
                    _funnelPod[k] = pod;

                    var np = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    // The primitive's collider is removed so the pods, which sit under their own
                    // root and escape the same-root raycast filter, cannot block beams.
                    Object.Destroy(np.GetComponent<Collider>());
                    np.name = "funnel_charge";
                    np.transform.SetParent(pod, false);
                    np.transform.localPosition = new Vector3(0f, 0f, SfFunnelNose);
                    // Scales are divided by the root's lossy scale so the charge orb's world size
                    // does not depend on wing scale.
                    np.transform.localScale = Vector3.one * (0.02f / lossy);
                    // Each orb gets its own material instance, unlike the shared static pod
                    // materials.
                    _funnelOrbMat[k] = LaserLineMat(new Color(0.42f, 1f, 0.58f, 0.55f));
                    var nr = np.GetComponent<MeshRenderer>();
                    nr.material = _funnelOrbMat[k];
                    nr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    nr.receiveShadows = false;
                    _funnelOrb[k] = np.transform;
                    var nl = np.AddComponent<Light>();
                    nl.type = LightType.Point;
                    nl.color = new Color(0.4f, 1f, 0.52f);
                    nl.range = 11f * K;
                    // The lamp starts dark; UpdateFunnels raises its intensity with the charge
                    // pulse.
                    nl.intensity = 0f;
                    _funnelLamp[k] = nl;

                    _funnelBeamG[k] = MakeFunnelBeam("G" + I + "_" + J, new Color(0.24f, 1f, 0.4f, 0.5f), 0.2f * K);
                    _funnelBeamC[k] = MakeFunnelBeam("C" + I + "_" + J, new Color(0.78f, 1f, 0.8f, 1f), 0.075f * K);
                    _funnelQLocal[k] = Quaternion.identity;
                }
            }
        }

        /// <summary>
        /// Assembles a pod along local +Z from primitives. The body is a Unity cylinder, 2 units
        /// tall, rotated onto Z; a Y scale of 0.4 gives it a length of 0.8, from -0.4 to 0.4. The
        /// cone nose sits at +0.4, a thin tail disc at -0.4, and four fins are placed behind the
        /// middle.
        /// </summary>
        private static void BuildFunnelPod(Transform pod)
        {
            EnsureFunnelMats();
            var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(body.GetComponent<Collider>());
            body.name = "pod_body";
            body.transform.SetParent(pod, false);
            body.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            body.transform.localScale = new Vector3(0.22f, 0.4f, 0.22f);
            var br = body.GetComponent<MeshRenderer>();
            br.sharedMaterial = _funnelBodyMat;
            br.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            br.receiveShadows = true;
            var nose = new GameObject("pod_nose");
            nose.transform.SetParent(pod, false);
            nose.transform.localPosition = new Vector3(0f, 0f, 0.4f);
            nose.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            nose.transform.localScale = new Vector3(0.22f, 0.28f, 0.22f);
            nose.AddComponent<MeshFilter>().sharedMesh = StrikeFreedomMissile.ConeMesh;
            var nr = nose.AddComponent<MeshRenderer>();
            nr.sharedMaterial = _funnelNoseMat;
            nr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            nr.receiveShadows = true;
            var tail = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Object.Destroy(tail.GetComponent<Collider>());
            tail.name = "pod_tail";
            tail.transform.SetParent(pod, false);
            tail.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            tail.transform.localPosition = new Vector3(0f, 0f, -0.4f);
            tail.transform.localScale = new Vector3(0.2024f, 0.055f, 0.2024f);
            tail.GetComponent<MeshRenderer>().sharedMaterial = _funnelFinMat;
            // The fins are spaced 90° apart around the axis, each pushed 0.09 out radially.
            // LookRotation(forward, d) points each fin's tall local Y outward along d.
            for (int a = 0; a < 4; a++)
            {
                float ang = a * 90f * Mathf.Deg2Rad;
                var d = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                var fin = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(fin.GetComponent<Collider>());
                fin.name = "pod_fin";
                fin.transform.SetParent(pod, false);
                fin.transform.localPosition = d * 0.09f + new Vector3(0f, 0f, -0.26f);
                fin.transform.localRotation = Quaternion.LookRotation(Vector3.forward, d);
                fin.transform.localScale = new Vector3(0.028f, 0.16f, 0.26f);
                fin.GetComponent<MeshRenderer>().sharedMaterial = _funnelFinMat;
            }
        }

        /// <summary>
        /// Creates the three Standard-shader materials once and shares them across all pods. Only
        /// the body material is checked because all three are assigned together.
        /// </summary>
        private static void EnsureFunnelMats()
        {
            if (_funnelBodyMat != null) return;
            var sh = Shader.Find("Standard");
            _funnelBodyMat = new Material(sh);
            _funnelBodyMat.color = new Color(0.1f, 0.14f, 0.3f);
            _funnelBodyMat.SetFloat("_Glossiness", 0.58f);
            _funnelBodyMat.SetFloat("_Metallic", 0.45f);
            _funnelNoseMat = new Material(sh);
            _funnelNoseMat.color = new Color(0.8f, 0.82f, 0.85f);
            _funnelNoseMat.SetFloat("_Glossiness", 0.55f);
            _funnelNoseMat.SetFloat("_Metallic", 0.25f);
            _funnelFinMat = new Material(sh);
            _funnelFinMat.color = new Color(0.13f, 0.14f, 0.17f);
            _funnelFinMat.SetFloat("_Glossiness", 0.45f);
            _funnelFinMat.SetFloat("_Metallic", 0.4f);
        }

        /// <summary>
        /// Configured the same way as the hand laser lines: unparented, in world space, with two
        /// points, and disabled until a volley draws it.
        /// </summary>
        private static LineRenderer MakeFunnelBeam(string name, Color c, float width)
        {
            var o = new GameObject("HZD_FunnelBeam_" + name);
            o.transform.SetParent(null);
            var lr = o.AddComponent<LineRenderer>();
            lr.material = LaserLineMat(c);
            lr.widthMultiplier = width;
            lr.numCapVertices = 3;
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// Per-frame funnel driver. It eases deployment, charges the orbs, places and aims the
        /// pods, fires random auto bolts while idle and deployed, and during a volley draws the
        /// spread beams with ticked damage.
        /// </summary>
        private void UpdateFunnels(float dt)
        {
            // The cooldown keeps counting down even before any pods exist.
            if (_funnelCd > 0f) _funnelCd -= dt;
            if (_funnelRoot == null) return;

            // Leaving both driving modes forces the phase to 0, so the pods ease back to stowed
            // through _funnelTuck below.
            if (!Driving && !AutoDriving && _funnelPhase > 0f) { _funnelPhase = 0f; _funnelCd = 0f; }

            float K = StrikeFreedomProfile.K;
            float lossy = Mathf.Max(0.01f, _funnelRoot.lossyScale.y);
            // _funnelTuck moves toward 1 while the phase is at least 1, at 1/FunnelDeployTime per
            // second, with a 0.05 s minimum. For example, a 0.5 s deploy time moves it 0.04 in a
            // 0.02 s frame.
            _funnelTuck = Mathf.MoveTowards(_funnelTuck, _funnelPhase > 0.5f ? 1f : 0f,
                dt / Mathf.Max(0.05f, StrikeFreedomProfile.FunnelDeployTime));
            bool deployed = _funnelTuck > 0.02f;
            var q = Quaternion.Euler(0f, _yaw, 0f);
            Vector3 fwd = q * Vector3.forward;
            Vector3 right = q * Vector3.right;
            bool firing = _funnelPhase > 1.5f;
            // The volley clock is capped at 2 s. The phase stays at 2 afterward, but the beams
            // stop.
            if (firing) _funnelT = Mathf.Min(_funnelT + dt, 2f);
            float movePhase = 0f;
            float formPhase = 0f;
            if (firing)
            {
                // movePhase ramps over the charge time; formPhase ramps over the fire time once
                // charging is done.
                movePhase = Mathf.Clamp01(_funnelT / Mathf.Max(0.05f, StrikeFreedomProfile.FunnelChargeTime));
                formPhase = Mathf.Clamp01((_funnelT - StrikeFreedomProfile.FunnelChargeTime) / Mathf.Max(0.05f, StrikeFreedomProfile.FunnelFireTime));
            }
            // Beams are drawn only after charging and before the clock reaches its 2 s cap.
            bool firing2 = firing && formPhase > 0f && _funnelT < 2f;
            // 1.99 is used because _funnelT stops at exactly 2, so a finished volley counts as
            // holding again.
            bool holding = !firing || _funnelT >= 1.99f;

            bool autoFire = false;
            int autoId = -1;
            // When the pods are idle, nearly fully deployed and driven, one random pod shoots a
            // bolt every FunnelAutoPeriod. In any other state the timer is refilled, so the first
            // auto shot waits a full period.
            if (holding && deployed && _funnelTuck > 0.9f && (Driving || AutoDriving))
            {
                _funnelAutoT -= dt;
                if (_funnelAutoT <= 0f)
                {
                    _funnelAutoT = StrikeFreedomProfile.FunnelAutoPeriod;
                    autoFire = true;
                    autoId = UnityEngine.Random.Range(0, StrikeFreedomProfile.FunnelCount);
                }
            }
            else _funnelAutoT = StrikeFreedomProfile.FunnelAutoPeriod;

            for (int i = 0; i < StrikeFreedomProfile.FunnelCount; i++)
            {
                var pod = _funnelPod[i];
                if (pod == null) continue;
                var rend = _funnelPodRend != null ? _funnelPodRend[i] : null;
                if (rend != null)
                    for (int j = 0; j < rend.Length; j++)
                        if (rend[j] != null) rend[j].enabled = deployed;

                LineRenderer glow = _funnelBeamG[i], core = _funnelBeamC[i];
                // Stowed pods hide their beams and lamp and skip the rest of the loop.
                if (!deployed)
                {
                    if (glow != null) glow.enabled = false;
                    if (core != null) core.enabled = false;
                    if (_funnelLamp[i] != null) _funnelLamp[i].intensity = 0f;
                    continue;
                }

                int wi = i / 4;
                int J = i % 4;
                // Wing 0 fans its beams one way around the vertical axis and wing 1 the other way.
                float side = wi == 0 ? 1f : -1f;
                float rise = Mathf.SmoothStep(0f, 1f, _funnelTuck);
                var pelvis = _pelvis != null ? _pelvis.position : _rb.position;
                var wingNormal = _backpack != null ? _backpack.rotation * Vector3.forward : fwd;
                // Firing spots come from SfFunnelTip in backpack space. Without a backpack, the
                // spot falls back to 9*K ahead of the pelvis.
                var firePos = _backpack != null
                    ? _backpack.TransformPoint(SfFunnelTip[i])
                    : pelvis + wingNormal * (9f * K);
                // pulse grows with the charge, then sinks to 0.25 as the beams form. For example,
                // movePhase 1 and formPhase 0.5 give 0.625.
                float pulse = Mathf.Clamp01(movePhase) * (1f - 0.75f * formPhase);
                if (_funnelOrb[i] != null)
                    _funnelOrb[i].localScale = Vector3.one * (Mathf.Lerp(0.03f, 0.85f * K, Mathf.SmoothStep(0f, 1f, pulse)) / lossy);
                if (_funnelLamp[i] != null)
                    _funnelLamp[i].intensity = 8.5f * pulse * (0.6f + 0.4f * Mathf.Sin(Time.time * 30f));

                // Without an aim point, the target is 60*K ahead of the pelvis.
                Vector3 target = _hasAim ? _aimPointW : pelvis + fwd * (60f * K);
                Vector3 toTarget = target - firePos;
                if (toTarget.sqrMagnitude < 1e-4f) toTarget = wingNormal;
                toTarget.Normalize();
                // Outer pods spread wider. With a 2° spread, pod J=3 at full formPhase gets mag 8,
                // turning 8° sideways and pitching 4°, up or down by J's parity.
                float mag = StrikeFreedomProfile.FunnelSpreadDeg * (1f + J) * (0.55f + 0.45f * formPhase);
                toTarget = Quaternion.AngleAxis(mag * side, Vector3.up) * toTarget;
                toTarget = Quaternion.AngleAxis(((J & 1) == 0 ? -1f : 1f) * mag * 0.5f, right) * toTarget;
                var dir = firing2 ? toTarget : wingNormal;
                if (dir.sqrMagnitude < 1e-4f) dir = fwd;
                dir.Normalize();
                // rise blends from the yaw-relative wing rotation and the captured start position
                // toward the firing pose. The nose is set back so it sits exactly on firePos.
                pod.rotation = Quaternion.Slerp(q * _funnelQLocal[i],
                    Quaternion.LookRotation(dir, Vector3.up), rise);
                pod.position = Vector3.Lerp(_funnelFrom[i], firePos - dir * (SfFunnelNose * lossy), rise);

                if (autoFire && i == autoId)
                {
                    // Auto bolts aim straight from the nose at the target, not along the spread
                    // direction.
                    var from = pod.position + dir * (SfFunnelNose * lossy);
                    var to = target - from;
                    if (to.sqrMagnitude < 1e-4f) to = toTarget;
                    to.Normalize();
                    SpawnBolt(from, to);
                    EmitMuzzleFlash(from, to);
                    if (_audio != null) _audio.CueShot();
                }

                if (!firing2)
                {
                    if (glow != null) glow.enabled = false;
                    if (core != null) core.enabled = false;
                    continue;
                }

                // During a volley, dir equals toTarget, so the beam leaves the pod's nose along
                // the direction the pod faces.
                var origin = pod.position + toTarget * (SfFunnelNose * lossy);
                float range = StrikeFreedomProfile.FunnelBeamRange;
                var end = origin + toTarget * range;
                // Same nearest-foreign-hit search as the hand lasers, using the profile's beam
                // range.
                var hits = Physics.RaycastAll(origin, toTarget, range, ~0, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                bool any = false;
                RaycastHit bhit = new RaycastHit();
                for (int j = 0; j < hits.Length; j++)
                {
                    if (hits[j].collider.transform.root == transform.root) continue;
                    if (hits[j].distance < best) { best = hits[j].distance; bhit = hits[j]; any = true; }
                }
                if (any) end = bhit.point;
                float flick = 0.84f + 0.16f * Mathf.Sin(Time.time * 44f + i * 1.7f);
                if (glow != null)
                {
                    glow.enabled = true;
                    glow.SetPosition(0, origin); glow.SetPosition(1, end);
                    glow.widthMultiplier = (0.13f + 0.06f * flick) * K;
                }
                if (core != null)
                {
                    core.enabled = true;
                    core.SetPosition(0, origin); core.SetPosition(1, end);
                    core.widthMultiplier = (0.045f + 0.02f * flick) * K;
                }

                // Damage ticks run per pod at FunnelHitTick intervals, and dead targets are
                // skipped.
                _funnelTick[i] -= dt;
                if (_funnelTick[i] <= 0f)
                {
                    _funnelTick[i] = StrikeFreedomProfile.FunnelHitTick;
                    if (any)
                    {
                        var d = bhit.collider != null ? bhit.collider.GetComponentInParent<DataHandler>() : null;
                        if (d != null && !d.Dead) { ApplyHit(d, bhit.point, StrikeFreedomProfile.FunnelDamage, 6f * K * 0.5f, 0.12f); _hitMarkerT = 0.22f; }
                    }
                }
                // Blasts are timed per pod and fire only on frames with a hit.
                _funnelBoomT[i] -= dt;
                if (any && _funnelBoomT[i] <= 0f)
                {
                    _funnelBoomT[i] = StrikeFreedomProfile.FunnelBoomEvery;
                    EmitVanillaBlast(bhit.point, K);
                }
            }
        }
    }
}
