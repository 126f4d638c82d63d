/*
 * Builds the mech's transform hierarchy from a loaded build of named meshes and pivot points, then
 * measures limb lengths and foot extents to derive hip heights for idle, walk, run and airborne
 * poses. BuildSkeleton does this in fixed stages: body and head, the limbs per side, hand weapons,
 * sabers, backpack wing hubs with their blades, the body plan, and finally the eye lights, which
 * it leaves off. It fills the rig's fields with what it builds: part transforms, LegData and
 * ArmData per side, parent-relative offsets, parallel wing blade and angle lists, and the rest
 * heights. ApplyLights drives the eye glow materials and spot lights together. For missiles,
 * StartBarrage gates on a cooldown and starts a coroutine that fires volleys through LaunchOne,
 * which finds a ground landing point and spawns a StrikeFreedomMissile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HorizonCar
{
    public partial class StrikeFreedomRig : MonoBehaviour
    {
        /// <summary>
        /// Index 0 is always the left side and index 1 the right in every per-side array filled
        /// here. The local helpers read b, so they are only called after _partGo is replaced below.
        /// </summary>
        private void BuildSkeleton(StrikeFreedomBuild b)
        {
            // --- raw mesh part (no parent/pivot). ---
            Transform MakePartRaw(string name)
            {
                StrikeFreedomPart part;
                // A part absent from the build logs a warning and yields null, so every caller
                // must cope with a missing transform.
                if (!b.Parts.TryGetValue(name, out part))
                {
                    CarLog.Warn("[StrikeFreedom] part missing in OBJ: " + name);
                    return null;
                }
                GameObject go = new GameObject("G_part_" + name);
                MeshFilter mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = part.Mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = part.Materials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
                // Only parts made through this helper are registered by name; a repeated name
                // overwrites the earlier entry.
                _partGo[name] = go.transform;
                return go.transform;
            }
            // A raw GO for a part given directly (wing blades).
            Transform MakePartGO(StrikeFreedomPart part, string tag)
            {
                // Unlike MakePartRaw, this does not register the object in _partGo, so several
                // copies of one blade part can exist without colliding on a name.
                if (part == null) return null;
                GameObject go = new GameObject("G_part_" + tag);
                MeshFilter mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = part.Mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = part.Materials;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                mr.receiveShadows = true;
                return go.transform;
            }

            // --- a new part under the root, positioned at its pivot. ---
            Transform MakePart(string name)
            {
                Transform t = MakePartRaw(name);
                if (t == null) return null;
                // The pivot read from the build is used as a root-local position, and a part with
                // no pivot sits at the root origin.
                t.SetParent(_root, false);
                Vector3 pv;
                if (!b.Pivots.TryGetValue(name, out pv)) pv = Vector3.zero;
                t.localPosition = pv;
                t.localRotation = Quaternion.identity;
                return t;
            }

            // A missing key reads as the origin, so an offset taken from a missing pivot becomes a
            // difference measured from zero rather than an error.
            Func<string, Vector3> Piv = delegate(string key)
            {
                Vector3 pv;
                return b.Pivots.TryGetValue(key, out pv) ? pv : Vector3.zero;
            };

            // Each build starts with an empty name registry and clears the tracked wing renderers,
            // so a rebuild keeps no transforms from the previous one.
            _partGo = new Dictionary<string, Transform>(StringComparer.Ordinal);
            _wingProcRenderers.Clear();
            // ---- BODY + HEAD (neck joint) ----
            _pelvis = MakePart("body");
            _head = MakePart("head");
            Vector3 pelvisPivot = Piv("pelvis");
            // The head is parented under the body, so its position is the neck measured from the
            // pelvis pivot. For example, pelvis (0, 1, 0) and neck (0, 1.6, 0) give a local head
            // offset of (0, 0.6, 0).
            Vector3 neckOff = Piv("neck") - pelvisPivot;
            _neckOff = neckOff;
            _head.SetParent(_pelvis, false);
            _head.localPosition = neckOff;
            _head.localRotation = Quaternion.identity;
            _cockpitGo = MechCockpitInterior.Build(
                _root, _pelvis, neckOff,
                new Color(0.5f, 0.85f, 1f));

            // ---- LIMBS: thigh/shin/foot and upper/fore/hand per side ----
            for (int i = 0; i < 2; i++)
            {
                string suf = i == 0 ? "_L" : "_R";
                _thigh[i] = MakePart("thigh" + suf);
                _shin[i] = MakePart("shin" + suf);
                _foot[i] = MakePart("foot" + suf);
                _upper[i] = MakePart("upper" + suf);
                _fore[i] = MakePart("fore" + suf);
                _hand[i] = MakePart("hand" + suf);
                // Gold is a separate mesh, parented under the forearm joint.
                string goldName = "gold" + suf;
                // The ContainsKey check keeps an absent gold mesh from logging the missing-part
                // warning. If the forearm is missing, the gold piece stays unparented at the world
                // origin.
                if (b.Parts.ContainsKey(goldName))
                {
                    Transform gold = MakePartRaw(goldName);
                    if (gold != null)
                    {
                        if (_fore[i] != null) gold.SetParent(_fore[i], false);
                        gold.localPosition = Vector3.zero;
                        gold.localRotation = Quaternion.identity;
                    }
                }

                Vector3 hip = Piv("hip" + suf);
                Vector3 knee = Piv("knee" + suf);
                Vector3 ankle = Piv("ankle" + suf);
                Vector3 sho = Piv("shoulder" + suf);
                Vector3 elb = Piv("elbow" + suf);
                Vector3 wri = Piv("wrist" + suf);

                // Plant geometry: ankle→sole distance + mesh foot extents (Z toe/heel).
                float sole = 0.2f * StrikeFreedomProfile.K;
                float toeFwd = 0.5f * StrikeFreedomProfile.K;
                float heelBack = 0.35f * StrikeFreedomProfile.K;
                Transform ft = _foot[i];
                if (ft != null)
                {
                    MeshFilter mf = ft.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        float soleFloor = 0.08f * StrikeFreedomProfile.K;
                        sole = Mathf.Max(soleFloor, -mf.sharedMesh.bounds.min.y);
                        toeFwd = Mathf.Max(toeFwd, mf.sharedMesh.bounds.max.z);
                        heelBack = Mathf.Max(heelBack, -mf.sharedMesh.bounds.min.z);
                    }
                }

                // Vector3.normalized returns the zero vector when two pivots coincide, such as
                // when both are missing, so the bone direction and its bind frame are then
                // degenerate.
                Vector3 thDir = (knee - hip).normalized;
                Vector3 cfDir = (ankle - knee).normalized;
                Vector3 ulDir = (elb - sho).normalized;
                Vector3 flDir = (wri - elb).normalized;
                LegData ld = new LegData();
                // L1 is the thigh length from hip to knee and L2 the shin length from knee to
                // ankle.
                ld.L1 = Vector3.Distance(hip, knee);
                ld.L2 = Vector3.Distance(knee, ankle);
                ld.ThighDir = thDir;
                ld.CalfDir = cfDir;
                ld.ThighBindQ = BindBoneFrame(thDir);
                ld.CalfBindQ = BindBoneFrame(cfDir);
                // Sign(x) times Abs(x) is hip.x, so the splay keeps the side's sign. For example,
                // hip.x = -0.3 with StanceWidth 1.2 gives -0.36.
                ld.Splay = Mathf.Sign(hip.x) * Mathf.Abs(hip.x) * StrikeFreedomProfile.StanceWidth;
                ld.Sole = sole;
                ld.ToeFwd = toeFwd;
                ld.HeelBack = heelBack;
                _leg[i] = ld;
                // Hips and shoulders are stored relative to the pelvis pivot, the elbow relative
                // to the shoulder and the wrist relative to the elbow, forming a chain of
                // parent-relative offsets.
                _hipOff[i] = hip - pelvisPivot;
                _shoulderOff[i] = sho - pelvisPivot;
                _elbowOff[i] = elb - sho;
                _wristOff[i] = wri - elb;

                ArmData ar = new ArmData();
                ar.LU = Vector3.Distance(sho, elb);
                ar.LF = Vector3.Distance(elb, wri);
                ar.UpperDir = ulDir;
                ar.ForeDir = flDir;
                ar.UpperBindQ = BindBoneFrame(ulDir);
                ar.ForeBindQ = BindBoneFrame(flDir);
                // A shoulder exactly at x = 0 counts as the positive side.
                ar.OutSign = sho.x >= 0f ? 1f : -1f;
                _arm[i] = ar;
                CarLog.Log("[StrikeFreedom] leg " + (i == 0 ? "L" : "R") +
                    " L1=" + ld.L1.ToString("F3") + " L2=" + ld.L2.ToString("F3") +
                    " sole=" + sole.ToString("F3") + " splay=" + ld.Splay.ToString("F3"));
            }

            // ---- WEAPONS: one per hand ----
            for (int i = 0; i < 2; i++)
            {
                // Each weapon sits at the hand origin with no rotation. Without a hand it stays
                // unparented at the world origin.
                string wpName = i == 0 ? "weapon_L" : "weapon_R";
                string suf = i == 0 ? "_L" : "_R";
                Transform handT = _hand[i];
                Transform swd = MakePartRaw(wpName);
                if (swd != null)
                {
                    if (handT != null) swd.SetParent(handT, false);
                    swd.localPosition = Vector3.zero;
                    swd.localRotation = Quaternion.identity;
                }
                _weaponGo[i] = swd;
                // The muzzle is the muzzle pivot measured from the weapon pivot, and both must
                // exist. Otherwise it defaults to straight ahead at 2.2K, which is (0, 0, 2.2)
                // when K = 1.
                Vector3 wPiv, mPiv;
                if (b.Pivots.TryGetValue("weapon" + suf, out wPiv) &&
                    b.Pivots.TryGetValue("muzzle" + suf, out mPiv))
                    _muzzleLocal[i] = mPiv - wPiv;
                else
                    _muzzleLocal[i] = new Vector3(0f, 0f, 1f) *
                                      (2.2f * StrikeFreedomProfile.K);
            }

            // ---- BEAM SABERS: one per hand, along the muzzle direction ----
            for (int i = 0; i < 2; i++)
            {
                string suf = i == 0 ? "_L" : "_R";
                string sabName = "saber" + suf;
                // The slot is written even when null, so a missing saber clears any earlier
                // reference.
                Transform sab = MakePartRaw(sabName);
                _saberGo[i] = sab;
                StrikeFreedomPart sabPart;
                // When skipped, _saberTipLocal[i] keeps whatever value it held before.
                if (sab == null || !b.Parts.TryGetValue(sabName, out sabPart)) continue;
                // A muzzle offset of near-zero length has no usable direction, so the blade then
                // points along local forward.
                Vector3 d = _muzzleLocal[i].sqrMagnitude > 1e-6f
                    ? _muzzleLocal[i].normalized : Vector3.forward;
                if (_hand[i] != null) sab.SetParent(_hand[i], false);
                sab.localPosition = d * StrikeFreedomProfile.SaberGripSlide;
                sab.localRotation = Quaternion.identity;
                Material[] smats = sabPart.Materials;
                // The part's first material stays in slot 0 while slots 1 and 2 take the saber
                // core and halo materials. Unity matches materials to submeshes by index, so the
                // mesh's submesh layout decides which slots draw.
                Material shield = (smats != null && smats.Length > 0) ? smats[0] : null;
                MeshRenderer sr = sab.GetComponent<MeshRenderer>();
                if (sr != null)
                {
                    sr.sharedMaterials = new[] { shield, SaberCoreMat(), SaberHaloMat() };
                    sr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    sr.receiveShadows = false;
                }
                // Reach is the largest projection of any vertex onto the blade direction, floored
                // at zero. For example, projections of 0.1, 1.8 and -0.2 give a tip at d × 1.8 in
                // the saber's own local space.
                Vector3[] sv = sabPart.Mesh.vertices;
                float reach = 0f;
                for (int k = 0; k < sv.Length; k++)
                {
                    float f = Vector3.Dot(sv[k], d);
                    if (f > reach) reach = f;
                }
                _saberTipLocal[i] = d * reach;
            }
            // The weapon index resets to 0, and the -1 values mean that no switch is in progress.
            // Visibility is applied only after both weapon and saber slots are filled.
            _weapon = 0;
            _switchFrom = -1;
            _switchT = -1f;
            ApplyWeaponVisibility();

            // ---- REAR: backpack + the two wing rigs behind it ----
            _backpack = MakePartRaw("backpack");
            if (_backpack != null)
            {
                _backpack.SetParent(_pelvis, false);
                _backpack.localPosition = Piv("backpack") - pelvisPivot;
                _backpack.localRotation = Quaternion.identity;
            }

            // Fresh arrays of lists are created on every build, so blades from an earlier build
            // are not carried over.
            _wingBlade = new List<Transform>[2];
            _wingBladeAng = new List<float>[2];
            for (int wIdx = 0; wIdx < 2; wIdx++)
            {
                string wName = wIdx == 0 ? "wing_L" : "wing_R";
                GameObject hubGo = new GameObject("G_wingHub_" + wName);
                Transform wParent = _backpack != null ? _backpack : _pelvis;
                hubGo.transform.SetParent(wParent, false);
                // The parent's own pivot is subtracted so that the hub lands on the wing pivot,
                // whichever of the backpack or body holds it. _wingBase keeps this rest position.
                hubGo.transform.localPosition = Piv(wName) - (_backpack != null ? Piv("backpack") : pelvisPivot);
                hubGo.transform.localRotation = Quaternion.identity;
                _wingBase[wIdx] = hubGo.transform.localPosition;
                _wingGO[wIdx] = hubGo.transform;

                _wingBlade[wIdx] = new List<Transform>();
                _wingBladeAng[wIdx] = new List<float>();
                StrikeFreedomPart rootPart;
                // The root piece is optional and sits at the hub origin. It is tracked like the
                // blades.
                if (b.Parts.TryGetValue(wName + "_root", out rootPart))
                {
                    Transform rt = MakePartGO(rootPart, wName + "_root");
                    if (rt != null)
                    {
                        rt.SetParent(hubGo.transform, false);
                        rt.localPosition = Vector3.zero;
                        rt.localRotation = Quaternion.identity;
                        TrackWingRenderer(rt);
                    }
                }
                // Blades: 4 per side; missing angles fall back to the side's average.
                float refeps = 0f;
                int refc = 0;
                for (int bi = 0; bi < 4; bi++)
                {
                    float ang;
                    if (b.WingBladeAngle.TryGetValue(wName + "_b" + bi, out ang)) { refeps += ang; refc++; }
                }
                if (refc > 0) refeps /= refc;
                // The 32° step fans the four blades around refeps at -48, -16, +16 and +48. Each
                // blade's two copies then add +24 and -24 on top of that.
                float spinBase = 24f, spin = 4f * 8f;
                for (int bi = 0; bi < 4; bi++)
                {
                    StrikeFreedomPart bpart;
                    if (!b.Parts.TryGetValue(wName + "_b" + bi, out bpart)) continue;
                    float angle;
                    if (!b.WingBladeAngle.TryGetValue(wName + "_b" + bi, out angle)) angle = refeps;
                    // SfWingSign mirrors every stored angle for its side.
                    float sgn = SfWingSign[wIdx];
                    float baseEps = refeps + (bi - 1.5f) * spin;
                    // Each blade is drawn twice, the two copies swept apart.
                    float sep = spinBase;
                    for (int h = 0; h < 2; h++)
                    {
                        Transform tp = MakePartGO(bpart, wName + "_blade" + bi + (h == 0 ? "u" : "d"));
                        if (tp == null) continue;
                        tp.SetParent(hubGo.transform, false);
                        // The second copy sits behind the first by the blade's depth.
                        float backOff = bpart.Mesh != null
                            ? -Mathf.Max(0.06f, bpart.Mesh.bounds.size.z * 1.05f)
                            : -0.06f;
                        tp.localPosition = h == 0 ? Vector3.zero : new Vector3(0f, 0f, backOff);
                        tp.localRotation = Quaternion.identity;
                        // _wingBlade and _wingBladeAng stay parallel, so entry j of each describes
                        // the same copy. Entries run blade 0 front then back, then blade 1,
                        // skipping absent blades.
                        _wingBlade[wIdx].Add(tp);
                        float eps = h == 0 ? sep : -sep;
                        // For example, with refeps 20, blade 0, angle 10 and sign 1, the front
                        // copy stores 20 - 48 - 10 + 24 = -14 and the back copy stores -62.
                        _wingBladeAng[wIdx].Add(sgn * (baseEps - angle + eps));
                        TrackWingRenderer(tp);
                    }
                }
            }
            // Open-pose wing materials, found by name among the wing parts.
            _wingSpread = 0f;
            // Only parts whose names start with "wing_" are searched. A material ending in
            // right_wing fills slot 0 and one ending in mini_bim fills slot 1, and the loop stops
            // once both are set. The array is created only on the first match.
            foreach (KeyValuePair<string, StrikeFreedomPart> kv in b.Parts)
            {
                if (!kv.Key.StartsWith("wing_", StringComparison.Ordinal)) continue;
                Material[] mats = kv.Value.Materials;
                if (mats == null) continue;
                for (int mi = 0; mi < mats.Length; mi++)
                {
                    Material mt = mats[mi];
                    if (mt == null) continue;
                    if (mt.name.EndsWith("right_wing", StringComparison.Ordinal))
                    {
                        if (_wingExpandedMats == null) _wingExpandedMats = new Material[2];
                        _wingExpandedMats[0] = mt;
                    }
                    else if (mt.name.EndsWith("mini_bim", StringComparison.Ordinal))
                    {
                        if (_wingExpandedMats == null) _wingExpandedMats = new Material[2];
                        _wingExpandedMats[1] = mt;
                    }
                }
                if (_wingExpandedMats != null && _wingExpandedMats[0] != null && _wingExpandedMats[1] != null)
                    break;
            }
            CarLog.Log("[StrikeFreedom] open wing group materials: " +
                (_wingExpandedMats != null && _wingExpandedMats[0] != null && _wingExpandedMats[1] != null
                    ? "right_wing + mini_bim found"
                    : "MISSING - open pose will not show"));
            // ---- Body plan derived from measurements. ----
            // Hip heights come from the leg reach, the hip splay and the stride.
            float K = StrikeFreedomProfile.K;
            // The rest hip height is read from the left hip pivot alone.
            _hipRest = Piv("hip_L").y;
            // cleg is the mean full leg length of the two sides. For example, L1 = 1.0 and L2 =
            // 0.9 on both legs give 1.9.
            float cleg = (_leg[0].L1 + _leg[0].L2 + _leg[1].L1 + _leg[1].L2) * 0.5f;
            _legReach = cleg;
            _legSplayB = (Mathf.Abs(_leg[0].Splay) + Mathf.Abs(_leg[1].Splay)) * 0.5f;
            _soleB = (_leg[0].Sole + _leg[1].Sole) * 0.5f;
            float walkStride = StrikeFreedomProfile.StrideWalk * K, runStride = StrikeFreedomProfile.StrideRun * K;
            // Each gait uses a chain slightly shorter than the full leg, by 0.006K, 0.055K and
            // 0.09K, so the knee stays bent more as speed rises.
            float hLoIdle = cleg - 0.006f * K, hLoWalk = cleg - 0.055f * K, hLoRun = cleg - 0.09f * K;
            // The hip height is the sole plus the vertical side of a right triangle with the
            // shortened leg as hypotenuse and the splay as its base. With cleg 1.9, K 1, splay 0.3
            // and sole 0.1, this gives 0.1 + √(1.894² - 0.09) ≈ 1.970.
            _hIdle = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, hLoIdle * hLoIdle - _legSplayB * _legSplayB));
            // Walk and run also take out a forward stride, walkStride or runStride, in the same square sum.
            // The 0.04 floor keeps the root non-negative, so the drop is never below 0.2.
            _hWalk = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, hLoWalk * hLoWalk - _legSplayB * _legSplayB - walkStride * walkStride));
            _hRun = _soleB + Mathf.Sqrt(Mathf.Max(0.04f, hLoRun * hLoRun - _legSplayB * _legSplayB - runStride * runStride));
            // Airborne: legs hang with a narrower splay.
            _airSplayB = StrikeFreedomProfile.AirSplay * K;
            _airDropB = Mathf.Sqrt(Mathf.Max(0.04f, hLoIdle * hLoIdle - _airSplayB * _airSplayB));
            _hAir = _soleB + _airDropB;
            // The live drop and the smoothed hip height are seeded with rest values, so smoothing
            // starts from a settled pose instead of zero.
            _airDropNow = _airDropB;
            _hipHSmooth = _hIdle;
            CarLog.Log("[StrikeFreedom] skeleton ready (measured): L=" + cleg.ToString("F3") +
                " splay=" + _legSplayB.ToString("F3") + " sole=" + _soleB.ToString("F3") +
                " hIdle=" + _hIdle.ToString("F3") + " hWalk=" + _hWalk.ToString("F3") +
                " hRun=" + _hRun.ToString("F3") + " hAir=" + _hAir.ToString("F3"));

            // ---- SENSOR PAIR: amber spot eye lights, default OFF ----
            Vector3 pEyeL;
            // Both eye anchors are created only when the left eye pivot exists.
            if (b.Pivots.TryGetValue("eye_L", out pEyeL))
            {
                _eyeL = MakeEyeAnchor("eye_L", b.Pivots["eye_L"], 0);
                _eyeR = MakeEyeAnchor("eye_R", b.Pivots["eye_R"], 1);
            }
            CollectEyeMaterials();
            _lightsOn = false;
            // Applying the off state zeroes every eye emission colour and light intensity, so the
            // eyes start dark.
            ApplyLights(false);
        }

        /// <summary>
        /// The anchor is placed under the root at the eye pivot, moved along local Z by
        /// AimSightLift × K. The spot light starts at zero intensity and is pitched 11° downward.
        /// </summary>
        private Transform MakeEyeAnchor(string name, Vector3 pos, int idx)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_root, false);
            go.transform.localPosition = pos + new Vector3(0f, 0f, AimSightLift) * StrikeFreedomProfile.K;
            Light l = go.AddComponent<Light>();
            l.type = LightType.Spot;
            l.color = new Color(1f, 0.88f, 0.42f);
            l.range = 11f * StrikeFreedomProfile.K;
            l.spotAngle = 50f;
            l.intensity = 0f;
            // Toed IN 3 deg each so the pair meets ahead.
            go.transform.localRotation = Quaternion.Euler(11f, idx == 0 ? -3f : 3f, 0f);
            _eyeLights[idx] = l;
            return go.transform;
        }

        // Patch the head materials with a glow mask: only pixels that are both
        // visibly coloured and clearly green-dominant become emissive.
        private void CollectEyeMaterials()
        {
            _eyeMats.Clear();
            if (_head == null) return;
            MeshRenderer mr = _head.GetComponent<MeshRenderer>();
            if (mr == null) return;
            // Renderer.materials gives this renderer its own material instances, so the emission
            // changes below do not touch the build's shared materials.
            Material[] mats = mr.materials;
            int count = 0;
            for (int i = 0; i < mats.Length; i++)
            {
                Material mt = mats[i];
                if (mt == null) continue;
                Texture2D best = null;
                // A texture qualifies only if at least 0.4% of its sampled opaque pixels pass the
                // green test. The emission map is tried first, and the main texture is tried only
                // when that fails.
                float bestGreen = 0.004f;
                if (mt.HasProperty("_EmissionMap"))
                {
                    Texture2D emi = mt.GetTexture("_EmissionMap") as Texture2D;
                    if (emi != null)
                    {
                        float gf = TextureGreenFraction(emi);
                        if (gf >= bestGreen) { bestGreen = gf; best = emi; }
                    }
                }
                if (best == null && mt.HasProperty("_MainTex"))
                {
                    Texture2D diff = mt.GetTexture("_MainTex") as Texture2D;
                    if (diff != null)
                    {
                        float gf = TextureGreenFraction(diff);
                        if (gf >= bestGreen) { bestGreen = gf; best = diff; }
                    }
                }
                if (best == null) continue;
                Texture2D mask = BuildEyeGlowMask(best);
                if (mask == null) continue;
                mt.EnableKeyword("_EMISSION");
                mt.SetTexture("_EmissionMap", mask);
                // The mask is installed with a black emission colour, so the glow stays off until
                // ApplyLights turns it on.
                mt.SetColor("_EmissionColor", Color.black);
                _eyeMats.Add(mt);
                count++;
            }
            CarLog.Log("[StrikeFreedom] eye materials: " + count);
        }

        // Copy the green pixels of a colour map into an emission-mask texture:
        // bright yellow-green passes, everything else is black.
        private static Texture2D BuildEyeGlowMask(Texture2D tex)
        {
            try
            {
                int w = tex.width, h = tex.height;
                // This reads mip level 0. An unreadable texture throws here, and the catch then
                // returns null so the material is skipped.
                Color32[] src = tex.GetPixels32(0);
                Color32[] dst = new Color32[src.Length];
                for (int i = 0; i < src.Length; i++)
                {
                    Color32 c = src[i];
                    // Eye pixels are neon yellow-green (G>R·1.35, G>B·1.25, G>85).
                    if (c.g > 85 && c.g > c.r * 1.35f && c.g > c.b * 1.25f &&
                        (c.g > 120 || c.g - c.r > 38))
                        dst[i] = new Color32(255, 255, 255, 255);
                    else
                        dst[i] = new Color32(0, 0, 0, 255);
                }
                Texture2D mask = new Texture2D(w, h, TextureFormat.RGBA32, false);
                mask.SetPixels32(dst);
                // The upload keeps the mask readable, and clamping stops the mask from bleeding
                // across UV edges.
                mask.Apply(true, false);
                mask.wrapMode = TextureWrapMode.Clamp;
                return mask;
            }
            catch (Exception) { return null; }
        }

        private static float TextureGreenFraction(Texture2D tex)
        {
            try
            {
                int w = tex.width, h = tex.height;
                // The texture is sampled on a grid of about 24 × 24 points. A width of 1024 gives
                // a stride of 42 and columns at 0, 42 and so on up to 1008, which is 25 samples
                // per row.
                int sx = Mathf.Max(1, w / 24), sy = Mathf.Max(1, h / 24);
                long green = 0, total = 0;
                Color32[] p = tex.GetPixels32(0);
                for (int y = 0; y < h; y += sy)
                    for (int x = 0; x < w; x += sx)
                    {
                        Color32 c = p[y * w + x];
                        if (c.a < 20) continue;
                        total++;
                        // This test is stricter than the mask test. A texture with no pixel of at
                        // least 20 alpha returns 0.
                        if (c.g > 100 && c.g > c.r * 1.5f && c.g > c.b * 1.35f) green++;
                    }
                return total > 0 ? (float)green / total : 0f;
            }
            catch (Exception) { return 0f; }
        }

        private void ApplyLights(bool on)
        {
            _lightsOn = on;
            for (int i = 0; i < _eyeMats.Count; i++)
                _eyeMats[i].SetColor("_EmissionColor", on ? new Color(2.6f, 2.05f, 0.32f) : Color.black);
            // Other glow materials of the model stay dark.
            for (int i = 0; i < StrikeFreedomModelFactory.GlowMaterials.Count; i++)
            {
                Material gm = StrikeFreedomModelFactory.GlowMaterials[i];
                if (gm == null || _eyeMats.Contains(gm)) continue;
                gm.EnableKeyword("_EMISSION");
                gm.SetColor("_EmissionColor", Color.black);
            }
            for (int i = 0; i < _eyeLights.Length; i++)
                if (_eyeLights[i] != null) _eyeLights[i].intensity = on ? 3.2f : 0f;
        }

        /// <summary>Whether the eye lights and eye glow are on.</summary>
        public bool LightsOn { get { return _lightsOn; } }

        /// <summary>
        /// Set both eye lights and the head's eye glow together.
        /// </summary>
        public void SetLights(bool on)
        {
            ApplyLights(on);
        }

        /// <summary>Seconds until the next missile barrage is allowed (HUD prompt).</summary>
        public float MissileReadyIn { get { return Mathf.Max(0f, _missileCd); } }

        private void StartBarrage()
        {
            // A barrage cannot start while the cooldown is positive. The cooldown is reset before
            // the coroutine starts, so a repeat call in the same frame is also refused.
            if (_missileCd > 0f) return;
            _missileCd = MissileCooldown;
            _barrageCo = StartCoroutine(BarrageRoutine());
            CarLog.Log("[StrikeFreedom] missile barrage: " + MissileCount + " rockets");
        }

        private IEnumerator BarrageRoutine()
        {
            // One wait object is reused for every volley. Six volleys of five missiles use indices
            // 0 to 29, and the routine waits after the last volley too, 0.54 s in all.
            var wait = new WaitForSeconds(0.09f);
            for (int volley = 0; volley < 6; volley++)
            {
                for (int k = 0; k < 5; k++) LaunchOne(volley * 5 + k);
                if (Driving) Shake(0.18f, 0.12f);
                yield return wait;
            }
            _barrageCo = null;
        }

        private void LaunchOne(int idx)
        {
            float K = StrikeFreedomProfile.K;
            // Launch points cycle through 8 slots: even slots on -X and odd slots on +X, in four
            // rows 0.24K apart, 0.62K behind the root. For example, index 13 gives slot 5, which
            // is +0.42K at height 4.53K.
            int col = idx % 8;
            float mx = (col % 2 == 0 ? -0.42f : 0.42f) * K; // port/stbd alternating
            float my = (4.05f + col / 2 * 0.24f) * K;   // stacked rows
            float mz = -0.62f * K;
            Vector3 from = _root.TransformPoint(mx, my, mz);
            // Horizontal ground directions (forward/right flattened onto the XZ plane).
            Vector3 fwd = _root.forward; fwd.y = 0f; fwd.Normalize();
            Vector3 rt = _root.right;    rt.y = 0f;  rt.Normalize();
            Vector3 origin = _rb.position;
            // Random landing points spread ahead of the ground position.
            float fwdD = UnityEngine.Random.Range(22f, 46f) *
                         (0.72f + 0.16f * K);
            Vector3 land = origin + fwd * fwdD + rt * UnityEngine.Random.Range(-10f, 10f) +
                           fwd * UnityEngine.Random.Range(-6f, 6f);
            Vector3 hit;
            if (!ProbeGroundStatic(land, _groundY, out hit))
                hit = new Vector3(land.x, _groundY, land.z);
            var go = new GameObject("GND_Missile");
            go.transform.position = from;
            var mis = go.AddComponent<StrikeFreedomMissile>();
            mis.Init(this, hit, from, K, _lockTarget);
        }

        // Conservative scene ground: nearest downward hit on a collider without a
        // Rigidbody, else fallbackY.
        private static bool ProbeGroundStatic(Vector3 xz, float fallbackY, out Vector3 hit)
        {
            // The ray starts 120 above the probe point and runs 260 down, covering 140 below it.
            // It tests all layers and ignores triggers. RaycastAll returns hits in no set order,
            // so they are sorted by distance first.
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(xz.x, xz.y + 120f, xz.z), Vector3.down,
                260f, ~0, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (x, y) => x.distance.CompareTo(y.distance));
            for (int i = 0; i < hits.Length; i++)
            {
                // Colliders belonging to any Rigidbody are skipped, so the landing point uses only
                // static scene geometry.
                if (hits[i].collider.attachedRigidbody == null)
                {
                    hit = hits[i].point;
                    return true;
                }
            }
            hit = new Vector3(xz.x, fallbackY, xz.z);
            return false;
        }

        public ParticleSystem NewMissileTrail(Transform parent)
        {
            // Golden trail with a fading tail behind the rocket.
            GameObject go = new GameObject("GND_MTrail");
            go.transform.SetParent(parent, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before it is configured, and it is started
            // only once setup is complete.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            // World simulation leaves the emitted particles in place as the parent moves, which
            // draws the trail. The local Z velocity pushes them backward along the rocket's axis.
            m.playOnAwake = false; m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startSpeed = 0.5f; m.startLifetime = 0.7f; m.startSize = 0.36f;
            m.maxParticles = 160;
            var em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 85f;
            var vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            vol.z = new ParticleSystem.MinMaxCurve(-1.4f, -0.3f); // push back along rocket axis
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            var sizeCurve = new AnimationCurve();
            sizeCurve.AddKey(0f, 1f);
            sizeCurve.AddKey(0.7f, 0.6f);
            sizeCurve.AddKey(1f, 0f);
            sol.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[]
            {
                new GradientColorKey(new Color(1f, 0.85f, 0.4f), 0f),   // golden hot
                new GradientColorKey(new Color(1f, 0.42f, 0.08f), 0.5f),
                new GradientColorKey(new Color(0.35f, 0.08f, 0.02f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(0.9f, 0f),
                new GradientAlphaKey(0f, 1f),
            });
            col.color = g;
            ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
            // The particle material is built once and cached for all later trails. The soft dot
            // texture is reused when it exists and created otherwise.
            if (_boomMat == null) _boomMat = BuildParticleMaterial(true, _softDot ?? MakeSoftDot());
            pr.material = _boomMat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play(true);
            return ps;
        }
    }
}
