/*
 * Builds map-icon sprites entirely in code. Each builder fills a 128×128 colour array, with row 0
 * at the top, by painting shapes through the fill helpers. It then reverses the rows into Unity's
 * bottom-up texture order and wraps the texture in a centred sprite. Every fill goes through Plot,
 * which clips to the canvas and alpha-blends, so paint order decides what covers what. The vehicle
 * builder picks a silhouette from a lowercased profile key. The mech builders stack shared leg,
 * body, arm, shoulder and head layers before adding their own details, and all but Make end with a
 * dark outline pass.
 */
using System;
using UnityEngine;

namespace HorizonCar
{
    // Small pixel-art sprites for map icons, drawn in code (no external asset).
    public static class CarIcon
    {
        /// <summary>
        /// Canvas size for every icon; with the literal 128 pixels per unit given to Sprite.Create,
        /// an icon spans one world unit on each side.
        /// </summary>
        const int W = 128, H = 128;

        /// <summary>
        /// Draws one fixed orange vehicle with hard-coded colours, repeating inline the canvas
        /// setup and flip-and-wrap steps that NewCanvas and Finish provide, and without the outline
        /// pass.
        /// </summary>
        public static Sprite Make()
        {
            Color[] px = new Color[W * H];
            // Every pixel starts at zero alpha, so the first shape drawn on a pixel keeps its own
            // colour and alpha after blending.
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0, 0, 0, 0);

            Color body   = new Color(1.00f, 0.42f, 0.08f, 1f); // orange body
            Color shade  = new Color(0.72f, 0.26f, 0.04f, 1f); // shading / diesel strip
            Color glass  = new Color(0.08f, 0.10f, 0.14f, 1f); // windscreen
            Color tire   = new Color(0.05f, 0.05f, 0.06f, 1f); // wheels
            Color rim    = new Color(0.70f, 0.72f, 0.75f, 1f);
            Color lamp   = new Color(1.00f, 0.95f, 0.75f, 1f); // headlight
            Color brake  = new Color(0.90f, 0.08f, 0.05f, 1f); // taillight
            // The only partly transparent colour here: over the empty canvas it stays at alpha
            // 0.3, and the opaque parts drawn after it replace it wherever they overlap.
            Color shadow = new Color(0f, 0f, 0f, 0.3f);

            // contact shadow under the craft
            FillEllipse(px, 64, 108, 52, 7, shadow);

            // main low, wide monster-truck body
            FillPoly(px, new[]
            {
                new Vector2(8, 92), new Vector2(14, 80), new Vector2(34, 76), new Vector2(46, 56),
                new Vector2(62, 48), new Vector2(84, 50), new Vector2(96, 64), new Vector2(112, 72),
                new Vector2(120, 84), new Vector2(120, 92)
            }, body);
            // belly shading
            FillRect(px, 10, 90, 110, 4, shade);
            // huge exposed diesel exhaust stacks
            FillRect(px, 6, 70, 20, 4, shade);
            FillRect(px, 12, 74, 3, 14, shade);
            FillRect(px, 20, 74, 3, 14, shade);
            // cab / windscreen
            FillPoly(px, new[]
            {
                new Vector2(48, 73), new Vector2(57, 58), new Vector2(80, 56), new Vector2(91, 70), new Vector2(91, 73)
            }, glass);
            // headlight + taillight
            FillRect(px, 110, 78, 8, 4, lamp);
            FillRect(px, 8, 80, 5, 5, brake);
            // big knobbly wheels
            FillCircle(px, 38, 96, 17, tire);
            FillCircle(px, 96, 96, 17, tire);
            // Rims and hubs come after both tyres; being opaque they overwrite the centre, leaving
            // a tyre ring from radius 10 to 17 and a rim ring from 4 to 9.
            FillCircle(px, 38, 96, 9, rim);
            FillCircle(px, 96, 96, 9, rim);
            FillCircle(px, 38, 96, 3, tire);
            FillCircle(px, 96, 96, 3, tire);

