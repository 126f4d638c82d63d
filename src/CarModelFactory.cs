/*
 * Loads a car model from OBJ and MTL files in two phases. A background thread streams the text
 * into material-keyed triangle buffers and separate wheel and tyre parts. A main-thread pump then
 * turns that parsed data into a Unity mesh with one submesh per material, its materials, and one
 * mesh per wheel. Per-profile state sits in a static Entry dictionary keyed by profile key.
 * StartLoad must run first; PumpBuild and PumpAll do nothing until the worker has published its
 * result under ParseLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace HorizonCar
{
    public static class CarModelFactory   // detailed 3D geometry builder
    {
        /// <summary>
        /// Each query looks up the entry by profile key and returns false for a key that StartLoad
        /// never registered.
        /// </summary>
        public static bool IsReady(CarProfile p) { Entry e; return _entries.TryGetValue(p.Key, out e) && e.Ready; }
        public static bool HasFailed(CarProfile p) { Entry e; return _entries.TryGetValue(p.Key, out e) && e.Failed; }
        /// <summary>
        /// Progress reaches 1 when parsing ends, before the mesh exists; an unknown key reports 0.
        /// </summary>
        public static float ProgressOf(CarProfile p) { Entry e; return _entries.TryGetValue(p.Key, out e) ? e.Progress : 0f; }
        /// <summary>
        /// Build is assigned only by PumpBuild after a successful build, so this is null while
        /// parsing, before pumping, or after a failure.
        /// </summary>
        public static CarBuild Get(CarProfile p) { Entry e; return _entries.TryGetValue(p.Key, out e) ? e.Build : null; }

        // Kick off background load (OBJ + MTL parse); the mesh is built later on the main thread.
        public static void StartLoad(CarProfile profile, string objPath, string mtlPath)
        {
            Entry e;
            // A second call with the same key returns here even if the first attempt failed, so a
            // failed entry stays failed.
            if (_entries.TryGetValue(profile.Key, out e)) return;            // already started
            e = new Entry { Profile = profile };
            // The entry is registered before the thread starts, so queries see progress 0 and
            // PumpBuild returns false until the parse is published.
            _entries[profile.Key] = e;

            // The worker captures e and writes Progress through the callback handed to ParseObj.
            var th = new System.Threading.Thread(() =>
            {
                try
                {
                    var p = new Parsed { MtlDir = Path.GetDirectoryName(mtlPath) };
                    // A missing MTL only logs a warning and leaves Kd and Maps empty, so materials
                    // fall back to name rules and the default grey.
                    ParseMtl(mtlPath, p.Kd, p.Maps);
                    ParseObj(objPath, profile, p, pr => e.Progress = pr);
                    // Parsed is published only after both files are fully read, so PumpBuild never
                    // sees a half-filled object.
                    lock (e.ParseLock) e.Parsed = p;
                    e.Progress = 1f;
                    CarLog.Log("[" + profile.Key + "] OBJ parse finished: groups=" + p.Groups.Count + " verts=" + p.Pos.Count);
                }
                catch (Exception ex)
                {
                    CarLog.Error("[" + profile.Key + "] OBJ parse failed: " + ex);
                    // Parsed stays null on failure; PumpBuild sees Failed and returns false
                    // without building.
                    e.Failed = true;
                }
            });
            // A background thread does not keep the process alive if the application quits
            // mid-parse.
            th.IsBackground = true;
            th.Start();
        }

        // Must be called on the Unity main thread. True once Ready.
        public static bool PumpBuild(CarProfile profile)
        {
            Entry e;
            if (!_entries.TryGetValue(profile.Key, out e)) return false;
            // Once an entry has settled, its outcome is returned without rebuilding or retrying.
            if (e.Ready || e.Failed) return e.Ready;
            Parsed p;
            lock (e.ParseLock) p = e.Parsed;
            // Still parsing; the caller should pump again on a later frame.
            if (p == null) return false;
            try
            {
                // Build creates Mesh and Material objects, which is why this has to run on the
                // calling main thread.
                e.Build = Build(profile, p);
                e.Ready = true;
                CarLog.Log("[" + profile.Key + "] mesh built, submeshes=" + e.Build.Materials.Length);
            }
            catch (Exception ex)
            {
                CarLog.Error("[" + profile.Key + "] mesh build failed: " + ex);
                // A failed build is not retried; later calls return false through the settled
                // check above.
                e.Failed = true;
            }
            return e.Ready;
        }

        /// <summary>
        /// Builds every entry whose parse has finished. Entries still parsing just return false,
        /// and PumpBuild never adds or removes dictionary entries while this loop enumerates it.
        /// </summary>
        public static void PumpAll()
        {
            foreach (var kv in _entries)
            {
                var e = kv.Value;
                if (!e.Ready && !e.Failed) PumpBuild(e.Profile);
            }
        }

        // ---------------------------------------------------------------- MTL (+ textures)
        static void ParseMtl(string path, Dictionary<string, Color> kd, Dictionary<string, string> maps)
        {
            if (!File.Exists(path)) { CarLog.Warn("MTL not found: " + path); return; }
            // The material named by the most recent newmtl; Kd and map_Kd lines before any newmtl
            // are ignored.
            string cur = null;
            foreach (var raw in File.ReadLines(path))
            {
                string ln = raw.Trim();
                if (ln.Length == 0 || ln[0] == '#') continue;
                // Splitting is on spaces only, so tab-separated values remain inside a single
                // token.
                string[] t = ln.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                if (t.Length == 0) continue;
                if (t[0] == "newmtl" && t.Length > 1) { cur = t[1]; }
                else if (t[0] == "Kd" && t.Length >= 4 && cur != null)
                {
                    float r, g, b;
                    // Invariant culture makes "0.5" parse the same in every locale. If any channel
                    // fails, the material gets no Kd entry. Values are clamped, so "Kd 1.2 -0.1
                    // 0.5" stores (1, 0, 0.5).
                    if (float.TryParse(t[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out r) &&
                        float.TryParse(t[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out g) &&
                        float.TryParse(t[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out b))
                        kd[cur] = new Color(Mathf.Clamp01(r), Mathf.Clamp01(g), Mathf.Clamp01(b));
                }
                else if (t[0] == "map_Kd" && t.Length > 1 && cur != null)
                {
                    // Taking the last token skips any options before the filename, e.g. "map_Kd -s
                    // 1 1 1 paint.png" stores "paint.png".
                    maps[cur] = t[t.Length - 1];                  // filename (last token)
                }
            }
            CarLog.Log("MTL parsed (" + Path.GetFileName(path) + "): " + kd.Count + " Kd colors, " + maps.Count + " maps");
        }

        // ---------------------------------------------------------------- OBJ parse -> fan-out buffers
        class Group
        {
            /// <summary>
            /// Group name is the usemtl material name; each body material collects into exactly one
            /// group.
            /// </summary>
            public string Name;
            public List<Vector3> V = new List<Vector3>();
            public List<Vector3> N = new List<Vector3>();
            public List<Vector2> U = new List<Vector2>();
            /// <summary>
            /// AddCorner appends a fresh vertex for every corner, so T holds 0, 1, 2, … in order
            /// and its length is a multiple of 3.
            /// </summary>
            public List<int> T = new List<int>();        // flat fan-out triangle verts (0..n%3==0)
        }
        /// <summary>
        /// A wheel or tyre object collects its own faces and never contributes to the body groups.
        /// </summary>
        class WheelPart : Group
        {
            public string Mtl;
            public string Suffix;                       // digits following the wheel/tyre prefix in the object name
            /// <summary>
            /// True whenever the tyre prefix occurs in the name, even if the wheel prefix occurs as
            /// well.
            /// </summary>
            public bool IsTyre;
        }
        class Parsed
        {
            /// <summary>
            /// Shared pools of every v, vn and vt line; face indices resolve against these in file
            /// order.
            /// </summary>
            public List<Vector3> Pos = new List<Vector3>();
            public List<Vector3> Nrm = new List<Vector3>();
            public List<Vector2> Uv = new List<Vector2>();
            public List<Group> Groups = new List<Group>();
            /// <summary>
            /// ByName and Groups hold the same Group objects; the list keeps first-appearance
            /// order, which becomes submesh order.
            /// </summary>
            public Dictionary<string, Group> ByName = new Dictionary<string, Group>();
            public List<WheelPart> WheelParts = new List<WheelPart>();
            /// <summary>
            /// Bounds cover every "v" line, including wheel parts and unused vertices, in unscaled
            /// file units.
            /// </summary>
            public Vector3 Min, Max;
            /// <summary>
            /// Material lookups ignore case, so "Paint" in the OBJ matches "paint" in the MTL.
            /// </summary>
            public Dictionary<string, Color> Kd = new Dictionary<string, Color>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Maps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Directory that relative map_Kd filenames are resolved against.
            /// </summary>
            public string MtlDir;
        }
        class Entry
        {
            public CarProfile Profile;
            /// <summary>
            /// Volatile because the worker thread writes these while the main thread reads them.
            /// </summary>
            public volatile bool Ready, Failed;
            public volatile float Progress;
            /// <summary>
            /// Read and written only under ParseLock.
            /// </summary>
            public Parsed Parsed;
            public CarBuild Build;
            public readonly object ParseLock = new object();
        }

        /// <summary>
        /// Repeated usemtl lines with the same name return the existing group, so a material's
        /// faces scattered through the file merge into one submesh.
        /// </summary>
        static Group GetGroup(Parsed p, string name)
        {
            Group g;
            if (!p.ByName.TryGetValue(name, out g))
            {
                g = new Group { Name = name };
                p.ByName[name] = g;
                p.Groups.Add(g);
            }
            return g;
        }

        /// <summary>
        /// Streams the file once, tracking the current body group, the current wheel part and the
        /// current material name. Faces must be resolved as they are read because negative OBJ
        /// indices count back from the pools as they stand at that line.
        /// </summary>
        static void ParseObj(string path, CarProfile prof, Parsed p, Action<float> progress)
        {
            Group cur = null;
            WheelPart wp = null;     // current wheel/tyre part (null = body)
            string mtl = null;
            // Seeds Min and Max with the first vertex so the bounds never include an arbitrary
            // starting value.
            bool first = true;
            int lines = 0; long total = 1L;
            // If the length cannot be read, total stays 1 and every progress report is 0.
            try { total = new FileInfo(path).Length; } catch { }
            long read = 0L;
            foreach (var line in File.ReadLines(path))
            {
                // Counts characters plus one per newline, which only approximates bytes; the clamp
                // below keeps the ratio within 0 to 1.
                read += line.Length + 1;
                if (line.Length == 0 || line[0] == '#') continue;
                char c0 = line[0];
                if (c0 == 'v')
                {
                    // "v " is a position; "vn" and "vt" are handled by the branches below.
                    if (line.Length > 1 && line[1] == ' ')
                    {
                        string[] t = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length >= 4)
                        {
                            // ParseF throws on a malformed number, which aborts the whole parse
                            // and marks the entry failed.
                            Vector3 v = new Vector3(ParseF(t[1]), ParseF(t[2]), ParseF(t[3]));
                            p.Pos.Add(v);
                            if (first) { p.Min = p.Max = v; first = false; }
                            else
                            {
                                if (v.x < p.Min.x) p.Min.x = v.x; if (v.x > p.Max.x) p.Max.x = v.x;
                                if (v.y < p.Min.y) p.Min.y = v.y; if (v.y > p.Max.y) p.Max.y = v.y;
                                if (v.z < p.Min.z) p.Min.z = v.z; if (v.z > p.Max.z) p.Max.z = v.z;
                            }
                        }
                    }
                    else if (line.Length > 2 && line[1] == 'n' && line[2] == ' ')
                    {
                        string[] t = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length >= 4) p.Nrm.Add(new Vector3(ParseF(t[1]), ParseF(t[2]), ParseF(t[3])));
                    }
                    else if (line.Length > 2 && line[1] == 't' && line[2] == ' ')
                    {
                        string[] t = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        if (t.Length >= 3) p.Uv.Add(new Vector2(ParseF(t[1]), ParseF(t[2])));
                    }
                }
                else if (c0 == 'o' && line.Length > 1 && line[1] == ' ')
                {
                    string[] t = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    string nm = t.Length > 1 ? t[1] : "";
                    // Every new object resets the wheel part, so its faces go back to the body
                    // unless the name matches a prefix.
                    wp = null;
                    // Case-insensitive substring match; an empty prefix matches at index 0 in
                    // every name.
                    int w = nm.IndexOf(prof.WheelPrefix, StringComparison.OrdinalIgnoreCase);
                    int ty = nm.IndexOf(prof.TyrePrefix, StringComparison.OrdinalIgnoreCase);
                    if (w >= 0 || ty >= 0)
                    {
                        string pfx = w >= 0 ? prof.WheelPrefix : prof.TyrePrefix;
                        // Example: wheel prefix "wheel" and name "Car_Wheel12_LOD0" give w=4,
                        // suffixStart=9 and suffix "12". The wheel prefix decides where the suffix
                        // starts when both prefixes occur.
                        int suffixStart = (w >= 0 ? w : ty) + pfx.Length;
                        string suf = "";
                        // A name with no digits after the prefix gives an empty suffix, and all
                        // such parts share the key "" when paired later.
                        for (int k = suffixStart; k < nm.Length && char.IsDigit(nm[k]); k++) suf += nm[k];
                        // Mtl starts as the material active at the object line and is updated by
                        // any later usemtl.
                        wp = new WheelPart { Name = nm, Mtl = mtl, Suffix = suf, IsTyre = ty >= 0 };
                        p.WheelParts.Add(wp);
                    }
                }
                else if (c0 == 'u' && line.StartsWith("usemtl"))
                {
                    string[] t = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                    // A usemtl with no name clears both the material and the body group, so body
                    // faces are dropped until the next named usemtl.
                    mtl = t.Length > 1 ? t[1] : null;
                    // This also creates a group for materials used only inside wheel objects;
                    // Build skips such groups because they have no faces.
                    cur = mtl != null ? GetGroup(p, mtl) : null;
                    if (wp != null) wp.Mtl = mtl;
                }
                else if (c0 == 'f' && line.Length > 1 && line[1] == ' ')
                {
                    // Wheel and tyre faces never reach the body groups, so wheels are absent from
                    // the body mesh.
                    if (wp != null)
                    {
                        WheelPart local = wp;
                        string[] t = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        // Corner count is the token count minus the leading "f".
                        int n = t.Length - 1;                       // # corners
                        // Faces with fewer than three corners are skipped.
                        if (n >= 3)
                        {
                            ParseFace(t, n, p, delegate(int vi, int ui, int ni)
                            {
                                AddCorner(local, p, vi, ui, ni);
                            });
                        }
                    }
                    else if (cur != null)
                    {
                        // Body faces land here only after a named usemtl; faces with no active
                        // material are dropped.
                        string[] t = line.Split(Seps, StringSplitOptions.RemoveEmptyEntries);
                        int n = t.Length - 1;
                        if (n >= 3)
                        {
                            Group bodyCur = cur;
                            ParseFace(t, n, p, delegate(int vi, int ui, int ni)
                            {
                                AddCorner(bodyCur, p, vi, ui, ni);
                            });
                        }
                    }
                }
                lines++;
                // Reports every 16384 lines (mask 0x3FFF); e.g. 5 MB read of 20 MB reports 0.25.
                if ((lines & 0x3FFF) == 0 && progress != null) progress(total > 1 ? Mathf.Clamp01((float)read / total) : 0f);
            }
        }

        /// <summary>
        /// Throws on malformed input instead of substituting a value.
        /// </summary>
        static float ParseF(string s)
        {
            return float.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits each corner into v, v/vt, v//vn or v/vt/vn and emits the polygon as a triangle
        /// fan. Example "3//7": slash=1, secondSlash=2, uS="" is ignored, nS="7" gives normal index
        /// 6.
        /// </summary>
        static void ParseFace(string[] tok, int n, Parsed p, Action<int, int, int> emit)
        {
            var vi = new int[n]; var ui = new int[n]; var ni = new int[n];
            for (int k = 0; k < n; k++)
            {
                string s = tok[k + 1]; int slash = s.IndexOf('/');
                string idxS = slash >= 0 ? s.Substring(0, slash) : s, uS = null, nS = null;
                if (slash >= 0)
                {
                    int secondSlash = s.IndexOf('/', slash + 1);
                    if (secondSlash >= 0) { uS = s.Substring(slash + 1, secondSlash - slash - 1); nS = s.Substring(secondSlash + 1); }
                    else uS = s.Substring(slash + 1);
                }
                int vv = int.Parse(idxS);
                // Positive indices are 1-based. Negative ones count back from the current pool: -1
                // with 100 positions read gives 99.
                vi[k] = vv > 0 ? vv - 1 : p.Pos.Count + vv;
                // -1 marks an absent uv or normal; AddCorner substitutes a default.
                ui[k] = -1; ni[k] = -1;
                if (nS != null && nS.Length > 0) { int nn = int.Parse(nS); ni[k] = nn > 0 ? nn - 1 : p.Nrm.Count + nn; }
                if (uS != null && uS.Length > 0) { int uu = int.Parse(uS); ui[k] = uu > 0 ? uu - 1 : p.Uv.Count + uu; }
            }
            // triangle fan from vertex 0: (0, i, i+1)
            for (int i = 1; i <= n - 2; i++)
            {
                // A polygon with n corners yields n-2 triangles; quad 1 2 3 4 becomes (1,2,3) and
                // (1,3,4).
                emit(vi[0], ui[0], ni[0]);
                emit(vi[i], ui[i], ni[i]);
                emit(vi[i + 1], ui[i + 1], ni[i + 1]);
            }
        }

        /// <summary>
        /// Copies the referenced attributes into the group, substituting an up normal and a zero uv
        /// for absent ones. An out-of-range index throws and fails the parse.
        /// </summary>
        static void AddCorner(Group g, Parsed p, int vi, int ui, int ni)
        {
            g.V.Add(p.Pos[vi]);
            g.N.Add(ni >= 0 ? p.Nrm[ni] : Vector3.up);
            g.U.Add(ui >= 0 ? p.Uv[ui] : Vector2.zero);
            // The index equals the new vertex's position because every corner gets its own vertex.
            g.T.Add(g.V.Count - 1);
        }

        // expand through index buffer (handles per-corner attributes / gaps)
        static void AddExpanded(Group g, List<Vector3> outV, List<Vector3> outN, List<Vector2> outU, int localIdx, Vector3 offset, bool hasN, bool hasU, float scale)
        {
            // The offset is already multiplied by Scale, so scaling then adding centers the model:
            // x from 2 to 6 gives offX 4, and with scale 0.5, x=6 maps to 3-2=1.
            outV.Add(g.V[localIdx] * scale + offset);
            outN.Add(hasN && localIdx < g.N.Count ? g.N[localIdx] : Vector3.up);
            outU.Add(hasU && localIdx < g.U.Count ? g.U[localIdx] : Vector2.zero);
        }

        // ---------------------------------------------------------------- Build (MAIN THREAD, slow but once)
        static CarBuild Build(CarProfile prof, Parsed p)
        {
            // Centers on bounds that include wheel vertices; Y is not shifted.
            float offX = (p.Min.x + p.Max.x) * 0.5f;
            float offZ = (p.Min.z + p.Max.z) * 0.5f;
            Vector3 offset = new Vector3(-offX, 0f, -offZ) * prof.Scale;   // X/Z center, Y kept

            // Capacity is preset so large models do not repeatedly grow the lists.
            var verts = new List<Vector3>(220000);
            var nrms = new List<Vector3>(220000);
            var uvs = new List<Vector2>(220000);
            var parts = new List<KeyValuePair<int, int>>();     // (start,count) per group in expanded order
            var names = new List<string>();
            // These flags cover the whole file; if any normals exist, every vertex writes one,
            // with up for corners that had none.
            bool hasN = p.Nrm.Count > 0, hasU = p.Uv.Count > 0;

            foreach (var g in p.Groups)
            {
                // Empty groups get no submesh, and names is added only alongside parts, so both
                // stay index-aligned.
                if (g.T.Count == 0) continue;
                int start = verts.Count;
                // i+2 < Count visits only whole triangles.
                for (int i = 0; i + 2 < g.T.Count; i += 3)
                    for (int k = 0; k < 3; k++)
                        AddExpanded(g, verts, nrms, uvs, g.T[i + k], offset, hasN, hasU, prof.Scale);
                parts.Add(new KeyValuePair<int, int>(start, verts.Count - start));
                names.Add(g.Name);
            }

            // signed volume of the assembled body to detect negative-orientation files (some vehicles ship CW tris)
            double vol = 0.0;
            int totalTris = verts.Count / 3;
            // Sums a·(b×c)/6, the signed volume of each triangle's tetrahedron with the origin.
            // For a closed surface the total is the enclosed volume, with a sign set by the
            // winding.
            for (int i = 0; i + 2 < totalTris * 3; i += 3)
            {
                Vector3 a = verts[i], b = verts[i + 1], cc = verts[i + 2];
                vol += (a.x * (b.y * cc.z - b.z * cc.y) - a.y * (b.x * cc.z - b.z * cc.x) + a.z * (b.x * cc.y - b.y * cc.x)) / 6.0;
            }
            bool flipWinding = vol < 0;
            CarLog.Log("[" + prof.Key + "] signed volume=" + vol.ToString("F1") + " flipWinding=" + flipWinding);
            if (flipWinding)
            {
                for (int i = 0; i < nrms.Count; i++) nrms[i] = -nrms[i];          // match geometry so lighting stays correct
            }

            var mesh = new Mesh();
            mesh.name = "HZD_" + prof.Key;
            // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit.
            if (verts.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verts);
            // Without file normals, none are set here and RecalculateNormals runs after the
            // indices exist, since it needs the triangles.
            if (hasN) mesh.SetNormals(nrms);
            if (hasU) mesh.SetUVs(0, uvs);
            // Submesh s matches names[s] and, further down, mats[s].
            mesh.subMeshCount = parts.Count;
            for (int s = 0; s < parts.Count; s++)
            {
                int st = parts[s].Key, cnt = parts[s].Value;
                int[] idx = new int[cnt];
                // Indices are sequential because vertices were already expanded per corner; no
                // vertex is shared.
                for (int i = 0; i < cnt; i++) idx[i] = st + i;
                if (flipWinding)                                                  // swap 2 vertices per triangle to flip CW -> CCW
                    for (int i = 0; i + 2 < idx.Length; i += 3)
                    {
                        int tmp = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = tmp;
                    }
                // Bounds are not recalculated per submesh; that happens once after all submeshes
                // are set.
                mesh.SetIndices(idx, MeshTopology.Triangles, s, false);
            }
            if (!hasN) mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // materials: per-OBJ-material color (display name) + MTL texture (file name)
            var mats = new Material[parts.Count];
            // One Standard shader is shared by all body and wheel materials.
            Shader sh = Shader.Find("Standard");
            for (int s = 0; s < mats.Length; s++) mats[s] = MakeMaterial(sh, names[s], p, prof);

            // ModelMin and ModelMax are raw file-unit bounds, before scale and centering.
            var build = new CarBuild
            {
                Mesh = mesh,
                Materials = mats,
                MaterialNames = names.ToArray(),
                ModelMin = p.Min,
                ModelMax = p.Max,
                ModelScale = prof.Scale
            };

            // Wheels reuse the body's offset and scale, so their positions line up with the body
            // mesh.
            BuildWheels(prof, p, offset, sh, hasN, hasU, build);

            return build;
        }

        /// <summary>
        /// Pairs rims with tyres by digit suffix and builds one mesh per rim, with rim as submesh 0
        /// and tyre as submesh 1. A tyre with no matching rim is not built.
        /// </summary>
        static void BuildWheels(CarProfile prof, Parsed p, Vector3 offset, Shader shader, bool hasN, bool hasU, CarBuild build)
        {
            var rims = new Dictionary<string, WheelPart>();
            var tyres = new Dictionary<string, WheelPart>();
            foreach (var w in p.WheelParts)
            {
                if (w.T.Count == 0) continue;
                // With a duplicate suffix, the later part overwrites the earlier one.
                if (w.IsTyre) tyres[w.Suffix] = w; else rims[w.Suffix] = w;
            }
            foreach (var e in rims)
            {
                var rimP = e.Value;
                WheelPart tyreP;
                // A missing tyre leaves tyreP null and the wheel gets a single submesh.
                tyres.TryGetValue(e.Key, out tyreP);

                var V = new List<Vector3>();
                var N = new List<Vector3>();
                var U = new List<Vector2>();
                int rimStart = 0;
                // Rim vertices occupy the start of the buffers and the tyre's follow them.
                int rimLen = AppendPart(rimP, V, N, U, offset, hasN, hasU, prof.Scale);
                int tyreStart = V.Count;
                int tyreLen = tyreP != null ? AppendPart(tyreP, V, N, U, offset, hasN, hasU, prof.Scale) : 0;

                // orientation
                double vol = 0.0;
                // Same signed-volume winding test as the body, run over the combined rim and tyre.
                for (int i = 0; i + 2 < V.Count; i += 3)
                {
                    Vector3 a = V[i], b = V[i + 1], cc = V[i + 2];
                    vol += (a.x * (b.y * cc.z - b.z * cc.y) - a.y * (b.x * cc.z - b.z * cc.x) + a.z * (b.x * cc.y - b.y * cc.x)) / 6.0;
                }
                bool flip = vol < 0;
                if (flip) for (int i = 0; i < N.Count; i++) N[i] = -N[i];

                var mesh = new Mesh();
                mesh.name = "HZD_Wheel_" + prof.Key + "_" + e.Key;
                if (V.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(V);
                if (hasN) mesh.SetNormals(N);
                if (hasU) mesh.SetUVs(0, U);
                // The submesh count is fixed before SetIndices so that index 1 exists when a tyre
                // is present.
                mesh.subMeshCount = tyreLen > 0 ? 2 : 1;
                mesh.SetIndices(MakeTris(rimStart, rimLen, flip), MeshTopology.Triangles, 0, false);
                if (tyreLen > 0) mesh.SetIndices(MakeTris(tyreStart, tyreLen, flip), MeshTopology.Triangles, 1, false);
                // Normals are recalculated only when the file had none, after the triangles are
                // set.
                if (!hasN) mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                // Recenter on the bounds midpoint so the wheel sits at the local origin -
                // the spin Transform is then placed right on the axle.
                Vector3 c = (mesh.bounds.min + mesh.bounds.max) * 0.5f;
                // Half the vertical extent; y from 0.05 to 0.71 gives 0.33. Recentering below does
                // not change it.
                float radius = (mesh.bounds.max.y - mesh.bounds.min.y) * 0.5f;
                // mesh.vertices returns a copy, so the shifted array must be assigned back.
                var vertices = mesh.vertices;
                for (int i = 0; i < vertices.Length; i++) vertices[i] -= c;
                mesh.vertices = vertices;
                mesh.RecalculateBounds();

                // Center stays in the body's scaled, centered space, which is where the spin
                // transform goes. Front compares its z with FrontAxleZ in that same space. Both
                // materials come from profile names, not from the part's Mtl.
                build.Wheels.Add(new WheelBuild
                {
                    Mesh = mesh,
                    RimMaterial = MakeMaterial(shader, prof.RimMatName, p, prof),
                    TyreMaterial = MakeMaterial(shader, prof.TyreMatName, p, prof),
                    Center = c,
                    Radius = radius,
                    Front = c.z > prof.FrontAxleZ
                });
            }
            CarLog.Log("[" + prof.Key + "] wheels built: " + build.Wheels.Count);
        }

        // Append one wheel/tyre group (expanded + offset/scaled) and return its vertex count.
        static int AppendPart(Group g, List<Vector3> V, List<Vector3> N, List<Vector2> U, Vector3 offset, bool hasN, bool hasU, float scale)
        {
            // The returned count is how many vertices this part added, which becomes its submesh
            // length.
            int start = V.Count;
            for (int i = 0; i < g.T.Count; i++) AddExpanded(g, V, N, U, g.T[i], offset, hasN, hasU, scale);
            return V.Count - start;
        }

        /// <summary>
        /// Returns sequential indices from start; with flip, it swaps the last two corners of each
        /// triangle to reverse winding.
        /// </summary>
        static int[] MakeTris(int start, int count, bool flip)
        {
            int[] idx = new int[count];
            for (int i = 0; i < count; i++) idx[i] = start + i;
            if (flip)
                for (int i = 0; i + 2 < idx.Length; i += 3)
                {
                    int tmp = idx[i + 1]; idx[i + 1] = idx[i + 2]; idx[i + 2] = tmp;
                }
            return idx;
        }

        /// <summary>
        /// Resolves the filename against the MTL directory; Path.Combine returns fileName unchanged
        /// if it is rooted. Results, including null for missing or undecodable files, are cached by
        /// full path, so each failure is logged once.
        /// </summary>
        static Texture2D LoadMapTexture(string mtlDir, string fileName)
        {
            string full = Path.Combine(mtlDir ?? "", fileName);
            Texture2D t;
            if (_texCache.TryGetValue(full, out t)) return t;                 // null cached if missing
            try
            {
                if (File.Exists(full))
                {
                    byte[] bytes = File.ReadAllBytes(full);
                    // A 1×1 placeholder with mipmaps; LoadImage resizes it to the decoded image.
                    t = new Texture2D(1, 1, TextureFormat.RGBA32, true);
                    // LoadImage returns false for undecodable data, which falls through to caching
                    // null.
                    if (t.LoadImage(bytes))
                    {
                        t.wrapMode = TextureWrapMode.Repeat;
                        t.anisoLevel = 4;
                        _texCache[full] = t;
                        return t;
                    }
                }
                else CarLog.Warn("map_Kd texture not found: " + full);
            }
            catch (Exception ex) { CarLog.Error("map_Kd load failed '" + full + "': " + ex.Message); }
            _texCache[full] = null;
            return null;
        }

        /// <summary>
        /// Checks in order: map_Kd texture, profile body paint, combined-wheel rim, then
        /// name-fragment rules where the first match wins, and finally the Kd colour.
        /// </summary>
        static Material MakeMaterial(Shader shader, string name, Parsed p, CarProfile prof)
        {
            // One material per OBJ material, in the MTL diffuse color or its map_Kd texture.
            // Known material names get their own tint, metallic/smoothness and, for lamps, emission.
            string k = name ?? "";
            Color c;
            // Materials with no Kd entry start from a dark grey.
            if (!p.Kd.TryGetValue(k, out c)) c = new Color(0.08f, 0.08f, 0.08f);

            var m = new Material(shader);
            m.name = "HZD_" + k;

            // Textured material - the MTL map_Kd carries the detail.
            string texFile;
            // A loaded texture beats every other rule, including body paint; the white tint shows
            // the texture unmodified.
            if (p.Maps != null && p.Maps.TryGetValue(k, out texFile))
            {
                Texture2D tex = LoadMapTexture(p.MtlDir, texFile);
                if (tex != null)
                {
                    m.SetTexture("_MainTex", tex);
                    Set(m, Color.white, 0.1f, 0.78f);
                    return m;
                }
            }

            // body paint - the only element affected by the body color picker
            if (k == prof.BodyMatName || (prof.BodyAlso != null && Array.IndexOf(prof.BodyAlso, k) >= 0))
            {
                // Exact, case-sensitive comparison against BodyMatName and BodyAlso; the colour
                // comes from the profile, not from Kd.
                Set(m, prof.BodyColor, prof.BodyMetallic, prof.BodySmoothness);
                return m;
            }
            // combined wheel: shared rim color
            if (prof.CombinedWheel && k == prof.RimMatName)
            {
                // Keeps the MTL Kd colour with fixed metallic and smoothness.
                Set(m, c, 0.25f, 0.45f);
                return m;
            }

            // done makes the chain first-match, e.g. "window_black" becomes glass, not black
            // plastic.
            bool done = false;

            // emissive lamps
            if (Has(k, "headlight") || Has(k, "lightsnoon") || Has(k, "runninglight") || Has(k, "glow_front") || Has(k, "glowfront"))
            {
                // Has is a case-insensitive substring test, so "HeadLight_L" matches here.
                Set(m, new Color(0.95f, 0.95f, 0.9f), 0.2f, 0.6f);
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                m.SetColor("_EmissionColor", new Color(0.55f, 0.55f, 0.5f));
                done = true;
            }
            else if (Has(k, "taillight") || Has(k, "chmsl") || Has(k, "glow_rear") || Has(k, "glowrear") || Has(k, "pormrd"))
            {
                Set(m, new Color(0.22f, 0.02f, 0.02f), 0.2f, 0.5f);
                m.EnableKeyword("_EMISSION");
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                m.SetColor("_EmissionColor", new Color(0.6f, 0.03f, 0.02f));
                done = true;
            }

            // glass: dark tint + wet reflection (glossy)
            if (!done && (Has(k, "window") || Has(k, "glass") || Has(k, "porgls") || Has(k, "wubdiws")))
            {
                Set(m, new Color(0.02f, 0.025f, 0.04f), 0.1f, 0.92f);
                done = true;
            }
            // tyres: rubber, no shine
            if (!done && (Has(k, "tyre") || Has(k, "tire")))
            {
                Set(m, new Color(0.035f, 0.035f, 0.035f), 0.0f, 0.15f);
                done = true;
            }
            // alloy wheels: metallic silver
            if (!done && (Has(k, "wheel") || Has(k, "rim") || Has(k, "ghostrim")))
            {
                Set(m, new Color(0.22f, 0.22f, 0.24f), 0.75f, 0.4f);
                done = true;
            }
            // brake calipers: dull metallic grey
            if (!done && (Has(k, "brake") || Has(k, "calip")))
            {
                Set(m, new Color(0.34f, 0.34f, 0.36f), 0.85f, 0.35f);
                done = true;
            }
            // chrome trim / metals: bright polished
            if (!done && (Has(k, "badge") || Has(k, "chrome") || Has(k, "alu") || Has(k, "mirror")))
            {
                Set(m, new Color(0.75f, 0.76f, 0.78f), 1f, 0.7f);
                done = true;
            }
            if (!done && (Has(k, "black") || Has(k, "plactirc")))
            {
                // "black_glossy" gets metallic 0.35 and smoothness 0.85; plain "black" gets 0.15
                // and 0.5.
                bool glos = Has(k, "glos");
                Set(m, new Color(0.035f, 0.035f, 0.04f), glos ? 0.35f : 0.15f, glos ? 0.85f : 0.5f);
                done = true;
            }
            // brushed metal grey
            if (!done && Has(k, "metal"))
            {
                // "lustrous" or "rough" lowers both metallic and smoothness.
                bool lust = Has(k, "lustrous") || Has(k, "rough");
                Set(m, new Color(0.62f, 0.63f, 0.66f), lust ? 0.7f : 0.9f, lust ? 0.35f : 0.55f);
                done = true;
            }
            // carbon: keep the Kd hue, darker and fairly matte
            if (!done && Has(k, "carbon"))
            {
                // Multiplying a Color by 0.6 scales alpha as well as RGB.
                Set(m, c * 0.6f, 0.3f, 0.55f); done = true;
            }
            // exterior grille / chassis trim
            if (!done && (Has(k, "grille") || Has(k, "chassis")))
            {
                Set(m, c, 0.35f, 0.45f); done = true;
            }
            // interior trim
            if (!done && (Has(k, "interior") || Has(k, "dashboard") || Has(k, "seat")
                       || Has(k, "floor") || Has(k, "doorsill")))
            {
                // white placeholder Kd comes out too pale -> darken it;
                // interior base color, with a light gloss
                Set(m, MissingKd(prof, c) ? new Color(0.055f, 0.055f, 0.06f) : c, 0.05f, 0.35f);
                done = true;
            }
            // everything else: white placeholder Kd is too pale -> darken it
            if (!done)
            {
                // The profile's MissingKd flag swaps near-white Kd for dark grey; otherwise Kd is
                // used as is.
                Set(m, MissingKd(prof, c) ? new Color(0.09f, 0.09f, 0.1f) : c, 0.2f, 0.4f);
            }
            return m;
        }

        /// <summary>
        /// True only when the profile sets MissingKd and every channel is above 0.95.
        /// </summary>
        static bool MissingKd(CarProfile prof, Color k)
        {
            return prof.MissingKd && k.r > 0.95f && k.g > 0.95f && k.b > 0.95f;
        }

        static bool Has(string key, string frag) { return key.IndexOf(frag, StringComparison.OrdinalIgnoreCase) >= 0; }

        static void Set(Material m, Color c, float metallic, float smoothness)
        {
            // _Color, _Metallic and _Glossiness are the Standard shader's albedo, metallic and
            // smoothness properties.
            m.SetColor("_Color", c);
            m.SetFloat("_Metallic", metallic);
            m.SetFloat("_Glossiness", smoothness);
        }

        /// <summary>
        /// Keys are ordinal and case-sensitive; entries are never removed, so a key loads at most
        /// once per process.
        /// </summary>
        static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Only the space character separates tokens in both parsers.
        /// </summary>
        static readonly char[] Seps = new char[] { ' ' };
        /// <summary>
        /// Null values record paths that failed to load, so they are not retried.
        /// </summary>
        static readonly Dictionary<string, Texture2D> _texCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

    }    // class CarModelFactory
}
