/*
 * Loads a rigged model in two phases. A background thread reads the MTL, the rig JSON and the OBJ
 * into one Parsed record and publishes it under a lock. The main thread then calls PumpBuild
 * repeatedly until that record appears, and turns it into one Unity Mesh per OBJ object, with
 * baked pivots and shared materials. StartLoad must run first. A failure in either phase sets the
 * failed flag, and after that PumpBuild stops trying. Build scales, recenters and grounds every
 * vertex, rebases each part around its joint pivot, and adds derived anchors for the knees,
 * pelvis, hatch and eyes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

namespace HorizonCar
{
    /// <summary>
    /// Loads the Gundam model: parses the OBJ, the MTL and the rigdef JSON on a background thread
    /// (file I/O + string parsing only, never touches Unity objects), then builds Unity Meshes and
    /// Materials on the main thread.
    ///
    /// Coordinate baking: the raw OBJ is scaled so the rigdef's "height" maps to the target height,
    /// centered on X/Z and lifted so its lowest point sits at local Y = 0.
    /// </summary>
    public static class GundamModelFactory
    {
        // ---------------- thread-written result ----------------
        private class Segment { public string Mtl; public List<int> V = new List<int>(), U = new List<int>(), N = new List<int>(); }
        /// <summary>
        /// An object owns one Segment per distinct material name. A Segment's V, U and N lists grow
        /// in lockstep, three entries per triangle, holding zero-based indices into Pos, Uv and
        /// Nrm, with -1 where a face corner gave no uv or normal reference.
        /// </summary>
        private class ObjRegion { public List<Segment> Segments = new List<Segment>(); }

        /// <summary>
        /// Only the background thread fills this record, and it does so before publishing it. Build
        /// afterwards only reads it, so the main thread never sees a half-filled instance.
        /// </summary>
        private class Parsed
        {
            public string MtlDir;
            /// <summary>
            /// Min and Max start as the zero vector and mean nothing until HasBounds is set by the
            /// first "v" line. They cover every vertex position, including ones that no face uses.
            /// </summary>
            public Vector3 Min, Max;          // raw OBJ bounds, 1:1 scale
            public bool HasBounds;
            public List<Vector3> Pos = new List<Vector3>();
            public List<Vector3> Nrm = new List<Vector3>();
            public List<Vector2> Uv = new List<Vector2>();
            public Dictionary<string, ObjRegion> Objects = new Dictionary<string, ObjRegion>(StringComparer.Ordinal);
            public Dictionary<string, Color> Kd = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Maps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // material → map_Kd file
            /// <summary>
            /// Holds rig joint name to [x, y, z] in raw OBJ units. It stays empty when the rigdef
            /// is missing or has no pivots, and then Build throws on the hip lookups.
            /// </summary>
            public Dictionary<string, float[]> RawPivots = new Dictionary<string, float[]>(StringComparer.Ordinal);
            /// <summary>
            /// Stays 1 unless the rigdef supplies a height above 1. That keeps the division in
            /// Build from using zero or a negative value.
            /// </summary>
            public float ModelHeight = 1f;    // rigdef "height" (floor→crown)
        }

        /// <summary>
        /// Written once by the loader thread and read by PumpBuild. The volatile flag and the lock
        /// both make the finished record visible across threads.
        /// </summary>
        private static volatile Parsed _parsed;
        private static volatile bool _failed;
        private static readonly object _lock = new object();
        /// <summary>
        /// Once this is non-null, PumpBuild returns immediately and IsReady reports true.
        /// </summary>
        private static GundamBuild _build;             // main-thread access only
        /// <summary>
        /// Only the space character separates tokens, so tab-separated OBJ or MTL fields are not
        /// split.
        /// </summary>
        private static readonly char[] Seps = new[] { ' ' };

        // ---------------- async phase (background thread, no Unity objects) ----------------

        public static void StartLoad(string objPath, string mtlPath, string rigPath)
        {
            // Everything inside runs off the main thread, so it only does file reads and string
            // parsing into plain lists and dictionaries.
            var th = new Thread(() =>
            {
                try
                {
                    var p = new Parsed();
                    p.MtlDir = Path.GetDirectoryName(mtlPath);
                    // A missing MTL or rigdef only logs a warning. A missing or malformed OBJ
                    // throws here and ends in the catch, which marks the load as failed.
                    ParseMtl(mtlPath, p);
                    ParseRig(rigPath, p);
                    ParseObj(objPath, p);
                    // The record is published only after all three parsers finish, so a reader
                    // never sees partial data.
                    lock (_lock) { _parsed = p; }
                    CarLog.Log("[Gundam] OBJ parse finished: objects=" + p.Objects.Count + " verts=" + p.Pos.Count);
                }
                catch (Exception ex)
                {
                    CarLog.Error("[Gundam] OBJ parse failed: " + ex);
                    // Without publishing a record, this flag is what lets PumpBuild stop polling
                    // forever.
                    _failed = true;
                }
            }) { IsBackground = true };
            // It is a background thread, so it does not keep the process alive if the application
            // quits mid-parse.
            th.Start();
        }

        // ---------------- main-thread phase ----------------

        public static bool IsReady { get { return _build != null; } }
        /// <summary>
        /// Becomes true on a parse failure or on a build failure. Both are permanent for the
        /// process, because nothing resets _failed.
        /// </summary>
        public static bool HasFailed { get { return _failed; } }

        /// <summary>Second phase: build Unity meshes. Call every frame until ready, cheap guard.</summary>
        public static bool PumpBuild()
        {
            // Already built, or already failed: report the current state without redoing any work.
            if (_build != null || _failed) return _build != null;
            Parsed p;
            lock (_lock) { p = _parsed; }
            // The loader thread has not published yet, so the caller should try again next frame.
            if (p == null) return false;
            try
            {
                // Build runs at most once. If it throws, _build stays null and _failed blocks any
                // retry.
                _build = Build(p);
                CarLog.Log("[Gundam] meshes built: parts=" + _build.Parts.Count + " scale=" + _build.Scale.ToString("F5"));
                CarLog.Log("[Gundam] red glow materials: " + RedMaterials.Count);
            }
            catch (Exception ex)
            {
                CarLog.Error("[Gundam] mesh build failed: " + ex);
                _failed = true;
            }
            return _build != null;
        }

        // materials that get the red emissive glow
        public static readonly List<Material> RedMaterials = new List<Material>();

        /// <summary>Red-dominant color test: the Gundam's red armor, but not its gray/blue.</summary>
        private static bool IsRedColor(Color c)
        {
            // Example: (0.8, 0.1, 0.1) passes every test, since 0.8 > 0.5, both minor channels are
            // < 0.22, and 0.8 > 0.22. A gray (0.6, 0.6, 0.6) fails the green bound.
            return c.r > 0.5f && c.g < 0.22f && c.b < 0.22f
                && c.r > c.g * 2.2f && c.r > c.b * 2.2f;
        }

        /// <summary>Fraction of decently-opaque pixels in a (sub-sampled) texture that are red.</summary>
        private static float TextureRedFraction(Texture2D tex)
        {
            try
            {
                int w = tex.width, h = tex.height;
                // Samples a grid of roughly 24 by 24. For example, a 1024x512 texture gives sx =
                // 42 and sy = 21, so 25 columns by 25 rows are read.
                int sx = Mathf.Max(1, w / 24), sy = Mathf.Max(1, h / 24);
                long red = 0, total = 0;
                // Reads the pixels once, then indexes the flat array row by row as y * width + x.
                // Any exception, such as an unreadable texture, makes the whole test return 0.
                Color32[] px = tex.GetPixels32();
                for (int y = 0; y < h; y += sy)
                for (int x = 0; x < w; x += sx)
                {
                    Color32 c = px[y * w + x];
                    // Nearly transparent samples are excluded from the total as well as from the
                    // red count, so cut-out areas do not dilute the fraction.
                    if (c.a < 20) continue;
                    total++;
                    // This is the byte-range form of IsRedColor, with looser thresholds and a
                    // ratio of 2 instead of 2.2.
                    if (c.r > 120 && c.g < 70 && c.b < 70 && c.r > c.g * 2 && c.r > c.b * 2) red++;
                }
                // With no opaque samples the fraction is 0, so fully transparent textures are
                // never registered.
                return total == 0 ? 0f : (float)red / total;
            }
            catch { return 0f; }
        }
        private static void RegisterIfRed(Material m, Color sample)
        {
            if (IsRedColor(sample))
            {
                // Emission is switched on but set to black, so the material looks unchanged. It is
                // listed in RedMaterials for other code to drive, and the Contains check keeps
                // each material listed once.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Color.black);
                if (!RedMaterials.Contains(m)) RedMaterials.Add(m);
            }
        }
        private static void RegisterIfRed(Material m, Texture2D tex)
        {
            // At least 22 percent of the sampled opaque pixels must be red. Otherwise the material
            // is left without emission.
            if (TextureRedFraction(tex) >= 0.22f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", Color.black);
                if (!RedMaterials.Contains(m)) RedMaterials.Add(m);
            }
        }

        /// <summary>
        /// Returns null until PumpBuild has succeeded.
        /// </summary>
        public static GundamBuild Get() { return _build; }

        // ---------------- parsers ----------------

        private static void ParseMtl(string path, Parsed p)
        {
            // Without an MTL, Kd and Maps stay empty and every material falls back to the default
            // gray in MakeMaterial.
            if (!File.Exists(path)) { CarLog.Warn("[Gundam] MTL not found: " + path); return; }
            string cur = null;
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                var t = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                // Kd and map_Kd lines apply to the most recent newmtl. Lines that appear before
                // any newmtl are dropped, and a repeated material name overwrites the earlier
                // values.
                if (t[0] == "newmtl" && t.Length > 1) cur = t[1];
                else if (t[0] == "Kd" && t.Length >= 4 && cur != null)
                {
                    float r, g, b;
                    // All three components must parse with the invariant culture, or the line is
                    // skipped. Values are clamped to 0..1 because MTL colors can exceed that
                    // range.
                    if (float.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r)
                     && float.TryParse(t[2], NumberStyles.Float, CultureInfo.InvariantCulture, out g)
                     && float.TryParse(t[3], NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                        p.Kd[cur] = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b));
                }
                else if (t[0] == "map_Kd" && t.Length > 1 && cur != null)
                {
                    // the last token is the texture file; options before it are skipped
                    p.Maps[cur] = t[t.Length - 1];
                }
            }
            // These counts show how many materials will get a color or a texture rather than the
            // default gray.
            CarLog.Log("[Gundam] MTL parsed: " + p.Kd.Count + " Kd, " + p.Maps.Count + " maps");
        }

        /// <summary>
        /// Newtonsoft fills these public fields from the JSON keys "height" and "pivots" by name.
        /// </summary>
        [Serializable] private class RigDef { public float height; public Dictionary<string, float[]> pivots; }

        private static void ParseRig(string path, Parsed p)
        {
            // A missing rigdef leaves RawPivots empty, so Build later fails on the hip and ankle
            // lookups.
            if (!File.Exists(path)) { CarLog.Warn("[Gundam] rigdef not found: " + path); return; }
            try
            {
                // A JSON error only warns. Height and pivots are adopted only when the pivots
                // object is present, so a file with a height but no pivots changes nothing.
                var def = JsonConvert.DeserializeObject<RigDef>(File.ReadAllText(path));
                if (def != null && def.pivots != null)
                {
                    p.RawPivots = def.pivots;
                    // Example: a height of 0.5 is replaced by 1, while 18.2 is kept as is.
                    p.ModelHeight = def.height > 1f ? def.height : 1f;
                    CarLog.Log("[Gundam] rigdef parsed: " + def.pivots.Count + " pivots, height=" + def.height);
                }
            }
            catch (Exception ex) { CarLog.Warn("[Gundam] rigdef parse failed: " + ex.Message); }
        }

        /// <summary>
        /// Single pass over the file. The "o" and "usemtl" lines set cur and seg, and each face
        /// line appends triangles to whichever segment is current.
        /// </summary>
        private static void ParseObj(string path, Parsed p)
        {
            // Faces seen before any "o" and "usemtl" pair have no segment and are discarded.
            ObjRegion cur = null;
            Segment seg = null;
            int lineCount = 0;
            foreach (var raw in File.ReadLines(path))
            {
                // Lines are not trimmed, so a directive must start in the first column to be
                // recognized.
                if (raw.Length == 0 || raw[0] == '#') continue;
                char c0 = raw[0];
                if (c0 == 'v')
                {
                    if (raw.Length > 1 && raw[1] == ' ')
                    {
                        var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length >= 4)
                        {
                            var v = new Vector3(ParseF(t[1]), ParseF(t[2]), ParseF(t[3]));
                            p.Pos.Add(v);
                            // The first vertex seeds both bounds, and every later vertex widens
                            // them per axis.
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
                        var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length >= 4) p.Nrm.Add(new Vector3(ParseF(t[1]), ParseF(t[2]), ParseF(t[3])));
                    }
                    else if (raw.Length > 2 && raw[1] == 't' && raw[2] == ' ')
                    {
                        var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        // Only u and v are kept. A third texture coordinate, if present, is
                        // ignored.
                        if (t.Length >= 3) p.Uv.Add(new Vector2(ParseF(t[1]), ParseF(t[2])));
                    }
                }
                else if (c0 == 'o' && raw.Length > 1 && raw[1] == ' ')
                {
                    // A nameless "o" line maps to the empty-string key. A repeated name reopens
                    // the same region, so its faces are appended rather than split into a new
                    // part.
                    var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    string nm = t.Length > 1 ? t[1] : "";
                    ObjRegion r;
                    if (!p.Objects.TryGetValue(nm, out r)) { r = new ObjRegion(); p.Objects[nm] = r; }
                    cur = r;
                    // Clearing seg means faces after an "o" line are dropped until the next usemtl
                    // picks a material.
                    seg = null;
                }
                else if (c0 == 'u' && raw.StartsWith("usemtl"))
                {
                    // A usemtl line before any "o" line has no object to attach to.
                    if (cur == null) continue; // no object yet: ignored
                    var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    // Within one object, each material name gets exactly one segment. Re-selecting
                    // a material resumes appending to that segment.
                    string mtl = t.Length > 1 ? t[1] : "default";
                    seg = null;
                    for (int i = 0; i < cur.Segments.Count; i++)
                        if (cur.Segments[i].Mtl == mtl) { seg = cur.Segments[i]; break; }
                    if (seg == null) { seg = new Segment { Mtl = mtl }; cur.Segments.Add(seg); }
                }
                else if (c0 == 'f' && raw.Length > 1 && raw[1] == ' ' && seg != null)
                {
                    var t = raw.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    int n = t.Length - 1;
                    // Faces with fewer than three corners are skipped. The counter is bumped here
                    // because continue bypasses the increment at the end of the loop.
                    if (n < 3) { lineCount++; continue; }
                    // fan-triangulate, resolving v/vt/vn refs into our own index spaces
                    int[] fv, fu, fn;
                    fv = new int[n]; fu = new int[n]; fn = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        string tok = t[i + 1];
                        // A corner token may be v, v/vt, v//vn or v/vt/vn. For "5//2", s1 = 1 and
                        // s2 = 2, which gives pt = "" (no uv) and pnn = "2".
                        int s1 = tok.IndexOf('/');
                        string pv = s1 >= 0 ? tok.Substring(0, s1) : tok;
                        string pt = null, pnn = null;
                        if (s1 >= 0)
                        {
                            int s2 = tok.IndexOf('/', s1 + 1);
                            if (s2 >= 0) { pt = tok.Substring(s1 + 1, s2 - s1 - 1); pnn = tok.Substring(s2 + 1); }
                            else pt = tok.Substring(s1 + 1);
                        }
                        int iv = int.Parse(pv);
                        // Positive OBJ indices are 1-based, so 1 becomes 0. Negative ones count
                        // back from the vertices read so far: -1 with 100 positions loaded becomes
                        // 99.
                        fv[i] = iv > 0 ? iv - 1 : p.Pos.Count + iv;
                        // -1 marks a missing normal or uv for this corner. Build substitutes
                        // defaults for it.
                        fn[i] = -1; fu[i] = -1;
                        if (pnn != null && pnn.Length > 0) { int inn = int.Parse(pnn); fn[i] = inn > 0 ? inn - 1 : p.Nrm.Count + inn; }
                        if (pt != null && pt.Length > 0) { int iu = int.Parse(pt); fu[i] = iu > 0 ? iu - 1 : p.Uv.Count + iu; }
                    }
                    // Fan triangulation around corner 0. A quad 0,1,2,3 becomes (0,1,2) and
                    // (0,2,3), and an n-gon yields n - 2 triangles. This is only correct for
                    // convex polygons.
                    for (int i = 1; i <= n - 2; i++)
                    {
                        int a = 0, bI = i, cI = i + 1;
                        seg.V.Add(fv[a]); seg.V.Add(fv[bI]); seg.V.Add(fv[cI]);
                        seg.U.Add(fu[a]); seg.U.Add(fu[bI]); seg.U.Add(fu[cI]);
                        seg.N.Add(fn[a]); seg.N.Add(fn[bI]); seg.N.Add(fn[cI]);
                    }
                }
                // Counts every non-blank, non-comment line, whether or not it was recognized.
                lineCount++;
            }
            CarLog.Log("[Gundam] OBJ scanned: " + lineCount + " lines, bounds=" + p.Min + " .. " + p.Max);
        }

        /// <summary>Invariant-culture parse (the '.' decimal separator of the OBJ).</summary>
        private static float ParseF(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }

        // ---------------- model-name → logical part mapping ----------------
        // null = no pivot for that part
        private static string PivotKeyFor(string part)
        {
            // Maps a part object name to the rig joint it rotates about, which is the joint at its
            // upper end. For example, fore_R pivots at elbow_R. Names not listed, including body,
            // get null.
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
                default: return null;
            }
        }

        // ---------------- build ----------------

        private static GundamBuild Build(Parsed p)
        {
            // Scale comes from the rig height, not the measured bounds. For example, a target
            // height of 2 and a rig height of 20 give a scale of 0.1.
            float scale = GundamProfile.TargetHeight / p.ModelHeight;
            // The model is centered on the midpoint of the raw X and Z bounds.
            float cx = (p.Min.x + p.Max.x) * 0.5f;
            float cz = (p.Min.z + p.Max.z) * 0.5f;
            // Chosen so that Min.y * scale + yOff = 0, which puts the lowest vertex of the whole
            // OBJ on local Y = 0.
            float yOff = -p.Min.y * scale;

            // The same transform is written out inline further down for vertices. All copies must
            // change together, or pivots and meshes will drift apart.
            Func<Vector3, Vector3> bake = (rawModel) => new Vector3(
                (rawModel.x - cx) * scale,
                rawModel.y * scale + yOff,
                (rawModel.z - cz) * scale);

            // The pelvis is the midpoint of the two hip joints, in raw coordinates. It is used as
            // the body pivot and as the pelvis and hatch anchor.
            Vector3 rawPelvis = (RawPivot(p, "hip_L") + RawPivot(p, "hip_R")) * 0.5f;

            // per-region baked AABB, used to redefine the knee pivots
            var regionMinB = new Dictionary<string, Vector3>(StringComparer.Ordinal);
            var regionMaxB = new Dictionary<string, Vector3>(StringComparer.Ordinal);
            foreach (var kv in p.Objects)
            {
                // Starts from inverted extremes, so the first baked vertex sets both min and max.
                Vector3 mn = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 mx = new Vector3(float.MinValue, float.MinValue, float.MinValue);
                foreach (var s in kv.Value.Segments)
                    for (int i = 0; i < s.V.Count; i++)
                    {
                        Vector3 v = p.Pos[s.V[i]];
                        Vector3 b = new Vector3((v.x - cx) * scale, v.y * scale + yOff, (v.z - cz) * scale);
                        mn = Vector3.Min(mn, b); mx = Vector3.Max(mx, b);
                    }
                // An object with no face vertices keeps its sentinel min and gets no AABB entry.
                if (mn.x == float.MaxValue) continue;
                regionMinB[kv.Key] = mn; regionMaxB[kv.Key] = mx;
            }
            // knee pivot: on the hip→ankle line, at the height of the thigh's bottom
            // (midpoint of hip and ankle when there is no thigh mesh)
            var kneePivotBaked = new Dictionary<string, Vector3>(StringComparer.Ordinal);
            // For each leg, the knee is placed where the hip-to-ankle line reaches the height of
            // the thigh mesh's lowest point.
            foreach (string side in new[] { "L", "R" })
            {
                Vector3 hip = bake(RawPivot(p, "hip_" + side));
                Vector3 ankle = bake(RawPivot(p, "ankle_" + side));
                Vector3 kp;
                if (regionMaxB.ContainsKey("thigh_" + side))
                {
                    float thighBottom = regionMinB["thigh_" + side].y;
                    float span = hip.y - ankle.y;
                    // Example: hip.y = 10, ankle.y = 2, thighBottom = 5.6 gives t = 4.4 / 8 =
                    // 0.55, so the knee sits 55 percent of the way down. Clamping keeps t between
                    // 0 and 1 if the thigh reaches past either joint, and a flat leg falls back to
                    // 0.5.
                    float t = span > 0.0001f ? Mathf.Clamp01((hip.y - thighBottom) / span) : 0.5f;
                    kp = Vector3.Lerp(hip, ankle, t);
                }
                else kp = (hip + ankle) * 0.5f;
                kneePivotBaked["knee_" + side] = kp;
                CarLog.Log("[Gundam] knee axle " + side + " fixed at " + kp.ToString("F3")
                    + " (thighBottom=" + (regionMaxB.ContainsKey("thigh_" + side) ? regionMinB["thigh_" + side].y.ToString("F2") : "?")
                    + " shinTop=" + (regionMaxB.ContainsKey("shin_" + side) ? regionMaxB["shin_" + side].y.ToString("F2") : "?") + ")");
            }

            // Parts and Pivots are filled below. Pivots ends up holding part pivots, rig joints,
            // derived anchors and two size vectors.
            var build = new GundamBuild { Scale = scale };

            // one shared Material per OBJ material name across all parts
            var matCache = new Dictionary<string, Material>(StringComparer.Ordinal);
            Shader stdShader = Shader.Find("Standard");

            // These flags are global to the OBJ. If some corners lack references anyway, they get
            // Vector3.up or a zero uv below.
            bool hasN = p.Nrm.Count > 0;
            bool hasU = p.Uv.Count > 0;

            foreach (var kv in p.Objects)
            {
                var reg = kv.Value;
                int triCount = 0;
                // Each segment holds three indices per triangle. An object with no triangles
                // produces no part and no part pivot.
                for (int i = 0; i < reg.Segments.Count; i++) triCount += reg.Segments[i].V.Count / 3;
                if (triCount == 0) continue;

                // pivot → baked local position (raw model coords × scale, re-centered)
                Vector3 pivotLocal;
                // The body rotates about the pelvis. The shins use the derived knee rather than
                // the rigdef knee joint.
                if (kv.Key == "body")
                    pivotLocal = bake(rawPelvis);
                else if ((kv.Key == "shin_L" || kv.Key == "shin_R") && kneePivotBaked.TryGetValue(PivotKeyFor(kv.Key), out pivotLocal))
                    pivotLocal = pivotLocal;
                else
                {
                    // Any other mapped part uses its rig joint. Unmapped parts, or parts whose
                    // joint is absent, pivot at the model origin.
                    string pk = PivotKeyFor(kv.Key);
                    pivotLocal = (pk != null && p.RawPivots.ContainsKey(pk))
                        ? bake(RawPivot(p, pk)) : Vector3.zero;
                }

                // expand the shared-vertex topology into a unique (per-corner: pos/normal/uv) vertex
                // stream, and subdivide into subMeshes per material
                var vpos = new List<Vector3>(triCount * 3);
                // Every triangle corner becomes its own vertex, so T triangles give 3T vertices
                // and no vertex is shared. This lets one position carry different normals or uvs
                // on different faces.
                var vnrm = new List<Vector3>(triCount * 3);
                var vuv = new List<Vector2>(triCount * 3);
                // These three lists run in parallel, one entry per material segment and therefore
                // per submesh.
                var subIdx = new List<int>();   // first-vertex of each subMesh
                var subCnt = new List<int>();   // vertex count of each subMesh
                var subMtl = new List<string>();
                foreach (var seg in reg.Segments)
                {
                    if (seg.V.Count == 0) continue;
                    int start = vpos.Count;
                    for (int i = 0; i < seg.V.Count; i++)
                    {
                        int iv = seg.V[i];
                        Vector3 mv = p.Pos[iv];
                        Vector3 baked = new Vector3((mv.x - cx) * scale, mv.y * scale + yOff, (mv.z - cz) * scale);
                        // Positions are stored relative to the pivot, so placing the part's
                        // transform at the pivot and rotating it turns the part about its joint.
                        vpos.Add(baked - pivotLocal);

                        int iN = seg.N[i];
                        vnrm.Add(hasN && iN >= 0 ? p.Nrm[iN] : Vector3.up);

                        int iU = seg.U[i];
                        vuv.Add(hasU && iU >= 0 ? p.Uv[iU] : Vector2.zero);
                    }
                    subIdx.Add(start);
                    subCnt.Add(vpos.Count - start);
                    subMtl.Add(seg.Mtl);
                }

                // mirrored-part winding fix, determined by the sign of the baked signed volume:
                // normals are negated and triangle winding is reversed
                double vol = 0;
                // Sums the signed tetrahedron volumes det(a, b, c) / 6 over all triangles. For a
                // closed mesh, that total does not depend on the chosen origin.
                for (int t = 0; t + 2 < vpos.Count; t += 3)
                {
                    Vector3 a = vpos[t], b2 = vpos[t + 1], c = vpos[t + 2];
                    vol += (a.x * (b2.y * c.z - b2.z * c.y)
                          - a.y * (b2.x * c.z - b2.z * c.x)
                          + a.z * (b2.x * c.y - b2.y * c.x)) / 6.0;
                }
                // A negative total means the triangles are oriented opposite to the way the code
                // treats as outward. The normals are negated here, and the index order is reversed
                // below.
                bool flip = vol < 0;
                if (flip)
                    for (int i = 0; i < vnrm.Count; i++) vnrm[i] = -vnrm[i];

                var mesh = new Mesh { name = "GND_" + kv.Key };
                // The 16-bit index format tops out at 65535 vertices, so larger streams switch to
                // 32-bit indices.
                if (vpos.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(vpos);
                // Normals are uploaded only if the OBJ had any. Otherwise RecalculateNormals fills
                // them after the indices are set, so the flip of vnrm has no effect in that case.
                if (hasN) mesh.SetNormals(vnrm);
                if (hasU) mesh.SetUVs(0, vuv);

                mesh.subMeshCount = subIdx.Count;
                for (int s = 0; s < subIdx.Count; s++)
                {
                    int first = subIdx[s];
                    int cnt = subCnt[s];
                    int[] idx = new int[cnt];
                    // Indices are simply sequential within each submesh's slice of the vertex
                    // stream.
                    for (int i = 0; i < cnt; i++) idx[i] = first + i;
                    if (flip)
                        for (int i = 0; i + 2 < cnt; i += 3)
                        {
                            // Swapping the second and third index reverses the winding: (0,1,2)
                            // becomes (0,2,1).
                            int tmp = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = tmp;
                        }
                    // Bounds are not computed per submesh because RecalculateBounds runs once
                    // afterwards.
                    mesh.SetIndices(idx, MeshTopology.Triangles, s, false);
                }
                if (!hasN) mesh.RecalculateNormals();
                // The bounds are computed from the pivot-relative positions.
                mesh.RecalculateBounds();

                // one shared Material per OBJ material name, reused across parts
                Material[] ms = new Material[subMtl.Count];
                // The array order matches the submesh indices. Materials come from matCache, so
                // parts using the same material name share one Material instance.
                for (int s = 0; s < subMtl.Count; s++)
                {
                    Material mm;
                    if (!matCache.TryGetValue(subMtl[s], out mm)) { mm = MakeMaterial(stdShader, subMtl[s], p); matCache[subMtl[s]] = mm; }
                    ms[s] = mm;
                }

                // Parts and Pivots are keyed by the OBJ object name. The rig loop below writes
                // joint names into the same Pivots dictionary, so a part named like a joint has
                // its pivot replaced there.
                build.Parts[kv.Key] = new GundamPart { Name = kv.Key, Mesh = mesh, Materials = ms };
                build.Pivots[kv.Key] = pivotLocal;
                CarLog.Log("[Gundam] part " + kv.Key + " tris=" + triCount + " sub=" + subMtl.Count
                    + " flip=" + flip + " pivot=" + pivotLocal.ToString("F3") + " size=" + mesh.bounds.size.ToString("F2"));
            }

            // every rigdef pivot, baked; the knees use the redefined pivots
            foreach (var pv in p.RawPivots)
            {
                // The knee joints take the derived knee positions. Every other rig joint is baked
                // directly.
                Vector3 kneeBaked;
                build.Pivots[pv.Key] = kneePivotBaked.TryGetValue(pv.Key, out kneeBaked)
                    ? kneeBaked : bake(RawPivot(p, pv.Key));
            }
            // pelvis anchor
            build.Pivots["pelvis"] = bake(rawPelvis);

            // ---- cockpit hatch halves ----
            // offset up and forward from the pelvis, scaled with the model
            Vector3 bodyLocal = bake(rawPelvis);
            // Example: with scale 0.1, the hatch base sits 0.18 above and 0.095 forward of the
            // baked pelvis.
            Vector3 hatchBase = bodyLocal + new Vector3(0f, 1.8f * scale,
                                                          0.95f * scale);
            // The size scales with the model, so hatch_L and hatch_R stay proportional to the rest
            // of the parts.
            Vector3 hatchSize = new Vector3(0.9f,
                                            1.1f,
                                            0.18f) * scale;
            // Each half is centered half a hatch width to either side of the base.
            build.Pivots["hatch_L"] = hatchBase + new Vector3(-hatchSize.x * 0.5f, 0f, 0f);
            build.Pivots["hatch_R"] = hatchBase + new Vector3( hatchSize.x * 0.5f, 0f, 0f);
            // This entry is a size vector, not a position, even though it is stored in Pivots.
            build.Pivots["hatch_size"] = hatchSize;

            // ---- red-eye anchors, offset from the neck pivot ----
            Vector3 headBone;
            // Eye anchors exist only when the rigdef has a neck joint. Without one, no eye entries
            // are written.
            if (build.Pivots.TryGetValue("neck", out headBone))
            {
                float ey = 0.9f * scale;
                float ez = 0.85f * scale;
                Vector3 eyeCenter = headBone + new Vector3(0f, ey, ez);
                build.Pivots["eye_L"] = eyeCenter + new Vector3(-0.28f * scale, 0f, 0f);
                build.Pivots["eye_R"] = eyeCenter + new Vector3( 0.28f * scale, 0f, 0f);
                // A uniform size vector for the eye markers, stored in Pivots just as hatch_size
                // is.
                build.Pivots["eye_size"] = new Vector3(0.06f * scale,
                                                        0.06f * scale,
                                                        0.06f * scale);
            }

            return build;
        }

        private static Vector3 RawPivot(Parsed p, string key)
        {
            // Throws when the key is missing or the array has fewer than three values. Inside
            // Build, that exception ends in PumpBuild's catch and marks the load as failed.
            float[] f = p.RawPivots[key];
            return new Vector3(f[0], f[1], f[2]);
        }

        /// <summary>
        /// Keyed by the full file path with a case-insensitive comparer. A load failure is cached
        /// as null, so each bad path is tried only once.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _texCache =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        private static Texture2D LoadMapTexture(string mtlDir, string fileName)
        {
            // A null MTL directory makes the file name resolve against the process working
            // directory.
            string full = Path.Combine(mtlDir ?? "", fileName);
            Texture2D cached;
            if (_texCache.TryGetValue(full, out cached)) return cached;
            try
            {
                if (File.Exists(full))
                {
                    // LoadImage replaces the 1x1 placeholder with the decoded image size. The
                    // texture is created with mipmaps enabled.
                    var tex = new Texture2D(1, 1, TextureFormat.RGBA32, true);
                    if (tex.LoadImage(File.ReadAllBytes(full)))
                    {
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.anisoLevel = 4;
                        _texCache[full] = tex;
                        return tex;
                    }
                }
                else CarLog.Warn("[Gundam] map_Kd not found: " + full);
            }
            catch (Exception ex) { CarLog.Error("[Gundam] texture load failed '" + full + "': " + ex.Message); }
            // Reached when the file is missing, the decode fails or an exception occurs. Callers
            // then fall back to the Kd color.
            _texCache[full] = null;
            return null;
        }

        private static Material MakeMaterial(Shader shader, string name, Parsed p)
        {
            // A loadable map_Kd texture takes precedence. Otherwise the Kd color is used, or a
            // default gray when the material has no Kd entry.
            var m = new Material(shader) { name = "GNDm_" + name };
            // UV textures from the MTL when available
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
                    // For textured materials, the red test looks at the texture pixels, because
                    // _Color is white.
                    RegisterIfRed(m, tex);
                    return m;
                }
            }
            Color col;
            // Material names used in the OBJ but never defined in the MTL end up here with gray.
            if (!p.Kd.TryGetValue(name, out col)) col = new Color(0.75f, 0.75f, 0.78f);
            m.SetColor("_Color", col);
            // red armor gets a glossier finish than the other materials
            bool red = IsRedColor(col);
            // Red colored materials get lower metallic and higher gloss values than other
            // untextured materials.
            m.SetFloat("_Metallic", red ? 0.18f : 0.22f);
            m.SetFloat("_Glossiness", red ? 0.62f : 0.45f);
            RegisterIfRed(m, col);
            return m;
        }
    }
}
