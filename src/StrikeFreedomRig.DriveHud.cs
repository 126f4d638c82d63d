/*
 * Handles the mech's missile blast effects, mounting and dismounting a pilot, target lock and the
 * aiming HUD. An impact emits fire particles from one shared particle system, raises dust, spawns
 * a short flash object and applies splash damage to every DataHandler in range, then shakes the
 * camera or plays a boom depending on Driving. BeginDrive clears both weapon slots before seating
 * the driver; SeatDriver records the driver's rigidbodies, colliders and renderers in _saved so
 * UnseatDriver can restore them when EndDrive runs. The HUD helpers build every shape from
 * GUI.DrawTexture calls, and AimPointWorld casts from the point chosen by ReticleScreenPos. Most
 * sizes scale by StrikeFreedomProfile.K.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SysMath = System.Math;
using Landfall.TABS;
using Landfall.TABS.AI;

namespace HorizonCar
{
public partial class StrikeFreedomRig : MonoBehaviour
{
    public void MissileImpact(Vector3 pos)
    {
        // Positions scale with k while speeds and sizes scale with its square root, so a larger
        // profile widens the blast less steeply: with k = 4 the spawn jitter is 1.0 but velocities
        // and sizes only double.
        float k = StrikeFreedomProfile.K;
        // The particle system is built on first use and shared by every later impact.
        EnsureBooms();
        for (int i = 0; i < 26; i++)
        {
            var ep = new ParticleSystem.EmitParams();
            ep.position = pos + UnityEngine.Random.insideUnitSphere * 0.25f * k;
            // Taking |y| and adding 0.25 tilts every direction upward, so the burst fans out as a
            // dome above the ground; a y of -0.5 becomes 0.7 before normalizing.
            var dir = UnityEngine.Random.insideUnitSphere; dir.y = Mathf.Abs(dir.y) * 0.9f + 0.25f;
            ep.velocity = dir.normalized * UnityEngine.Random.Range(4f, 11f) * Mathf.Sqrt(k);
            ep.startSize = UnityEngine.Random.Range(0.9f, 1.9f) * Mathf.Sqrt(k);
            ep.startLifetime = UnityEngine.Random.Range(0.45f, 0.85f);
            ep.startColor = Color.Lerp(new Color(1f, 0.95f, 0.6f), new Color(1f, 0.35f, 0.05f), UnityEngine.Random.value);
            // Only these per-particle values apply, because EnsureBooms disables emission and sets
            // the start speed to zero.
            _booms.Emit(ep, 1);
        }
        EmitDust(pos, 16f, 2.3f * k);
        var go = new GameObject("GND_MFlash"); go.transform.position = pos + Vector3.up * 0.6f;
        go.AddComponent<StrikeFreedomMissileFlash>().Run(0.35f, 9f * k, new Color(1f, 0.65f, 0.3f));
        // The ~0 mask tests every layer and triggers are skipped; the radius grows with sqrt(k),
        // so k = 4 gives 8.4.
        var hits = Physics.OverlapSphere(pos, 4.2f * Mathf.Sqrt(k), ~0, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits.Length; i++)
        {
            var data = hits[i].GetComponentInParent<DataHandler>();
            // Colliders are resolved to their owning DataHandler, and ones without an owner, such
            // as terrain, are passed over.
            if (data == null) continue;
            ApplyHit(data, pos, 200f, 10f + 3f * k, 0.6f);
        }
        if (Driving)
        {
            float d = Vector3.Distance(_rb.position, pos);
            // Shake strength falls linearly from 0.4 at the impact to 0.12 at 40 units and beyond;
            // at 20 units it is 0.26.
            Shake(0.3f, Mathf.Lerp(0.4f, 0.12f, Mathf.Clamp01(d / 40f)));
            if (_audio != null) _audio.Boom(d);
        }
        else if (_audio != null) _audio.Boom(Vector3.Distance(_rb.position, pos));
    }

    void EnsureBooms()
    {
        if (_booms != null) return;
        var go = new GameObject("HZD_GBooms");
        var ps = go.AddComponent<ParticleSystem>();
        // Stopping and clearing immediately leaves the new system empty, and the duration set
        // below can only be changed while it is stopped.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main; main.loop = false; main.playOnAwake = false;
        // World simulation keeps particles where they were emitted; at 26 per impact, the 1200 cap
        // allows many overlapping blasts.
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 1200; main.startSpeed = 0f; main.duration = 4f;
        var em = ps.emission; em.enabled = false;
        var size = ps.sizeOverLifetime; size.enabled = true;
        // Particles stay full size at birth, shrink to 70 percent at 60 percent of their life and
        // vanish at the end.
        var sc = new AnimationCurve(); sc.AddKey(0f, 1f); sc.AddKey(0.6f, 0.7f); sc.AddKey(1f, 0f);
        size.size = new ParticleSystem.MinMaxCurve(1f, sc);
        var col = ps.colorOverLifetime; col.enabled = true;
        var grad = new Gradient();
        // The gradient runs pale yellow, orange, then dark red while alpha falls linearly to zero;
        // it multiplies each particle's own start color.
        grad.SetKeys(new[] { new GradientColorKey(new Color(1f, 0.92f, 0.55f), 0f), new GradientColorKey(new Color(1f, 0.45f, 0.1f), 0.45f), new GradientColorKey(new Color(0.3f, 0.08f, 0.02f), 1f) },
                     new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
        col.color = grad;
        var pr = go.GetComponent<ParticleSystemRenderer>();
        // Uses _softDot when it is set, otherwise a freshly generated soft dot texture.
        _boomMat = BuildParticleMaterial(true, _softDot ?? MakeSoftDot());
        pr.material = _boomMat;
        pr.renderMode = ParticleSystemRenderMode.Billboard;
        _booms = ps;
    }

    static Texture2D MakeSoftDot()
    {
        // A 64 by 64 RGBA32 texture with no mipmaps; the centre sits at 31.5 so the falloff is
        // symmetric.
        int n = 64; var t = new Texture2D(n, n, TextureFormat.RGBA32, false);
        float c = (n - 1) * 0.5f;
        for (int y = 0; y < n; y++)
        {
            for (int x = 0; x < n; x++)
            {
                // d is distance from the centre scaled so it reaches 1 at the middle of each edge;
                // corners exceed 1 and end up fully transparent.
                float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                // Smoothstep eases the linear falloff: a = 0.5 stays 0.5, while a = 0.25 becomes
                // 0.15625, softening the rim.
                float a = Mathf.Clamp01(1f - d); a = a * a * (3f - 2f * a);
                t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }
        // Apply uploads the SetPixel writes, which are otherwise not visible when rendered.
        t.Apply(); return t;
    }

    /// <summary>
    /// Each box is a child of parent on the given layer, carrying a hit relay whose Rig points back
    /// to this rig.
    /// </summary>
    BoxCollider MakeBox(Transform parent, int layer, Vector3 center, Vector3 size)
    {
        var go = new GameObject("HZD_GBox");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.layer = layer;
        var bc = go.AddComponent<BoxCollider>();
        bc.size = size;
        go.AddComponent<StrikeFreedomHitRelay>().Rig = this;
        return bc;
    }

    void BuildShell(int layer)
    {
        // Every centre and size is multiplied by k so the hull tracks the profile scale.
        float k = StrikeFreedomProfile.K;
        // hull boxes: torso, waist, head, thighs, boots and shoulders.
        var shell = new List<BoxCollider>
        {
            MakeBox(_root, layer, new Vector3(0f, 4.55f, 0f) * k, new Vector3(2.05f, 2.3f, 1.25f) * k),   // upper torso
            MakeBox(_root, layer, new Vector3(0f, 2.95f, 0f) * k, new Vector3(1.7f, 1.25f, 1.15f) * k),   // waist
            MakeBox(_root, layer, new Vector3(0f, 6.25f, 0.06f) * k, new Vector3(0.95f, 0.95f, 0.95f) * k), // head
            MakeBox(_root, layer, new Vector3(-0.55f, 1.55f, 0f) * k, new Vector3(0.75f, 2.4f, 0.95f) * k), // thigh L
            MakeBox(_root, layer, new Vector3(0.55f, 1.55f, 0f) * k, new Vector3(0.75f, 2.4f, 0.95f) * k),  // thigh R
            MakeBox(_root, layer, new Vector3(-0.92f, 0.16f, 0.28f) * k, new Vector3(1f, 0.32f, 1.55f) * k), // boot L
            MakeBox(_root, layer, new Vector3(0.92f, 0.16f, 0.28f) * k, new Vector3(1f, 0.32f, 1.55f) * k),  // boot R
            MakeBox(_root, layer, new Vector3(-1.45f, 4.55f, 0f) * k, new Vector3(1.05f, 0.7f, 1f) * k),   // shoulder L
            MakeBox(_root, layer, new Vector3(1.45f, 4.55f, 0f) * k, new Vector3(1.05f, 0.7f, 1f) * k),    // shoulder R
        };
        // The list is frozen into the _shell array.
        _shell = shell.ToArray();
    }

    // Driver mounts the Freedom: weapon and AI requests are cleared, the
    // camera is set up and the driver is seated and hidden.
    public void BeginDrive(Unit driver)
    {
        // Does nothing unless converted, alive and not already driven, so a repeat call cannot
        // reseat a second driver.
        if (!Converted || _dead || Driving) return;
        for (int s = 0; s < 2; s++)
        {
            // A slot whose laser is on or trigger is held gets HideLaser after its flags are
            // cleared; both slots are handled.
            bool was = _laserOn[s] || _pressOn[s];
            _aiPress[s] = false; _aiHold[s] = false;
            _pressOn[s] = false; _pressT[s] = 0f; _chargeSnd[s] = false;
            _laserOn[s] = false;
            if (was) HideLaser(s);
        }
        _aiReqKick = _aiReqStomp = _aiReqFlight = _aiReqBarrage = false;
        Driving = true;
        Driver = driver;
        if (_possCam != null)
        {
            // The drive offset is scaled by k so the camera distance matches the mech size.
            _camBaseOffset = CamDriveOffset * StrikeFreedomProfile.K;
            _possCam.thirdPersonOffset = _camBaseOffset;
        }
        // Sets the MlPitchField value on _ml to zero when both exist.
        if (_ml != null && MlPitchField != null) MlPitchField.SetValue(_ml, 0f);
        // In flight mode the camera yaw is snapped to the mech's heading, and _camSnapAt is
        // stamped 0.4 s ahead in unscaled time, unaffected by time scale.
        if (_flightMode && CarManager.Instance != null)
        {
            CarManager.Instance.ForceCameraYaw(_yaw);
            _camSnapAt = Time.unscaledTime + 0.4f;
        }
        // With a null driver the rig still enters driving mode, just with nobody seated.
        if (driver != null) SeatDriver(driver);
        if (_audio != null) _audio.Begin();
        // Waking the body lets input act on it at once even if it had gone to sleep.
        _rb.WakeUp();
        CarLog.Log("[StrikeFreedom] drive begin");
    }

    public void EndDrive()
    {
        // Returns early only when neither driving nor holding a driver, so a half-set state still
        // gets torn down.
        if (!Driving && Driver == null) return;
        // Shake and flight state are reset before unseating so nothing carries into the next
        // drive.
        _shakeDur = 0f; _shakeMag = 0f; RevertShake();
        _flightMode = false; _flightExit = false;
        _spinT = -1f;
        _spinAngle = 0f; _spinLean01 = 0f; _flightVel = Vector3.zero;
        // Unseating happens while Driver is still set; Driving and Driver are cleared only after
        // it.
        if (Driver != null) UnseatDriver();
        Driving = false;
        Driver = null;
        MechCockpit.Track(_possCam, _pelvis, _neckOff, false, false, ref _cockpitOn, _possHomePos, _possHomeRot, null, _cockpitGo);
        if (_audio != null) _audio.End();
        CarLog.Log("[StrikeFreedom] drive end");
    }

    Transform[] CockpitHideRoots()
    {
        // Built on first call and cached; only the pelvis is listed.
        if (_cockpitHide == null) _cockpitHide = new[] { _pelvis };
        return _cockpitHide;
    }

    void SeatDriver(Unit d)
    {
        var t = d.transform;
        // includeInactive is true, so inactive parts are recorded and later restored as well.
        var rbs = d.GetComponentsInChildren<Rigidbody>(true);
        _saved = new SavedDriver
        {
            Root = t, LocalPos = t.localPosition, LocalRot = t.localRotation, LocalScale = t.localScale,
            Rbs = rbs, Colliders = d.GetComponentsInChildren<Collider>(true),
            Renderers = d.GetComponentsInChildren<Renderer>(true),
            WasKinematic = new bool[rbs.Length],
        };
        for (int i = 0; i < rbs.Length; i++)
        {
            // Original kinematic flags are stored by index so UnseatDriver can restore each body
            // to its own prior state.
            _saved.WasKinematic[i] = rbs[i].isKinematic;
            rbs[i].isKinematic = true;
            rbs[i].velocity = Vector3.zero;
            rbs[i].angularVelocity = Vector3.zero;
        }
        for (int i = 0; i < _saved.Colliders.Length; i++)
            if (_saved.Colliders[i] != null) _saved.Colliders[i].enabled = false;
        for (int i = 0; i < _saved.Renderers.Length; i++)
            if (_saved.Renderers[i] != null) _saved.Renderers[i].enabled = false;
        // Parenting with worldPositionStays false, then zeroing the local pose and setting unit
        // scale, puts the driver exactly on _seat.
        t.SetParent(_seat, false);
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
    }

    void UnseatDriver()
    {
        var s = _saved;
        // A default SavedDriver has no Root, so calling this again after a reset does nothing.
        if (s.Root == null) return;
        // Unparenting keeps the world pose until the driver is repositioned below.
        s.Root.SetParent(null, true);
        // Step to the mech's right side, then clamp to whatever ground is there.
        Vector3 side = _root.TransformDirection(Vector3.right) * (2.2f * StrikeFreedomProfile.K);
        Vector3 step = _rb.position + side;
        // The probe starts 2 units above the side point and reaches 8k; with no ground found, the
        // driver keeps the mech's height.
        if (TryGroundFrom(step + Vector3.up * 2f, 8f * StrikeFreedomProfile.K, out GroundInfo g))
            step = new Vector3(step.x, g.Point.y, step.z);
        s.Root.position = step;
        // The driver faces the mech's current yaw.
        s.Root.rotation = Quaternion.Euler(0f, _yaw, 0f);
        s.Root.localScale = s.LocalScale;
        for (int i = 0; i < s.Rbs.Length; i++)
        {
            if (s.Rbs[i] == null) continue;
            s.Rbs[i].isKinematic = s.WasKinematic[i];
            // The transform was moved while the body was kinematic, so the body's pose is synced
            // to it before physics resumes.
            s.Rbs[i].position = s.Rbs[i].transform.position;
            s.Rbs[i].rotation = s.Rbs[i].transform.rotation;
            s.Rbs[i].velocity = Vector3.zero;
            s.Rbs[i].angularVelocity = Vector3.zero;
        }
        for (int i = 0; i < s.Colliders.Length; i++)
            if (s.Colliders[i] != null) s.Colliders[i].enabled = true;
        for (int i = 0; i < s.Renderers.Length; i++)
            if (s.Renderers[i] != null) s.Renderers[i].enabled = true;
        // Clearing _saved means a later unseat finds no Root and returns.
        _saved = default;
    }

    // Nearest living enemy DataHandler in the lock radius.
    void ScanLockTarget()
    {
        _lockTarget = null;
        // The 260-unit lock radius is fixed, not scaled by k.
        var hits = Physics.OverlapSphere(_rb.position, 260f, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        for (int i = 0; i < hits.Length; i++)
        {
            var data = hits[i].GetComponentInParent<DataHandler>();
            if (data == null || data == Data || data.Dead || data.mainRig == null) continue;
            // Skips self, dead units, units without a main rig and teammates.
            if (data.team == Data.team) continue;
            // Squared distance keeps the same ordering without a square root.
            float d = (data.mainRig.position - _rb.position).sqrMagnitude;
            if (d < best) { best = d; _lockTarget = data; }
        }
    }

    // HUD primitives — GUI.DrawTexture is the whole budget.
    static void HudLine(float x, float y, float w, float h, Color c)
    {
        // GUI.color tints the white texture and stays set for later GUI calls.
        GUI.color = c;
        GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
    }
    static void HudBracket(float cx, float cy, float w, float h, float t, float len, Color c)
    {
        // Each corner is an L of one horizontal bar (len by t) and one vertical bar (t by len),
        // drawn inward from the box edges.
        HudLine(cx - w / 2f,       cy - h / 2f,       len, t,   c); HudLine(cx - w / 2f,       cy - h / 2f,       t,   len, c);
        HudLine(cx + w / 2f - len, cy - h / 2f,       len, t,   c); HudLine(cx + w / 2f - t,   cy - h / 2f,       t,   len, c);
        HudLine(cx - w / 2f,       cy + h / 2f - t,   len, t,   c); HudLine(cx - w / 2f,       cy + h / 2f - len, t,   len, c);
        HudLine(cx + w / 2f - len, cy + h / 2f - t,   len, t,   c); HudLine(cx + w / 2f - t,   cy + h / 2f - len, t,   len, c);
    }
    // Diagonal bar rotated about its own center.
    static void HudLineRot(float cx, float cy, float len, float t, float deg, Color c)
    {
        Matrix4x4 prev = GUI.matrix;
        // TRS moves the origin to the centre and rotates about z, so a rect centred on the origin
        // spins around (cx, cy); restoring prev keeps later draws unrotated.
        GUI.matrix = prev * Matrix4x4.TRS(new Vector3(cx, cy, 0f), Quaternion.Euler(0f, 0f, deg), Vector3.one);
        GUI.color = c;
        GUI.DrawTexture(new Rect(-len * 0.5f, -t * 0.5f, len, t), Texture2D.whiteTexture);
        GUI.matrix = prev;
    }
    // Straight stroke between two screen points.
    static void HudSeg(float x0, float y0, float x1, float y1, float t, Color c)
    {
        float dx = x1 - x0, dy = y1 - y0, len = Mathf.Sqrt(dx * dx + dy * dy);
        // Near-zero segments are skipped; their angle would be meaningless.
        if (len < 0.01f) return;
        // From (0,0) to (10,10) this draws a 14.14-long bar at 45 degrees centred on (5,5).
        HudLineRot((x0 + x1) * 0.5f, (y0 + y1) * 0.5f, len, t, Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, c);
    }
    /// <summary>
    /// Gives a repeatable pseudo-random value in 0..1 per seed, so each line keeps the same traits
    /// every frame.
    /// </summary>
    static float HudHash(float n) { return Mathf.Repeat(Mathf.Sin(n) * 43758.5453f, 1f); }
    // 46 lines flowing OUT from the reticle, expansion v(t)=sin(pi*t) over each
    // line's normalized lifetime t: zero at existence and at death, peak
    // mid-life — born mid-field, travel out, fade at the wall.
    void DrawSpeedLines(float w, float h)
    {
        float v01 = _speedLine01;
        if (v01 < 0.02f) return;
        float cx = w * 0.5f, cy = h * 0.5f;
        // rx and ry are the half extents minus 2 pixels, measured from the centre.
        float rx = cx - 2f, ry = cy - 2f;      // wall lives at the screen edge
        float tw = Time.time;
        // Thickness scales with screen height, floored at 0.7: 720 lines gives 0.7, 2160 gives 2.
        float res = Mathf.Max(0.7f, h / 1080f);
        Color wc = new Color(0.8f, 0.95f, 1f);

        const int n = 46;
        for (int i = 0; i < n; i++)
        {
            float a1 = HudHash(i * 3.17f + 1.7f);
            float a2 = HudHash(i * 5.31f + 9.2f);
            float a3 = HudHash(i * 7.93f + 3.9f);
            // Lines are spread evenly round the circle with a fixed per-line jitter plus a wobble
            // of up to 0.03 radians over time.
            float ang = ((i + 0.35f * Mathf.Sin(i * 2.13f)) / n) * 2f * Mathf.PI
                + 0.03f * Mathf.Sin(tw * (0.7f + 1.4f * a1) + a2 * 6.283f);
            float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
            // Distance along the ray to a side wall versus the top or bottom; the smaller is the
            // wall hit first. At 1920 by 1080 and angle 0, sin is 0, so maxD is 958.
            float dConsCos = Mathf.Abs(cos) < 0.0001f ? 1000000f : rx / Mathf.Abs(cos);
            float dConsSin = Mathf.Abs(sin) < 0.0001f ? 1000000f : ry / Mathf.Abs(sin);
            float maxD = Mathf.Min(dConsCos, dConsSin); // how far this line can travel before hitting the wall
            float startD = maxD * (0.42f + 0.32f * a1);  // born mid-field, not piled at the reticle
            // Each line runs its own 0..1 cycle at a speed and phase set by its hash values.
            float life = Mathf.Repeat(tw * (0.75f + 1.5f * a2) + a3 * 37f, 1f); // personal 0..1 clock
            float expand = Mathf.Sin(life * Mathf.PI);  // zero at birth, peak mid-life, zero at death
            // Lines with life within about 0.016 of either end are skipped as invisible.
            if (expand < 0.05f) continue;
            float len = (maxD - startD) * (0.72f + 0.28f * a3);  // radial run out toward the wall
            float thick = (1.4f + 2.2f * a2) * res;           // 1.4..3.6px
            // Alpha combines overall speed, lifetime swell, a per-line base level and a fast
            // flicker at 24 radians per second.
            float al = v01 * expand * (0.3f + 0.45f * a1) * (0.65f + 0.35f * Mathf.Sin(tw * 24f + i * 1.7f));
            Color c = new Color(wc.r, wc.g, wc.b, Mathf.Clamp01(al));
            HudSeg(cx + cos * startD, cy + sin * startD,
                   cx + cos * (startD + len), cy + sin * (startD + len), thick, c);
        }
    }
    // Sight drawn around (rx, ry), all strokes t thick and scaled by s.
    static void DrawSight(float rx, float ry, float s, Color c)
    {
        // Every length and the stroke width scale by s, so the sight keeps its proportions.
        float t = 2.4f * s;
        // caliper chevrons left and right, pointing outward
        HudSeg(rx - 200f * s, ry,        rx - 158f * s, ry - 92f * s, t, c);
        HudSeg(rx - 200f * s, ry,        rx - 158f * s, ry + 92f * s, t, c);
        HudSeg(rx + 200f * s, ry,        rx + 158f * s, ry - 92f * s, t, c);
        HudSeg(rx + 200f * s, ry,        rx + 158f * s, ry + 92f * s, t, c);
        // crosshair bars and whiskers around a center gap
        HudLine(rx - 82f * s, ry - 166f * s - t * 0.5f, 164f * s, t, c);
        HudLine(rx - 82f * s, ry + 166f * s - t * 0.5f, 164f * s, t, c);
        HudLine(rx - t * 0.5f, ry - 132f * s, t, 54f * s, c);
        HudLine(rx - t * 0.5f, ry + 78f * s,  t, 54f * s,  c);
        HudLine(rx - 120f * s - t * 0.5f, ry - 40f * s, t, 80f * s, c);
        HudLine(rx + 120f * s - t * 0.5f, ry - 40f * s, t, 80f * s, c);
        HudLine(rx - 100f * s, ry - t * 0.5f, 56f * s, t, c);
        HudLine(rx + 44f * s,  ry - t * 0.5f, 56f * s, t, c);
        HudLine(rx - 154f * s, ry - 3f * s, 7f * s, 6f * s, c);
        HudLine(rx + 147f * s, ry - 3f * s, 7f * s, 6f * s, c);
        // missile-lock diamond at the center, no pip.
        float reach = 16f * s;
        HudSeg(rx, ry - reach, rx + reach, ry, t, c);
        HudSeg(rx + reach, ry, rx, ry + reach, t, c);
        HudSeg(rx, ry + reach, rx - reach, ry, t, c);
        HudSeg(rx - reach, ry, rx, ry - reach, t, c);
    }

    Vector2 ReticleScreenPos()
    {
        // First person uses the screen centre; y is measured from the bottom, as ScreenPointToRay
        // expects.
        if (CarManager.FirstPersonView)    // first person aims at the screen center
            return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
        // 3rd person with the cursor locked: fixed point a bit above the center.
        // Cursor free: follows the mouse, clamped to the screen.
        if (Cursor.lockState == CursorLockMode.Locked)
            return new Vector2(Screen.width * 0.5f, Screen.height * 0.62f);
        // Input.mousePosition shares that bottom-left origin, so the clamped value feeds the aim
        // ray directly.
        Vector3 m = Input.mousePosition;
        return new Vector2(Mathf.Clamp(m.x, 0f, Screen.width), Mathf.Clamp(m.y, 0f, Screen.height));
    }

    // Straight ray along the pilot's aim out to whatever it hits; falls back
    // to a point down the body's forward line.
    Vector3 AimPointWorld()
    {
        var cam = Camera.main;
        // With no main camera the aim falls back to 120 units ahead of the body.
        if (cam == null) return _rb.position + _rb.transform.forward * 120f;
        Vector2 sp = ReticleScreenPos();
        Ray ray = cam.ScreenPointToRay(new Vector3(sp.x, sp.y, 0f));
        // RaycastAll returns hits unordered, so the loop picks the nearest; colliders under this
        // rig's own root are ignored so the mech never blocks its own aim.
        var hits = Physics.RaycastAll(ray, 600f, ~0, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue;
        // If nothing is hit within 600 units, the aim point defaults to 250 units along the ray.
        Vector3 pt = ray.origin + ray.direction * 250f;
        for (int i = 0; i < hits.Length; i++)
        {
            var h = hits[i];
            if (h.collider == null || h.collider.transform.root == transform.root) continue;
            if (h.distance < best) { best = h.distance; pt = h.point; }
        }
        return pt;
    }
}
}