            // No mip chain, so only this single 128-pixel level exists.
            Texture2D tex = new Texture2D(W, H, TextureFormat.ARGB32, false);
            // SetPixels fills from the bottom row up while the drawing code treats row 0 as the
            // top, so rows are reversed: canvas row 0 becomes texture row 127.
            Color[] flip = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    flip[y * W + x] = px[(H - 1 - y) * W + x];
            tex.SetPixels(flip);
            // SetPixels changes do not show on the texture until Apply uploads them.
            tex.Apply();
            // Point filtering keeps hard pixel edges instead of smoothing between neighbouring
            // texels.
            tex.filterMode = FilterMode.Point;
            Sprite s = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 128f);
            s.name = "HZD_CarIcon";
            return s;
        }

        // ---------------- rasterisation helpers (row 0 = top of image) ------------------

        static void Plot(Color[] px, int x, int y, Color c)
        {
            // Shapes may extend past the canvas, such as a wing-blade tip at y ≈ -2; those pixels
            // are dropped here instead of indexing outside the array.
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            px[y * W + x] = Blend(px[y * W + x], c);
        }

        /// <summary>
        /// Standard over-compositing on non-premultiplied colours: result alpha is src.a +
        /// dst.a·(1−src.a), and each channel is the alpha-weighted mix divided by that alpha.
        /// Example: a 0.3-alpha black over an empty pixel gives black at alpha 0.3; any opaque
        /// colour over anything gives that colour at alpha 1, which is why later opaque parts fully
        /// cover earlier ones.
        /// </summary>
        static Color Blend(Color dst, Color src)
        {
            float a = src.a + dst.a * (1 - src.a);
            // A near-zero combined alpha would divide by almost nothing, so such pixels become
            // fully transparent instead.
            if (a <= 0.001f) return new Color(0, 0, 0, 0);
            return new Color((src.r * src.a + dst.r * dst.a * (1 - src.a)) / a,
                             (src.g * src.a + dst.g * dst.a * (1 - src.a)) / a,
                             (src.b * src.a + dst.b * dst.a * (1 - src.a)) / a, a);
        }

        /// <summary>
        /// Covers columns x0..x0+w−1 and rows y0..y0+h−1; a zero or negative width or height draws
        /// nothing.
        /// </summary>
        static void FillRect(Color[] px, int x0, int y0, int w, int h, Color c)
        {
            for (int y = y0; y < y0 + h; y++)
                for (int x = x0; x < x0 + w; x++)
                    Plot(px, x, y, c);
        }

        /// <summary>
        /// Fills each pixel whose integer offset from the centre lies within r, comparing squared
        /// distances to avoid a square root; r = 0 plots only the centre pixel.
        /// </summary>
        static void FillCircle(Color[] px, int cx, int cy, int r, Color c)
        {
            int r2 = r * r;
            for (int y = -r; y <= r; y++)
                for (int x = -r; x <= r; x++)
                    if (x * x + y * y <= r2) Plot(px, cx + x, cy + y, c);
        }

        /// <summary>
        /// Same per-pixel test as the circle but with x²/rx² + y²/ry² ≤ 1 in floating point. For
        /// the car shadow (rx 50, ry 6) this covers rows cy−6..cy+6, with rows narrowing toward the
        /// top and bottom.
        /// </summary>
        static void FillEllipse(Color[] px, int cx, int cy, int rx, int ry, Color c)
        {
            for (int y = -ry; y <= ry; y++)
                for (int x = -rx; x <= rx; x++)
                    if ((float)(x * x) / (rx * rx) + (float)(y * y) / (ry * ry) <= 1f)
                        Plot(px, cx + x, cy + y, c);
        }

        // scanline polygon fill between the outermost edge crossings of each row
        static void FillPoly(Color[] px, Vector2[] poly, Color c)
        {
            // The row range comes from the rounded-up vertex heights, since edges are sampled only
            // at whole-number rows.
            int minY = int.MaxValue, maxY = int.MinValue;
            for (int i = 0; i < poly.Length; i++)
            {
                int iy = Mathf.CeilToInt(poly[i].y);
                if (iy < minY) minY = iy;
                if (iy > maxY) maxY = iy;
            }
            // Each non-horizontal edge that a row crosses gives one x, and the span between the
            // smallest and largest x is filled, so a row's concave notches get filled over. For
            // the glass quad (88,50),(110,50),(116,60),(88,60), row 55 meets the slanted edge at t
            // = 0.5, x = 113, and the left edge at x = 88, filling 88..113. Row 60 crosses
            // nothing, so the shape covers rows 50..59.
            for (int y = minY; y <= maxY; y++)
            {
                int? minX = null, maxX = null;
                for (int i = 0; i < poly.Length; i++)
                {
                    Vector2 a = poly[i], b = poly[(i + 1) % poly.Length];
                    // Half-open test: an edge's endpoint with the smaller y counts and the other
                    // does not. A vertex shared by two edges is therefore counted once, and
                    // horizontal edges never match, which keeps b.y − a.y nonzero in the division
                    // below.
                    if ((a.y <= y && b.y > y) || (b.y <= y && a.y > y))
                    {
                        float t = (y - a.y) / (b.y - a.y);
                        int x = Mathf.RoundToInt(a.x + t * (b.x - a.x));
                        if (minX == null || x < minX) minX = x;
                        if (maxX == null || x > maxX) maxX = x;
                    }
                }
                // Rows with no crossings, such as a polygon's bottom-edge row, are skipped.
                if (minX != null)
                    for (int x = minX.Value; x <= maxX.Value; x++) Plot(px, x, y, c);
            }
        }

        // ------- per-vehicle map icons (drawn in code) ---------------------------------

        static Color[] NewCanvas()
        {
            // Transparent starting canvas used by the per-vehicle and mech builders.
            Color[] px = new Color[W * H];
            for (int i = 0; i < px.Length; i++) px[i] = new Color(0, 0, 0, 0);
            return px;
        }

        /// <summary>
        /// Turns a top-down canvas into a sprite exactly as Make does inline: reverse rows for
        /// SetPixels, Apply, point filtering, centred pivot at 128 pixels per unit, then apply the
        /// given name.
        /// </summary>
        static Sprite Finish(Color[] px, string name)
        {
            Texture2D tex = new Texture2D(W, H, TextureFormat.ARGB32, false);
            Color[] flip = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    flip[y * W + x] = px[(H - 1 - y) * W + x];
            tex.SetPixels(flip);
            tex.Apply();
            tex.filterMode = FilterMode.Point;
            Sprite s = Sprite.Create(tex, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), 128f);
            s.name = name;
            return s;
        }

        // dark 1px outline around visible pixels so icons read on busy map terrain
        static void Keyline(Color[] px)
        {
            // Neighbours are read from a snapshot so that ink written during this pass never
            // counts as a visible neighbour; reading px directly would let the outline creep right
            // and down pixel by pixel along the scan.
            Color[] original = (Color[])px.Clone();
            Color ink = new Color(0.07f, 0.08f, 0.12f, 0.94f);
            // The outer border is skipped so the four neighbour indices stay inside the array;
            // border pixels never receive ink.
            for (int y = 1; y < H - 1; y++)
                for (int x = 1; x < W - 1; x++)
                {
                    // Only near-empty pixels (alpha ≤ 0.04) are inked, and only next to a left,
                    // right, upper or lower neighbour above 0.85. The ink replaces the pixel
                    // outright rather than blending, and a 0.26-alpha shadow pixel beside a tyre
                    // is left alone because its own alpha is too high.
                    if (original[y * W + x].a > 0.04f) continue;
                    if (original[(y - 1) * W + x].a > 0.85f || original[(y + 1) * W + x].a > 0.85f ||
                        original[y * W + x - 1].a > 0.85f || original[y * W + x + 1].a > 0.85f)
                        px[y * W + x] = ink;
                }
        }

        /// <summary>
        /// Three nested opaque circles: tyre of radius r, rim r−5, and hub r−10 but at least 2. For
        /// r = 16 that gives 16, 11 and 6, so the tyre and rim rings are each 5 pixels wide; for r
        /// of 12 or less the hub stays at radius 2.
        /// </summary>
        static void Wheel(Color[] px, int cx, int cy, int r, Color tire, Color rim)
        {
            FillCircle(px, cx, cy, r, tire);
            FillCircle(px, cx, cy, r - 5, rim);
            FillCircle(px, cx, cy, Mathf.Max(2, r - 10), tire);
        }

        // paint-matched, side-profile supercar/truck silhouette for this profile
        public static Sprite MakeCar(CarProfile p)
        {
            Color[] px = NewCanvas();
            Color body = p.BodyColor;
            // Paint alpha is forced to 1 so the body fully covers the shadow and clears the
            // keyline's 0.85 threshold.
            body.a = 1f;
            // Paint whose channels sum below 0.42, for example pure black (sum 0), is swapped for
            // a grey summing to 0.57. The three-argument Color constructor gives it alpha 1.
            if (body.r + body.g + body.b < 0.42f) body = new Color(0.17f, 0.18f, 0.22f); // visible on dark map
            // Shade is 55% of the final body colour, so it also follows the swapped grey.
            Color shade = new Color(body.r * 0.55f, body.g * 0.55f, body.b * 0.55f, 1f);
            Color glass = new Color(0.10f, 0.13f, 0.18f, 1f);
            Color tire  = new Color(0.05f, 0.05f, 0.06f, 1f);
            Color rim   = new Color(0.72f, 0.74f, 0.78f, 1f);
            Color lamp  = new Color(1.00f, 0.96f, 0.78f, 1f);
            Color brakeC= new Color(0.95f, 0.10f, 0.07f, 1f);
            Color seam  = new Color(1f, 1f, 1f, 0.22f);
            Color ground= new Color(0f, 0f, 0f, 0.26f);

            FillEllipse(px, 64, 112, 50, 6, ground);

            // A null key becomes empty and matches no branch, falling through to the generic
            // shape. Matching is by substring and the first hit wins, so a key containing two
            // tested words takes the earlier branch.
            string key = p.Key == null ? "" : p.Key.ToLowerInvariant();
            if (key.Contains("dayun"))
            {
                // slab-sided box truck silhouette (long, tall, cab at the right)
                FillRect(px, 10, 40, 72, 46, new Color(0.84f, 0.85f, 0.89f));
                // Darker strips along the top and left edges outline the cargo box, whose colours
                // are fixed and ignore the paint.
                FillRect(px, 10, 40, 72, 3, new Color(0.52f, 0.54f, 0.59f));
                FillRect(px, 10, 40, 3, 46, new Color(0.52f, 0.54f, 0.59f));
                // The paint-coloured cab is drawn after the box and overlaps its right edge at
                // columns 80–81.
                FillPoly(px, new[]
                {
                    new Vector2(80, 96), new Vector2(80, 60), new Vector2(86, 46),
                    new Vector2(110, 46), new Vector2(120, 60), new Vector2(120, 96)
                }, body);
                FillPoly(px, new[] { new Vector2(88, 50), new Vector2(110, 50), new Vector2(116, 60), new Vector2(88, 60) }, glass);
                FillRect(px, 118, 62, 3, 6, lamp);
                // Three box wheels spaced 20 pixels apart, then a slightly larger wheel under the
                // cab.
                Wheel(px, 26, 94, 15, tire, rim);
                Wheel(px, 46, 94, 15, tire, rim);
                Wheel(px, 66, 94, 15, tire, rim);
                Wheel(px, 104, 94, 16, tire, rim);
            }
            else if (key.Contains("g63"))
            {
                // Tall, boxy outline whose roof is flat from x 38 to 88.
                FillPoly(px, new[]
                {
                    new Vector2(12, 98), new Vector2(12, 74), new Vector2(17, 62), new Vector2(30, 58),
                    new Vector2(38, 46), new Vector2(88, 46), new Vector2(98, 54), new Vector2(106, 60),
                    new Vector2(114, 74), new Vector2(120, 78), new Vector2(120, 98)
                }, body);
                FillPoly(px, new[] { new Vector2(40, 58), new Vector2(46, 48), new Vector2(86, 48), new Vector2(96, 56), new Vector2(96, 63), new Vector2(42, 63) }, glass);
                FillRect(px, 14, 74, 104, 5, shade);
                // Short shade bars sit just above the roof line (rows 42–45) at its front and back
                // ends.
                FillRect(px, 16, 42, 18, 4, shade);
                FillRect(px, 84, 42, 18, 4, shade);
                FillRect(px, 112, 62, 7, 5, lamp);
                FillRect(px, 12, 78, 5, 7, brakeC);
                Wheel(px, 34, 94, 17, tire, rim);
                Wheel(px, 98, 94, 17, tire, rim);
            }
            else if (key.Contains("amg"))
            {
                FillPoly(px, new[]
                {
                    new Vector2(10, 96), new Vector2(10, 78), new Vector2(24, 74), new Vector2(34, 56),
                    new Vector2(52, 50), new Vector2(66, 52), new Vector2(76, 62), new Vector2(94, 68),
                    new Vector2(112, 74), new Vector2(120, 84), new Vector2(120, 96)
                }, body);
                FillPoly(px, new[] { new Vector2(36, 57), new Vector2(54, 51), new Vector2(66, 53), new Vector2(76, 62), new Vector2(76, 66), new Vector2(38, 66) }, glass);
                FillRect(px, 12, 90, 104, 5, shade);
                // Rear exhaust pair, like the one in Make: a horizontal bar with two vertical
                // pipes below it, all in the shade colour.
                FillRect(px, 8, 72, 24, 4, shade);
                FillRect(px, 14, 76, 3, 12, shade);
                FillRect(px, 24, 76, 3, 12, shade);
                FillRect(px, 112, 80, 7, 5, lamp);
                FillRect(px, 10, 84, 5, 5, brakeC);
                Wheel(px, 34, 94, 16, tire, rim);
                Wheel(px, 98, 94, 16, tire, rim);
            }
            else if (key.Contains("taycan") || key.Contains("tesla"))
            {
                // Taycan / Tesla: long low sleek supercar silhouette, paint-matched
                FillPoly(px, new[]
                {
                    new Vector2(10, 96), new Vector2(10, 82), new Vector2(20, 78), new Vector2(28, 60),
                    new Vector2(40, 50), new Vector2(70, 50), new Vector2(82, 58), new Vector2(96, 70),
                    new Vector2(112, 76), new Vector2(120, 84), new Vector2(120, 96)
                }, body);
                FillPoly(px, new[] { new Vector2(32, 60), new Vector2(43, 51), new Vector2(69, 51), new Vector2(79, 59), new Vector2(79, 64), new Vector2(34, 64) }, glass);
                FillRect(px, 12, 90, 104, 5, shade);
                FillRect(px, 112, 80, 7, 5, lamp);
                FillRect(px, 10, 84, 5, 5, brakeC);
                Wheel(px, 34, 94, 16, tire, rim);
                Wheel(px, 98, 94, 16, tire, rim);
            }
            else
            {
                // generic sports car with exhaust stacks
                FillPoly(px, new[]
                {
                    new Vector2(10, 96), new Vector2(10, 82), new Vector2(22, 78), new Vector2(32, 62),
                    new Vector2(46, 56), new Vector2(60, 56), new Vector2(72, 64), new Vector2(88, 70),
                    new Vector2(108, 76), new Vector2(120, 84), new Vector2(120, 96)
                }, body);
                FillPoly(px, new[] { new Vector2(34, 62), new Vector2(47, 57), new Vector2(60, 57), new Vector2(71, 65), new Vector2(71, 69), new Vector2(36, 69) }, glass);
                FillRect(px, 12, 90, 106, 5, shade);
                FillRect(px, 8, 74, 22, 4, shade);
                FillRect(px, 14, 78, 3, 12, shade);
                FillRect(px, 23, 78, 3, 12, shade);
                FillRect(px, 113, 82, 7, 4, lamp);
                FillRect(px, 10, 84, 5, 5, brakeC);
                Wheel(px, 34, 94, 16, tire, rim);
                Wheel(px, 98, 94, 16, tire, rim);
            }

            // light streak on every vehicle
            FillRect(px, 44, 50, 26, 2, seam);

            // The outline runs after every shape, including the seam, so it traces the finished
            // silhouette.
            Keyline(px);
            // The sprite name keeps the key's original casing and uses "car" when the key is null.
            return Finish(px, "HZD_Icon_" + (p.Key == null ? "car" : p.Key));
        }

        // ------------- mobile suit icons (front standing pose) -------------

        static Color[] MechCanvas()
        {
            // Each mech canvas gets a shadow ellipse across rows 113–123 before any part is drawn.
            Color[] px = NewCanvas();
            Color ground = new Color(0f, 0f, 0f, 0.26f);
            FillEllipse(px, 64, 118, 34, 5, ground);
            return px;
        }

        /// <summary>
        /// Two legs 14 wide and 30 tall from row 78, darker shins over their lower parts, and wider
        /// feet at rows 106–111 that meet at x 64 and together span 42..85.
        /// </summary>
        static void MechLegs(Color[] px, Color main, Color dark, Color accent)
        {
            FillRect(px, 48, 78, 14, 30, main);
            FillRect(px, 66, 78, 14, 30, main);
            FillRect(px, 49, 94, 12, 12, dark);
            FillRect(px, 67, 94, 12, 12, dark);
            FillRect(px, 42, 106, 22, 6, accent);
            FillRect(px, 64, 106, 22, 6, accent);
        }

        /// <summary>
        /// Six-sided torso over rows 40–72, then a dark waist block overlapping its lower edge and
        /// a trim band across it; callers paint later details over these.
        /// </summary>
        static void MechBody(Color[] px, Color main, Color dark)
        {
            FillPoly(px, new[]
            {
                new Vector2(46, 40), new Vector2(82, 40), new Vector2(86, 60), new Vector2(78, 72), new Vector2(50, 72), new Vector2(42, 60)
            }, main);
            FillRect(px, 52, 70, 24, 12, dark); // waist
            FillRect(px, 51, 58, 26, 3, dark); // waist trim
        }

        /// <summary>
        /// Dark forearm bars just outside the torso at x 31–40 and 87–96, each ending in a
        /// main-colour fist centred on row 90.
        /// </summary>
        static void MechArms(Color[] px, Color main, Color dark)
        {
            FillRect(px, 31, 58, 10, 30, dark);
            FillRect(px, 87, 58, 10, 30, dark);
            FillCircle(px, 36, 90, 5, main);
            FillCircle(px, 92, 90, 5, main);
        }

        /// <summary>
        /// Neck first, then the face plate over it, then the sensor band; the builders later paint
        /// fins and eyes at coordinates relative to this fixed layout.
        /// </summary>
        static void MechHead(Color[] px, Color main, Color dark, Color visor)
        {
            FillRect(px, 58, 32, 12, 8, dark); // neck
            FillRect(px, 56, 18, 16, 15, main); // face plate
            FillRect(px, 59, 24, 10, 4, visor); // sensor band
        }

        /// <summary>
        /// h sets only the slab height: 20, 18, 22 and 26 across the four mech builders. Because
        /// the slabs are drawn after the arms, any h above 18 overlaps the arm tops that start at
        /// row 58.
        /// </summary>
        static void MechShoulders(Color[] px, Color main, int h)
        {
            // wide shoulder slabs on either side of the body
            FillRect(px, 26, 40, 20, h, main);
            FillRect(px, 82, 40, 20, h, main);
        }

        /// <summary>
        /// White mech with dark and red trim: the shared layers go down first, then chest colour,
        /// three crest fins and a layered left shoulder plate are painted over them, and finally
        /// the outline.
        /// </summary>
        public static Sprite MakeGundam()
        {
            Color white = new Color(0.93f, 0.94f, 0.96f, 1f);
            Color dark = new Color(0.21f, 0.22f, 0.26f, 1f);
            Color red = new Color(0.80f, 0.06f, 0.07f, 1f);
            Color mustache = new Color(0.96f, 0.79f, 0.24f, 1f);
            Color visor = new Color(0.42f, 1.00f, 0.58f, 1f);

            Color[] px = MechCanvas();
            MechLegs(px, white, dark, red);
            MechBody(px, white, dark);
            MechArms(px, white, dark);
            MechShoulders(px, white, 20);
            MechHead(px, white, dark, visor);

            // red chest with yellow moustache + V-fin palette
            FillRect(px, 57, 46, 14, 7, red); // lower face / chin
            FillRect(px, 51, 63, 26, 4, red); // chest red band
            // Each side fin is a thin triangle running from beside the face up toward the top of
            // the canvas; the third, centred fin completes the crest.
            FillPoly(px, new[] { new Vector2(57, 21), new Vector2(41, 6), new Vector2(55, 19) }, mustache);
            FillPoly(px, new[] { new Vector2(71, 21), new Vector2(87, 6), new Vector2(73, 19) }, mustache);
            FillPoly(px, new[] { new Vector2(62, 17), new Vector2(64, 4), new Vector2(66, 17) }, mustache);

            // left shoulder with emblem
            FillPoly(px, new[] { new Vector2(18, 58), new Vector2(33, 53), new Vector2(38, 61), new Vector2(38, 92), new Vector2(28, 99), new Vector2(18, 92) }, dark);
            // A lighter inner plate about two pixels inside the dark outer one leaves a dark
            // border around it.
            FillPoly(px, new[] { new Vector2(20, 60), new Vector2(32, 55), new Vector2(36, 62), new Vector2(36, 90), new Vector2(28, 96), new Vector2(20, 90) }, new Color(0.82f, 0.84f, 0.89f, 1f));
            FillRect(px, 24, 58, 8, 3, red);
            FillCircle(px, 28, 74, 4, red); // emblem

            Keyline(px);
            return Finish(px, "HZD_Icon_Unicorn");
        }

        // Strike Freedom: white body with blue wing blades. The translucent blades are
        // drawn first, so the body covers them and only the parts that stick out past
        // the shoulders show.
        public static Sprite MakeStrikeFreedom()
        {
            Color white = new Color(0.95f, 0.96f, 0.98f, 1f);
            Color dark = new Color(0.2f, 0.21f, 0.25f, 1f);
            Color blue = new Color(0.15f, 0.34f, 0.82f, 1f);
            Color gold = new Color(0.97f, 0.80f, 0.24f, 1f);
            Color visor = new Color(0.55f, 0.95f, 1f, 1f);
            Color ice = new Color(0.35f, 0.82f, 1f, 1f);

            Color[] px = MechCanvas();

            // wing-blade rings behind the body
            WingBlade(px, new Vector2(44, 44), -118, 52, 9, ice, 0.75f);
            // The left blades fan out at -118°, -150° and 152°, and the right ones mirror them at
            // 180° minus each angle (-62°, -30°, 28°). Lower blades in each fan are shorter and
            // fainter.
            WingBlade(px, new Vector2(44, 46), -150, 46, 8, ice, 0.65f);
            WingBlade(px, new Vector2(44, 50), 152, 40, 8, ice, 0.55f);
            WingBlade(px, new Vector2(84, 44), -62, 52, 9, ice, 0.75f);
            WingBlade(px, new Vector2(84, 46), -30, 46, 8, ice, 0.65f);
            WingBlade(px, new Vector2(84, 50), 28, 40, 8, ice, 0.55f);

            MechLegs(px, white, dark, blue);
            MechBody(px, white, dark);
            MechArms(px, white, dark);
            MechShoulders(px, white, 18);
            MechHead(px, white, dark, visor);

            FillRect(px, 57, 47, 14, 6, blue); // chin
            FillRect(px, 51, 63, 26, 4, blue);
            // gold head fins
            FillPoly(px, new[] { new Vector2(57, 21), new Vector2(42, 6), new Vector2(55, 19) }, gold);
            FillPoly(px, new[] { new Vector2(71, 21), new Vector2(86, 6), new Vector2(73, 19) }, gold);

            // rear wing emitter hints at the shoulders
            FillRect(px, 30, 28, 16, 10, dark);
            // Dark blocks at rows 28–37 above each shoulder, each topped by a 2-row gold edge.
            FillRect(px, 82, 28, 16, 10, dark);
            FillRect(px, 30, 28, 16, 2, gold);
            FillRect(px, 82, 28, 16, 2, gold);

            Keyline(px);
            return Finish(px, "HZD_Icon_StrikeFreedom");
        }

        // one blade = outer shape + lighter, narrower inner shape
        static void WingBlade(Color[] px, Vector2 root, float deg, float len, float wid, Color c, float alpha)
        {
            // Angles are in degrees with y growing downward, so negative angles point up. For
            // -118°, dir ≈ (-0.47, -0.88); from root (44,44) with length 52 the tip lands near
            // (19.6, -1.9), just above the canvas, where Plot clips it.
            float rad = deg * Mathf.Deg2Rad;
            Vector2 dir = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            // Perpendicular to the blade axis, used to widen the blade equally on both sides.
            Vector2 perp = new Vector2(-dir.y, dir.x);
            Vector2 tip = root + dir * len;
            Vector2 mid = root + dir * (len * 0.55f);
            float a = alpha;
            Color outer = new Color(c.r, c.g, c.b, a);
            // The outer shape is 3 pixels wide at the root (±1.5), widest at 55% of the length
            // (±wid) and pointed at the tip. With alpha at most 0.75, its edge pixels stay under
            // the keyline's 0.85 threshold.
            FillPoly(px, new[] { root + perp * 1.5f, mid + perp * wid, tip, mid - perp * wid, root - perp * 1.5f }, outer);
            Color inner = new Color(0.92f, 0.99f, 1f, a * 0.85f);
            // The inner streak shares the tip but is only ±1.6 wide; blending it over the outer
            // shape raises alpha, for example 0.6375 over 0.75 gives about 0.91.
            FillPoly(px, new[] { root + perp * 0.6f, mid + perp * 1.6f, tip, mid - perp * 1.6f, root - perp * 0.6f }, inner);
        }

        /// <summary>
        /// Green mech with a single round eye, a shield hanging past the left arm and a hand-weapon
        /// block on the right, drawn over the shared layers before the outline.
        /// </summary>
        public static Sprite MakeZaku()
        {
            Color green = new Color(0.34f, 0.46f, 0.25f, 1f);
            Color dark = new Color(0.20f, 0.26f, 0.16f, 1f);
            Color gray = new Color(0.30f, 0.32f, 0.34f, 1f);
            Color leg = new Color(0.85f, 0.83f, 0.70f, 1f);
            Color mono = new Color(1.00f, 0.30f, 0.55f, 1f);

            Color[] px = MechCanvas();
            MechLegs(px, green, dark, leg);
            MechBody(px, green, dark);
            MechArms(px, green, gray);
            MechShoulders(px, green, 22);
            MechHead(px, green, dark, mono);

            // dome head + fang antennae
            FillRect(px, 58, 24, 12, 5, new Color(0.10f, 0.12f, 0.09f, 1f));
            // The dark band just drawn covers the visor band from MechHead, leaving this circle as
            // the only eye colour.
            FillCircle(px, 64, 26, 3, mono);
            FillRect(px, 61, 29, 6, 4, dark);

            // shield hanging off the left arm
            FillPoly(px, new[]
            {
                new Vector2(24, 36), new Vector2(48, 36), new Vector2(49, 62), new Vector2(25, 63), new Vector2(22, 50)
            }, green);
            // A small grey triangle hangs off the shield's top-left corner, sharing its first
            // vertex.
            FillPoly(px, new[] { new Vector2(24, 36), new Vector2(18, 40), new Vector2(25, 43) }, gray);

            // grip arm + heat hawk
            FillRect(px, 56, 44, 5, 10, leg); // grip frame
            FillRect(px, 67, 44, 5, 10, leg);
            // The weapon grip sits right of the right fist, and the dark blocks drawn after it
            // overlap its ends.
            FillRect(px, 94, 84, 24, 7, gray); // hawk grip
            FillRect(px, 102, 91, 7, 10, gray);
            FillRect(px, 114, 82, 5, 11, dark); // heat tube hint
            FillRect(px, 94, 91, 8, 6, dark);

            Keyline(px);
            return Finish(px, "HZD_Icon_Zaku");
        }

        // Zaku III: mass-produced refinement - more angular/geometric head, larger
        // chest plate, custom shoulder blocks, recolored green/grey with an orange lamp,
        // and dropped legs (iconic "Zaku dropping" pose overlay on the standing body).
        public static Sprite MakeZakuIII()
        {
            Color green = new Color(0.27f, 0.39f, 0.31f, 1f);
            Color dark = new Color(0.15f, 0.21f, 0.17f, 1f);
            Color gray = new Color(0.33f, 0.33f, 0.31f, 1f);
            Color leg = new Color(0.80f, 0.78f, 0.62f, 1f);
            Color orange = new Color(1.00f, 0.46f, 0.20f, 1f);

            Color[] px = MechCanvas();
            MechLegs(px, green, dark, leg);
            MechBody(px, green, dark);
            MechArms(px, green, gray);
            // The tallest shoulders of the set (rows 40–65) cover the arm tops down to row 65.
            MechShoulders(px, green, 26);
            MechHead(px, green, dark, orange);

            // the refined Zaku III head: flatter dome + lamp hole
            FillRect(px, 58, 24, 12, 5, new Color(0.10f, 0.12f, 0.09f, 1f));
            FillCircle(px, 64, 26, 3, orange);
            FillRect(px, 61, 29, 6, 4, dark);

            // Zaku III shield: taller rectangular plate on the left arm
            FillPoly(px, new[]
            {
                new Vector2(22, 34), new Vector2(48, 34), new Vector2(50, 64), new Vector2(24, 65), new Vector2(20, 50)
            }, green);
            FillPoly(px, new[] { new Vector2(22, 34), new Vector2(15, 39), new Vector2(23, 42) }, gray);

            FillRect(px, 56, 44, 5, 11, leg);
            FillRect(px, 67, 44, 5, 11, leg);
            FillRect(px, 92, 84, 32, 6, gray); // hawk grip
            FillRect(px, 100, 90, 6, 10, gray);
            FillRect(px, 116, 81, 4, 12, dark); // heat tube
            FillRect(px, 92, 90, 8, 6, dark); // trigger

            // dropping pose overlay: thigh shield block at the hip
            FillRect(px, 34, 70, 6, 26, leg);
            // The grey plate is drawn after the leg-coloured bar at x 34–39 and covers its lowest
            // rows from 92.
            FillPoly(px, new[] { new Vector2(28, 92), new Vector2(46, 92), new Vector2(47, 104), new Vector2(34, 112), new Vector2(27, 100) }, gray);

            Keyline(px);
            return Finish(px, "HZD_Icon_Zaku3");
        }
    }
}
