/*
 * Builds and animates three wing glow effects: a streak bar on each wing blade, translucent web
 * strips spanning the openings of the expanded wing, and light-wing petals aimed through gaps in
 * the wing outline. The Ensure methods build lazily from the update calls and stop early once
 * their objects exist. The web and petal geometry both come from an occupancy grid: wing triangles
 * are projected onto the backpack's XY plane, and the right half is mirrored so that one
 * right-side scan serves both sides. EnsureWingWebs also records the gap angles that
 * EnsureLightWings waits for, so it has to run first. The update methods fade effects in and out
 * at 4.5 per second.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HorizonCar
{
    public partial class StrikeFreedomRig
    {
        /// <summary>
        /// Creates one hidden glow bar per wing blade, laid along the blade's long axis in the
        /// blade mesh's XY plane. Slots are side * 8 + j, so each side uses at most eight slots,
        /// and slots past the array length are skipped. If no slot gets filled, for example because
        /// every mesh is empty or centred on its pivot, the whole scan runs again on the next call.
        /// </summary>
        private void EnsureWingStreaks()
        {
            // Any filled slot acts as the built flag.
            if (AnyFilled(_wingStreak) || _wingGO[0] == null) return;
            // K sets only the bar's thickness; its length comes from the mesh.
            float scale = StrikeFreedomProfile.K;
            for (int side = 0; side < 2; side++)
            {
                List<Transform> blades = _wingBlade != null ? _wingBlade[side] : null;
                if (blades == null) continue;
                for (int j = 0; j < blades.Count; j++)
                {
                    int slot = side * 8 + j;
                    if (slot >= _wingStreak.Length || blades[j] == null) continue;
                    MeshFilter mf = blades[j].GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    Vector3[] verts = mf.sharedMesh.vertices;
                    if (verts.Length == 0) continue;
                    Bounds bounds = mf.sharedMesh.bounds;
                    // The direction from the blade pivot to its bounds centre is used as the blade
                    // axis. A centre closer than 0.001 to the pivot gives no usable direction, so
                    // that blade is skipped.
                    Vector2 dir = new Vector2(bounds.center.x, bounds.center.y);
                    if (dir.sqrMagnitude < 1e-6f) continue;
                    dir.Normalize();

                    // Projecting every vertex onto that axis gives the blade's extent along it.
                    float min = float.MaxValue;
                    float max = float.MinValue;
                    for (int v = 0; v < verts.Length; v++)
                    {
                        float along = verts[v].x * dir.x + verts[v].y * dir.y;
                        if (along < min) min = along;
                        if (along > max) max = along;
                    }
                    float span = max - min;
                    // Blades that reach no more than 0.01 along the axis get no bar.
                    if (span <= 0.01f) continue;

                    GameObject holder = new GameObject("HZD_WingStreak" + side.ToString() + "_" + j.ToString());
                    holder.transform.SetParent(blades[j], false);
                    // The holder sits at the midpoint of the projected extent, at the bounds
                    // centre's depth, with its local x turned onto the axis. Example: dir (0.6,
                    // 0.8), min 1 and max 6 give span 5 and mid 3.5. The holder lands at (2.1,
                    // 2.8, z), turned about 53.13 degrees, and the bar is 3.9 long.
                    float mid = min + span * 0.5f;
                    holder.transform.localPosition = new Vector3(dir.x * mid, dir.y * mid, bounds.center.z);
                    holder.transform.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg);

                    GameObject bar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    // Removing the collider keeps the bar out of physics; Destroy takes effect at
                    // the end of the frame.
                    Object.Destroy(bar.GetComponent<Collider>());
                    bar.name = "wing_streak_bar";
                    bar.transform.SetParent(holder.transform, false);
                    bar.transform.localScale = new Vector3(span * 0.78f, 0.09f * scale, 0.09f * scale);

                    // The material is stored per slot so that UpdateWingStreaks can recolour each
                    // bar.
                    Material mat = LaserLineMat(new Color(0.36f, 0.94f, 1f, 0.9f));
                    MeshRenderer mr = bar.GetComponent<MeshRenderer>();
                    mr.material = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                    // Bars start hidden; UpdateWingStreaks turns them on.
                    mr.enabled = false;

                    _wingStreak[slot] = holder.transform;
                    _wingStreakMr[slot] = mr;
                    _wingStreakMat[slot] = mat;
                }
            }
        }

        /// <summary>
        /// Called per frame. It builds bars on demand and eases _streakGlow toward 1 while dashing
        /// and toward 0 otherwise, at 4.5 per second, so a full fade takes about 0.22 s. The glow
        /// keeps easing even while no bars exist.
        /// </summary>
        private void UpdateWingStreaks(float dt)
        {
            EnsureWingStreaks();
            _streakGlow = Mathf.MoveTowards(_streakGlow, _dashOn ? 1f : 0f, dt * 4.5f);
            if (!AnyFilled(_wingStreakMr)) return;

            // Bars are forced off while the funnels are tucked past 0.02 or the expanded or funnel
            // wing form is shown, whatever the glow.
            if (_funnelTuck > 0.02f || _wingExpandedShown || _wingFunnelShown)
            {
                for (int i = 0; i < _wingStreakMr.Length; i++)
                    if (_wingStreakMr[i] != null) _wingStreakMr[i].enabled = false;
                return;
            }

            // A flicker between 0.72 and 1.0 at 22 radians per second (about 3.5 cycles a second)
            // is shared by all bars.
            bool visible = _streakGlow > 0.02f;
            float flicker = 0.72f + 0.28f * Mathf.Sin(Time.time * 22f);
            for (int i = 0; i < _wingStreakMr.Length; i++)
            {
                if (_wingStreakMr[i] == null) continue;
                _wingStreakMr[i].enabled = visible;
                if (!visible) continue;
                float level = _streakGlow * flicker;
                // Multiplying a Color by a float scales alpha too, so brightness and alpha rise
                // faster than level. Level 1 gives factor 2.9, rgb about (1.04, 2.73, 2.9) and
                // alpha 2.9. Level 0.5 gives factor 2.1, rgb about (0.76, 1.97, 2.1) and alpha
                // 1.05.
                Color col = new Color(0.36f, 0.94f, 1f, level) * (1.3f + 1.6f * level);
                _wingStreakMat[i].color = col;
                // Shaders that expose _TintColor get the same colour there as well.
                if (_wingStreakMat[i].HasProperty("_TintColor")) _wingStreakMat[i].SetColor("_TintColor", col);
            }
        }

        /// <summary>
        /// Uses UnityEngine.Object equality, so destroyed objects count as empty. Typed arrays such
        /// as Transform[] pass in through array covariance. It serves as the streak built flag and
        /// as the check that any renderer exists.
        /// </summary>
        private static bool AnyFilled(Object[] slots)
        {
            for (int i = 0; i < slots.Length; i++)
                if (slots[i] != null) return true;
            return false;
        }

        /// <summary>
        /// Built once and cached in a static field, so every rig shares it. All four channels hold
        /// the same value, so alpha follows brightness. The top and bottom rows fade to near zero
        /// because sin is 0 at v = 0 and v = 1.
        /// </summary>
        private static Texture2D WingWebTexture()
        {
            if (_wingWebTex != null) return _wingWebTex;
            Texture2D tex = new Texture2D(128, 16, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 16; y++)
            {
                // Example: row 7 gives v about 0.467, sin about 0.995, and rowFade about 0.998;
                // row 0 gives 0.
                float v = y / 15f;
                float rowFade = Mathf.Pow(Mathf.Sin(Mathf.PI * v), 0.4f);
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 127f;
                    float pulse = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * u)), 2.2f);
                    // At the centre column the pulse is 1 and shade clamps to 1; at the ends it
                    // drops to 0.35 times rowFade.
                    float shade = Mathf.Clamp01((0.35f + 0.8f * pulse) * rowFade);
                    tex.SetPixel(x, y, new Color(shade, shade, shade, shade));
                }
            }
            // Uploads without mipmaps and drops the CPU copy, so the pixels cannot be read or
            // changed afterwards; the cache reuses the uploaded texture.
            tex.Apply(false, true);
            _wingWebTex = tex;
            return tex;
        }

        /// <summary>
        /// Runs until the web root exists and needs both the backpack and the expanded wing. It
        /// rasterises the wing, stores the light-wing gap angles from the same grid, and then
        /// builds WingWebSlats strips for each web whose band is found.
        /// </summary>
        private void EnsureWingWebs()
        {
            if (_wingWebRoot != null || _backpack == null || _wingExpanded == null) return;

            // The grid origin (-10.24, -9.2) with 0.08 cells over 256 by 208 covers x from -10.24
            // to 10.24 and y from -9.2 to 7.44 in backpack space. OccAt must be given the same
            // values to read it back.
            float gx0 = -10.24f;
            float gy0 = -9.2f;
            bool[] occ = RasterWingPack(_wingExpanded, gx0, gy0, 0.08f, 256, 208);
            // With no triangles on the grid it returns before the root exists, so the next call
            // rasterises again.
            if (occ == null) return;
            // EnsureLightWings does nothing until this value holds gap angles for both sides.
            _lwGapDeg = DetectLightWingGaps(occ, gx0, gy0, 0.08f, 256, 208);

            Transform root = new GameObject("HZD_WingWeb").transform;
            root.SetParent(_backpack, false);
            root.localPosition = Vector3.zero;
            root.localRotation = Quaternion.identity;
            root.localScale = Vector3.one;
            _wingWebRoot = root;
            Texture2D tex = WingWebTexture();

            // The first three webs get sign +1 and the rest -1. Every web scans the unflipped grid
            // at the seed angle of web % 3; only the built vertices are flipped, which works
            // because the raster is left-right symmetric.
            for (int web = 0; web < WingWebGaps; web++)
            {
                float sign = web < 3 ? 1f : -1f;
                float seedAng = SfWebSeed[web % 3] * Mathf.Deg2Rad;

                float inner = -1f;
                float outer = -1f;
                // The radial scan in 0.05 steps keeps the first and last occupied radius, so holes
                // inside the band do not split it. A web is skipped if nothing is hit or the band
                // is thinner than 0.5.
                for (float r = WingWebScanR0; r <= WingWebScanR1; r += 0.05f)
                {
                    if (OccAt(occ, gx0, gy0, 0.08f, 256, 208, r * Mathf.Cos(seedAng), r * Mathf.Sin(seedAng)))
                    {
                        if (inner < 0f) inner = r;
                        outer = r;
                    }
                }
                if (inner < 0f || outer < inner + 0.5f) continue;

                // For 16 rows spaced evenly from inner to outer, the angle is marched both ways
                // from the current centre while cells stay occupied.
                float[] lo = new float[16];
                float[] hi = new float[16];
                float centre = seedAng;
                for (int row = 0; row <= 15; row++)
                {
                    float radius = Mathf.Lerp(inner, outer, row / 15f);
                    float up = centre;
                    float down = centre;
                    for (int step = 0; step < 200; step++)
                    {
                        // Each step is 0.006981317 radians, about 0.4 degrees, so 200 steps cap
                        // the march at about 80 degrees.
                        float next = up + 0.006981317f;
                        if (!OccAt(occ, gx0, gy0, 0.08f, 256, 208, radius * Mathf.Cos(next), radius * Mathf.Sin(next))) break;
                        up = next;
                    }
                    for (int step = 0; step < 200; step++)
                    {
                        float next = down - 0.006981317f;
                        if (!OccAt(occ, gx0, gy0, 0.08f, 256, 208, radius * Mathf.Cos(next), radius * Mathf.Sin(next))) break;
                        down = next;
                    }
                    // Each side's span is capped at 0.38397244 radians (22 degrees). The margin is
                    // 18 percent of the narrower side, clamped to 0.8 to 2.5 degrees, and pulls
                    // both edges inward. Example: upSpan 0.2 and downSpan 0.1 give margin 0.018,
                    // lo = c - 0.082 and hi = c + 0.182.
                    float upSpan = Mathf.Min(up - centre, 0.38397244f);
                    float downSpan = Mathf.Min(centre - down, 0.38397244f);
                    float margin = Mathf.Clamp(Mathf.Min(upSpan, downSpan) * 0.18f, 0.013962634f, 0.04363323f);
                    lo[row] = centre - downSpan + margin;
                    hi[row] = centre + upSpan - margin;
                    // The next row starts from this row's midpoint, so the band follows a curving
                    // wing. In the example above the centre moves to c + 0.05.
                    centre = 0.5f * (lo[row] + hi[row]);
                }

                // Strip k uses rows 3k to 3k + 3 and shares its boundary rows with its neighbours.
                // Only strips 0 to 4 fit in 16 rows, so WingWebSlats above 5 would read past lo
                // and hi. The colour ramp strip / 4 runs from blue to violet over five strips.
                for (int strip = 0; strip < WingWebSlats; strip++)
                {
                    int idx = web * WingWebSlats + strip;
                    Vector3[] verts = new Vector3[8];
                    Vector2[] uvs = new Vector2[8];
                    int[] tris = new int[18];
                    // Each row adds a lo vertex at an even index and a hi vertex at an odd index.
                    // u = row / 15 runs from the inner to the outer radius, and v is 0 on the lo
                    // edge and 1 on the hi edge.
                    for (int k = 0; k <= 3; k++)
                    {
                        int row = strip * 3 + k;
                        float radius = Mathf.Lerp(inner, outer, row / 15f);
                        float loCos = Mathf.Cos(lo[row]);
                        float loSin = Mathf.Sin(lo[row]);
                        float hiCos = Mathf.Cos(hi[row]);
                        float hiSin = Mathf.Sin(hi[row]);
                        verts[k * 2] = new Vector3(sign * loCos * radius, loSin * radius, 0f);
                        verts[k * 2 + 1] = new Vector3(sign * hiCos * radius, hiSin * radius, 0f);
                        float u = row / 15f;
                        uvs[k * 2] = new Vector2(u, 0f);
                        uvs[k * 2 + 1] = new Vector2(u, 1f);
                    }
                    // Quad q joins rows q and q + 1 through triangles (v, v+1, v+3) and (v, v+3,
                    // v+2).
                    for (int q = 0; q < 3; q++)
                    {
                        int t = q * 6;
                        int v = q * 2;
                        tris[t] = v;
                        tris[t + 1] = v + 1;
                        tris[t + 2] = v + 3;
                        tris[t + 3] = v;
                        tris[t + 4] = v + 3;
                        tris[t + 5] = v + 2;
                    }

                    GameObject go = new GameObject("HZD_WingWeb" + web.ToString() + "_" + strip.ToString());
                    go.transform.SetParent(root, false);
                    Mesh mesh = new Mesh { name = "HZD_WingWeb" + web.ToString() + "_" + strip.ToString() };
                    mesh.vertices = verts;
                    mesh.triangles = tris;
                    // The mesh gets a clone of the base UVs. UpdateWingWebs rewrites the clone
                    // from the base every frame, so the scroll never accumulates. The slot arrays
                    // must hold WingWebGaps * WingWebSlats entries.
                    _wingWebBaseUv[idx] = uvs;
                    _wingWebUv[idx] = (Vector2[])uvs.Clone();
                    mesh.uv = _wingWebUv[idx];
                    mesh.RecalculateBounds();
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;

                    Color col = Color.Lerp(new Color(0.2f, 0.42f, 1f), new Color(0.62f, 0.2f, 1f), strip / 4f);
                    Material mat = LaserLineMat(col);
                    mat.mainTexture = tex;
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;

                    _wingWebMesh[idx] = mesh;
                    _wingWebMat[idx] = mat;
                    _wingWebCol[idx] = col;
                }
            }
            // The root starts inactive; UpdateWingWebs activates it once the glow rises.
            root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Every triangle of every mesh under the wing, including inactive ones, is moved into
        /// backpack space with z dropped. A cell is marked when its centre lies inside a triangle.
        /// Triangles lying wholly at x &lt; 0 are skipped, and the left half is then filled by
        /// mirroring the right. It returns null when no triangle was kept, including for a wing
        /// with no meshes.
        /// </summary>
        private bool[] RasterWingPack(Transform wing, float gx0, float gy0, float cs, int nx, int ny)
        {
            if (wing == null) return null;
            bool[] occ = new bool[nx * ny];
            int triCount = 0;
            foreach (MeshFilter mf in wing.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                // This maps mesh-local points into backpack space. _backpack must be non-null,
                // which both callers check.
                Matrix4x4 toPack = _backpack.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                Vector3[] verts = mf.sharedMesh.vertices;
                int[] tris = mf.sharedMesh.triangles;
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    Vector3 p0 = toPack.MultiplyPoint3x4(verts[tris[t]]);
                    Vector3 p1 = toPack.MultiplyPoint3x4(verts[tris[t + 1]]);
                    Vector3 p2 = toPack.MultiplyPoint3x4(verts[tris[t + 2]]);
                    if (p0.x < 0f && p1.x < 0f && p2.x < 0f) continue;
                    triCount++;
                    float minX = Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x));
                    float maxX = Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x));
                    float minY = Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y));
                    float maxY = Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y));
                    // Example: minX 1.0 gives (1.0 + 10.24) / 0.08 = 140.5 and column 140. The
                    // ceiling on the maximum may add one extra cell, which InTri2D then rejects.
                    // Triangles off the grid clamp to its edge cells and are still tested there.
                    int x0 = Mathf.Clamp(Mathf.FloorToInt((minX - gx0) / cs), 0, nx - 1);
                    int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX - gx0) / cs), 0, nx - 1);
                    int y0 = Mathf.Clamp(Mathf.FloorToInt((minY - gy0) / cs), 0, ny - 1);
                    int y1 = Mathf.Clamp(Mathf.CeilToInt((maxY - gy0) / cs), 0, ny - 1);
                    for (int y = y0; y <= y1; y++)
                    {
                        float cy = gy0 + (y + 0.5f) * cs;
                        int rowStart = y * nx;
                        for (int x = x0; x <= x1; x++)
                        {
                            // Cells that are already marked skip the inside test.
                            if (!occ[rowStart + x] && InTri2D(gx0 + (x + 0.5f) * cs, cy, p0, p1, p2))
                                occ[rowStart + x] = true;
                        }
                    }
                }
            }
            if (triCount == 0) return null;

            // Mirror the right half onto the left so both binders share one scan.
            for (int y = 0; y < ny; y++)
                for (int x = nx / 2; x < nx; x++)
                    if (occ[y * nx + x]) occ[y * nx + (nx - 1 - x)] = true;
            return occ;
        }

        /// <summary>
        /// Points outside the grid count as free. Floor keeps small negative offsets out of cell 0:
        /// x = -10.3 gives -0.75, which floors to -1, so the point is free.
        /// </summary>
        private static bool OccAt(bool[] occ, float gx0, float gy0, float cs, int nx, int ny, float x, float y)
        {
            int ix = Mathf.FloorToInt((x - gx0) / cs);
            int iy = Mathf.FloorToInt((y - gy0) / cs);
            if (ix < 0 || iy < 0 || ix >= nx || iy >= ny) return false;
            return occ[iy * nx + ix];
        }

        /// <summary>
        /// An edge-sign test. The point is inside unless the three cross products have mixed signs,
        /// so either winding works and points on an edge count as inside.
        /// </summary>
        private static bool InTri2D(float px, float py, Vector3 a, Vector3 b, Vector3 c)
        {
            float d0 = (px - b.x) * (a.y - b.y) - (a.x - b.x) * (py - b.y);
            float d1 = (px - c.x) * (b.y - c.y) - (b.x - c.x) * (py - c.y);
            float d2 = (px - a.x) * (c.y - a.y) - (c.x - a.x) * (py - a.y);
            bool hasNeg = d0 < 0f || d1 < 0f || d2 < 0f;
            bool hasPos = d0 > 0f || d1 > 0f || d2 > 0f;
            return !(hasNeg && hasPos);
        }

        /// <summary>
        /// The web glow aims for 1 only while BoostGlowOn holds and the expanded wing is shown. At
        /// or below 0.02 the root is deactivated, and SetActive is called only when the state
        /// actually changes.
        /// </summary>
        private void UpdateWingWebs(float dt)
        {
            EnsureWingWebs();
            if (_wingWebRoot == null) return;

            bool on = BoostGlowOn && _wingExpandedShown;
            _wingWebGlow = Mathf.MoveTowards(_wingWebGlow, on ? 1f : 0f, dt * 4.5f);
            if (_wingWebGlow <= 0.02f)
            {
                if (_wingWebRoot.gameObject.activeSelf) _wingWebRoot.gameObject.SetActive(false);
                return;
            }
            if (!_wingWebRoot.gameObject.activeSelf) _wingWebRoot.gameObject.SetActive(true);

            // Flow wraps into [0, 1). Subtracting it from u with a repeating texture moves the
            // pattern toward larger u, from the inner radius outward. At flow 0.25, the texel at u
            // = 0 shows at u = 0.25.
            _wingWebFlow = Mathf.Repeat(_wingWebFlow + dt * WingWebFlowSpeed, 1f);
            // One alpha is shared by all strips, while each strip keeps its own hue.
            float alpha = _wingWebGlow * WingWebOpacity;
            for (int i = 0; i < _wingWebMat.Length; i++)
            {
                Material mat = _wingWebMat[i];
                if (mat == null) continue;
                Color col = _wingWebCol[i];
                col.a = alpha;
                mat.color = col;
                if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", col);

                Vector2[] uv = _wingWebUv[i];
                Vector2[] baseUv = _wingWebBaseUv[i];
                Mesh mesh = _wingWebMesh[i];
                if (uv != null && baseUv != null && mesh != null)
                {
                    // Each frame rebuilds the UVs from the base, so the offset is absolute;
                    // assigning mesh.uv uploads them.
                    for (int k = 0; k < baseUv.Length && k < uv.Length; k++)
                        uv[k] = new Vector2(baseUv[k].x - _wingWebFlow, baseUv[k].y);
                    mesh.uv = uv;
                }
            }
        }

        /// <summary>
        /// Cached in a static field. edge runs from about 0.03 at the centre rows to 1 at the top
        /// and bottom rows. The colour goes from pale at the centre to cyan by edge 0.55, then to
        /// violet by 0.87, with a white rim peaking at 0.9 and 0.08 wide on each side. At edge 1
        /// the rim is 0 and alpha is 0.32. Across u, band swings between 0.6 and 1.0 in three lobes
        /// and dims both colour and alpha.
        /// </summary>
        private static Texture2D LightWingTexture()
        {
            if (_lwTex != null) return _lwTex;
            Texture2D tex = new Texture2D(128, 32, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 32; y++)
            {
                float edge = Mathf.Abs(y / 31f * 2f - 1f);
                Color col = Color.Lerp(new Color(0.9f, 0.99f, 1f), new Color(0.3f, 0.8f, 1f), Mathf.Clamp01(edge / 0.55f));
                col = Color.Lerp(col, new Color(0.62f, 0.46f, 1f), Mathf.Clamp01((edge - 0.55f) / 0.32f));
                float rim = Mathf.Clamp01(1f - Mathf.Abs(edge - 0.9f) / 0.08f);
                col = Color.Lerp(col, new Color(1f, 1f, 1f), rim * 0.8f);
                float alpha = Mathf.Max(0.9f - 0.58f * Mathf.Pow(edge, 2f), rim);
                for (int x = 0; x < 128; x++)
                {
                    float u = x / 127f;
                    float band = 0.6f + 0.4f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.PI * u * 3f)), 1.6f);
                    tex.SetPixel(x, y, new Color(col.r * band, col.g * band, col.b * band, alpha * (0.55f + 0.45f * band)));
                }
            }
            tex.Apply(false, true);
            _lwTex = tex;
            return tex;
        }

        /// <summary>
        /// Works in two stages. The first needs the backpack and gap angles for both sides; it
        /// creates the root, the 28 slot arrays and two lamps, and builds set 0. The second builds
        /// set 1 from the funnel wing, and only once.
        /// </summary>
        private void EnsureLightWings()
        {
            if (_backpack == null) return;

            if (_lwRoot == null)
            {
                if (_lwGapDeg == null || _lwGapDeg[0] == null || _lwGapDeg[1] == null) return;

                Transform root = new GameObject("HZD_LightWings").transform;
                root.SetParent(_backpack, false);
                root.localPosition = Vector3.zero;
                root.localRotation = Quaternion.identity;
                root.localScale = Vector3.one;
                _lwRoot = root;

                // The 28 slots hold (set * 2 + side) * LwMaxPerSide + g for two sets and two
                // sides, so LwMaxPerSide must not exceed 7.
                int count = 28;
                _lwBlade = new Transform[count];
                _lwMesh = new Mesh[count];
                _lwMat = new Material[count];
                _lwBaseUv = new Vector2[count][];
                _lwUv = new Vector2[count][];
                _lwPhase = new float[count];
                _lwAng = new float[count];
                _lwSet = new byte[count];
                _lwLamp = new Light[2];

                for (int side = 0; side < 2; side++)
                {
                    GameObject go = new GameObject("HZD_LightWingLamp" + side.ToString());
                    go.transform.SetParent(_backpack, false);
                    // The lamps sit at x = ±3.2 through SfWingSign and start dark and disabled.
                    // They hang off the backpack rather than the root, so deactivating the root
                    // leaves them alone.
                    go.transform.localPosition = new Vector3(SfWingSign[side] * 3.2f, 3.4f, -1.2f);
                    Light lamp = go.AddComponent<Light>();
                    lamp.type = LightType.Point;
                    lamp.color = new Color(0.62f, 0.88f, 1f);
                    lamp.range = 16f;
                    lamp.intensity = 0f;
                    lamp.shadows = LightShadows.None;
                    lamp.enabled = false;
                    _lwLamp[side] = lamp;
                }

                BuildLightWingSet(0, _lwGapDeg);
                // Bit 1 marks set 0 as built, and the root stays inactive here.
                _lwBuilt |= 1;
                root.gameObject.SetActive(false);
            }

            if ((_lwBuilt & 2) == 0 && _wingFunnel != null)
            {
                // The bit is set before rasterising, so the funnel scan is tried only once even if
                // it finds no triangles or no gaps.
                _lwBuilt |= 2;
                float gx0 = -10.24f;
                bool[] occ = RasterWingPack(_wingFunnel, gx0, -9.2f, 0.08f, 256, 208);
                if (occ != null) _lwGapDeg2 = DetectLightWingGaps(occ, gx0, -9.2f, 0.08f, 256, 208);
                if (_lwGapDeg2 != null) BuildLightWingSet(1, _lwGapDeg2);
            }
        }

        /// <summary>
        /// Builds one ribbon petal per gap angle on each side, up to LwMaxPerSide, each with its
        /// own mesh, object and material, stored at slot (set * 2 + side) * LwMaxPerSide + g.
        /// </summary>
        private void BuildLightWingSet(int set, float[][] gaps)
        {
            if (gaps == null || _lwRoot == null) return;

            Texture2D tex = LightWingTexture();
            int cols = LwCols;
            float len = LwLen;
            float width = len * LwWidthRatio;
            int built = 0;

            for (int side = 0; side < 2; side++)
            {
                float[] sideGaps = gaps[side];
                if (sideGaps == null) continue;
                for (int g = 0; g < sideGaps.Length && g < LwMaxPerSide; g++)
                {
                    int idx = (set * 2 + side) * LwMaxPerSide + g;
                    float ang = sideGaps[g];
                    int vertCount = (LwRows + 1) * cols;
                    Vector3[] verts = new Vector3[vertCount];
                    Vector2[] uvs = new Vector2[vertCount];
                    Color[] colors = new Color[vertCount];

                    for (int row = 0; row <= LwRows; row++)
                    {
                        // t = row / 12 reaches 1 on the last row only when LwRows is 12. Row 6
                        // gives t 0.5, reach halfway from LwRoot to len, and sweep -0.25 * LwBow *
                        // len.
                        float t = row / 12f;
                        float reach = LwRoot + (len - LwRoot) * t;
                        float sweep = -LwBow * len * t * t;
                        // The width tapers to 0 at the tip and swells mid-length. At t 0.5 the
                        // factors are 0.683 and about 0.998, so half is about 0.34 * width.
                        float half = 0.5f * width * Mathf.Pow(1f - t, 0.55f) * (0.45f + 0.55f * Mathf.Sin(Mathf.PI * Mathf.Min(1f, t * 1.06f)));
                        // Vertex alpha is 0.32 at the root, rises mid-length, and falls to 0 at
                        // the tip through (1 - t)^0.35.
                        float alpha = Mathf.Clamp01((0.32f + 0.8f * Mathf.Sin(Mathf.PI * Mathf.Clamp01(t * 1.18f))) * Mathf.Pow(1f - t, 0.35f));
                        for (int c = 0; c < LwCols; c++)
                        {
                            int v = row * cols + c;
                            // Local x is the reach, y the width and z the backward sweep. A column
                            // offset of -1 maps to v 0 and +1 to v 1.
                            verts[v] = new Vector3(reach, half * LwColOff[c], sweep);
                            uvs[v] = new Vector2(t, (LwColOff[c] + 1f) * 0.5f);
                            colors[v] = new Color(1f, 1f, 1f, alpha);
                        }
                    }

                    // Six quads per row reach column index 6, so the mesh is right only when
                    // LwCols is 7.
                    int[] tris = new int[LwRows * 6 * 6];
                    int n = 0;
                    for (int row = 0; row < LwRows; row++)
                    {
                        for (int c = 0; c < 6; c++)
                        {
                            int v = row * cols + c;
                            tris[n++] = v;
                            tris[n++] = v + cols;
                            tris[n++] = v + 1;
                            tris[n++] = v + 1;
                            tris[n++] = v + cols;
                            tris[n++] = v + cols + 1;
                        }
                    }

                    Mesh mesh = new Mesh { name = "HZD_LightWing" + idx.ToString() };
                    mesh.vertices = verts;
                    mesh.triangles = tris;
                    mesh.uv = uvs;
                    mesh.colors = colors;
                    mesh.RecalculateBounds();

                    GameObject go = new GameObject("HZD_LightWing" + idx.ToString());
                    go.transform.SetParent(_lwRoot, false);
                    go.transform.localPosition = Vector3.zero;
                    // Rotation about backpack z by the gap angle in degrees. The left side gets
                    // 180 minus the right angle, so local +x points out through the gap on both
                    // sides.
                    go.transform.localRotation = Quaternion.Euler(0f, 0f, ang);
                    go.transform.localScale = Vector3.one;
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;

                    Material mat = LaserLineMat(new Color(0.86f, 0.95f, 1f));
                    mat.mainTexture = tex;
                    MeshRenderer mr = go.AddComponent<MeshRenderer>();
                    mr.sharedMaterial = mat;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;

                    _lwBlade[idx] = go.transform;
                    _lwMesh[idx] = mesh;
                    _lwMat[idx] = mat;
                    _lwBaseUv[idx] = uvs;
                    _lwUv[idx] = (Vector2[])uvs.Clone();
                    // Each petal gets a random phase between 0 and about 2π, stored with its angle
                    // and set number in the slot arrays.
                    _lwPhase[idx] = Random.Range(0f, 6.283f);
                    _lwAng[idx] = ang;
                    _lwSet[idx] = (byte)set;
                    built++;
                }
            }
            CarLog.Log("[StrikeFreedom] light wings set " + set.ToString() + ": " + built.ToString() + " petals");
        }

        /// <summary>
        /// Scans one arc of the mirrored grid for angular gaps. It returns up to LwMaxPerSide gap
        /// centres in degrees for the right side and their mirror images for the left, or null when
        /// none survive.
        /// </summary>
        private float[][] DetectLightWingGaps(bool[] occ, float gx0, float gy0, float cs, int nx, int ny)
        {
            // Sweep an arc at 7 units from -72 to +72 degrees in half-degree steps;
            // each run of free cells becomes a candidate gap (centre, width).
            List<Vector2> runs = new List<Vector2>();
            bool inGap = false;
            float gapStart = 0f;
            // 288 samples cover -72 to 71.5 degrees. The extra pass at s == 288 counts as blocked,
            // which closes any run still open.
            int steps = Mathf.RoundToInt(288f);
            for (int s = 0; s <= steps; s++)
            {
                bool free = false;
                if (s < steps)
                {
                    float rad = (-72f + s * 0.5f) * Mathf.Deg2Rad;
                    free = !OccAt(occ, gx0, gy0, cs, nx, ny, 7f * Mathf.Cos(rad), 7f * Mathf.Sin(rad));
                }
                if (free && !inGap)
                {
                    inGap = true;
                    gapStart = -72f + s * 0.5f;
                }
                else if (!free && inGap)
                {
                    inGap = false;
                    // The end is the last free sample. Free samples at s = 100 to 109 give start
                    // -22, end -17.5, width 4.5 and centre -19.75, which is kept. Runs that begin
                    // within the first degree or end within the last are dropped.
                    float gapEnd = -72f + (s - 1) * 0.5f;
                    if (gapEnd - gapStart >= 3f && gapStart > -71f && gapEnd < 71f)
                        runs.Add(new Vector2(0.5f * (gapStart + gapEnd), gapEnd - gapStart));
                }
            }

            // Keep only gaps that are also clear further in and further out.
            List<Vector2> gaps = new List<Vector2>();
            for (int i = 0; i < runs.Count; i++)
            {
                float rad = runs[i].x * Mathf.Deg2Rad;
                float cos = Mathf.Cos(rad);
                float sin = Mathf.Sin(rad);
                // Only the run centre is tested at radius 5 and radius 8.5.
                if (!OccAt(occ, gx0, gy0, cs, nx, ny, 5f * cos, 5f * sin) && !OccAt(occ, gx0, gy0, cs, nx, ny, 8.5f * cos, 8.5f * sin))
                    gaps.Add(runs[i]);
            }

            // The widest LwMaxPerSide gaps are kept, then reordered by ascending angle.
            gaps.Sort((a, b) => b.y.CompareTo(a.y));
            if (gaps.Count > LwMaxPerSide) gaps.RemoveRange(LwMaxPerSide, gaps.Count - LwMaxPerSide);
            gaps.Sort((a, b) => a.x.CompareTo(b.x));

            if (gaps.Count == 0)
            {
                CarLog.Warn("[StrikeFreedom] modelled wing has no clear gaps, no light wings");
                return null;
            }

            float[] right = new float[gaps.Count];
            float[] left = new float[gaps.Count];
            string list = "";
            for (int i = 0; i < gaps.Count; i++)
            {
                right[i] = gaps[i].x;
                // Mirroring about the y axis: -19.75 becomes 199.75.
                left[i] = 180f - gaps[i].x;
                list = list + (i > 0 ? ", " : "") + gaps[i].x.ToString("F0") + "deg";
            }
            CarLog.Log("[StrikeFreedom] light wing gaps: " + gaps.Count.ToString() + " per binder at " + list);
            return new float[][] { right, left };
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so dashing alone turns it on. Otherwise it needs
        /// auto-driving in flight mode, not exiting, with throttle above 0.5.
        /// </summary>
        private bool BoostGlowOn
        {
            get { return _dashOn || AutoDriving && _flightMode && !_flightExit && _throttle > 0.5f; }
        }
    }
}
