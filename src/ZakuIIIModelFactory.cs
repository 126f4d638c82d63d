/*
 * Loads a model from an OBJ file, its MTL materials and a JSON pivot table, and turns each named
 * OBJ object into a Unity mesh placed around its joint pivot. StartLoad parses all three files on
 * a background thread into a Parsed record, which it publishes under _lock. PumpBuild is polled by
 * the caller, picks that record up and creates the meshes, materials and textures on the calling
 * thread. Results are read through IsReady, HasFailed and Get, and an exception in either stage
 * sets _failed so later polls stop working. Materials whose diffuse colour or texture reads as red
 * get emission enabled at black and are collected in RedMaterials.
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
    // Builds the Zaku III combat model from the provided OBJ/MTL and the rigdef.json pivots.
    public static class ZakuIIIModelFactory
    {
        /// <summary>
        /// Static and shared across builds; this class only adds to it, and the Contains check
        /// lists each material once.
        /// </summary>
        public static readonly List<Material> RedMaterials = new List<Material>();

        /// <summary>
        /// A colour counts as red when red exceeds 0.5, green and blue stay below 0.22, and red is
        /// more than 2.2 times each of them; (0.8, 0.1, 0.1) passes, (0.6, 0.3, 0.1) fails on
        /// green.
        /// </summary>
        static bool IsRedColor(Color c)
        {
            return c.r > 0.5f && c.g < 0.22f && c.b < 0.22f && c.r > c.g * 2.2f && c.r > c.b * 2.2f;
        }

        /// <summary>
        /// Samples a grid of about 24 by 24 texels, stepping width/24 and height/24 with a minimum
        /// of 1; a 512x256 texture steps every 21 columns and 10 rows, visiting 25 by 26 texels.
        /// The result is red texels over counted texels.
        /// </summary>
        static float TextureRedFraction(Texture2D tex)
        {
            try
            {
                int w = tex.width, h = tex.height;
                int sx = Mathf.Max(1, w / 24), sy = Mathf.Max(1, h / 24);
                long red = 0, tot = 0;
                Color32[] px = tex.GetPixels32();
                for (int y = 0; y < h; y += sy)
                {
                    for (int x = 0; x < w; x += sx)
                    {
                        Color32 c = px[y * w + x];
                        // Nearly transparent texels count neither as red nor toward the total.
                        if (c.a < 20) continue;
                        tot++;
                        if (c.r > 120 && c.g < 70 && c.b < 70 && c.r > c.g * 2 && c.r > c.b * 2) red++;
                    }
                }
                // A texture with no opaque sampled texel yields 0 instead of dividing by zero; any
                // exception, such as from pixels that can't be read, also yields 0, so the
                // material is not marked red.
                return tot == 0L ? 0f : (float)red / tot;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Turns the emission keyword on but sets its colour to black, so nothing glows until
        /// _EmissionColor is raised on a listed material.
        /// </summary>
        static void RegisterIfRed(Material m, Color sample)
        {
            if (IsRedColor(sample))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Color.black);
                if (!RedMaterials.Contains(m)) RedMaterials.Add(m);
            }
        }

        /// <summary>
        /// Marks the material red when at least 22 percent of the sampled opaque texels are red,
        /// with the same emission setup as the colour overload.
        /// </summary>
        static void RegisterIfRed(Material m, Texture2D tex)
        {
            if (TextureRedFraction(tex) >= 0.22f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Color.black);
                if (!RedMaterials.Contains(m)) RedMaterials.Add(m);
            }
        }

        static readonly object _lock = new object();
        /// <summary>
        /// Written once by the loader thread, and only after all parsing succeeded; PumpBuild reads
        /// it under the same lock, so null means parsing is still running or has failed.
        /// </summary>
        static volatile Parsed _parsed;
        /// <summary>
        /// Set by a parse or a build exception; once true, PumpBuild returns at its first line.
        /// </summary>
        static volatile bool _failed;
        /// <summary>
        /// Assigned only by PumpBuild after a successful Build; IsReady and Get read it without the
        /// lock.
        /// </summary>
        static ZakuBuild _build;
        /// <summary>
        /// Splitting on the space character alone means tab-separated fields are not split apart.
        /// </summary>
        static readonly char[] Seps = { ' ' };

        /// <summary>
        /// Triangle corners for one material inside one OBJ object: V, U and N are parallel lists
        /// of zero-based position, UV and normal indices, three entries per triangle, with -1 where
        /// a face gave no UV or normal.
        /// </summary>
        class Segment
        {
            public string Mtl;
            public List<int> V = new List<int>(), U = new List<int>(), N = new List<int>();
        }
        /// <summary>
        /// Faces under one 'o' name, grouped into one Segment per distinct usemtl name even when a
        /// material is selected again later.
        /// </summary>
        class ObjRegion
        {
            public List<Segment> Segments = new List<Segment>();
        }
        /// <summary>
        /// Output of the background parse, handed to Build: shared vertex pools, faces per object,
        /// MTL colours and texture names keyed case-insensitively by material, and rig pivots in
        /// model units.
        /// </summary>
        class Parsed
        {
            public string MtlDir;
            public List<Vector3> Pos = new List<Vector3>();
            public List<Vector3> Nrm = new List<Vector3>();
            public List<Vector2> Uv = new List<Vector2>();
            public Dictionary<string, ObjRegion> Objects = new Dictionary<string, ObjRegion>(StringComparer.Ordinal);
            public Dictionary<string, Color> Kd = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Maps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, float[]> RawPivots = new Dictionary<string, float[]>(StringComparer.Ordinal);
                    /// <summary>
                    /// Stays 1 unless the rigdef gives a height above 1; Build scales by
                    /// TargetHeight divided by this.
                    /// </summary>
                    public float ModelHeight = 1f;
            /// <summary>
            /// Axis-aligned bounds of all positions; HasBounds marks that the first vertex has
            /// seeded them.
            /// </summary>
            public Vector3 Min, Max;
            public bool HasBounds;
        }

        public static bool IsReady { get { return _build != null; } }
        public static bool HasFailed { get { return _failed; } }
        public static ZakuBuild Get() { return _build; }


        /// <summary>
        /// Parses the MTL, then the rig, then the OBJ on a new thread, and publishes the result
        /// only when all three return. A missing MTL or rigdef only logs a warning, while a missing
        /// OBJ or a malformed number or face index throws and sets _failed.
        /// </summary>
        public static void StartLoad(string objPath, string mtlPath, string rigPath)
        {
            var t = new Thread(() =>
            {
                try
                {
                    var p = new Parsed();
                    p.MtlDir = Path.GetDirectoryName(mtlPath);
                    ParseMtl(mtlPath, p);
                    ParseRig(rigPath, p);
                    ParseObj(objPath, p);
                    lock (_lock) { _parsed = p; }
                    CarLog.Log("[Zaku3] OBJ parse finished: objects=" + p.Objects.Count + " verts=" + p.Pos.Count);
                }
                catch (Exception e) { CarLog.Error("[Zaku3] OBJ parse failed: " + e); _failed = true; }
            });
            // A background thread does not keep the process alive if parsing is still running at
            // shutdown.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Returns true once a build exists and false while parsing is pending. After a failure it
        /// keeps returning false, so HasFailed is what tells a poller to stop. Because of the early
        /// return, a successful Build happens at most once.
        /// </summary>
        public static bool PumpBuild()
        {
            if (_build != null || _failed) return _build != null;
            Parsed p;
            lock (_lock) { p = _parsed; }
            if (p == null) return false;
            try
            {
                _build = Build(p);
                CarLog.Log("[Zaku3] meshes built: parts=" + _build.Parts.Count + " scale=" + _build.Scale.ToString("F5"));
                CarLog.Log("[Zaku3] red glow materials: " + RedMaterials.Count);
            }
            catch (Exception e) { CarLog.Error("[Zaku3] mesh build failed: " + e); _failed = true; }
            return _build != null;
        }


        /// <summary>
        /// Reads only newmtl, Kd and map_Kd. Statements before the first newmtl are ignored, and a
        /// repeated material name overwrites the earlier entry. Kd components are parsed with
        /// invariant culture and clamped to 0..1, and a Kd line with an unparsable component is
        /// dropped.
        /// </summary>
        static void ParseMtl(string path, Parsed p)
        {
            if (!File.Exists(path)) { CarLog.Warn("[Zaku3] MTL not found: " + path); return; }
            string cur = null;
            foreach (var raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length == 0) continue;
                if (f[0] == "newmtl" && f.Length > 1) cur = f[1];
                else if (f[0] == "Kd" && f.Length >= 4 && cur != null)
                {
                    float r, g, b;
                    if (float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r) &&
                        float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out g) &&
                        float.TryParse(f[3], NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                        p.Kd[cur] = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b));
                }
                else if (f[0] == "map_Kd" && f.Length > 1 && cur != null)
                {
                    // Taking the last token as the file name skips any map options written before
                    // it.
                    p.Maps[cur] = f[f.Length - 1];
                }
            }
            CarLog.Log("[Zaku3] MTL parsed: " + p.Kd.Count + " Kd, " + p.Maps.Count + " maps");
        }

        /// <summary>
        /// Expects JSON with a height and a pivots map from names to [x, y, z] in model units. A
        /// missing file or bad JSON only logs a warning, leaving no pivots and ModelHeight 1.
        /// Height is applied only together with non-null pivots.
        /// </summary>
        static void ParseRig(string path, Parsed p)
        {
            if (!File.Exists(path)) { CarLog.Warn("[Zaku3] rigdef not found: " + path); return; }
            try
            {
                var def = JsonConvert.DeserializeObject<RigDef>(File.ReadAllText(path));
                if (def != null && def.pivots != null)
                {
                    p.RawPivots = def.pivots;
                    p.ModelHeight = def.height > 1f ? def.height : 1f;
                    CarLog.Log("[Zaku3] rigdef parsed: " + def.pivots.Count + " pivots, height=" + def.height);
                }
            }
            catch (Exception e) { CarLog.Warn("[Zaku3] rigdef parse failed: " + e.Message); }
        }

        /// <summary>
        /// Json.NET fills these public fields from the matching JSON keys.
        /// </summary>
        [Serializable]
        class RigDef
        {
            public float height;
            public Dictionary<string, float[]> pivots;
        }

        /// <summary>
        /// One pass over the OBJ: v, vn and vt append to the pools, o switches to a named region
        /// and reuses it if the name repeats, usemtl picks or creates a segment in that region, and
        /// f appends triangles to the current segment. Lines are not trimmed, so each statement
        /// must start in the first column.
        /// </summary>
        static void ParseObj(string path, Parsed p)
        {
            ObjRegion region = null;
            Segment segment = null;
            int lines = 0;

            foreach (var raw in File.ReadLines(path))
            {
                if (raw.Length == 0 || raw[0] == '#') continue;
                char c0 = raw[0];
                if (c0 == 'v')
                {
                    // The second character separates 'v ' from 'vn ' and 'vt '; other keywords
                    // starting with v are skipped.
                    if (raw.Length > 1 && raw[1] == ' ')
                    {
                        var f = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length >= 4)
                        {
                            var v = new Vector3(ParseF(f[1]), ParseF(f[2]), ParseF(f[3]));
                            p.Pos.Add(v);
                            // The first position seeds both corners, so an OBJ without vertices
                            // leaves HasBounds false and Min and Max at zero.
                            if (!p.HasBounds) { p.Min = p.Max = v; p.HasBounds = true; }
                            else
                            {
                                if (v.x < p.Min.x) p.Min.x = v.x; if (v.x > p.Max.x) p.Max.x = v.x;
                                if (v.y < p.Min.y) p.Min.y = v.y; if (v.y > p.Max.y) p.Max.y = v.y;
                                if (v.z < p.Min.z) p.Min.z = v.z; if (v.z > p.Max.z) p.Max.z = v.z;
                            }
                        }
                    }
                    else if (raw.Length > 2 && raw[1] == 'n' && raw[2] == ' ')
                    {
                        var f = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (f.Length >= 4) p.Nrm.Add(new Vector3(ParseF(f[1]), ParseF(f[2]), ParseF(f[3])));
                    }
                    else if (raw.Length > 2 && raw[1] == 't' && raw[2] == ' ')
                    {
                        var f = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        // Only u and v are read; a third w component is ignored.
                        if (f.Length >= 3) p.Uv.Add(new Vector2(ParseF(f[1]), ParseF(f[2])));
                    }
                }
                else if (c0 == 'o' && raw.Length > 1 && raw[1] == ' ')
                {
                    var f = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    // A bare 'o' line still gets a region, keyed by an empty name.
                    string name = f.Length > 1 ? f[1] : "";
                    ObjRegion reg;
                    if (!p.Objects.TryGetValue(name, out reg))
                    {
                        reg = new ObjRegion();
                        p.Objects[name] = reg;
                    }
                    region = reg;
                    // Clearing the segment drops faces that come after an o but before its next
                    // usemtl.
                    segment = null;
                }
                else if (c0 == 'u' && raw.StartsWith("usemtl"))
                {
                    // A usemtl before any 'o' line is ignored, so faces that follow it are dropped
                    // as well.
                    if (region == null) continue;
                    var f = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    string mtl = f.Length > 1 ? f[1] : "default";
                    segment = null;
                    // A linear search reuses the region's segment for a material already seen, so
                    // faces that return to that material extend the same list.
                    for (int s = 0; s < region.Segments.Count; s++)
                        if (region.Segments[s].Mtl == mtl) { segment = region.Segments[s]; break; }
                    if (segment == null)
                    {
                        segment = new Segment { Mtl = mtl };
                        region.Segments.Add(segment);
                    }
                }
                else if (c0 == 'f' && raw.Length > 1 && raw[1] == ' ' && segment != null)
                {
                    var f = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    int n = f.Length - 1;
                    if (n >= 3)
                    {
                        var iv = new int[n]; var iu = new int[n]; var ino = new int[n];
                        for (int i = 0; i < n; i++)
                        {
                            string tok = f[i + 1];
                            // Handles v, v/vt, v//vn and v/vt/vn tokens. For "5//3", s1 is 1 and
                            // s2 is 2, so su is empty and stays -1 while sn is "3".
                            int s1 = tok.IndexOf('/');
                            string sv = s1 >= 0 ? tok.Substring(0, s1) : tok;
                            string su = null, sn = null;
                            if (s1 >= 0)
                            {
                                int s2 = tok.IndexOf('/', s1 + 1);
                                if (s2 >= 0) { su = tok.Substring(s1 + 1, s2 - s1 - 1); sn = tok.Substring(s2 + 1); }
                                else su = tok.Substring(s1 + 1);
                            }
                            int vIdx = int.Parse(sv);
                            // OBJ indices start at 1; negative ones count back from the entries
                            // read so far, so -1 when 10 positions exist gives 9.
                            iv[i] = vIdx > 0 ? vIdx - 1 : p.Pos.Count + vIdx;
                            ino[i] = -1; iu[i] = -1;
                            if (sn != null && sn.Length > 0) { int nIdx = int.Parse(sn); ino[i] = nIdx > 0 ? nIdx - 1 : p.Nrm.Count + nIdx; }
                            if (su != null && su.Length > 0) { int uIdx = int.Parse(su); iu[i] = uIdx > 0 ? uIdx - 1 : p.Uv.Count + uIdx; }
                        }
                        // A polygon with n corners becomes n-2 triangles fanned from its first
                        // corner, so a quad 0,1,2,3 gives (0,1,2) and (0,2,3).
                        for (int t = 1; t <= n - 2; t++)
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                int idx = (k == 0) ? 0 : (k == 1 ? t : t + 1);
                                segment.V.Add(iv[idx]);
                                segment.U.Add(iu[idx]);
                                segment.N.Add(ino[idx]);
                            }
                        }
                    }
                }
                // Counts every line not skipped earlier, including ones no branch recognised.
                lines++;
            }
            CarLog.Log("[Zaku3] OBJ scanned: " + lines + " lines, bounds=" + p.Min + " .. " + p.Max);
        }

        static float ParseF(string s)
        {
            // Invariant culture keeps '.' as the decimal separator under any system locale; a
            // malformed number throws and fails the whole load.
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps an OBJ object name to its joint key in the rigdef; an unlisted name returns null,
        /// and Build then gives that part a zero pivot.
        /// </summary>
        static string PivotKeyFor(string part)
        {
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
                case "gun": return "gun_grip";
                case "axe": return "axe_grip";
                default: return null;
            }
        }


        /// <summary>
        /// Every point goes through bake, which centres it on the midpoints of the x and z bounds,
        /// scales it and lifts it so the lowest vertex sits at y = 0. Each part's vertices are then
        /// stored relative to its baked pivot.
        /// </summary>
        static ZakuBuild Build(Parsed p)
        {
            // With ModelHeight 230, scale is 11.5/230 = 0.05; if Min.y is -2, yOff is 0.1, and a
            // raw y of 100 bakes to 5.1.
            float scale = ZakuIIIProfile.TargetHeight / p.ModelHeight;
            float cx = (p.Min.x + p.Max.x) * 0.5f;
            float cz = (p.Min.z + p.Max.z) * 0.5f;
            float yOff = -p.Min.y * scale;

            Func<Vector3, Vector3> bake = rawModel => new Vector3(
                (rawModel.x - cx) * scale,
                rawModel.y * scale + yOff,
                (rawModel.z - cz) * scale);

            // The pelvis is the midpoint of the two hip pivots, so the rigdef needs both hip_L and
            // hip_R: RawPivot throws without them, and the build then fails.
            Vector3 rigHip = (RawPivot(p, "hip_L") + RawPivot(p, "hip_R")) * 0.5f;


            var build = new ZakuBuild { Scale = scale };
            var mats = new Dictionary<string, Material>(StringComparer.Ordinal);
            var shader = Shader.Find("Standard");
            bool hasNorm = p.Nrm.Count > 0;
            bool hasUv = p.Uv.Count > 0;

            foreach (var kv in p.Objects)
            {
                var region = kv.Value;
                int tris = 0;
                // Objects with no faces are skipped here and get neither a part nor a pivot under
                // their object name.
                for (int s = 0; s < region.Segments.Count; s++) tris += region.Segments[s].V.Count / 3;
                if (tris == 0) continue;

                Vector3 pivot;
                if (kv.Key == "body")
                {
                    pivot = bake(rigHip);
                }
                else
                {
                    string pk = PivotKeyFor(kv.Key);
                    // A part with no mapped or present joint gets a zero pivot, meaning the baked
                    // origin at ground level in the middle of the footprint.
                    if (pk == null || !p.RawPivots.ContainsKey(pk))
                        pivot = Vector3.zero;
                    else
                        pivot = bake(RawPivot(p, pk));
                }

                // Vertices are not shared: each triangle corner becomes its own vertex, so every
                // segment fills one consecutive range of verts.
                var verts = new List<Vector3>(tris * 3);
                var nrms = new List<Vector3>(tris * 3);
                var uvs = new List<Vector2>(tris * 3);
                var subs = new List<int>();
                var subLens = new List<int>();
                var names = new List<string>();

                foreach (var s in region.Segments)
                {
                    if (s.V.Count == 0) continue;
                    int start = verts.Count;
                    for (int k = 0; k < s.V.Count; k++)
                    {
                        int vi = s.V[k];
                        var baked = bake(p.Pos[vi]);
                        verts.Add(baked - pivot);

                        int ni = s.N[k];
                        // A corner without a normal gets up, and one without UV gets (0,0); the
                        // arrays are uploaded only when the OBJ had any normals or UVs at all.
                        nrms.Add(hasNorm && ni >= 0 ? p.Nrm[ni] : Vector3.up);

                        int ui = s.U[k];
                        uvs.Add(hasUv && ui >= 0 ? p.Uv[ui] : Vector2.zero);
                    }
                    subs.Add(start);
                    subLens.Add(verts.Count - start);
                    names.Add(s.Mtl);
                }

                // Sums signed tetrahedron volumes a·(b×c)/6 measured from the pivot. The triangle
                // (1,0,0),(0,1,0),(0,0,1) adds +1/6. A negative total flips the part: normals are
                // negated here, and each triangle's second and third indices are swapped below.
                double signed = 0;
                for (int k = 0; k + 2 < verts.Count; k += 3)
                {
                    Vector3 a = verts[k], b = verts[k + 1], c = verts[k + 2];
                    signed += (a.x * (b.y * c.z - b.z * c.y)
                             - a.y * (b.x * c.z - b.z * c.x)
                             + a.z * (b.x * c.y - b.y * c.x)) / 6.0;
                }
                bool flip = signed < 0;
                if (flip)
                {
                    for (int k = 0; k < nrms.Count; k++) nrms[k] = -nrms[k];
                }

                var mesh = new Mesh();
                mesh.name = "ZAK_" + kv.Key;
                // Above 65000 vertices the mesh switches to 32-bit indices, because a 16-bit index
                // buffer can address at most 65536 vertices.
                if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.SetVertices(verts);
                if (hasNorm) mesh.SetNormals(nrms);
                if (hasUv) mesh.SetUVs(0, uvs);
                // Each segment becomes one submesh, in the same order as names, so mset below
                // lines up with the submesh indices.
                mesh.subMeshCount = subs.Count;
                for (int m = 0; m < subs.Count; m++)
                {
                    int len = subLens[m];
                    var idx = new int[len];
                    for (int j = 0; j < len; j++) idx[j] = subs[m] + j;
                    if (flip)
                    {
                        for (int j = 0; j + 2 < idx.Length; j += 3)
                        {
                            int swap = idx[j + 1]; idx[j + 1] = idx[j + 2]; idx[j + 2] = swap;
                        }
                    }
                    // Bounds are not computed per submesh, because RecalculateBounds runs once
                    // after all of them are set.
                    mesh.SetIndices(idx, MeshTopology.Triangles, m, false);
                }
                // This runs after the indices are set, so derived normals follow the possibly
                // flipped winding.
                if (!hasNorm) mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                var mset = new Material[names.Count];
                for (int m = 0; m < names.Count; m++)
                {
                    Material mat;
                    // Materials are cached by name across parts, so parts with the same material
                    // share one instance and RedMaterials holds it once.
                    if (!mats.TryGetValue(names[m], out mat))
                    {
                        mat = MakeMaterial(shader, names[m], p);
                        mats[names[m]] = mat;
                    }
                    mset[m] = mat;
                }

                // Parts and Pivots are keyed by OBJ object name. The loop below writes rigdef keys
                // into the same Pivots dictionary; for backpack the two keys coincide and get the
                // same value.
                build.Parts[kv.Key] = new ZakuPart { Name = kv.Key, Mesh = mesh, Materials = mset };
                build.Pivots[kv.Key] = pivot;
                CarLog.Log("[Zaku3] part " + kv.Key + " tris=" + tris + " sub=" + names.Count + " flip=" + flip
                           + " pivot=" + pivot.ToString("F3") + " size=" + mesh.bounds.size.ToString("F2"));
            }
            
            // Pivots ends up holding part names, every rigdef joint name and pelvis, all in baked
            // coordinates.
            foreach (var kv in p.RawPivots)
            {
                build.Pivots[kv.Key] = bake(RawPivot(p, kv.Key));
            }
            build.Pivots["pelvis"] = bake(rigHip);

            return build;
        }

        static Vector3 RawPivot(Parsed p, string key)
        {
            // A missing key throws KeyNotFoundException, and an array shorter than three throws
            // IndexOutOfRangeException.
            var xyz = p.RawPivots[key];
            return new Vector3(xyz[0], xyz[1], xyz[2]);
        }


        /// <summary>
        /// Keyed case-insensitively by full path, and never cleared; a failed load is cached as
        /// null, so the same missing file is neither retried nor warned about again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _texCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        static Texture2D LoadMapTexture(string mtlDir, string fileName)
        {
            // Names resolve against the MTL's folder; with a null folder, the name is used as it
            // stands.
            string full = Path.Combine(mtlDir ?? "", fileName);
            Texture2D cached;
            if (_texCache.TryGetValue(full, out cached)) return cached;
            try
            {
                if (File.Exists(full))
                {
                    // LoadImage replaces the 1x1 size and the format with those of the decoded
                    // image; a false result falls through to the cached null.
                    var tex = new Texture2D(1, 1, TextureFormat.RGBA32, true);
                    if (tex.LoadImage(File.ReadAllBytes(full)))
                    {
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.anisoLevel = 4;
                        _texCache[full] = tex;
                        return tex;
                    }
                }
                else CarLog.Warn("[Zaku3] map_Kd not found: " + full);
            }
            catch (Exception e) { CarLog.Error("[Zaku3] texture load failed '" + full + "': " + e.Message); }
            _texCache[full] = null;
            return null;
        }

        /// <summary>
        /// A loadable map_Kd texture wins: the material gets a white tint, low metallic and gloss,
        /// and red detection from the texture. Otherwise it uses the Kd colour, or light grey
        /// (0.75, 0.75, 0.78) when the MTL had none, and a red colour gets lower metallic and
        /// higher gloss. A texture that fails to load also falls back to the Kd path.
        /// </summary>
        static Material MakeMaterial(Shader shader, string name, Parsed p)
        {
            var m = new Material(shader);
            m.name = "ZAKm_" + name;
            string mapFile;
            if (p.Maps.TryGetValue(name, out mapFile))
            {
                var tex = LoadMapTexture(p.MtlDir, mapFile);
                if (tex != null)
                {
                    m.SetTexture("_MainTex", tex);
                    m.SetColor("_Color", Color.white);
                    m.SetFloat("_Metallic", 0.05f);
                    m.SetFloat("_Glossiness", 0.38f);
                    RegisterIfRed(m, tex);
                    return m;
                }
            }

            Color kd;
            if (!p.Kd.TryGetValue(name, out kd)) kd = new Color(0.75f, 0.75f, 0.78f);
            m.SetColor("_Color", kd);
            bool isRed = IsRedColor(kd);
            m.SetFloat("_Metallic", isRed ? 0.18f : 0.22f);
            m.SetFloat("_Glossiness", isRed ? 0.62f : 0.45f);
            RegisterIfRed(m, kd);
            return m;
        }
    }
}
