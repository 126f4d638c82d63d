/*
 * Turns an OBJ model, its MTL materials and a JSON rig definition into a set of Unity meshes, one
 * per named part, with each part's vertices stored relative to its pivot. StartLoad parses all
 * three files on a background thread into a Parsed record and publishes it under _lock. PumpBuild
 * is polled from the main thread, where meshes, materials and textures have to be created; it
 * picks that record up and runs Build once. Build emits one part per OBJ object, moves the body's
 * gold-named cells into left and right trim parts at the elbows, and cuts each wing into angular
 * blade parts plus a root. Materials are shared through a per-build cache and textures through a
 * static one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace HorizonCar
{
    // Loads the Strike Freedom OBJ/MTL model and its rigdef on a background thread, then builds the
    // per-part meshes (body parts, arm gold trim, angular wing blades) on the main thread.
    public static class StrikeFreedomModelFactory
    {
        /// <summary>
        /// Written only by the worker thread and read by PumpBuild; it stays null until all three
        /// parse steps have finished.
        /// </summary>
        private static volatile Parsed _parsed;
        /// <summary>
        /// Set by an exception in either the parse or the build; once true, PumpBuild stops trying.
        /// </summary>
        private static volatile bool _failed;
        /// <summary>
        /// Assigned only inside PumpBuild, so a non-null value means Build ran to completion.
        /// </summary>
        private static StrikeFreedomBuild _build;
        public static bool IsReady => _build != null;
        public static bool HasFailed => _failed;
        public static StrikeFreedomBuild Get() => _build;

        // Wing blade triangles whose mean model z is at or below this are dropped.
        private const float WingLayerCut = -60f;

        /// <summary>
        /// Starts one background parse and returns at once. A missing MTL or rigdef only logs a
        /// warning, but a missing OBJ file or an unparsable number in it throws, which is caught
        /// below and sets _failed. Afterwards, poll PumpBuild until it returns true or HasFailed
        /// becomes true.
        /// </summary>
        public static void StartLoad(string objPath, string mtlPath, string rigPath)
        {
            var th = new Thread(delegate ()
            {
                try
                {
                    var p = new Parsed();
                    p.MtlDir = Path.GetDirectoryName(mtlPath);
                    ParseMtl(mtlPath, p);
                    ParseRig(rigPath, p);
                    ParseObj(objPath, p);
                    // The record is published only after every step, so PumpBuild sees either null
                    // or a complete result.
                    lock (_lock) { _parsed = p; }
                    CarLog.Log("[StrikeFreedom] OBJ parse finished: objects=" + p.Objects.Count + " verts=" + p.Pos.Count);
                }
                catch (Exception e)
                {
                    CarLog.Error("[StrikeFreedom] OBJ parse failed: " + e);
                    _failed = true;
                }
            });
            // A background thread does not keep the process alive if the parse is still running at
            // exit.
            th.IsBackground = true;
            th.Start();
        }
        // Unity meshes and materials must be created on the main thread, so the parsed data is
        // turned into meshes here on first call after parsing finished.
        public static bool PumpBuild()
        {
            // Returns true on every call after a successful build and false on every call after a
            // failure, so it is safe to call each frame.
            if (_build != null || _failed) return _build != null;
            Parsed p;
            lock (_lock) { p = _parsed; }
            // The parse is still running, so there is nothing to build yet; a later call tries
            // again.
            if (p == null) return false;
            try
            {
                // Build requires hip_L and hip_R in the rigdef, and also elbow_L and elbow_R when
                // a body object exists. Those keys are read without checks, so a missing one
                // throws here and the load is marked failed.
                _build = Build(p);
                CarLog.Log("[StrikeFreedom] meshes built: parts=" + _build.Parts.Count
                    + " scale=" + _build.Scale.ToString("F5"));
                CarLog.Log("[StrikeFreedom] glow materials: " + GlowMaterials.Count);
            }
            catch (Exception e)
            {
                CarLog.Error("[StrikeFreedom] mesh build failed: " + e);
                _failed = true;
            }
            return _build != null;
        }

        // ---------------- MTL: diffuse color, diffuse map, emissive map ----------------
        private static void ParseMtl(string path, Parsed p)
        {
            if (!File.Exists(path))
            {
                CarLog.Warn("[StrikeFreedom] MTL not found: " + path);
                return;
            }
            // Holds the name of the current newmtl block; statements before the first newmtl are
            // ignored because cur is still null.
            string cur = null;
            foreach (string line in File.ReadLines(path))
            {
                string t = line.Trim();
                if (t.Length == 0 || t[0] == '#') continue;
                string[] w = t.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length == 0) continue;
                if (w[0] == "newmtl" && w.Length > 1) { cur = w[1]; continue; }
                // Each channel is clamped to 0..1, e.g. Kd 1.2 0.5 -0.1 becomes (1, 0.5, 0). If
                // any component fails to parse, the line is skipped and any earlier color for that
                // material is kept.
                if (w[0] == "Kd" && w.Length >= 4 && cur != null)
                {
                    float r, g, b;
                    if (float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r)
                        && float.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out g)
                        && float.TryParse(w[3], NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                        p.Kd[cur] = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b));
                    continue;
                }
                if (w[0] == "map_Kd" && w.Length > 1 && cur != null)
                    p.Maps[cur] = w[w.Length - 1];   // final token = image file, options before it
                if (w[0] == "map_Ke" && w.Length > 1 && cur != null)
                    p.Emaps[cur] = w[w.Length - 1];  // the material's self-illumination map
            }
            CarLog.Log("[StrikeFreedom] MTL parsed: " + p.Kd.Count + " Kd, " + p.Maps.Count + " maps, "
                + p.Emaps.Count + " emissive");
        }

        // ---------------- rigdef (JSON): model height + named pivots in model units ----------------
        private static void ParseRig(string path, Parsed p)
        {
            // Without a rigdef, RawPivots stays empty and ModelHeight stays 1, so the later pelvis
            // lookup in Build throws and the build is marked failed.
            if (!File.Exists(path))
            {
                CarLog.Warn("[StrikeFreedom] rigdef not found: " + path);
                return;
            }
            try
            {
                RigDef d = JsonConvert.DeserializeObject<RigDef>(File.ReadAllText(path));
                if (d != null && d.pivots != null)
                {
                    p.RawPivots = d.pivots;
                    // A height of 1 or less falls back to 1 so the scale divisor stays positive,
                    // e.g. height 0 gives ModelHeight 1. If pivots is missing, the height is
                    // ignored as well.
                    p.ModelHeight = d.height > 1f ? d.height : 1f;
                    CarLog.Log("[StrikeFreedom] rigdef parsed: " + d.pivots.Count + " pivots, height=" + d.height);
                }
            }
            catch (Exception e)
            {
                // JSON errors only produce a warning; the defaults remain, and the later pivot
                // lookups then fail.
                CarLog.Warn("[StrikeFreedom] rigdef parse failed: " + e.Message);
            }
        }

        // ---------------- OBJ: shared pools, object = "o" region, cell = "usemtl" segment ----------------
        private static void ParseObj(string path, Parsed p)
        {
            // region is the current "o" object and seg is the current usemtl cell inside it; faces
            // are recorded only when seg is set.
            ObjRegion region = null;
            Segment seg = null;
            // Counts non-empty, non-comment lines, minus usemtl lines that appear before any "o".
            int lines = 0;
            foreach (string line in File.ReadLines(path))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                lines++;
                // Dispatch uses the raw first characters, so an indented line matches nothing, and
                // v-prefixed lines other than "v ", "vn " and "vt " reach the bare continue.
                char l0 = line[0];
                if (l0 == 'v')
                {
                    if (line.Length > 1 && line[1] == ' ')
                    {
                        string[] w = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (w.Length >= 4)
                        {
                            var v = new Vector3(ParseF(w[1]), ParseF(w[2]), ParseF(w[3]));
                            p.Pos.Add(v);
                            // The bounds cover every position read; Min.y later sets the vertical
                            // offset in Build.
                            if (!p.HasBounds) { p.Min = p.Max = v; p.HasBounds = true; }
                            else
                            {
                                if (v.x < p.Min.x) p.Min.x = v.x; if (v.x > p.Max.x) p.Max.x = v.x;
                                if (v.y < p.Min.y) p.Min.y = v.y; if (v.y > p.Max.y) p.Max.y = v.y;
                                if (v.z < p.Min.z) p.Min.z = v.z; if (v.z > p.Max.z) p.Max.z = v.z;
                            }
                        }
                        continue;
                    }
                    if (line.Length > 2 && line[1] == 'n' && line[2] == ' ')
                    {
                        string[] w = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (w.Length >= 4) p.Nrm.Add(new Vector3(ParseF(w[1]), ParseF(w[2]), ParseF(w[3])));
                        continue;
                    }
                    if (line.Length > 2 && line[1] == 't' && line[2] == ' ')
                    {
                        string[] w = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (w.Length >= 3) p.Uv.Add(new Vector2(ParseF(w[1]), ParseF(w[2])));
                        continue;
                    }
                    continue;
                }
                if (l0 == 'o' && line.Length > 1 && line[1] == ' ')
                {
                    string[] w = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    string name = w.Length > 1 ? w[1] : "";
                    ObjRegion r;
                    // A repeated "o" name reopens the same region, so its later faces append to
                    // the segments created earlier.
                    if (!p.Objects.TryGetValue(name, out r)) { r = new ObjRegion(); p.Objects[name] = r; }
                    region = r;
                    // Clearing seg makes faces after a new "o" wait for a usemtl of their own.
                    seg = null;
                    continue;
                }
                if (l0 == 'u' && line.StartsWith("usemtl"))
                {
                    if (region == null) { lines--; continue; }
                    string[] w = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    string mtl = w.Length > 1 ? w[1] : "default";
                    seg = null;
                    // A cell with the same material name is reused, so each object gets one
                    // segment per material: "usemtl a, usemtl b, usemtl a" gives two segments, a
                    // and b.
                    for (int j = 0; j < region.Segments.Count; j++)
                        if (region.Segments[j].Mtl == mtl) { seg = region.Segments[j]; break; }
                    if (seg == null) { seg = new Segment(); seg.Mtl = mtl; region.Segments.Add(seg); }
                    continue;
                }
                if (l0 == 'f' && line.Length > 1 && line[1] == ' ' && seg != null)
                {
                    // fan triangulation
                    string[] w = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    // For "f 1 2 3 4", w has 5 tokens, so c = 4 corners.
                    int c = w.Length - 1;   // corners after the 'f'
                    if (c < 3) continue;
                    int[] V = new int[c], U = new int[c], N = new int[c];
                    for (int i = 0; i < c; i++)
                    {
                        string s = w[i + 1];
                        // Accepts "v", "v/t", "v//n" and "v/t/n". In "v//n" the texture field is
                        // empty, so that corner's U stays -1.
                        int s1 = s.IndexOf('/');
                        string vs = s1 >= 0 ? s.Substring(0, s1) : s;
                        string us = null, ns = null;
                        if (s1 >= 0)
                        {
                            int s2 = s.IndexOf('/', s1 + 1);
                            if (s2 >= 0) { us = s.Substring(s1 + 1, s2 - s1 - 1); ns = s.Substring(s2 + 1); }
                            else us = s.Substring(s1 + 1);
                        }
                        int vi = int.Parse(vs);
                        // OBJ indices are 1-based; negative ones count back from the pool size at
                        // this line, e.g. -1 with 10 positions read so far gives index 9.
                        V[i] = vi > 0 ? vi - 1 : p.Pos.Count + vi;
                        U[i] = -1; N[i] = -1;
                        if (ns != null && ns.Length > 0) { int ni = int.Parse(ns); N[i] = ni > 0 ? ni - 1 : p.Nrm.Count + ni; }
                        if (us != null && us.Length > 0) { int ui = int.Parse(us); U[i] = ui > 0 ? ui - 1 : p.Uv.Count + ui; }
                    }
                    // A polygon with c corners yields c-2 triangles; a quad 0,1,2,3 becomes
                    // (0,1,2) and (0,2,3).
                    for (int i = 1; i <= c - 2; i++)
                    {
                        int[] tri = { 0, i, i + 1 }; // fan: 0 / i / i+1 keeps CCW winding
                        for (int k = 0; k < 3; k++)
                        {
                            int j = tri[k];
                            // V, U and N grow together by three entries per triangle; all later
                            // code depends on this and steps through them in threes.
                            seg.V.Add(V[j]); seg.U.Add(U[j]); seg.N.Add(N[j]);
                        }
                    }
                    continue;
                }
            }
            CarLog.Log("[StrikeFreedom] OBJ scanned: " + lines + " lines, bounds=" + p.Min + " .. " + p.Max);
        }

        /// <summary>
        /// Uses the invariant culture so "1.5" parses the same under any thread locale; text that
        /// fails to parse throws, which fails the whole load.
        /// </summary>
        private static float ParseF(string s)
        {
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // ---------------- meshes + part table ----------------
        // OBJ object name -> rigdef pivot key.
        private static string PivotKeyFor(string part)
        {
            // Each body segment pivots at the joint where it attaches, e.g. a forearm at its
            // elbow. Both sabers share their weapon pivot, and any other name returns null, which
            // makes Build place that part at the origin.
            switch (part)
            {
                case "head": return "neck";
                case "upper_R": return "shoulder_R";
                case "upper_L": return "shoulder_L";
                case "fore_R": return "elbow_R";
                case "fore_L": return "elbow_L";
                case "hand_R": return "wrist_R";
                case "hand_L": return "wrist_L";
                case "thigh_R": return "hip_R";
                case "thigh_L": return "hip_L";
                case "shin_R": return "knee_R";
                case "shin_L": return "knee_L";
                case "foot_R": return "ankle_R";
                case "foot_L": return "ankle_L";
                case "backpack": return "backpack";
                case "wing_L": return "wing_L";
                case "wing_R": return "wing_R";
                case "weapon_L": return "weapon_L";
                case "weapon_R": return "weapon_R";
                case "saber_L": return "weapon_L"; case "saber_R": return "weapon_R";
                default: return null;
            }
        }

        private static StrikeFreedomBuild Build(Parsed p)
        {
            // scale the model to 13 units tall, lowest vertex at y = 0
            float scale = StrikeFreedomProfile.TargetHeight / p.ModelHeight;
            // Lifts the lowest vertex to y = 0: with Min.y = -5 model units, yOff = 5 * scale.
            float yOff = -p.Min.y * scale;
            const float cx = 2955f, cz = 95f;   // model x/z center
            // model units -> game space
            Func<Vector3, Vector3> bake = delegate (Vector3 m)
            {
                return new Vector3((m.x - cx) * scale, m.y * scale + yOff, (m.z - cz) * scale);
            };
            // The midpoint of the two hip pivots, still in model units.
            Vector3 pelvis = (RawPivot(p, "hip_L") + RawPivot(p, "hip_R")) * 0.5f;

            var build = new StrikeFreedomBuild();
            build.Scale = scale;
            // Gives one shared Material per material name across every part of this build.
            var matCache = new Dictionary<string, Material>(StringComparer.Ordinal); // key = material name
            Shader shader = Shader.Find("Standard");
            // When a pool is empty, corners get an up normal or zero UV as placeholders, and
            // MakePart does not upload that channel.
            bool hasN = p.Nrm.Count > 0, hasU = p.Uv.Count > 0;

            foreach (var kv in p.Objects)
            {
                var r = kv.Value;
                // Only the object named "body" has its gold-named cells removed.
                bool bodySplit = kv.Key == "body";
                if (kv.Key == "wing_L" || kv.Key == "wing_R") continue; // cut into blades in BuildWingBlades
                int tris = 0;
                for (int i = 0; i < r.Segments.Count; i++)            // the body's gold cells go to the arm gold trim
                    if (!bodySplit || !IsGoldSlot(r.Segments[i].Mtl)) tris += r.Segments[i].V.Count / 3;
                // An object with no remaining triangles gets neither a part nor a pivot entry.
                if (tris == 0) continue;

                Vector3 pivot;
                if (kv.Key == "body")
                {
                    // the body pivots at the pelvis (mid-hip)
                    pivot = bake(pelvis);
                }
                else
                {
                    string pk = PivotKeyFor(kv.Key);
                    // Parts without a mapped or present pivot sit at the origin, so their vertices
                    // stay in absolute game coordinates.
                    if (pk == null || !p.RawPivots.ContainsKey(pk))
                    {
                        pivot = Vector3.zero;
                    }
                    else
                    {
                        pivot = bake(RawPivot(p, pk));
                    }
                }
                var vlist = new List<Vector3>(tris * 3);
                var nlist = new List<Vector3>(tris * 3);
                var ulist = new List<Vector2>(tris * 3);
                var subStart = new List<int>();
                var subCount = new List<int>();
                var mtlNames = new List<string>();
                // Each segment becomes one submesh. Corners are not shared between triangles, so a
                // submesh is just a contiguous vertex range given by subStart and subCount.
                foreach (Segment s in r.Segments)
                {
                    if (s.V.Count == 0) continue;
                    if (bodySplit && IsGoldSlot(s.Mtl)) continue;   // gold rides with the elbow nodes
                    int first = vlist.Count;
                    for (int i = 0; i < s.V.Count; i++)
                    {
                        Vector3 m = p.Pos[s.V[i]];
                        Vector3 g = new Vector3((m.x - cx) * scale, m.y * scale + yOff, (m.z - cz) * scale);
                        // Subtracting the pivot makes the part rotate about its joint when its
                        // transform is placed at that pivot.
                        vlist.Add(g - pivot);
                        int ni = s.N[i];
                        nlist.Add(hasN && ni >= 0 ? p.Nrm[ni] : Vector3.up);
                        int ui = s.U[i];
                        ulist.Add(hasU && ui >= 0 ? p.Uv[ui] : Vector2.zero);
                    }
                    subStart.Add(first);
                    subCount.Add(vlist.Count - first);
                    mtlNames.Add(s.Mtl);
                }
                var part = MakePart(kv.Key, pivot, vlist, nlist, ulist, mtlNames,
                    subStart, subCount, hasN, hasU, matCache, shader, p);
                build.Parts[kv.Key] = part;
                build.Pivots[kv.Key] = pivot;
            }
            // Both helpers run even when no body or wing part was made above; each one returns
            // early if its objects are absent.
            BuildArmGoldTrim(p, build, matCache, shader, cx, cz, scale, yOff, hasN, hasU);
            BuildWingBlades(p, build, matCache, shader, cx, cz, scale, yOff, hasN, hasU);
            // every rigdef pivot, including joints with no OBJ geometry of their own
            foreach (KeyValuePair<string, float[]> kv in p.RawPivots)
                build.Pivots[kv.Key] = bake(RawPivot(p, kv.Key));
            // Written last, so it overrides any rigdef entry with the same name.
            build.Pivots["pelvis"] = bake(pelvis);
            return build;
        }

        /// <summary>
        /// Expects pivot-relative corner lists with three entries per triangle and submesh ranges
        /// that cover them; it returns the mesh together with one shared material per submesh.
        /// </summary>
        private static StrikeFreedomPart MakePart(string name, Vector3 pivot,
            List<Vector3> vlist, List<Vector3> nlist, List<Vector2> ulist, List<string> mtlNames,
            List<int> subStart, List<int> subCount, bool hasN, bool hasU,
            Dictionary<string, Material> matCache, Shader shader, Parsed p)
        {
            // A negative signed volume marks mirrored geometry: flip normals and triangle winding.
            double vol = 0;
            // Each triangle forms a tetrahedron with the pivot whose signed volume is a·(b×c)/6;
            // summed over the part, the total is positive for outward counter-clockwise winding.
            // For example, a=(1,0,0), b=(0,1,0), c=(0,0,1) contributes +1/6.
            int i0;
            for (i0 = 0; i0 + 2 < vlist.Count; i0 += 3)
            {
                Vector3 a = vlist[i0], b = vlist[i0 + 1], cX = vlist[i0 + 2];
                vol += (a.x * (b.y * cX.z - b.z * cX.y)
                      - a.y * (b.x * cX.z - b.z * cX.x)
                      + a.z * (b.x * cX.y - b.y * cX.x)) / 6.0;
            }
            bool flip = vol < 0;
            if (flip)
                for (i0 = 0; i0 < nlist.Count; i0++) nlist[i0] = -nlist[i0];

            var mesh = new Mesh();
            mesh.name = "GND_" + name;
            // 16-bit indices address at most 65535 vertices, so larger parts switch to 32-bit
            // indices.
            if (vlist.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vlist);
            // Without OBJ normals, the placeholders are not uploaded; RecalculateNormals below
            // derives normals from the winding, including any flip.
            if (hasN) mesh.SetNormals(nlist);
            if (hasU) mesh.SetUVs(0, ulist);
            mesh.subMeshCount = subStart.Count;
            for (int j = 0; j < subStart.Count; j++)
            {
                int cnt = subCount[j];
                var tris = new int[cnt];
                for (int k = 0; k < cnt; k++) tris[k] = subStart[j] + k;
                if (flip)
                    for (int k = 0; k + 2 < tris.Length; k += 3)
                    {
                        // Swapping the second and third index reverses a triangle's winding, e.g.
                        // (0,1,2) becomes (0,2,1).
                        int tmp = tris[k + 1]; tris[k + 1] = tris[k + 2]; tris[k + 2] = tmp;
                    }
                // calculateBounds is false because the bounds are recalculated once after every
                // submesh is set.
                mesh.SetIndices(tris, MeshTopology.Triangles, j, false);
            }
            if (!hasN) mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var mats = new Material[mtlNames.Count];
            for (int j = 0; j < mtlNames.Count; j++)
            {
                Material m;
                // The material is created the first time its name appears and reused after that,
                // including by later parts.
                if (!matCache.TryGetValue(mtlNames[j], out m))
                {
                    m = MakeMaterial(shader, mtlNames[j], p);
                    matCache[mtlNames[j]] = m;
                }
                mats[j] = m;
            }
            CarLog.Log("[StrikeFreedom] part " + name + " tris=" + (vlist.Count / 3)
                + " sub=" + mtlNames.Count + " flip=" + flip
                + " pivot=" + pivot.ToString("F3") + " size=" + mesh.bounds.size.ToString("F2"));
            return new StrikeFreedomPart { Name = name, Mesh = mesh, Materials = mats };
        }

        // Split each wing into angular bands around its pivot (one part per band); triangles past the
        // last boundary form the "_root" part.
        private static void BuildWingBlades(Parsed p, StrikeFreedomBuild build,
            Dictionary<string, Material> matCache, Shader shader, float cx, float cz, float scale,
            float yOff, bool hasN, bool hasU)
        {
            // The sign mirrors x for the right wing, so mirrored triangles on both wings get the
            // same angle and fall into the same band.
            string[] sides = { "wing_L", "wing_R" };
            for (int si = 0; si < sides.Length; si++)
            {
                ObjRegion reg;
                float[] wpiv;
                if (!p.Objects.TryGetValue(sides[si], out reg) || !p.RawPivots.TryGetValue(sides[si], out wpiv)) continue;
                if (reg.Segments.Count == 0) continue;
                float sign = si == 0 ? 1f : -1f;
                // Every blade and the root of one wing share this single pivot, and their vertices
                // are stored relative to it.
                Vector3 wpivG = new Vector3((wpiv[0] - cx) * scale, wpiv[1] * scale + yOff, (wpiv[2] - cz) * scale);
                // Four boundaries give five bands: 0 to 3 are blades and 4 is the root.
                int nb = WingBladeBoundary.Length + 1;
                var byBand = new List<WingSeg>[nb];
                var bandSum = new double[nb]; var bandCnt = new int[nb];
                foreach (Segment sg in reg.Segments)
                {
                    if (sg.V.Count == 0) continue;
                    for (int i = 0; i + 2 < sg.V.Count; i += 3)
                    {
                        // dx and dy sum the three corner offsets; Atan2 depends only on direction,
                        // so the result equals using the centroid. The z offset plays no part in
                        // the angle.
                        float dx = 0, dy = 0;
                        for (int j = 0; j < 3; j++)
                        {
                            Vector3 pv = p.Pos[sg.V[i + j]];
                            dx += pv.x - wpiv[0]; dy += pv.y - wpiv[1];
                        }
                        float ang = Mathf.Atan2(dy, sign * dx) * Mathf.Rad2Deg;
                        // Counts the boundaries the angle reaches: -80° stays in band 0, -60°
                        // passes -67 but not -52 and lands in band 1, and 30° passes all four and
                        // lands in the root band 4.
                        int bi = 0;
                        while (bi < WingBladeBoundary.Length && ang >= WingBladeBoundary[bi]) bi++;
                        // blade bands drop the lower layer; the root band keeps everything
                        float mz = (p.Pos[sg.V[i]].z + p.Pos[sg.V[i + 1]].z + p.Pos[sg.V[i + 2]].z) * (1f / 3f);
                        // For example, a blade triangle with mean z -75 is dropped, while one with
                        // mean z -40 is kept.
                        if (bi < WingBladeBoundary.Length && mz <= WingLayerCut) continue;
                        // Only kept triangles count toward the mean angle of their band.
                        bandSum[bi] += ang; bandCnt[bi]++;
                        List<WingSeg> lst = byBand[bi];
                        if (lst == null) { lst = new List<WingSeg>(); byBand[bi] = lst; }
                        WingSeg ws = null;
                        // Within a band, triangles are grouped by material so each material
                        // becomes one submesh.
                        for (int k = 0; k < lst.Count; k++) if (lst[k].Mtl == sg.Mtl) { ws = lst[k]; break; }
                        if (ws == null) { ws = new WingSeg { Mtl = sg.Mtl }; lst.Add(ws); }
                        for (int j = 0; j < 3; j++)
                        {
                            int vi = sg.V[i + j];
                            Vector3 m = p.Pos[vi];
                            ws.V.Add(new Vector3((m.x - cx) * scale, m.y * scale + yOff, (m.z - cz) * scale) - wpivG);
                            int ni = sg.N[i + j]; ws.N.Add(hasN && ni >= 0 ? p.Nrm[ni] : Vector3.up);
                            int ui = sg.U[i + j]; ws.U.Add(hasU && ui >= 0 ? p.Uv[ui] : Vector2.zero);
                        }
                    }
                }
                // An empty band produces no part, so blade numbers can skip, e.g. wing_L_b0 and
                // wing_L_b2 with no b1.
                for (int bi = 0; bi < nb; bi++)
                {
                    bool blade = bi < WingBladeBoundary.Length; // last band = root
                    List<WingSeg> list = byBand[bi];
                    if (list == null || list.Count == 0) continue;
                    var vl = new List<Vector3>(); var nl = new List<Vector3>(); var ul = new List<Vector2>();
                    var subStart = new List<int>(); var subCount = new List<int>(); var mtls = new List<string>();
                    foreach (WingSeg ws in list)
                    {
                        int first = vl.Count;
                        vl.AddRange(ws.V); nl.AddRange(ws.N); ul.AddRange(ws.U);
                        subStart.Add(first); subCount.Add(vl.Count - first); mtls.Add(ws.Mtl);
                    }
                    string pn = blade ? sides[si] + "_b" + bi : sides[si] + "_root";
                    build.Parts[pn] = MakePart(pn, wpivG, vl, nl, ul, mtls, subStart, subCount, hasN, hasU, matCache, shader, p);
                    build.Pivots[pn] = wpivG;
                    // The mean angle in degrees of the band's kept triangles; the root gets no
                    // entry.
                    if (blade && bandCnt[bi] > 0) build.WingBladeAngle[pn] = (float)(bandSum[bi] / bandCnt[bi]);
                }
            }
        }

        /// <summary>
        /// Moves the body's gold-named triangles into two parts, gold_L and gold_R, each pivoting
        /// at the elbow of its side. It is called from Build after the body part has already left
        /// these cells out.
        /// </summary>
        private static void BuildArmGoldTrim(Parsed p, StrikeFreedomBuild build, Dictionary<string, Material> matCache,
            Shader shader, float cx, float cz, float scale, float yOff, bool hasN, bool hasU)
        {
            // Reads the rigdef directly, so a missing elbow key throws; this happens only after a
            // body object has been found.
            Vector3 BakeKey(string key) { float[] raw = p.RawPivots[key]; return new Vector3((raw[0] - cx) * scale, raw[1] * scale + yOff, (raw[2] - cz) * scale); }
            ObjRegion body;
            if (!p.Objects.TryGetValue("body", out body)) return;
            Vector3[] pivots = { BakeKey("elbow_L"), BakeKey("elbow_R") };
            var vlist = new List<Vector3>[] { new List<Vector3>(), new List<Vector3>() };
            var nlist = new List<Vector3>[] { new List<Vector3>(), new List<Vector3>() };
            var ulist = new List<Vector2>[] { new List<Vector2>(), new List<Vector2>() };
            bool any = false;
            foreach (Segment s in body.Segments)
            {
                if (!IsGoldSlot(s.Mtl)) continue;
                any = true;
                for (int i = 0; i + 2 < s.V.Count; i += 3)
                {
                    float xsum = 0;
                    for (int j = 0; j < 3; j++) xsum += (p.Pos[s.V[i + j]].x - cx) * scale;
                    // Each triangle goes whole to one side by the sign of its summed x, so no
                    // triangle is split; a sum of exactly 0 goes to the left.
                    int side = xsum >= 0 ? 0 : 1; // +X = L, -X = R
                    for (int j = 0; j < 3; j++)
                    {
                        int vi = s.V[i + j]; Vector3 m = p.Pos[vi];
                        var v = new Vector3((m.x - cx) * scale, m.y * scale + yOff, (m.z - cz) * scale);
                        vlist[side].Add(v - pivots[side]);
                        int ni = s.N[i + j]; nlist[side].Add(hasN && ni >= 0 ? p.Nrm[ni] : Vector3.up);
                        int ui = s.U[i + j]; ulist[side].Add(hasU && ui >= 0 ? p.Uv[ui] : Vector2.zero);
                    }
                }
            }
            if (!any) return;
            Material gold;
            // Both trim parts use the material named "gold", taken from the MTL entry of that name
            // or the grey default, whatever the cells' own material names are.
            if (!matCache.TryGetValue("gold", out gold)) { gold = MakeMaterial(shader, "gold", p); matCache["gold"] = gold; }
            for (int side = 0; side < 2; side++)
            {
                var vl = vlist[side]; if (vl.Count == 0) continue;
                var nl = nlist[side];
                // This is the same signed-volume test as in MakePart, measured from the elbow
                // pivot.
                double vol = 0; for (int i = 0; i + 2 < vl.Count; i += 3) { Vector3 a = vl[i]; Vector3 b = vl[i + 1]; Vector3 cX = vl[i + 2]; vol += (a.x * (b.y * cX.z - b.z * cX.y) - a.y * (b.x * cX.z - b.z * cX.x) + a.z * (b.x * cX.y - b.y * cX.x)) / 6.0; }
                bool flip = vol < 0;
                if (flip) for (int i = 0; i < nl.Count; i++) nl[i] = -nl[i];
                var mesh = new Mesh(); mesh.name = "GND_" + (side == 0 ? "gold_L" : "gold_R");
                if (vl.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(vl); if (hasN) mesh.SetNormals(nl); if (hasU) mesh.SetUVs(0, ulist[side]);
                mesh.subMeshCount = 1;
                // Each corner is its own vertex, so the index list starts as 0, 1, 2 and so on
                // before any flip.
                var tris = new int[vl.Count]; for (int i = 0; i < tris.Length; i++) tris[i] = i;
                if (flip) for (int i = 0; i + 2 < tris.Length; i += 3) { int tmp = tris[i + 1]; tris[i + 1] = tris[i + 2]; tris[i + 2] = tmp; }
                mesh.SetIndices(tris, MeshTopology.Triangles, 0, false);
                if (!hasN) mesh.RecalculateNormals(); mesh.RecalculateBounds();
                string pn = side == 0 ? "gold_L" : "gold_R";
                build.Parts[pn] = new StrikeFreedomPart { Name = pn, Mesh = mesh, Materials = new[] { gold } };
                build.Pivots[pn] = pivots[side];
                CarLog.Log("[StrikeFreedom] part " + pn + " tris=" + (vl.Count / 3) + " sub=1"
                    + " flip=" + flip + " pivot=" + pivots[side].ToString("F3") + " size=" + mesh.bounds.size.ToString("F2"));
            }
        }

        // Raw rigdef pivot in model units.
        private static Vector3 RawPivot(Parsed p, string key)
        {
            // Throws when the key is absent and reads indices 0 to 2, so each pivot array needs at
            // least three numbers.
            float[] r = p.RawPivots[key];
            return new Vector3(r[0], r[1], r[2]);
        }

        /// <summary>
        /// This static list accumulates across builds, and RegisterGlow adds each material to it at
        /// most once.
        /// </summary>
        public static readonly List<Material> GlowMaterials = new List<Material>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Only spaces separate tokens, so a tab-separated line is read as a single token.
        /// </summary>
        private static readonly char[] Seps = new char[] { ' ' };
        // Angular band boundaries (degrees) for the wing blades.
        private static readonly float[] WingBladeBoundary = { -67f, -52f, -42f, 10f };
        /// <summary>
        /// Static and keyed by the combined path, ignoring case; it also stores null for files that
        /// failed to load.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _texCache =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A case-insensitive substring test: "Gold" and "trim_GOLD_2" both match, while null or
        /// empty never does.
        /// </summary>
        private static bool IsGoldSlot(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOf("gold", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// If the material has a diffuse map that loads, it gets that texture with a white tint.
        /// Otherwise it gets its Kd color or a light grey. Either way, RegisterGlow then adds the
        /// emission map when one exists.
        /// </summary>
        private static Material MakeMaterial(Shader shader, string name, Parsed p)
        {
            var m = new Material(shader);
            m.name = "GNDm_" + name;
            string file;
            if (p.Maps.TryGetValue(name, out file))
            {
                Texture2D tex = LoadMapTexture(p.MtlDir, file);
                if (tex != null)
                {
                    m.SetTexture("_MainTex", tex);
                    // A white color leaves the texture untinted, because the Standard shader
                    // multiplies the map by _Color.
                    m.SetColor("_Color", Color.white);
                    m.SetFloat("_Metallic", 0.15f);
                    m.SetFloat("_Glossiness", 0.42f);
                    RegisterGlow(m, name, p);
                    return m;
                }
            }
            Color c;
            // This is the fallback for names with no Kd entry, including the "gold" material when
            // the MTL does not define it.
            if (!p.Kd.TryGetValue(name, out c)) c = new Color(0.75f, 0.75f, 0.78f);
            m.SetColor("_Color", c);
            m.SetFloat("_Metallic", 0.22f);
            m.SetFloat("_Glossiness", 0.45f);
            RegisterGlow(m, name, p);
            return m;
        }

        // Self-lit materials: the emission map is applied with a black emission color and the
        // material is collected in GlowMaterials.
        private static void RegisterGlow(Material m, string name, Parsed p)
        {
            string file;
            if (!p.Emaps.TryGetValue(name, out file)) return;
            Texture2D tex = LoadMapTexture(p.MtlDir, file);
            if (tex == null) return;
            m.EnableKeyword("_EMISSION");
            m.SetTexture("_EmissionMap", tex);
            // The Standard shader multiplies the emission map by _EmissionColor, so nothing glows
            // until that color is raised.
            m.SetColor("_EmissionColor", Color.black);
            // The Contains check keeps the list free of duplicates.
            if (!GlowMaterials.Contains(m)) GlowMaterials.Add(m);
        }

        // Loads a texture relative to the MTL folder; results (also failures, as null) are cached.
        private static Texture2D LoadMapTexture(string mtlDir, string fileName)
        {
            // With a null MtlDir, the file name is used on its own and so resolves against the
            // working directory.
            string path = Path.Combine(mtlDir ?? "", fileName);
            Texture2D tex;
            // A cached null returns at once, without retrying or logging again.
            if (_texCache.TryGetValue(path, out tex)) return tex;
            try
            {
                if (File.Exists(path))
                {
                    // This is a 1×1 placeholder with mipmaps; LoadImage resizes it to the decoded
                    // image.
                    tex = new Texture2D(1, 1, TextureFormat.RGBA32, true);
                    if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
                    {
                        tex.name = fileName;
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.anisoLevel = 4;
                        _texCache[path] = tex;
                        return tex;
                    }
                }
                else CarLog.Warn("[StrikeFreedom] map_Kd not found: " + path);
            }
            catch (Exception e)
            {
                CarLog.Error("[StrikeFreedom] texture load failed '" + path + "': " + e.Message);
            }
            // Reached on a missing file, a failed decode or an exception; the null is cached so
            // the path is not tried again.
            _texCache[path] = null;
            return null;
        }

        /// <summary>
        /// One usemtl cell of an object. V, U and N are parallel, with three entries per triangle,
        /// and -1 in U or N means that corner has no index.
        /// </summary>
        private class Segment
        {
            public string Mtl;
            public List<int> V = new List<int>();
            public List<int> U = new List<int>();
            public List<int> N = new List<int>();
        }

        /// <summary>
        /// The cells of one "o" object, in the order their materials first appeared.
        /// </summary>
        private class ObjRegion
        {
            public List<Segment> Segments = new List<Segment>();
        }

        /// <summary>
        /// Everything the worker hands to the main thread; after it is published, only Build reads
        /// it.
        /// </summary>
        private class Parsed
        {
            public string MtlDir;
            public Vector3 Min, Max;
            public bool HasBounds;
            public List<Vector3> Pos = new List<Vector3>();
            public List<Vector3> Nrm = new List<Vector3>();
            public List<Vector2> Uv = new List<Vector2>();
            public Dictionary<string, ObjRegion> Objects = new Dictionary<string, ObjRegion>(StringComparer.Ordinal);
            /// <summary>
            /// Material lookups ignore case, while object names and pivot keys are matched exactly.
            /// </summary>
            public Dictionary<string, Color> Kd = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Maps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Emaps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, float[]> RawPivots = new Dictionary<string, float[]>(StringComparer.Ordinal);
            public float ModelHeight = 1f;
        }

        /// <summary>
        /// The field names match the JSON keys height and pivots; each pivot is an x, y, z array in
        /// model units.
        /// </summary>
        [Serializable]
        private class RigDef
        {
            public float height;
            public Dictionary<string, float[]> pivots;
        }

        /// <summary>
        /// The triangle corners of one wing band for a single material, already in game space and
        /// relative to the wing pivot.
        /// </summary>
        private class WingSeg
        {
            public string Mtl;
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> U = new List<Vector2>();
        }
    }
}
