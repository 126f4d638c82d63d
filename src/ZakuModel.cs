/*
 * Loads a figure from an OBJ file with an MTL file and a JSON rig of joint pivots, splitting it
 * into one Unity mesh per OBJ object. StartLoad parses all three files on a background thread into
 * a Parsed record and publishes it under a lock. PumpBuild, called each frame on the main thread,
 * picks the record up and runs Build, which scales the model to a target height, stands it on y =
 * 0, centres it in X/Z and re-bases each part's vertices on its joint pivot. Materials are built
 * per MTL name, and those judged red are collected in RedMaterials with emission enabled but
 * black.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using UnityEngine;

namespace HorizonCar
{
    /// <summary>
    /// Zaku figure loader. Feet on the ground plane.
    /// OBJ parsing runs on a background thread; mesh building/materials run on the main thread.
    /// </summary>
    public sealed class ZakuPart
    {
        /// <summary>
        /// OBJ object name the mesh was built from; Materials align one-to-one with the mesh's
        /// submeshes.
        /// </summary>
        public string Name;
        public Mesh Mesh;
        public Material[] Materials;
    }

    public sealed class ZakuBuild
    {
        /// <summary>
        /// Keyed by OBJ object name; only objects with at least one triangle appear.
        /// </summary>
        public Dictionary<string, ZakuPart> Parts = new Dictionary<string, ZakuPart>(StringComparer.Ordinal);
        /// <summary>
        /// Holds each part's pivot, then every rig joint and "pelvis"; a joint named like a part
        /// overwrites that part's entry with the same baked point.
        /// </summary>
        public Dictionary<string, Vector3> Pivots = new Dictionary<string, Vector3>(StringComparer.Ordinal);
        /// <summary>
        /// Model-to-world factor used by Build, target height divided by rig height.
        /// </summary>
        public float Scale;
    }

    public static class ZakuModelFactory
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Written by the loader thread under _lock and read by PumpBuild under the same lock.
        /// </summary>
        private static volatile Parsed _parsed;
        /// <summary>
        /// Set by either thread when parsing or building throws; once set, PumpBuild stops trying.
        /// </summary>
        private static volatile bool _failed;
        /// <summary>
        /// Assigned only by PumpBuild on the main thread; non-null means the load is complete.
        /// </summary>
        private static ZakuBuild _build;
        /// <summary>
        /// Only spaces separate tokens, so tab-separated OBJ/MTL lines are not split.
        /// </summary>
        private static readonly char[] Seps = new[] { ' ' };

        /// <summary>Materials whose authored colour or texture is red.</summary>
        public static readonly List<Material> RedMaterials = new List<Material>();

        /// <summary>
        /// V, U and N are parallel lists, three entries per triangle, holding zero-based indices
        /// into Pos, Uv and Nrm; U and N hold -1 where the face gave no index.
        /// </summary>
        private sealed class Segment
        {
            public string Mtl;
            public readonly List<int> V = new List<int>();
            public readonly List<int> U = new List<int>();
            public readonly List<int> N = new List<int>();
        }

        /// <summary>
        /// One OBJ object; it keeps one segment per material name, which Build turns into one
        /// submesh each.
        /// </summary>
        private sealed class ObjRegion
        {
            public readonly List<Segment> Segments = new List<Segment>();
        }

        private sealed class Parsed
        {
            public readonly List<Vector3> Pos = new List<Vector3>();
            public readonly List<Vector3> Nrm = new List<Vector3>();
            public readonly List<Vector2> Uv = new List<Vector2>();
            public readonly Dictionary<string, ObjRegion> Objects =
                new Dictionary<string, ObjRegion>(StringComparer.Ordinal);
            /// <summary>
            /// Material names match without regard to case here, while object names match exactly.
            /// </summary>
            public readonly Dictionary<string, Color> Kd =
                new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Maps =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, float[]> RawPivots = new Dictionary<string, float[]>(StringComparer.Ordinal);
            public string MtlDir;
            /// <summary>
            /// Bounds over every parsed position; Build uses them to centre X/Z and put the lowest
            /// point on the ground.
            /// </summary>
            public Vector3 Min, Max;
            public bool HasBounds;
            /// <summary>
            /// Stays 1 unless the rig file gives a height above 1, so Build never divides by zero
            /// or a tiny value.
            /// </summary>
            public float ModelHeight = 1f;
        }

        private static bool IsRedColor(Color c)
        {
            // Zaku red is clearly red-dominant; use dominance rather than absolute thresholds
            // (Unity stores albedo in linear space, so a "dark red" still has r in the 0.6 range).
            return c.r > 0.5f && c.g < 0.22f && c.b < 0.22f && c.r > c.g * 2.2f && c.r > c.b * 2.2f;
        }

        /// <summary>Fraction of red-dominant pixels in a diffuse texture, sampled coarsely.</summary>
        private static float TextureRedFraction(Texture2D tex)
        {
            try
            {
                // Steps through roughly a 24 × 24 grid: for a 1024-wide texture sx is 42, so x
                // visits 0, 42 … 1008, 25 columns.
                int w = tex.width, h = tex.height;
                int sx = Mathf.Max(1, w / 24), sy = Mathf.Max(1, h / 24);
                long red = 0, total = 0;
                // Throws on a texture that isn't CPU-readable; the catch below then reports no red
                // at all.
                var px = tex.GetPixels32();
                for (int y = 0; y < h; y += sy)
                {
                    for (int x = 0; x < w; x += sx)
                    {
                        var c = px[y * w + x];
                        // Nearly transparent pixels don't count toward either total, so a fully
                        // transparent texture yields 0.
                        if (c.a < 20) continue;
                        total++;
                        if (c.r > 120 && c.g < 70 && c.b < 70 && c.r > c.g * 2 && c.r > c.b * 2) red++;
                    }
                }
                return total == 0 ? 0f : (float)red / total;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Emission is switched on but black, so the material looks unchanged until something sets
        /// _EmissionColor on a listed material.
        /// </summary>
        private static void RegisterIfRed(Material m, Color sample)
        {
            if (IsRedColor(sample))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Color.black);
                if (!RedMaterials.Contains(m)) RedMaterials.Add(m);
            }
        }

        private static void RegisterIfRed(Material m, Texture2D tex)
        {
            // A texture counts as red when at least 22% of its sampled opaque pixels are red,
            // using byte thresholds similar to IsRedColor.
            if (TextureRedFraction(tex) >= 0.22f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Color.black);
                if (!RedMaterials.Contains(m)) RedMaterials.Add(m);
            }
        }

        public static bool IsReady
        {
            get { return _build != null; }
        }

        public static bool HasFailed
        {
            get { return _failed; }
        }

        public static ZakuBuild Get()
        {
            return _build;
        }

        /// <summary>
        /// Runs on a background thread in the order MTL, rig, OBJ; the MTL folder is kept so
        /// textures can later be loaded next to it.
        /// </summary>
        public static void StartLoad(string objPath, string mtlPath, string rigPath)
        {
            var thread = new Thread(() =>
            {
                try
                {
                    var p = new Parsed { MtlDir = Path.GetDirectoryName(mtlPath) };
                    ParseMtl(mtlPath, p);
                    ParseRig(rigPath, p);
                    ParseObj(objPath, p);
                    // The lock publishes the finished record only after all three parsers have
                    // filled it, so PumpBuild never sees a half-filled one.
                    lock (_lock) { _parsed = p; }
                    CarLog.Log("[Zaku] OBJ parse finished: objects=" + p.Objects.Count + " verts=" + p.Pos.Count);
                }
                catch (Exception e)
                {
                    CarLog.Error("[Zaku] OBJ parse failed: " + e);
                    _failed = true;
                }
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>Main thread: turns the parsed data into Unity meshes and materials. Call every frame
        /// until IsReady (or HasFailed).</summary>
        public static bool PumpBuild()
        {
            // After success or failure this returns at once, so calling it every frame costs
            // nothing once loading has ended.
            if (_build != null || _failed) return _build != null;
            Parsed p = null;
            lock (_lock) { p = _parsed; }
            // The background parse hasn't finished yet.
            if (p == null) return false;
            try
            {
                // Build must run here, on the main thread, because it creates meshes, materials
                // and textures.
                _build = Build(p);
                CarLog.Log("[Zaku] meshes built: parts=" + _build.Parts.Count + " scale=" + _build.Scale.ToString("F5"));
                CarLog.Log("[Zaku] red glow materials: " + RedMaterials.Count);
            }
            catch (Exception e)
            {
                CarLog.Error("[Zaku] mesh build failed: " + e);
                _failed = true;
            }
            return _build != null;
        }

        private static void ParseMtl(string path, Parsed p)
        {
            if (!File.Exists(path))
            {
                CarLog.Warn("[Zaku] MTL not found: " + path);
                return;
            }
            string current = null;
            // Kd and map_Kd lines only apply after a newmtl line; earlier ones are ignored.
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var parts = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                switch (parts[0])
                {
                    case "newmtl":
                        if (parts.Length > 1) current = parts[1];
                        break;
                    case "Kd":
                        // All three components must parse; each is clamped to 0–1 before storing.
                        if (parts.Length >= 4 && current != null &&
                            float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float r) &&
                            float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float g) &&
                            float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
                            p.Kd[current] = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b));
                        break;
                    case "map_Kd":
                        if (parts.Length > 1 && current != null)
                            p.Maps[current] = parts[parts.Length - 1];
                        break;
                }
            }
            CarLog.Log("[Zaku] MTL parsed: " + p.Kd.Count + " Kd, " + p.Maps.Count + " maps");
        }

        [Serializable]
        private class RigDef
        {
            public float height;
            public Dictionary<string, float[]> pivots;
        }

        private static void ParseRig(string path, Parsed p)
        {
            if (!File.Exists(path))
            {
                CarLog.Warn("[Zaku] rigdef not found: " + path);
                return;
            }
            try
            {
                // Newtonsoft fills the public fields from the JSON keys "height" and "pivots",
                // each pivot an x, y, z array.
                var rig = Newtonsoft.Json.JsonConvert.DeserializeObject<RigDef>(File.ReadAllText(path));
                if (rig != null && rig.pivots != null)
                {
                    p.RawPivots = rig.pivots;
                    // The height is applied only when pivots are present; 1 or less keeps the
                    // default of 1.
                    p.ModelHeight = rig.height > 1f ? rig.height : 1f;
                    CarLog.Log("[Zaku] rigdef parsed: " + rig.pivots.Count + " pivots, height=" + rig.height);
                }
            }
            catch (Exception e)
            {
                CarLog.Warn("[Zaku] rigdef parse failed: " + e.Message);
            }
        }

        private static void ParseObj(string path, Parsed p)
        {
            var lines = File.ReadLines(path);
            ObjRegion region = null;
            Segment seg = null;
            int lineCount = 0;
            foreach (var raw in lines)
            {
                // Lines are not trimmed, so a directive must start in the first column.
                if (raw.Length == 0 || raw[0] == '#') continue;
                char c0 = raw[0];
                if (c0 == 'v' && raw.Length > 1)
                {
                    if (raw[1] == ' ')
                    {
                        var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length >= 4)
                        {
                            var v = new Vector3(ParseF(t[1]), ParseF(t[2]), ParseF(t[3]));
                            p.Pos.Add(v);
                            // The first vertex seeds both corners of the bounds; later ones widen
                            // them axis by axis.
                            if (!p.HasBounds) { p.Min = p.Max = v; p.HasBounds = true; }
                            else
                            {
                                if (v.x < p.Min.x) p.Min.x = v.x; if (v.x > p.Max.x) p.Max.x = v.x;
                                if (v.y < p.Min.y) p.Min.y = v.y; if (v.y > p.Max.y) p.Max.y = v.y;
                                if (v.z < p.Min.z) p.Min.z = v.z; if (v.z > p.Max.z) p.Max.z = v.z;
                            }
                        }
                    }
                    else if (raw[1] == 'n' && raw.Length > 2 && raw[2] == ' ')
                    {
                        var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length >= 4) p.Nrm.Add(new Vector3(ParseF(t[1]), ParseF(t[2]), ParseF(t[3])));
                    }
                    else if (raw[1] == 't' && raw.Length > 2 && raw[2] == ' ')
                    {
                        var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length >= 3) p.Uv.Add(new Vector2(ParseF(t[1]), ParseF(t[2])));
                    }
                }
                else if (c0 == 'o' && raw.Length > 1 && raw[1] == ' ')
                {
                    var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    string name = t.Length > 1 ? t[1] : "";
                    // A repeated object name reuses its region, so faces from both places merge
                    // into one part.
                    if (!p.Objects.TryGetValue(name, out region)) { region = new ObjRegion(); p.Objects[name] = region; }
                    // Faces after a new object line are dropped until a usemtl line picks a
                    // segment.
                    seg = null;
                }
                else if (c0 == 'u' && raw.StartsWith("usemtl"))
                {
                    // usemtl before any object line is ignored.
                    if (region == null) continue;
                    var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    string mtl = t.Length > 1 ? t[1] : "default";
                    seg = null;
                    // Reuses the region's segment for an already seen material, keeping one
                    // segment per material name per object.
                    for (int i = 0; i < region.Segments.Count; i++)
                    {
                        if (region.Segments[i].Mtl == mtl) { seg = region.Segments[i]; break; }
                    }
                    if (seg == null) { seg = new Segment { Mtl = mtl }; region.Segments.Add(seg); }
                }
                else if (c0 == 'f' && raw.Length > 1 && raw[1] == ' ' && seg != null)
                {
                    // Fan triangulation; the mesh winding is normalised later.
                    var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    int count = t.Length - 1;
                    if (count >= 3)
                    {
                        int[] vi = new int[count];
                        int[] ni = new int[count];
                        int[] ui = new int[count];
                        for (int i = 0; i < count; i++)
                        {
                            var tok = t[i + 1];
                            int s1 = tok.IndexOf('/');
                            // Accepts v, v/vt, v/vt/vn and v//vn; in the last form the empty
                            // texture token leaves the UV index at -1.
                            string vTok = s1 >= 0 ? tok.Substring(0, s1) : tok;
                            string uvTok = null, nTok = null;
                            if (s1 >= 0)
                            {
                                int s2 = tok.IndexOf('/', s1 + 1);
                                if (s2 >= 0)
                                {
                                    uvTok = tok.Substring(s1 + 1, s2 - s1 - 1);
                                    nTok = tok.Substring(s2 + 1);
                                }
                                else uvTok = tok.Substring(s1 + 1);
                            }
                            int idx = int.Parse(vTok);
                            // OBJ indices are 1-based; negative ones count back from the elements
                            // read so far, so -1 with 10 positions gives index 9.
                            vi[i] = idx > 0 ? idx - 1 : p.Pos.Count + idx;
                            ni[i] = ui[i] = -1;
                            if (nTok != null && nTok.Length > 0)
                            {
                                int n = int.Parse(nTok);
                                ni[i] = n > 0 ? n - 1 : p.Nrm.Count + n;
                            }
                            if (uvTok != null && uvTok.Length > 0)
                            {
                                int u = int.Parse(uvTok);
                                ui[i] = u > 0 ? u - 1 : p.Uv.Count + u;
                            }
                        }
                        // A polygon of count corners becomes count − 2 triangles sharing the first
                        // corner: quad a b c d gives a b c and a c d.
                        for (int i = 1; i <= count - 2; i++)
                        {
                            seg.V.Add(vi[0]); seg.V.Add(vi[i]); seg.V.Add(vi[i + 1]);
                            seg.U.Add(ui[0]); seg.U.Add(ui[i]); seg.U.Add(ui[i + 1]);
                            seg.N.Add(ni[0]); seg.N.Add(ni[i]); seg.N.Add(ni[i + 1]);
                        }
                    }
                }
                // Counts every non-empty, non-comment line, recognised or not.
                lineCount++;
            }
            CarLog.Log("[Zaku] OBJ scanned: " + lineCount + " lines, bounds=" + p.Min + " .. " + p.Max);
        }

        private static float ParseF(string s)
        {
            // Invariant culture so "1.5" parses the same on every system locale.
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a part name to the rig joint it rotates about; unknown names return null and Build
        /// then uses the origin as that part's pivot.
        /// </summary>
        private static string PivotKeyFor(string part)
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

        private static ZakuBuild Build(Parsed p)
        {
            // Feet on the ground plane, X/Z centred on the model bounds.
            float scale = ZakuProfile.TargetHeight / p.ModelHeight;
            float cx = (p.Min.x + p.Max.x) * 0.5f;
            float cz = (p.Min.z + p.Max.z) * 0.5f;
            // Lifts the lowest point to y = 0: with Min.y −10 and scale 0.02, yOff is 0.2 and that
            // point bakes to −0.2 + 0.2 = 0.
            float yOff = -p.Min.y * scale;

            Vector3 Bake(Vector3 rawModel)
            {
                return new Vector3(
                    (rawModel.x - cx) * scale,
                    rawModel.y * scale + yOff,
                    (rawModel.z - cz) * scale);
            }

            // Anchor the body mesh to the hip midpoint.
            Vector3 pelvisRaw = (RawPivot(p, "hip_L") + RawPivot(p, "hip_R")) * 0.5f;
            Vector3 pelvisBaked = Bake(pelvisRaw);

            var build = new ZakuBuild { Scale = scale };
            var matCache = new Dictionary<string, Material>(StringComparer.Ordinal);
            var shader = UnityEngine.Shader.Find("Standard");

            bool hasNormals = p.Nrm.Count > 0;
            bool hasUvs = p.Uv.Count > 0;

            foreach (var kv in p.Objects)
            {
                var region = kv.Value;
                int total = 0;
                for (int i = 0; i < region.Segments.Count; i++)
                    total += region.Segments[i].V.Count / 3;
                // Objects with no triangles produce no part and no pivot entry.
                if (total == 0) continue;

                Vector3 pivot;
                if (kv.Key == "body")
                    pivot = pelvisBaked;
                else
                {
                    string key = PivotKeyFor(kv.Key);
                    if (key == null || !p.RawPivots.ContainsKey(key)) pivot = Vector3.zero;
                    else pivot = Bake(RawPivot(p, key));
                }

                var verts = new List<Vector3>(total * 3);
                var normals = new List<Vector3>(total * 3);
                var uvs = new List<Vector2>(total * 3);
                var starts = new List<int>();
                var counts = new List<int>();
                var matNames = new List<string>();

                foreach (var s in region.Segments)
                {
                    int n = s.V.Count;
                    if (n == 0) continue;
                    int begin = verts.Count;
                    for (int i = 0; i < n; i++)
                    {
                        int vIdx = s.V[i];
                        var rp = p.Pos[vIdx];
                        // Same transform as Bake, inlined; subtracting the pivot makes the mesh
                        // origin the joint, so placing the part's transform at its pivot rotates
                        // it about that joint.
                        var baked = new Vector3(
                            (rp.x - cx) * scale,
                            rp.y * scale + yOff,
                            (rp.z - cz) * scale);
                        verts.Add(baked - pivot);
                        int nIdx = s.N[i];
                        // Each triangle corner becomes its own vertex, so missing normal or UV
                        // indices default per corner to up or zero.
                        normals.Add(hasNormals && nIdx >= 0 ? p.Nrm[nIdx] : Vector3.up);
                        int uIdx = s.U[i];
                        uvs.Add(hasUvs && uIdx >= 0 ? p.Uv[uIdx] : Vector2.zero);
                    }
                    // Every segment is a contiguous run of vertices, so its submesh indices are
                    // just begin, begin + 1, and so on.
                    starts.Add(begin);
                    counts.Add(verts.Count - begin);
                    matNames.Add(s.Mtl);
                }

                // Sum the signed volume of all triangles and flip the whole part if it is negative.
                double sum = 0;
                for (int t = 0; t + 2 < verts.Count; t += 3)
                {
                    var a = verts[t]; var b = verts[t + 1]; var q = verts[t + 2];
                    // a · (b × q) / 6 is the signed volume of the tetrahedron from the pivot to
                    // the triangle; for a closed mesh the total is independent of the origin and
                    // negative when triangles wind inward.
                    sum += (a.x * (b.y * q.z - b.z * q.y) - a.y * (b.x * q.z - b.z * q.x) + a.z * (b.x * q.y - b.y * q.x)) / 6d;
                }
                bool flip = sum < 0;
                if (flip)
                    for (int i = 0; i < normals.Count; i++) normals[i] = -normals[i];

                var mesh = new Mesh { name = "ZAK_" + kv.Key };
                // More than 65,535 vertices can't be addressed with 16-bit indices, so the mesh
                // switches to 32-bit ones.
                if (verts.Count > 65000)
                    mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(verts);
                if (hasNormals) mesh.SetNormals(normals);
                if (hasUvs) mesh.SetUVs(0, uvs);
                mesh.subMeshCount = starts.Count;
                for (int si = 0; si < starts.Count; si++)
                {
                    int s0 = starts[si];
                    int sc = counts[si];
                    var idx = new int[sc];
                    for (int i = 0; i < sc; i++) idx[i] = s0 + i;
                    if (flip)
                    {
                        for (int i = 0; i + 2 < idx.Length; i += 3)
                        {
                            // Swapping the second and third index reverses each triangle's
                            // winding, matching the normals negated above.
                            int t = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = t;
                        }
                    }
                    // Bounds aren't computed per submesh here; RecalculateBounds runs once after
                    // all of them.
                    mesh.SetIndices(idx, MeshTopology.Triangles, si, false);
                }
                if (!hasNormals) mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                var mats = new Material[matNames.Count];
                for (int i = 0; i < matNames.Count; i++)
                {
                    Material m;
                    // Materials are shared by name across parts within this build only; textures
                    // are cached across builds.
                    if (!matCache.TryGetValue(matNames[i], out m))
                    {
                        m = MakeMaterial(shader, matNames[i], p);
                        matCache[matNames[i]] = m;
                    }
                    mats[i] = m;
                }

                build.Parts[kv.Key] = new ZakuPart { Name = kv.Key, Mesh = mesh, Materials = mats };
                build.Pivots[kv.Key] = pivot;
                CarLog.Log("[Zaku] part " + kv.Key + " tris=" + total + " sub=" + matNames.Count +
                    " flip=" + flip + " pivot=" + pivot.ToString("F3") + " size=" + mesh.bounds.size.ToString("F2"));
            }

            // Animation pivots for every rig joint.
            foreach (var kv in p.RawPivots)
                build.Pivots[kv.Key] = Bake(RawPivot(p, kv.Key));
            build.Pivots["pelvis"] = Bake(pelvisRaw);

            return build;
        }

        private static Vector3 RawPivot(Parsed p, string key)
        {
            float[] xyz = p.RawPivots[key];
            return new Vector3(xyz[0], xyz[1], xyz[2]);
        }

        /// <summary>
        /// Keyed by full path and holds null for files that failed, so each missing or broken
        /// texture is tried and logged once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _texCache =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        private static Texture2D LoadMapTexture(string mtlDir, string fileName)
        {
            // A null MTL folder leaves the file name relative to the process working directory.
            string path = Path.Combine(mtlDir ?? "", fileName);
            Texture2D tex;
            if (_texCache.TryGetValue(path, out tex)) return tex;
            try
            {
                if (File.Exists(path))
                {
                    // The 1 × 1 placeholder with mipmaps is resized by LoadImage to the decoded
                    // image.
                    tex = new Texture2D(1, 1, TextureFormat.RGBA32, true);
                    if (tex.LoadImage(File.ReadAllBytes(path)))
                    {
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.anisoLevel = 4;
                        _texCache[path] = tex;
                        return tex;
                    }
                }
                else CarLog.Warn("[Zaku] map_Kd not found: " + path);
            }
            catch (Exception e)
            {
                CarLog.Error("[Zaku] texture load failed '" + path + "': " + e.Message);
            }
            _texCache[path] = null;
            return null;
        }

        private static Material MakeMaterial(Shader shader, string name, Parsed p)
        {
            var m = new Material(shader) { name = "ZAKm_" + name };
            string mapFile;
            // A texture that loads wins; its colour is left white so the image shows unchanged,
            // and redness comes from its pixels.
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
            // Without a Kd entry the material falls back to a light grey, which never counts as
            // red.
            if (!p.Kd.TryGetValue(name, out kd)) kd = new Color(0.75f, 0.75f, 0.78f);
            m.SetColor("_Color", kd);
            bool red = IsRedColor(kd);
            // Red materials get a lower metallic value and higher gloss than other solid colours.
            m.SetFloat("_Metallic", red ? 0.18f : 0.22f);
            m.SetFloat("_Glossiness", red ? 0.62f : 0.45f);
            RegisterIfRed(m, kd);
            return m;
        }
    }
}
