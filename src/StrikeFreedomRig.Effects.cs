/*
 * Builds and drives the rig's visual effects: the light-wing blades, lift motes, dust, muzzle
 * flash, two generated textures, a cached particle shader choice, and the wreck's crash sequence.
 * Each particle system is created lazily in world space with emission turned off, so particles
 * appear only through explicit Emit calls that set position, velocity, size, lifetime and colour.
 * The soft-dot texture and the picked shaders are made once and reused by every material built
 * from them. OnDied sets up the corpse fields, CorpseStep advances them each frame through fall
 * and settle, and ParkCorpseOnDeck finishes by seating the wreck on the deck.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace HorizonCar
{
    public partial class StrikeFreedomRig : MonoBehaviour
    {
        // Wing of Light: web-mesh blades with per-instance materials, a scrolling uv flow,
        // a gentle scan on the blades and small lamps for the wing lights.
        void UpdateLightWings(float dt)
        {
            // EnsureLightWings can leave _lwRoot null, so the rest of the update is skipped until
            // the blades exist.
            EnsureLightWings();
            if (_lwRoot == null) return;

            // Two glow sets are kept, one for the expanded wing and one for the funnel; each blade
            // belongs to one of them through _lwSet.
            bool expanded = BoostGlowOn && _wingExpandedShown && !_dead;
            bool funnel = BoostGlowOn && _wingFunnelShown && !_dead;
            // A step of dt/0.18 moves each set from 0 to 1 or back in 0.18 s; at dt = 0.016 a
            // frame moves it by about 0.089, so a full ramp takes about 12 frames.
            _lwGlowSet[0] = Mathf.MoveTowards(_lwGlowSet[0], expanded ? 1f : 0f, dt / 0.18f);
            _lwGlowSet[1] = Mathf.MoveTowards(_lwGlowSet[1], funnel ? 1f : 0f, dt / 0.18f);
            // The stronger set decides whether the root is shown and how bright the lamps are.
            float glow = Mathf.Max(_lwGlowSet[0], _lwGlowSet[1]);
            // The 0.02 cut-off is the same one used for the blades and lamps, so all three go dark
            // together.
            if (glow <= 0.02f)
            {
                if (_lwRoot.gameObject.activeSelf) _lwRoot.gameObject.SetActive(false);
                // Passing 0 turns every lamp off and zeroes its intensity.
                SetLightWingLamps(0f);
                return;
            }
            if (!_lwRoot.gameObject.activeSelf) _lwRoot.gameObject.SetActive(true);
            SetLightWingLamps(glow);
            // Repeat keeps _lwFlow in [0,1). The flare below runs three sine cycles per flow
            // cycle, so sin(2π·3·1 + p) equals sin(p) and the wrap causes no jump in brightness.
            _lwFlow = Mathf.Repeat(_lwFlow + dt * LwFlowSpeed, 1f);

            // _lwMat, _lwMesh, _lwBlade, _lwSet, _lwPhase, _lwAng, _lwUv and _lwBaseUv are
            // parallel arrays indexed by i, so they must all be at least as long as _lwMat.
            for (int i = 0; i < _lwMat.Length; i++)
            {
                float set = _lwGlowSet[_lwSet[i]];
                if (_lwBlade[i] != null)
                {
                    // Blades are switched one by one, so while only the expanded set glows, the
                    // funnel blades stay hidden.
                    bool wantActive = set > 0.02f;
                    if (_lwBlade[i].gameObject.activeSelf != wantActive)
                        _lwBlade[i].gameObject.SetActive(wantActive);
                }
                Material m = _lwMat[i];
                Mesh mesh = _lwMesh[i];
                // Colour, sway and uv scrolling are skipped for a blade that has no material or
                // mesh or whose set is dark.
                if (m == null || mesh == null || set <= 0.02f) continue;
                // Per-blade tint and alpha, with a slow flare riding on the flow.
                float alpha = set * 0.95f;
                // The flare swings between 0.6 and 1.0; _lwPhase offsets each blade so they don't
                // pulse in step.
                float flare = 0.8f + 0.2f * Mathf.Sin(_lwFlow * 6.283f * 3f + _lwPhase[i]);
                // At set = 1 and flare = 1 the factor is 1.7, so red becomes 0.86 × 1.7 ≈ 1.46,
                // above 1, and the blade reads brighter than white; alpha peaks at 0.95.
                Color c = new Color(0.86f, 0.95f, 1f) * ((1.15f + 0.55f * set) * flare);
                c.a = alpha;
                m.color = c;
                // The same colour also goes to _TintColor for shaders that tint through that
                // property instead of the main colour.
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
                // Each blade sways ±0.9° about its rest angle _lwAng at 2.2 rad/s.
                if (_lwBlade[i] != null)
                    _lwBlade[i].localRotation = Quaternion.Euler(
                        0f, 0f, _lwAng[i] + 0.9f * Mathf.Sin(Time.time * 2.2f + _lwPhase[i]));
                // baseUv holds the rest coordinates and uv is a scratch array that is overwritten
                // each frame, so the offset never builds up; subtracting _lwFlow from x scrolls
                // the texture along u.
                Vector2[] uv = _lwUv[i]; Vector2[] baseUv = _lwBaseUv[i];
                if (uv != null && baseUv != null)
                {
                    for (int k = 0; k < baseUv.Length; k++)
                        uv[k] = new Vector2(baseUv[k].x - _lwFlow, baseUv[k].y);
                    // Assigning mesh.uv copies the array into the mesh, and its length has to
                    // match the mesh's vertex count.
                    mesh.uv = uv;
                }
            }
        }
        /// <summary>
        /// Intensity is 1.5 × glow, so glow 0.5 gives 0.75. Enabled is written only when it
        /// changes, and a glow at or below 0.02 switches the light off with intensity 0.
        /// </summary>
        void SetLightWingLamps(float glow)
        {
            if (_lwLamp == null) return;
            for (int i = 0; i < _lwLamp.Length; i++)
            {
                Light l = _lwLamp[i];
                if (l == null) continue;
                bool on = glow > 0.02f;
                if (l.enabled != on) l.enabled = on;
                l.intensity = on ? 1.5f * glow : 0f;
            }
        }

        // Lift: motes sampled around the craft and pushed past it while flying.
        void EnsureWind()
        {
            // The system is built on first use and then reused.
            if (_wind != null) return;
            GameObject go = new GameObject("HZD_GWind");
            // Left at the scene root, so the rig's transform never moves emitted motes.
            go.transform.SetParent(null);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once so nothing plays before it is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // With loop and playOnAwake off, emission disabled and startSpeed 0, motes come only
            // from EmitWind, which supplies their velocity; at most 700 live at once.
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 700;
            main.startSpeed = 0f;
            main.duration = 4f;
            var em = ps.emission; em.enabled = false;
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            var sc = new AnimationCurve();
            // Motes start at a quarter size, reach full size at 35% of their life and shrink to
            // 0.15 by the end.
            sc.AddKey(0f, 0.25f); sc.AddKey(0.35f, 1f); sc.AddKey(1f, 0.15f);
            sol.size = new ParticleSystem.MinMaxCurve(1f, sc);
            var col = ps.colorOverLifetime; col.enabled = true;
            // Soft-dot texture so the motes aren't solid squares; alpha fades in and out over life.
            var grad = new Gradient();
            // The gradient multiplies each mote's start colour: alpha rises to 0.85 at 25% of
            // life, falls to 0.55 at 70% and reaches 0 at death, so motes fade in and out.
            grad.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(0.86f,0.95f,1f),0f),
                    new GradientColorKey(new Color(0.95f,0.99f,1f),1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f,0f),
                    new GradientAlphaKey(0.85f,0.25f), new GradientAlphaKey(0.55f,0.7f),
                    new GradientAlphaKey(0f,1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            EnsureSoftDot();
            // Alpha-blended (false), not additive, using the shared soft dot.
            _windMat = BuildParticleMaterial(false, _softDot);
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.material = _windMat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _wind = ps;
        }
        void UpdateWind(float dt)
        {
            // cruise is 0 at 1.2 × walk speed and reaches 1 at 1.2 × walk speed plus 0.9 × cruise
            // speed; anything slower clamps to 0 and anything faster clamps to 1.
            float spd = Mathf.Abs(_speed);
            float cruise = Mathf.Clamp01((spd - StrikeFreedomProfile.WalkSpeed * 1.2f)
                                         / (StrikeFreedomProfile.FlightCruiseSpeed * 0.9f));
            // No lift motes on the ground; in the air they scale with air speed, with a floor in flight mode.
            float amt = _grounded ? 0f : Mathf.Max(_airSpeedSmooth * 0.7f, _flightMode ? (0.35f + 0.65f * cruise) : 0f);
            // This check comes before EnsureWind, so the particle system is not built until motes
            // are first needed.
            if (amt <= 0.03f) return;
            EnsureWind();
            // Ground speed is preferred; _flightVel covers flight, where _speed may be near zero.
            float moveSpd = Mathf.Abs(_speed) > 0.1f ? Mathf.Abs(_speed)
                : (_flightVel.magnitude > 0.1f ? _flightVel.magnitude : 0f);
            if (moveSpd < 0.5f) return; // hover — no passing field
            // The carry keeps fractional motes between frames at 12 + 46 × amt per second; at amt
            // = 1 and dt = 0.016 that adds 0.928, so one mote comes out almost every frame.
            _windCarry += (12f + 46f * amt) * dt;
            // At most 9 motes are emitted per frame; whatever is left stays in the carry for later
            // frames.
            int n = Mathf.Min(9, (int)_windCarry);
            _windCarry -= n;
            // Yaw only, so the sampling box stays upright when the craft pitches or rolls.
            Quaternion rot = Quaternion.Euler(0f, _yaw, 0f);
            for (int i = 0; i < n; i++) EmitWind(rot, amt, moveSpd);
        }
        void EmitWind(Quaternion rot, float amt, float speed)
        {
            float k = StrikeFreedomProfile.K;
            // Flow runs against the craft's motion.
            Vector3 move = _flightVel.magnitude > 0.3f ? _flightVel.normalized : rot * Vector3.forward;
            // Sample a box around the hull so motes stream past it.
            Vector3 origin = _rb != null ? _rb.position : transform.position;
            // In units of K, the box is ±1.9 across, 0.5 to 5.7 up (3.1 ± 2.6) and ±1.3 along the
            // length, before being turned by the yaw.
            Vector3 local = new Vector3(
                UnityEngine.Random.Range(-1f, 1f) * 1.9f,
                UnityEngine.Random.Range(-2.6f, 2.6f) + 3.1f,
                UnityEngine.Random.Range(-1.3f, 1.3f)) * k;
            var ep = new ParticleSystem.EmitParams();
            ep.position = origin + rot * local;
            // Each mote moves against the motion at 0.85–1.35 × the craft's speed, plus a small
            // random vertical drift.
            ep.velocity = -move * UnityEngine.Random.Range(0.85f, 1.35f) * speed
                + Vector3.up * UnityEngine.Random.Range(-0.6f, 0.6f) * k;
            ep.startSize = UnityEngine.Random.Range(0.42f, 1.05f) * k;
            // Lifetimes of 0.28–0.55 s keep motes near the hull before they fade.
            ep.startLifetime = UnityEngine.Random.Range(0.28f, 0.55f);
            // White motes; alpha rises with amt.
            ep.startColor = new Color(1f, 1f, 1f, Mathf.Clamp01(0.3f + 0.35f * amt));
            _wind.Emit(ep, 1);
        }

        void EnsureDust()
        {
            // This method has no early return, so every call builds a new system; EmitDust calls
            // it when _dust is null.
            GameObject go = new GameObject("HZD_GDust");
            go.transform.SetParent(null);
            var ps = go.AddComponent<ParticleSystem>();
            // Stop before configuring so nothing plays on its own.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Emission off and startSpeed 0, as with the wind motes; at most 400 dust particles
            // live at once.
            main.maxParticles = 400;
            main.startSpeed = 0f;
            var em = ps.emission; em.enabled = false;
            // A constant 0.25 units/s upward drift in world space plus noise makes puffs rise and
            // wobble after launch.
            var vol = ps.velocityOverLifetime; vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.World;
            vol.y = new ParticleSystem.MinMaxCurve(0.25f);
            var noise = ps.noise; noise.enabled = true;
            noise.strength = new ParticleSystem.MinMaxCurve(0.25f);
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            var sc = new AnimationCurve();
            // Puffs grow from 0.4 to 1.3 × their start size over their life.
            sc.AddKey(0f, 0.4f); sc.AddKey(1f, 1.3f);
            sol.size = new ParticleSystem.MinMaxCurve(1f, sc);
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // A single brown colour key, with alpha rising to 0.9 at 25% of life and fading to 0
            // at death.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(0.66f,0.58f,0.44f),0f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f,0f), new GradientAlphaKey(0.9f,0.25f),
                    new GradientAlphaKey(0f,1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            EnsureSoftDot();
            _dustMat = BuildParticleMaterial(false, _softDot);
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.material = _dustMat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _dust = ps;
        }

        // Gun flash: a hot muzzle tip plus a short bloom halo.
        void EnsureFlash()
        {
            // Built once and reused for every shot.
            if (_flash != null) return;
            GameObject go = new GameObject("HZD_GMuzzle");
            go.transform.SetParent(null);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 300;
            main.startSpeed = 0f;
            var em = ps.emission; em.enabled = false;
            // Speeds above 9 are limited, so sparks launched at up to 26 lose speed and stay close
            // to the muzzle.
            var vel = ps.limitVelocityOverLifetime; vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.limit = new ParticleSystem.MinMaxCurve(9f);
            var sol = ps.sizeOverLifetime; sol.enabled = true;
            var sc = new AnimationCurve();
            // Flash particles swell to full size at 25% of life, then shrink to 0.1.
            sc.AddKey(0f, 0.55f); sc.AddKey(0.25f, 1f); sc.AddKey(1f, 0.1f);
            sol.size = new ParticleSystem.MinMaxCurve(1f, sc);
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Colour cools from near-white through light green to deep green, while alpha peaks
            // early at 8% of life.
            grad.SetKeys(
                new GradientColorKey[] { new GradientColorKey(new Color(0.96f,1f,0.94f),0f),
                    new GradientColorKey(new Color(0.62f,1f,0.58f),0.28f),
                    new GradientColorKey(new Color(0.16f,0.85f,0.3f),1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f,0f), new GradientAlphaKey(1f,0.08f),
                    new GradientAlphaKey(0.75f,0.45f), new GradientAlphaKey(0f,1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            EnsureSoftDot();
            // Additive blending, so overlapping sparks add up toward white.
            _flashMat = BuildParticleMaterial(true, _softDot);
            var psr = ps.GetComponent<ParticleSystemRenderer>();
            psr.material = _flashMat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _flash = ps;
        }
        /// <summary>
        /// dir's length scales every launch speed; with a unit vector the sparks leave at 9–26
        /// units/s before the velocity limit applies.
        /// </summary>
        void EmitMuzzleFlash(Vector3 at, Vector3 dir)
        {
            EnsureFlash();
            float k = StrikeFreedomProfile.K;
            // Core tip: fast thin sparks along the barrel axis.
            for (int i = 0; i < 9; i++)
            {
                var ep = new ParticleSystem.EmitParams();
                ep.position = at;
                ep.velocity = dir * UnityEngine.Random.Range(9f, 26f) + UnityEngine.Random.insideUnitSphere * 5.5f;
                ep.startSize = UnityEngine.Random.Range(0.55f, 1.50f) * k;
                ep.startLifetime = UnityEngine.Random.Range(0.055f, 0.13f);
                ep.startColor = new Color(0.9f, 1f, 0.86f, 1f);
                _flash.Emit(ep, 1);
            }
            // Bloom halo: pale green burst ringing the muzzle, slower and longer-lived.
            for (int i = 0; i < 5; i++)
            {
                var ep = new ParticleSystem.EmitParams();
                // The halo starts 0.22 × K ahead of the muzzle and drifts slowly forward at 2.5
                // units/s.
                ep.position = at + dir * 0.22f * k;
                ep.velocity = UnityEngine.Random.insideUnitSphere * 3.2f + dir * 2.5f;
                ep.startSize = UnityEngine.Random.Range(1.2f, 2.4f) * k;
                ep.startLifetime = UnityEngine.Random.Range(0.1f, 0.2f);
                ep.startColor = new Color(0.72f, 1f, 0.68f, 0.85f);
                _flash.Emit(ep, 1);
            }
        }

        // Soft round alpha dot, created once. Without a texture carrying alpha, an alpha-blended
        // particle renders as a solid square speck.
        void EnsureSoftDot()
        {
            if (_softDot != null) return;
            // 64×64 RGBA with mipmaps enabled; clamp wrapping stops the transparent edge from
            // bleeding in from the opposite side.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            var cols = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres map to [-1,1]; x = 0 gives -0.984 and x = 63 gives 0.984, so r
                    // is the normalised distance from the centre.
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Soft white dot: smooth feather from the centre to 0, no hard edge.
                    float a = Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.08f, 1f, r)));
                    // a² × 0.85 + a × 0.15 steepens the falloff: a = 0.5 gives 0.2875, while the
                    // centre stays at 1.
                    cols[y * 64 + x] = new Color(1f, 1f, 1f, a * a * 0.85f + a * 0.15f);
                }
            }
            // Apply uploads the pixels and builds the mip chain.
            t.SetPixels(cols); t.Apply();
            _softDot = t;
        }

        // Hot exhaust disc: white core -> blue ring -> deep blue fringe, alpha-blended.
        void EnsureJetFlame()
        {
            if (_jetFlame != null) return;
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Clamp;
            var cols = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f * 2f - 1f, dy = (y + 0.5f) / 64f * 2f - 1f;
                    // r is clamped, so the corners use the fringe colour at its outer end.
                    float r = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy));
                    // Three bands: hot core (0-0.3), blue ring (0.3-0.6), deep blue fringe (0.6-1.0).
                    Color c;
                    // Example: r = 0.45 lies in the middle band with t = 0.5, halfway between pale
                    // blue and mid blue.
                    if (r < 0.3f)
                        c = Color.Lerp(Color.white, new Color(0.80f, 0.92f, 1f), r / 0.3f);
                    else if (r < 0.6f)
                        c = Color.Lerp(new Color(0.80f, 0.92f, 1f), new Color(0.26f, 0.52f, 1f), (r - 0.3f) / 0.3f);
                    else
                        c = Color.Lerp(new Color(0.26f, 0.52f, 1f), new Color(0.05f, 0.14f, 0.62f), (r - 0.6f) / 0.4f);
                    // Alpha stays full out to r = 0.62, so the core and the blue ring are opaque
                    // and only the fringe fades out.
                    float a = Mathf.Clamp01(1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.62f, 1f, r)));
                    cols[y * 64 + x] = new Color(c.r, c.g, c.b, a * a * 0.85f + a * 0.15f);
                }
            }
            t.SetPixels(cols); t.Apply();
            _jetFlame = t;
        }

        // Pick a particle shader already used by the game's own renderers, falling back to
        // built-in shader names; the result is cached per blend mode.
        static Shader PickParticleShader(bool additive)
        {
            // The tried flags cache the result for each blend mode, even a null one, so the scene
            // search runs once per mode for all rigs, since the fields are static.
            if (additive ? _sAddTried : _sAlphaTried)
                return additive ? _sAdd : _sAlpha;
            Shader found = additive ? _sAdd : _sAlpha;
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects and loaded assets, not only
                // renderers in the open scene.
                foreach (var r in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
                {
                    var m = r.sharedMaterial;
                    if (m == null || m.shader == null) continue;
                    string n = m.shader.name ?? "";
                    // Only shader names containing "Particle" qualify, and premultiplied variants
                    // are skipped.
                    if (n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) < 0
                        || n.IndexOf("Premultiply", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    // Additive mode wants "Additive" in the name; alpha mode wants "Alpha" without
                    // "Additive". The first match wins.
                    if (additive ? n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0
                                 : (n.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0
                                    && n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) < 0))
                    { found = m.shader; break; }
                }
            }
            catch { }
            string[] names = additive
                ? new[] { "Particles/Additive (Soft)", "Particles/Additive", "Mobile/Particles/Additive",
                          "Legacy Shaders/Particles/Additive", "Particles/Standard Unlit" }
                : new[] { "Particles/Alpha Blended", "Mobile/Particles/Alpha Blended",
                          "Legacy Shaders/Particles/Alpha Blended", "Particles/Standard Unlit", "Sprites/Default" };
            // The built-in names are tried in order, and the first Shader.Find that succeeds stops
            // the loop.
            if (found == null)
                for (int i = 0; i < names.Length && found == null; i++)
                    found = Shader.Find(names[i]);
            // A null result is cached too, so later calls return null at once and
            // BuildParticleMaterial uses its Standard setup.
            if (additive) { _sAdd = found; _sAddTried = true; } else { _sAlpha = found; _sAlphaTried = true; }
            CarLog.Log("[StrikeFreedom] particle shader (" + (additive ? "add" : "alpha") + "): "
                       + (found != null ? found.name : "none -> Standard fallback"));
            return found;
        }

        // World-space effect material. Keep the game's own particle shader when available.
        static Material BuildParticleMaterial(bool additive, Texture2D dot)
        {
            Shader sh = PickParticleShader(additive);
            Material m;
            if (sh != null)
            {
                m = new Material(sh);
            }
            else
            {
                // Fallback (no particle shader found): Standard, configured explicitly.
                m = new Material(Shader.Find("Standard"));
                // _Mode 2 is the Standard shader's Fade mode; the blend factors, ZWrite and
                // keywords below are set by hand because a material created in code doesn't apply
                // them from _Mode.
                m.SetFloat("_Mode", 2f);
                // Additive uses One/One so colours add up; alpha mode uses
                // SrcAlpha/OneMinusSrcAlpha for ordinary transparency.
                m.SetInt("_SrcBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", additive ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                // ZWrite off stops overlapping particles from hiding one another.
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                m.SetFloat("_Glossiness", 0f);
                // For additive materials a grey emission keeps the particles bright regardless of
                // scene lighting.
                if (additive && m.HasProperty("_EmissionColor"))
                {
                    m.EnableKeyword("_EMISSION");
                    m.SetColor("_EmissionColor", new Color(0.55f, 0.55f, 0.55f));
                }
            }
            if (dot != null)
            {
                // Both texture property names are set where they exist, so the dot is applied
                // under either naming.
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", dot);
                if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", dot);
            }
            // A white base colour leaves the per-particle colours unchanged.
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
            // Queue 3000 is the transparent queue, drawn after opaque geometry.
            m.renderQueue = 3000;
            return m;
        }

        // Dust puff kicked back from the hull and up off the deck.
        void EmitDust(Vector3 origin, float count, float size)
        {
            if (_dust == null) EnsureDust();
            // The count is rounded, so 2.4 gives 2 puffs and 2.5 gives 2 under banker's rounding.
            int n = Mathf.RoundToInt(count);
            Vector3 fwd = _root.forward;
            float k = StrikeFreedomProfile.K;
            for (int i = 0; i < n; i++)
            {
                var ep = new ParticleSystem.EmitParams();
                ep.position = origin + UnityEngine.Random.insideUnitSphere * 0.2f * k;
                // Puffs go back along _root.forward, sideways at random and upward; the sqrt(K)
                // scaling means K = 4 only doubles the speeds.
                ep.velocity = (-fwd * UnityEngine.Random.Range(0.2f, 1.2f)
                    + _root.TransformDirection(Vector3.right) * UnityEngine.Random.Range(-1f, 1f)
                    + Vector3.up * UnityEngine.Random.Range(0.4f, 1.4f)) * Mathf.Sqrt(k);
                // size comes from the caller already scaled (the crash passes 2.6 × K), so it is
                // not multiplied by K again.
                ep.startSize = UnityEngine.Random.Range(size * 0.5f, size * 1.2f);
                ep.startLifetime = UnityEngine.Random.Range(0.7f, 1.6f) * Mathf.Sqrt(k);
                ep.startColor = new Color(0.66f, 0.58f, 0.44f, UnityEngine.Random.Range(0.3f, 0.5f));
                _dust.Emit(ep, 1);
            }
        }

        // Crash-land corpse: falls and pitches over onto the deck, settles with a dust puff,
        // and stays parked face-down. Phases: 0 fall · 1 settle · 2 parked.
        void OnDied()
        {
            // The guard makes the death sequence run once, even if OnDied is called again.
            if (_dead) return;
            _dead = true;
            CarLog.Log("[StrikeFreedom] destroyed");
            // Hide live effects now so the wreck doesn't drag a trail through the fall.
            HideLiveFx();
            // The barrage coroutine is stopped so no shots fire from the wreck.
            if (_barrageCo != null) { StopCoroutine(_barrageCo); _barrageCo = null; }
            // Move the shell colliders of the wreck to another layer.
            if (_shell != null)
                for (int i = 0; i < _shell.Length; i++)
                    if (_shell[i] != null) _shell[i].gameObject.layer = 9;
            // Kinematic with no gravity and zero velocity, so only CorpseStep moves the body from
            // here on.
            _rb.isKinematic = true;
            _rb.useGravity = false;
            _rb.velocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
            // The corpse starts falling at -1.5 units/s from its current position, using the last
            // known ground height as its floor.
            _corpsePhase = 0;
            _corpseVy = -1.5f;
            _corpsePos = _rb.position;
            _corpseFloor = _groundY;
            _corpseT = 0f;
            _corpseFrom = _rb.rotation;
            // Topple: pitch 90° forward onto the face, keeping the yaw, with a small random roll.
            float keepYaw = _rb.rotation.eulerAngles.y;
            float topple = UnityEngine.Random.Range(5f, 13f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // Yaw is applied first, then a 90° forward pitch and a random 5–13° roll to either
            // side, so the wreck lands face-down facing the way it was heading.
            _corpseTo = Quaternion.Euler(0f, keepYaw, 0f) * Quaternion.Euler(90f, 0f, topple);
            // The blast appears 2.2 × K above the body.
            CarHooks.SpawnBlast(_rb.position + Vector3.up * (2.2f * StrikeFreedomProfile.K), 2.4f);
            if (_audio != null) _audio.Boom(0f);
            // When the rig was being driven, the manager is told before EndDrive runs.
            if (Driving)
            {
                if (CarManager.Instance != null)
                    CarManager.Instance.OnStrikeFreedomDied(this);
                EndDrive();
            }
        }

        void CorpseStep(float dt)
        {
            // Returns at once when the wreck is parked or has no body.
            if (_corpsePhase >= 2 || _rb == null) return;
            // Re-measure the deck height under the corpse each frame.
            if (dt <= 0f) return; // paused
            float k = StrikeFreedomProfile.K;
            GroundInfo deck;
            // The probe starts 4 × K above the corpse and reaches 140 × K down; on a miss the
            // previous floor is kept.
            if (TryDeckFrom(_corpsePos + Vector3.up * (4f * k), 140f * k, out deck))
                _corpseFloor = deck.Point.y;
            if (_corpsePhase == 0)
            {
                // FREEFALL: drops out of the sky while pitching over toward the topple pose,
                // then hits the deck.
                _corpseVy -= 21f * dt;                      // near-freefall acceleration
                _corpsePos.y += _corpseVy * dt;
                _rb.position = _corpsePos;
                // The topple takes 0.75 s on its own clock; if the wreck lands first, the settle
                // phase finishes it.
                _corpseT = Mathf.Clamp01(_corpseT + dt / 0.75f);
                _rb.rotation = Quaternion.Slerp(_corpseFrom, _corpseTo, Mathf.SmoothStep(0f, 1f, _corpseT));
                // Impact is 0.2 × K above the floor; the position is snapped there so the wreck
                // cannot sink through the deck on a long frame.
                if (_corpsePos.y <= _corpseFloor + 0.2f * k)
                {
                    _corpsePos.y = _corpseFloor + 0.2f * k;
                    _rb.position = _corpsePos;
                    // The rotation at impact is stored so the settle continues the arc from where
                    // the fall left it.
                    _corpseLand = _rb.rotation;
                    _corpseT = 0f;
                    _corpsePhase = 1;
                    // Three heavy puffs at i = -1, 0 and 1, spread along a diagonal of 1.4 × K in
                    // x and 0.6 × K in z.
                    for (int i = -1; i <= 1; i++)
                        EmitDust(new Vector3(_corpsePos.x + i * 1.4f * k, _corpseFloor + 0.1f * k, _corpsePos.z + i * 0.6f * k),
                                 24f, 2.6f * k);
                    if (_audio != null) _audio.Land(1f);
                    CarLog.Log("[StrikeFreedom] wreck hit the deck at " + _corpsePos);
                }
                return;
            }
            // Phase 1 — settling: finish pitching over along the existing arc and ease onto the deck.
            _corpseT = Mathf.Min(1f, _corpseT + dt / 0.4f);
            float e = Mathf.SmoothStep(0f, 1f, _corpseT);
            _rb.rotation = Quaternion.Slerp(_corpseLand, _corpseTo, e);
            Vector3 cp = _corpsePos;
            // _corpsePos keeps the landing height during this phase, so the lerp runs from a fixed
            // start down to 0.02 × K above the deck.
            cp.y = Mathf.Lerp(_corpsePos.y, _corpseFloor + 0.02f * k, e);
            _rb.position = cp;
            // Parking runs once, when the settle clock reaches 1.
            if (_corpseT >= 1f)
            {
                // Seat the wreck: the pelvis mesh's lowest bound plants on the deck.
                ParkCorpseOnDeck();
                _corpsePhase = 2; // PARKED on the deck, permanently
                CarLog.Log("[StrikeFreedom] wreck parked face-down on the deck");
            }
        }

        // Deck-plant: measure the pelvis mesh world bounds after the topple, then lift the body so
        // its lowest extent rests on _corpseFloor.
        void ParkCorpseOnDeck()
        {
            // Without a root, pelvis or pelvis renderer, the seat step is skipped and the body
            // stays where the settle left it.
            if (_root == null || _pelvis == null) return;
            var r = _pelvis.GetComponent<MeshRenderer>();
            if (r == null) return;
            Bounds b = r.bounds;
            // A zero-size bounds would give a meaningless lift, so it is skipped.
            if (b.size.sqrMagnitude < 1e-6f) return;
            // Example: a floor at 10 and a lowest point at 9.6 give a lift of 0.4, moving the body
            // up; a negative lift lowers a wreck that hangs above the deck.
            float lift = _corpseFloor - b.min.y;       // wreck min Y now → deck
            Vector3 p = _rb.position;
            p.y += lift;
            _rb.position = p;
            // _corpsePos is kept in step with the body's new position.
            _corpsePos = p;
            CarLog.Log("[StrikeFreedom] wreck seat " + lift.ToString("F2"));
        }
    }
}
