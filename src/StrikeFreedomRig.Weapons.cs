/*
 * Runs the rig's weapon side: saber swing trails drawn as a rebuilt ribbon mesh, ranged bolts with
 * their detonation damage, melee overlap hits, back-thruster particles and a charge glow at each
 * weapon tip. Per-frame updaters read shared state such as _saberT, _thrustOn, _dashOn, _pressOn
 * and _pressT. They then change trail point lists, the one jet particle system, and orbs and lamps
 * that are created on first need. Melee goes from StartWeaponAttack, which sets swing state, to
 * WeaponImpact, which overlap-tests around the weapon tip and passes each DataHandler found to
 * ApplyHit. ShootBeam hands the rig itself to each spawned StrikeFreedomBolt, and BoltBurst and
 * EmitVanillaBlast are the internal entry points for blasts. Static tables give unit directions
 * per swing kind, and distances and sizes scale with StrikeFreedomProfile.K.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HorizonCar
{
    public partial class StrikeFreedomRig : MonoBehaviour
    {
        /// <summary>
        /// Samples each swinging saber's base and tip once per call while any saber is active
        /// (_saberT non-negative), and drains old samples at a fixed rate once none is. Then it
        /// either hides the mesh or rebuilds it. _trailA holds base points and _trailB holds tip
        /// points, and both are always added to and removed from together so that index k in each
        /// forms one edge pair.
        /// </summary>
        private void UpdateSaberTrail(float dt)
        {
            // Gather a new vertex pair for every swinging saber (bounded at SaberTrailMax).
            if (!_dead && (_saberT[0] >= 0f || _saberT[1] >= 0f))
            {
                // Resetting the drain accumulator while swinging means shedding after the swing
                // starts from zero rather than from a leftover fraction.
                _trailDrain = 0f;
                for (int si = 0; si < 2; si++)
                {
                    // A negative timer marks an idle saber, and a missing saber object has no
                    // points to sample, so neither adds vertices.
                    if (_saberT[si] < 0f || _saberGo[si] == null) { continue; }
                    var a = _trailA[si]; var b = _trailB[si];
                    a.Add(SaberPoint(si, StrikeFreedomProfile.SaberTrailBaseFrac));
                    b.Add(SaberPoint(si, 1f));
                    // Drops the oldest pair from both lists at once, keeping the pairs aligned and
                    // each trail at no more than SaberTrailMax samples.
                    if (a.Count > SaberTrailMax) { a.RemoveAt(0); b.RemoveAt(0); }
                }
            }
            else if (_trailA[0].Count > 0 || _trailA[1].Count > 0)
            {
                // Shed vertices gradually so the trail lingers as a fading ribbon in the air.
                _trailDrain += dt * 66.66667f;
                // The accumulator carries fractions between frames: at dt = 0.016 it gains about
                // 1.067, so one pair is shed and about 0.067 carries over, which averages about 67
                // pairs per second.
                int shed = Mathf.FloorToInt(_trailDrain);
                if (shed > 0)
                {
                    _trailDrain -= shed;
                    for (int si = 0; si < 2; si++)
                    {
                        var a = _trailA[si]; var b = _trailB[si];
                        // The shed budget is shared by both sabers: saber 0 is drained first and
                        // saber 1 only loses whatever budget is left.
                        while (shed > 0 && a.Count > 0) { a.RemoveAt(0); b.RemoveAt(0); shed--; }
                    }
                }
            }

            // A strip needs at least two samples, so when neither saber has two the renderer is
            // turned off and the mesh emptied instead of rebuilt.
            if (_trailA[0].Count < 2 && _trailA[1].Count < 2)
            {
                if (_trailMr != null && _trailMr.enabled) { _trailMr.enabled = false; }
                if (_trailMesh != null && _trailMesh.vertexCount > 0) { _trailMesh.Clear(); }
                return;
            }
            RebuildSaberTrail();
        }

        /// <summary>
        /// Rebuilds the whole trail mesh from scratch on each call, appending one double-sided
        /// strip per saber into shared vertex, colour and index lists, with two vertices per
        /// sample.
        /// </summary>
        private void RebuildSaberTrail()
        {
            EnsureSaberTrail();
            var verts = new List<Vector3>(); var cols = new List<Color>(); var tris = new List<int>();
            for (int si = 0; si < 2; si++)
            {
                var a = _trailA[si]; var b = _trailB[si];
                int n = Mathf.Min(a.Count, b.Count);
                if (n < 2) { continue; }
                // This is the index of this saber's first vertex, so its triangles are offset past
                // any vertices already written for saber 0.
                int start = verts.Count;
                for (int k = 0; k < n; k++)
                {
                    Vector3 va = a[k], vb = b[k];
                    Vector3 mid = (va + vb) * 0.5f;
                    // t runs from 0 at the oldest sample to 1 at the newest, eased by SmoothStep;
                    // with n = 5, sample k = 2 gives 0.5.
                    float t = Mathf.SmoothStep(0f, 1f, k / (float)(n - 1));
                    // Lerping from the blade midpoint squeezes old samples toward the centre, so
                    // the tail tapers to a point while the newest edge keeps full blade width.
                    Vector3 ca = Vector3.Lerp(mid, va, t);
                    Vector3 cb = Vector3.Lerp(mid, vb, t);
                    verts.Add(ca); verts.Add(cb);
                    // Alpha follows the same t, so the oldest edge is fully transparent and the
                    // newest reaches 0.85.
                    Color c = new Color(1f, 0.42f, 0.76f, 0.85f * t);
                    cols.Add(c); cols.Add(c);
                }
                for (int k = 0; k < n - 1; k++)
                {
                    // Samples k and k+1 give the vertex pairs (i0, i1) and (i2, i3), and these
                    // four corners make one quad of the strip.
                    int i0 = start + k * 2, i1 = i0 + 1, i2 = i0 + 2, i3 = i0 + 3;
                    tris.Add(i0); tris.Add(i1); tris.Add(i3); tris.Add(i0); tris.Add(i3); tris.Add(i2); // outer
                    // The same quad is added again with reversed winding, so the ribbon shows from
                    // both sides whatever the material's culling.
                    tris.Add(i0); tris.Add(i3); tris.Add(i1); tris.Add(i0); tris.Add(i2); tris.Add(i3); // inner
                }
            }
            // Clearing first stops the old triangle indices from pointing past a shorter new
            // vertex array while the arrays are being reassigned.
            _trailMesh.Clear();
            _trailMesh.vertices = verts.ToArray();
            _trailMesh.colors = cols.ToArray();
            _trailMesh.triangles = tris.ToArray();
            // Bounds are recomputed so that culling uses the trail's new extent rather than the
            // previous frame's.
            _trailMesh.RecalculateBounds();
            if (_trailMr != null) { _trailMr.enabled = true; }
        }

        /// <summary>Start a weapon swing on a given hand if no draw/stow is running and the 0.2 s cooldown is clear.</summary>
        private void StartWeaponAttack(int hand)
        {
            if (_dead) { return; }
            if (_switchT >= 0f) { return; }           // drawing/stowing the weapon — couple the attack to the handoff
            // The cooldown check comes before it is re-armed, so presses made while it is still
            // running are dropped rather than queued.
            if (_gunCd > 0f) { return; }
            _gunCd = StrikeFreedomProfile.GunCooldown;
            // Any hand value other than 1 is treated as hand 0.
            _gunHand = hand == 1 ? 1 : 0;
            // Kind 4 has no case of its own in WeaponImpact or the direction tables, so every one
            // of them falls to its default branch for this swing.
            _swingKind = 4;
            _swingT = 0f;
            _swingHit = false;
        }

        /// <summary>
        /// Fires from the muzzle of weapon w along that weapon's rod axis. An out-of-range index or
        /// a missing weapon object falls back to the rigidbody's forward direction.
        /// </summary>
        private void ShootBeam(int w)
        {
            var weaponGo = w >= 0 && w < _weaponGo.Length ? _weaponGo[w] : null;
            Vector3 origin, dir;
            if (weaponGo != null)
            {
                origin = weaponGo.TransformPoint(_muzzleLocal[w]);
                dir = WeaponRodWorld(w);
            }
            else
            {
                // The fallback origin is placed 4 units ahead of the body so the bolt does not
                // start inside the rig.
                origin = _rb.position + _rb.transform.forward * 4f;
                dir = _rb.transform.forward;
            }
            SpawnBolt(origin, dir);
            EmitMuzzleFlash(origin, dir);
            float k = StrikeFreedomProfile.K;
            Kick(0.13f * k, 0.15f);
            Shake(0.13f, 0.13f);
            if (_audio != null) { _audio.CueShot(); }
        }

        /// <summary>
        /// Each shot creates a new GameObject at the origin, and the bolt receives this rig, its
        /// direction, its start point and the profile scale K.
        /// </summary>
        private void SpawnBolt(Vector3 from, Vector3 dir)
        {
            var go = new GameObject("HZD_Bolt") { transform = { position = from } };
            go.AddComponent<StrikeFreedomBolt>().Init(this, dir, from, StrikeFreedomProfile.K);
        }

        /// <summary>Weapon long-axis direction in world space. Zero-safe fallback = weapon forward; no weapon = root forward.</summary>
        private Vector3 WeaponRodWorld(int w)
        {
            var weapon = w >= 0 && w < _weaponGo.Length ? _weaponGo[w] : null;
            if (weapon == null) { return _rb.transform.forward; }
            Vector3 axis = _muzzleLocal[w];
            // A muzzle offset this short (length under 0.001) cannot give a reliable direction
            // when normalised, so the weapon's own forward is used instead.
            if (axis.sqrMagnitude < 0.000001f) { return weapon.forward; }
            // The muzzle offset also serves as the rod axis, so the rod points from the hand pivot
            // toward the muzzle.
            return weapon.TransformDirection(axis.normalized);
        }

        /// <summary>World-space point at the tip of the weapon rod.</summary>
        private Vector3 WeaponPoint(int w)
        {
            var weapon = w >= 0 && w < _weaponGo.Length ? _weaponGo[w] : null;
            // With no weapon, the body's rigidbody position stands in as the point.
            return weapon != null ? weapon.TransformPoint(_muzzleLocal[w]) : _rb.position;
        }

        /// <summary>Melee hit detection at the weapon body.</summary>
        private void WeaponImpact()
        {
            float k = StrikeFreedomProfile.K;
            // The hit sphere is always centred on weapon 1's tip, whichever hand started the
            // swing.
            Vector3 c = WeaponPoint(1);
            float baseDmg, reach, swingArc, arcPow;
            // Kinds 2 and 3 hit harder and reach further. Every other kind, including kind 4 set
            // by StartWeaponAttack, uses the default values.
            switch (_swingKind)
            {
                case 2: baseDmg = 1150f; reach = 13f; swingArc = 1.15f; arcPow = 0.55f; break;
                case 3: baseDmg = 1150f; reach = 15f; swingArc = 0.35f; arcPow = 0.55f; break;
                default: baseDmg = 950f; reach = 14f; swingArc = 0.4f; arcPow = 0.55f; break;
            }
            // ~0 tests every layer, and triggers are included; the radius is 1.7 × K around the
            // tip.
            var hits = Physics.OverlapSphere(c, 1.7f * k, ~0, QueryTriggerInteraction.Collide);
            bool did = false;
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i];
                // Colliders that share this rig's root belong to the rig itself and are skipped.
                if (col.transform.root == transform.root) { continue; }
                var dh = col.GetComponentInParent<DataHandler>();
                if (dh == null) { continue; }
                // The reach passed on is reach × K × arcPow; for the default kind at K = 1 that is
                // 14 × 0.55 = 7.7.
                ApplyHit(dh, c, baseDmg, reach * k * arcPow, swingArc);
                did = true;
            }
            // Screen shake only happens if something was hit, but the impact sound plays on every
            // call.
            if (did) { Shake(0.2f, 0.24f); }
            if (_audio != null) { _audio.PunchImpact(); }
        }

        /// <summary>The bundled Explosion that looks most like a rocket, if any match; else the first available.</summary>
        private static GameObject ResolveVanillaBoom()
        {
            // The resolved flag is set before the search, so every later call returns the cached
            // result, even when that result is null.
            if (_vanillaBoomResolved) { return _vanillaBoom; }
            _vanillaBoomResolved = true;
            Explosion[] all = ModdingForDummies.Utilities.explosions;
            if (all == null || all.Length == 0) { CarLog.Warn("[StrikeFreedom] no vanilla explosions in the database"); return null; }
            // Hunt for a rocket-like explosion by substring of its prefab name. Order matters: try the
            // most specific first.
            string[] keys = { "rocket", "bazooka", "rpg", "launcher", "grenade", "bomb", "barrel", "cannon", "explo", "boom" };
            // Keys are the outer loop, so an earlier key beats a match that comes earlier in the
            // array. The loop ends as soon as any match is found.
            for (int ki = 0; ki < keys.Length && _vanillaBoom == null; ki++)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    var e = all[i];
                    if (e == null || e.gameObject == null) { continue; }
                    // Lowercasing the prefab name makes the substring test case-insensitive.
                    if (e.gameObject.name.ToLowerInvariant().Contains(keys[ki])) { _vanillaBoom = e.gameObject; break; }
                }
            }
            // Falls back to the first explosion, but only when that entry is not null.
            if (_vanillaBoom == null && all[0] != null) { _vanillaBoom = all[0].gameObject; }
            string names = "";
            // Lists up to 40 prefab names in the log so the choices can be checked.
            for (int i = 0; i < all.Length && i < 40; i++) { if (all[i] != null && all[i].gameObject != null) { names += " | " + all[i].gameObject.name; } }
            CarLog.Log($"[StrikeFreedom] boom = {(_vanillaBoom != null ? _vanillaBoom.name : "none")}  options:{names}");
            return _vanillaBoom;
        }

        internal void BoltBurst(Vector3 at, float k)
        {
            // Overload for callers that have no prior unit hit to report; it passes false.
            BoltBurst(at, k, false);
        }

        /// <summary>
        /// Plays a copy of the resolved game explosion at the point. When none resolves, it falls
        /// back to a self-built StrikeFreedomBurst.
        /// </summary>
        internal void EmitVanillaBlast(Vector3 at, float k)
        {
            // Prefer the GAME's own explosion (smoke + flash + debris) via its exposed child particle systems.
            var boom = ResolveVanillaBoom();
            if (boom != null)
            {
                var blast = UnityEngine.Object.Instantiate(boom, at, Quaternion.identity);
                // Activating the copy covers prefabs that are stored inactive.
                blast.SetActive(true);
                var parts = blast.GetComponentsInChildren<ParticleSystem>(true);
                // Clear then Play restarts every child particle system from its beginning,
                // including inactive ones found through the true flag.
                for (int i = 0; i < parts.Length; i++) { parts[i].Clear(true); parts[i].Play(true); }
                // The copy is destroyed after 5 seconds, whatever its particle durations are.
                UnityEngine.Object.Destroy(blast, 5f);
            }
            else
            {
                var burst = new GameObject("HZD_BoltBurst") { transform = { position = at } };
                burst.AddComponent<StrikeFreedomBurst>().Run(0.36f, 4.4f * k, new Color(1f, 0.62f, 0.22f));
            }
        }

        /// <summary>
        /// Plays the blast visual first, then applies area damage in a sphere of radius 3 × K
        /// around the blast point.
        /// </summary>
        internal void BoltBurst(Vector3 at, float k, bool unitHit)
        {
            EmitVanillaBlast(at, k);
            // Detonation damage in a 3 m blast.
            Collider[] hits = Physics.OverlapSphere(at, 3.0f * k, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits.Length; i++)
            {
                var col = hits[i];
                if (col.transform.root == transform.root) { continue; }
                var dh = col.GetComponentInParent<DataHandler>();
                // Dead targets are skipped, so they neither take damage nor trigger the hit
                // marker.
                if (dh == null || dh.Dead) { continue; }
                // The reach passed is 9 × K × 0.5, which is 4.5 at K = 1.
                ApplyHit(dh, at, 520f, 9f * k * 0.5f, 0.3f);
                // unitHit can only turn true here, so a caller passing true always gets the hit
                // marker even if the sphere is empty.
                unitHit = true;
            }
            if (unitHit) { HitMark(); }
            Shake(0.16f, 0.18f);
            // The distance from the body to the blast is passed to the boom cue.
            if (_audio != null) { _audio.Boom(Vector3.Distance(_rb.position, at)); }
        }


        /// <summary>
        /// Gives the wind-up key of the first direction set for each swing kind. Kinds 0, 1, 2, 3
        /// and 5 have entries, and every other kind, 4 included, uses the default.
        /// </summary>
        private static Vector3 WindU(int kind)
        {
            switch (kind)
            {
                case 0: return new Vector3(-0.42f, 0.74f, -0.52f).normalized;
                case 1: return new Vector3(0.52f, 0.62f, 0.58f).normalized;
                case 2: return new Vector3(-0.15f, -0.86f, 0.49f).normalized;
                case 3: return new Vector3(-0.46f, 0.70f, -0.54f).normalized;
                case 5: return new Vector3(-0.62f, 0.42f, 0.62f).normalized;
                default: return new Vector3(-0.22f, -0.10f, 0.97f).normalized;
            }
        }
        /// <summary>
        /// Gives the middle key of the first set; only kind 5 differs from the default.
        /// </summary>
        private static Vector3 MidU(int kind)
        {
            switch (kind)
            {
                case 5: return new Vector3(-0.56f, 0.26f, 0.75f).normalized;
                default: return new Vector3(-0.30f, -0.20f, 0.93f).normalized;
            }
        }
        /// <summary>
        /// Gives the strike key of the first set. Its cases are the same as WindU's, and together
        /// the three keys feed Arc3.
        /// </summary>
        private static Vector3 StrikeU(int kind)
        {
            switch (kind)
            {
                case 0: return new Vector3(0.56f, -0.58f, 0.59f).normalized;
                case 1: return new Vector3(-0.62f, -0.55f, 0.56f).normalized;
                case 2: return new Vector3(-0.18f, 0.78f, 0.60f).normalized;
                case 3: return new Vector3(0.52f, -0.68f, 0.52f).normalized;
                case 5: return new Vector3(-0.40f, -0.44f, 0.80f).normalized;
                default: return new Vector3(-0.18f, -0.02f, 0.98f).normalized;
            }
        }

        /// <summary>
        /// Gives the wind-up key of the second direction set, with the same case layout as WindU.
        /// </summary>
        private static Vector3 WindF(int kind)
        {
            switch (kind)
            {
                case 0: return new Vector3(-0.48f, 0.52f, -0.70f).normalized;
                case 1: return new Vector3(0.60f, 0.34f, 0.72f).normalized;
                case 2: return new Vector3(-0.18f, -0.90f, 0.40f).normalized;
                case 3: return new Vector3(-0.52f, 0.44f, -0.72f).normalized;
                case 5: return new Vector3(-0.34f, 0.80f, 0.50f).normalized;
                default: return new Vector3(-0.16f, -0.05f, 0.99f).normalized;
            }
        }
        /// <summary>
        /// Gives the middle key of the second set; as in MidU, only kind 5 has its own value.
        /// </summary>
        private static Vector3 MidF(int kind)
        {
            switch (kind)
            {
                case 5: return new Vector3(-0.24f, 0.60f, 0.72f).normalized;
                default: return new Vector3(-0.20f, -0.10f, 0.97f).normalized;
            }
        }
        /// <summary>
        /// Gives the strike key of the second set, the end point of its Arc3 blend.
        /// </summary>
        private static Vector3 StrikeF(int kind)
        {
            switch (kind)
            {
                case 0: return new Vector3(0.66f, -0.46f, 0.60f).normalized;
                case 1: return new Vector3(-0.70f, -0.42f, 0.58f).normalized;
                case 2: return new Vector3(-0.20f, 0.84f, 0.50f).normalized;
                case 3: return new Vector3(0.60f, -0.56f, 0.57f).normalized;
                case 5: return new Vector3(-0.12f, -0.74f, 0.66f).normalized;
                default: return new Vector3(-0.14f, 0.02f, 0.99f).normalized;
            }
        }

        /// <summary>Slerp through three directions: a to m over the first half of t, m to b over the second.</summary>
        private static Vector3 Arc3(Vector3 a, Vector3 m, Vector3 b, float t)
        {
            // With t = 0.25 the result is halfway from a to m; with t = 0.75 it is halfway from m
            // to b; t is clamped first.
            t = Mathf.Clamp01(t);
            return t < 0.5f ? Vector3.Slerp(a, m, t * 2f) : Vector3.Slerp(m, b, (t - 0.5f) * 2f);
        }

        // Weapon rod: long-axis hang vector per swing kind.
        private static Vector3 WindRod(int kind)
        {
            // Only kinds 0 to 3 tilt the rod; kinds 4, 5 and any others hold it straight along
            // forward.
            switch (kind)
            {
                case 0: return new Vector3(-0.34f, 0.66f, -0.67f).normalized;
                case 1: return new Vector3(0.46f, 0.60f, 0.66f).normalized;
                case 2: return new Vector3(-0.10f, -0.90f, 0.42f).normalized;
                case 3: return new Vector3(-0.40f, 0.62f, -0.68f).normalized;
                default: return Vector3.forward;
            }
        }
        private static Vector3 StrikeRod(int kind)
        {
            switch (kind)
            {
                case 0: return new Vector3(0.50f, -0.62f, 0.60f).normalized;
                case 1: return new Vector3(-0.56f, -0.58f, 0.59f).normalized;
                case 2: return new Vector3(-0.14f, 0.84f, 0.52f).normalized;
                case 3: return new Vector3(0.48f, -0.70f, 0.53f).normalized;
                default: return Vector3.forward;
            }
        }

        /// <summary>
        /// On each call, every weapon and saber is re-attached to the hand with the same index, and
        /// its local pose is reset, so it follows that hand exactly. _hand must be at least as long
        /// as both arrays.
        /// </summary>
        private void UpdateWeapon(Quaternion pelvisRot)
        {
            for (int w = 0; w < _weaponGo.Length; w++)
            {
                var rod = _weaponGo[w];
                if (rod == null) { continue; }
                // Reparents only when the parent has changed and the hand exists. The false flag
                // keeps the local pose rather than the world pose.
                if (rod.parent != _hand[w] && _hand[w] != null) { rod.SetParent(_hand[w], false); }
                rod.localPosition = Vector3.zero;
                rod.localRotation = Quaternion.identity;
            }
            for (int si = 0; si < _saberGo.Length; si++)
            {
                var saber = _saberGo[si];
                if (saber == null) { continue; }
                if (saber.parent != _hand[si] && _hand[si] != null) { saber.SetParent(_hand[si], false); }
                saber.localPosition = Vector3.zero;
                saber.localRotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// Projects the body's forward onto the ground plane. When it points nearly straight up or
        /// down (horizontal length 0.01 or less), world forward is returned instead.
        /// </summary>
        private Vector3 fwdFlat()
        {
            Vector3 f = _rb.transform.forward; f.y = 0f;
            return f.sqrMagnitude > 1e-4f ? f.normalized : Vector3.forward;
        }


        /// <summary>
        /// Creates the four nozzle transforms under _root and one unparented, world-space particle
        /// system with emission turned off. All jet and dash particles come only from explicit Emit
        /// calls.
        /// </summary>
        private void EnsureJets()
        {
            // Four thruster nozzles on the back, firing together.
            float[] ny = { -0.19f, 0.19f, -0.08f, 0.08f };
            float[] nx = { 5.74f, 5.74f, 5.58f, 5.58f };
            float[] nz = { -1.42f, -1.42f, -1.54f, -1.54f };
            for (int i = 0; i < JetNozzleCount; i++)
            {
                var n = new GameObject("HZD_GNozzle" + i);
                n.transform.SetParent(_root, false);
                // ny supplies local x, nx supplies local y and nz supplies local z. Each pair is
                // mirrored on x, and the result is scaled by K.
                n.transform.localPosition = new Vector3(ny[i], nx[i], nz[i]) * StrikeFreedomProfile.K;
                _nozzle[i] = n.transform;
            }
            var go = new GameObject("HZD_GJets");
            // The system is left unparented and simulates in world space, so particles already
            // emitted stay where they were born as the rig moves.
            go.transform.SetParent(null);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopping and clearing at once keeps the freshly added system from playing before it
            // is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 2600;
            main.startSpeed = 0f; main.duration = 4f;
            var em = ps.emission; em.enabled = false;
            var vel = ps.velocityOverLifetime; vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            var sizeCurve = new AnimationCurve();
            // Particles start at 0.62 size, reach full size at 15% of their life, then shrink to
            // 0.04 by the end.
            sizeCurve.AddKey(0f, 0.62f); sizeCurve.AddKey(0.15f, 1f); sizeCurve.AddKey(0.55f, 0.42f); sizeCurve.AddKey(1f, 0.04f);
            sol.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new GradientColorKey[]
            {
                new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(0.88f, 0.95f, 1f), 0.3f),
                new GradientColorKey(new Color(0.42f, 0.66f, 1f), 0.68f), new GradientColorKey(new Color(0.14f, 0.30f, 0.88f), 1f),
            },
            new GradientAlphaKey[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.08f),
                new GradientAlphaKey(0.75f, 0.5f), new GradientAlphaKey(0f, 1f),
            });
            // Alpha fades in over the first 8% of life and out to zero at the end, while colour
            // cools from white to deep blue.
            col.color = new ParticleSystem.MinMaxGradient(g);
            EnsureJetFlame();
            // EnsureJetFlame must run first, because its _jetFlame result goes into the particle
            // material built here.
            _jetMat = BuildParticleMaterial(true, _jetFlame);
            var r = ps.GetComponent<ParticleSystemRenderer>();
            r.material = _jetMat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _jets = ps;
        }

        /// <summary>
        /// Emits a one-off thruster puff. Nozzles 0 and 1 get 20 larger particles each and nozzles
        /// 2 and 3 get 12, 64 in all.
        /// </summary>
        private void BurstJets()
        {
            EnsureJetsExists();
            for (int n = 0; n < JetNozzleCount; n++)
            {
                var origin = _nozzle[n].position;
                int nb = n < 2 ? 20 : 12;
                float len = n < 2 ? 1.5f : 1.1f, sz = n < 2 ? 0.7f : 0.5f;
                // Even nozzles lean toward negative side and odd nozzles toward positive side,
                // which spreads the plume outward.
                float s = (n % 2 == 0) ? -1f : 1f;
                for (int i = 0; i < nb; i++) EmitJet(origin, len, sz, s);
            }
        }

        /// <summary>
        /// Builds the jet system on first use, so BurstJets can run before any other setup.
        /// </summary>
        private void EnsureJetsExists()
        {
            if (_jets == null) { EnsureJets(); }
        }

        private void EmitJet(Vector3 origin, float len, float size, float side)
        {
            var ep = new ParticleSystem.EmitParams();
            ep.position = origin;
            // The local direction is mainly backward (-Z), with a small outward lean by side, a
            // slight downward tilt and random jitter, then it is rotated into world space by
            // _root.
            Vector3 localDir = new Vector3(side * UnityEngine.Random.Range(0.05f, 0.20f) + UnityEngine.Random.Range(-0.04f, 0.04f), UnityEngine.Random.Range(-0.26f, -0.03f), -1f).normalized;
            Vector3 dir = _root.TransformDirection(localDir);
            // For len 1.5 at K = 1 the speed is 9–16 × 0.75, which is 6.75–12. The speed and the
            // lifetime grow with √K, while size grows with K itself.
            ep.velocity = dir * UnityEngine.Random.Range(9f, 16f) * (len * 0.5f)
                        * Mathf.Sqrt(StrikeFreedomProfile.K);
            ep.startSize = UnityEngine.Random.Range(size * 0.85f, size * 1.7f)
                        * StrikeFreedomProfile.K;
            ep.startLifetime = UnityEngine.Random.Range(0.2f, 0.42f)
                        * Mathf.Sqrt(StrikeFreedomProfile.K);
            ep.startColor = (Color32)new Color(0.95f, 0.98f, 1f, 1f);
            _jets.Emit(ep, 1);
        }

        /// <summary>
        /// Dash particles go into the same jet system, drifting along back with random spread and
        /// living longer than normal jet particles.
        /// </summary>
        private void EmitDashTrail(Vector3 origin, Vector3 back)
        {
            var ep = new ParticleSystem.EmitParams();
            ep.position = origin;
            ep.velocity = back * UnityEngine.Random.Range(2.0f, 6.0f) + UnityEngine.Random.insideUnitSphere * 1.2f;
            ep.startSize = UnityEngine.Random.Range(0.42f, 0.95f) * StrikeFreedomProfile.K;
            ep.startLifetime = UnityEngine.Random.Range(0.7f, 1.3f);
            ep.startColor = (Color32)new Color(0.8f, 0.93f, 1f, 1f);
            _jets.Emit(ep, 1);
        }

        /// <summary>
        /// Runs only while thrust is on, and relies on _jets and _nozzle already being built.
        /// </summary>
        private void UpdateJets(float dt)
        {
            if (!_thrustOn) { return; }
            _jets.transform.position = _nozzle[0].position;
            _jetCarry += 70f * dt;
            // At 70 rounds per second with a cap of 8 per frame, dt = 0.05 gives 3 rounds (12
            // particles across the four nozzles) and 0.5 carried over.
            int cnt = Mathf.Min(8, (int)_jetCarry);
            _jetCarry -= cnt;
            for (int i = 0; i < cnt; i++)
                for (int n = 0; n < JetNozzleCount; n++)
                    EmitJet(_nozzle[n].position, n < 2 ? 1.5f : 1.1f, n < 2 ? 0.62f : 0.44f, (n % 2 == 0) ? -1f : 1f);
            // Dash: an extra rapid burst along the four thrusters.
            if (_dashOn)
            {
                // Dash adds up to 18 extra particles per frame at 170 per second, spread
                // round-robin over the nozzles by i % JetNozzleCount.
                _dashCarry += 170f * dt;
                int bc = Mathf.Min(18, (int)_dashCarry);
                _dashCarry -= bc;
                Vector3 back = _root.TransformDirection(Vector3.back);
                for (int i = 0; i < bc; i++)
                {
                    // The offset box is mostly behind the nozzle (-0.6 to 0.1 on local z) and
                    // scales with K.
                    Vector3 at = _nozzle[i % JetNozzleCount].position
                               + _root.TransformDirection(new Vector3(UnityEngine.Random.Range(-0.34f, 0.34f),
                                                                      UnityEngine.Random.Range(-0.28f, 0.28f),
                                                                      UnityEngine.Random.Range(-0.6f, 0.1f))) * StrikeFreedomProfile.K;
                    EmitDashTrail(at, back);
                }
            }
        }

        /// <summary>Unlit additive material, tinted with the given colour.</summary>
        private static Material LaserLineMat(Color c)
        {
            // Tries the shaders in order and takes the first that is found. _TintColor is set only
            // on shaders that have it, and the main colour is always set too.
            var shader = Shader.Find("Legacy Shaders/Particles/Additive") ?? Shader.Find("Particles/Additive")
                      ?? Shader.Find("Sprites/Default");
            var m = new Material(shader);
            if (m.HasProperty("_TintColor")) { m.SetColor("_TintColor", c); }
            m.color = c;
            return m;
        }

        /// <summary>While fire is held it charges: a growing glowing orb and lamp at the muzzle, hidden
        /// once the beam fires, the button is released or the pilot disengages.</summary>
        private void UpdateCharge(float dt)
        {
            // Each of the two weapons runs separately. The orb and lamp are created the first time
            // a charge shows, then only hidden or shown again after that.
            float k = StrikeFreedomProfile.K;
            for (int w = 0; w < 2; w++)
            {
                // The glow needs fire to be held past ChargeGlowStart, driving or auto-driving, no
                // active laser on that weapon, and a living rig.
                bool live = _pressOn[w] && (Driving || AutoDriving) && !_laserOn[w] && !_dead && _pressT[w] >= StrikeFreedomProfile.ChargeGlowStart;
                if (!live)
                {
                    if (_chargeOrb[w] != null) { _chargeOrb[w].gameObject.SetActive(false); }
                    if (_chargeLamp[w] != null) { _chargeLamp[w].enabled = false; }
                    continue;
                }
                if (_chargeOrb[w] == null)
                {
                    // The primitive's collider is removed, so the orb cannot collide with anything
                    // or show up in the weapon's overlap tests.
                    var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    UnityEngine.Object.Destroy(orb.GetComponent<Collider>());
                    orb.name = "HZD_Charge" + w;
                    orb.transform.SetParent(null);
                    _chargeOrbMr[w] = orb.GetComponent<MeshRenderer>();
                    _chargeOrbMr[w].material = LaserLineMat(new Color(0.45f, 1.0f, 0.6f, 0.55f));
                    _chargeOrbMr[w].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    _chargeOrbMr[w].receiveShadows = false;
                    var lamp = new GameObject("HZD_ChargeLamp" + w);
                    lamp.transform.SetParent(null);
                    _chargeLamp[w] = lamp.AddComponent<Light>();
                    _chargeLamp[w].type = LightType.Point;
                    _chargeLamp[w].color = new Color(0.4f, 1.0f, 0.52f);
                    _chargeLamp[w].range = 14f * k; _chargeLamp[w].intensity = 0f;
                    _chargeOrb[w] = orb.transform;
                }
                // ch rises from 0 at ChargeGlowStart to 1 at LaserHoldTime, and is clamped.
                float ch = Mathf.Clamp01(Mathf.InverseLerp(StrikeFreedomProfile.ChargeGlowStart, LaserHoldTime, _pressT[w]));
                float size = Mathf.Lerp(0.07f, 0.82f, Mathf.SmoothStep(0f, 1f, ch)) * k;
                // pulse moves between 0.24 and 1.0, and its rate rises from 13 to 47 radians per
                // second as the charge fills.
                float pulse = 0.62f + 0.38f * Mathf.Sin(Time.time * (13f + 34f * ch));
                Vector3 ws = WeaponPoint(w);
                _chargeOrb[w].gameObject.SetActive(true);
                _chargeOrb[w].position = ws;
                _chargeOrb[w].localScale = Vector3.one * size;
                if (_chargeLamp[w] != null)
                {
                    _chargeLamp[w].enabled = true;
                    _chargeLamp[w].transform.position = ws;
                    // Intensity goes from 0.7 × pulse at the start of the charge up to 6.1 × pulse
                    // at full charge.
                    _chargeLamp[w].intensity = (0.7f + 5.4f * ch) * pulse;
                }
                // The recoil kick grows with the charge level, so a full charge shakes the weapon
                // hardest.
                Kick(0.020f * k * ch, 0.020f);
            }
        }
    }
}
