using System;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using ModdingForDummies.AssetManagement;
using Sirenix.Serialization;

namespace HorizonCar
{
    // ----------------------------------------------------------------------
    // First-person cockpit camera (seat placement + hiding the unit's own geometry).
    // ----------------------------------------------------------------------
    internal static class MechCockpit
    {
        /// <summary>
        /// These are static, one hide state and renderer list for every caller of Track; only the
        /// caller that hid (its own active flag) restores them.
        /// </summary>
        private static bool _hidden;
        private static Renderer[] _hiddenR;

        // Camera seat: just above the shoulder line, slightly forward - inside the open cockpit.
        public static Vector3 SeatPoint(Transform pelvis, Vector3 neckOff)
        {
            return MechCockpitInterior.SeatPoint(pelvis, neckOff);
        }

        // Called every frame: while driving in first person the camera is driven to the seat,
        // otherwise it is restored to its home pose.
        public static void Track(Landfall.TABS.PossesionCamera cam, Transform pelvis, Vector3 neckOff,
            bool driving, bool firstPerson, ref bool active, Vector3 homePos, Quaternion homeRot,
            Transform[] hideRoots = null, GameObject cockpit = null)
        {
            if (cam == null) return;
            Transform ct = cam.transform;
            if (driving && firstPerson)
            {
                // Rotation is left to the game so aiming still works from the seat.
                ct.position = SeatPoint(pelvis, neckOff);          // no rotation - keep the game's aim
                active = true;
                if (cockpit != null)
                {
                    if (!cockpit.activeSelf) cockpit.SetActive(true);
                    MechCockpitInterior.Pose(cockpit, pelvis, neckOff);
                }
                // Hide runs only on the transition into first person. Renderers are collected
                // once, so renderers added under the roots while hidden stay visible.
                if (!_hidden) { _hidden = true; Hide(hideRoots, true); }
            }
            else
            {
                if (cockpit != null && cockpit.activeSelf) cockpit.SetActive(false);
                // The home pose is restored only if this camera was moved. The caller owns the
                // flag through ref, so only the caller that hid restores, reusing the hide's list.
                if (active) { active = false; ct.localPosition = homePos; ct.localRotation = homeRot; if (_hidden) { _hidden = false; Hide(null, false); } }
            }
        }

        // Hide/restore the unit's visible geometry so the open cockpit looks out of its head.
        static void Hide(Transform[] roots, bool hide)
        {
            if (hide)
            {
                int n = 0;
                // The first pass counts so the array is sized exactly, and the second pass fills
                // it. Passing true to GetComponentsInChildren includes inactive children.
                if (roots != null) for (int i = 0; i < roots.Length; i++) if (roots[i] != null) n += roots[i].GetComponentsInChildren<Renderer>(true).Length;
                _hiddenR = new Renderer[n];
                int k = 0;
                if (roots != null) for (int i = 0; i < roots.Length; i++)
                {
                    if (roots[i] == null) continue;
                    Renderer[] rr = roots[i].GetComponentsInChildren<Renderer>(true);
                    for (int j = 0; j < rr.Length; j++) _hiddenR[k++] = rr[j];
                }
            }
            // Restoring without an earlier hide does nothing.
            if (_hiddenR == null) return;
            for (int i = 0; i < _hiddenR.Length; i++)
                if (_hiddenR[i] != null) _hiddenR[i].enabled = !hide;
            // The list is dropped after restoring so the next hide collects fresh renderers.
            if (!hide) _hiddenR = null;
        }

    }

    // ----------------------------------------------------------------------
    // Open mech cockpit - built from primitives so it depends on no external
    // asset bundle. Placed at the seat point every frame.
    // ----------------------------------------------------------------------
    internal static class MechCockpitInterior
    {
        // Seat lies along the pelvis->head axis, pushed slightly forward.
        public const float SeatUp = 0.58f;
        public const float SeatFwd = 0.16f;

        // Camera position: forward of the pelvis/shoulder line, along the pelvis->head axis.
        public static Vector3 SeatPoint(Transform pelvis, Vector3 neckOff)
        {
            // A missing pelvis puts the seat at the world origin.
            if (pelvis == null) return Vector3.zero;
            float L = neckOff.magnitude;
            // Example: neckOff (0,1,0) gives L = 1 and the local point (0, 0.58, 0.16). Because
            // the forward push scales with L, the seat keeps the same proportions on any unit
            // size.
            return pelvis.TransformPoint(neckOff * SeatUp + Vector3.forward * (L * SeatFwd));
        }

        // Per-frame placement at the seat, aligned with the pelvis.
        public static void Pose(GameObject cockpit, Transform pelvis, Vector3 neckOff)
        {
            if (cockpit == null || pelvis == null) return;
            Transform t = cockpit.transform;
            t.position = SeatPoint(pelvis, neckOff);
            // The frame turns with the body, while the camera's rotation stays with the game.
            t.rotation = pelvis.rotation;
        }

        // Built once under root, inactive until first-person driving starts.
        public static GameObject Build(Transform root, Transform pelvis, Vector3 neckOff, Color accent)
        {
            GameObject cpit = new GameObject("MechCockpit");
            cpit.transform.SetParent(root, false);
            cpit.transform.localPosition = Vector3.zero; cpit.transform.localRotation = Quaternion.identity;
            // The 0.05 floor keeps boxes from collapsing to zero size when the neck offset is
            // zero. SeatPoint uses the unclamped length.
            float len = Mathf.Max(0.05f, neckOff.magnitude);

            // Backing surfaces.
            Material panelMat = Mat(new Color(0.085f, 0.095f, 0.115f), 0.35f, 0.35f, null);
            Material trimMat = Mat(new Color(0.135f, 0.145f, 0.175f), 0.45f, 0.30f, null);
            Material rimMat = Mat(new Color(0.05f, 0.058f, 0.07f), 0.25f, 0.6f, null);
            // Glow color = the unit's accent tone.
            Material glowMat = Mat(new Color(0.02f, 0.03f, 0.045f), 0.9f, 0f, accent * 1.25f);
            Material glowMatDim = Mat(new Color(0.02f, 0.03f, 0.045f), 0.9f, 0f, accent * 0.45f);

            // Canopy: a thin beam at the top with a short angled bar joining each side.
            Box(cpit.transform, "canopy_top_c", new Vector3(0f, 0.615f - 0.303f, 0.55f), new Vector3(0.1f, 0.016f, 0.03f), rimMat, len);
            Box(cpit.transform, "canopy_top_L", new Vector3(-0.16f, 0.3f, 0.55f), new Vector3(0.30f, 0.016f, 0.03f), rimMat, len, Quaternion.Euler(0f, 0f, 6f));
            // Its x, 0.16, mirrors the left beam's −0.16.
            Box(cpit.transform, "canopy_top_R", new Vector3(0.16f, 0.3f, 0.55f), new Vector3(0.30f, 0.016f, 0.03f), rimMat, len, Quaternion.Euler(0f, 0f, -6f));
            for (int i = 0; i < 2; i++)
            {
                // i = 0 is the left side (side −1, yaw +20) and i = 1 is the right side.
                float side = i == 0 ? -1f : 1f;
                float yaw = i == 0 ? 20f : -20f;
                // splayed side sill with glowing lips, plus a canopy post, wing and side wall per side.
                Transform sill = new GameObject("sill" + i).transform;
                sill.SetParent(cpit.transform, false);
                // The sill's children are placed in its yawed frame, so their offsets follow the
                // splay.
                sill.localPosition = new Vector3(side * 0.27f, -0.085f, 0.12f) * len;
                sill.localRotation = Quaternion.Euler(0f, yaw, 0f);  // bar lies along the splay axis
                Box(sill, "body", Vector3.zero, new Vector3(0.16f, 0.022f, 0.34f), trimMat, len);
                Box(sill, "lip", new Vector3(0f, 0.014f, 0.168f), new Vector3(0.17f, 0.005f, 0.006f), glowMatDim, len);
                Box(sill, "rear_lip", new Vector3(0f, 0.014f, -0.162f), new Vector3(0.15f, 0.005f, 0.005f), glowMatDim, len);
                // small tick marks on the sill
                for (int m = 0; m < 6; m++)
                    Box(sill, "tick" + m, new Vector3((m - 2.5f) * 0.026f, 0.016f, 0.135f), new Vector3(0.013f, 0.003f, 0.034f), (m % 2 == 0) ? glowMat : glowMatDim, len);
                Box(cpit.transform, "post" + i, new Vector3(side * 0.30f, -0.303f + 0.323f, 0.32f), new Vector3(0.016f, 0.17f, 0.03f), rimMat, len, Quaternion.Euler(0f, yaw, 0f));
                Box(cpit.transform, "wing" + i, new Vector3(side * 0.265f, -0.303f + 0.418f, 0.26f), new Vector3(0.14f, 0.014f, 0.028f), rimMat, len, Quaternion.Euler(0f, yaw, side * 22f));
                Box(cpit.transform, "wall" + i, new Vector3(side * 0.325f, -0.303f + 0.313f, 0.01f), new Vector3(0.02f, 0.30f, 0.34f), panelMat, len, Quaternion.Euler(0f, yaw, 0f));
            }
            // Seat ring, backrest and floor below the view.
            Box(cpit.transform, "seat_rim_c", new Vector3(0f, -0.105f, 0.18f), new Vector3(0.20f, 0.028f, 0.10f), trimMat, len);
            Box(cpit.transform, "seat_rim_L", new Vector3(-0.115f, -0.08f, 0.155f), new Vector3(0.11f, 0.028f, 0.09f), trimMat, len, Quaternion.Euler(0f, 0f, 28f));
            Box(cpit.transform, "seat_rim_R", new Vector3(0.115f, -0.08f, 0.155f), new Vector3(0.11f, 0.028f, 0.09f), trimMat, len, Quaternion.Euler(0f, 0f, -28f));
            Box(cpit.transform, "seat_rim_glow", new Vector3(0f, -0.089f, 0.229f), new Vector3(0.17f, 0.004f, 0.004f), glowMatDim, len);
            Box(cpit.transform, "seat_back", new Vector3(0f, -0.15f, -0.095f), new Vector3(0.26f, 0.38f, 0.05f), trimMat, len);
            Box(cpit.transform, "floor", new Vector3(0f, -0.3f, 0.10f), new Vector3(0.52f, 0.02f, 0.38f), panelMat, len);
            // Centre reticle crosshair (thin glowing cross).
            Box(cpit.transform, "retic_h", new Vector3(0f, 0.005f, 0.5f), new Vector3(0.11f, 0.0022f, 0.002f), glowMatDim, len);
            Box(cpit.transform, "retic_v", new Vector3(0f, 0.005f, 0.5f), new Vector3(0.0022f, 0.11f, 0.002f), glowMatDim, len);
            // Four corner marks around the cross.
            for (int c = 0; c < 4; c++)
            {
                // Bit 0 picks left or right and bit 1 picks top or bottom: c = 0 is top-left and c
                // = 3 is bottom-right.
                float cx = ((c & 1) == 0) ? -0.075f : 0.075f;
                float cy = ((c & 2) == 0) ? 0.058f : -0.058f;
                Box(cpit.transform, "retic_c" + c, new Vector3(cx, cy, 0.5f), new Vector3(0.018f, 0.0022f, 0.002f), glowMatDim, len);
            }
            // OnGUI does not run on inactive objects, so the tint shows only while the cockpit is
            // active.
            cpit.AddComponent<MechCockpitTint>(); // full-screen tint while the cockpit is active
            // Built inactive. Track activates it only during first-person driving.
            cpit.SetActive(false);
            return cpit;
        }

        // All primitives are scaled by `len`, the neck offset length.
        static Transform Box(Transform parent, string name, Vector3 pos, Vector3 size, Material mat, float len, Quaternion? rot = null)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            // primitive cube ships a BoxCollider - remove it so the cockpit never collides.
            Collider bc = g.GetComponent<Collider>();
            // The collider is disabled first because Destroy is deferred to the end of the frame.
            if (bc != null) { bc.enabled = false; UnityEngine.Object.Destroy(bc); }
            g.transform.SetParent(parent, false);
            // Position and size scale with len, but rotation does not.
            g.transform.localPosition = pos * len;
            g.transform.localScale = size * len;
            if (rot.HasValue) g.transform.localRotation = rot.Value;
            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            // Shadows are off so the boxes cast no shadows onto the unit or the scene.
            if (mr != null) { mr.sharedMaterial = mat; mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false; }
            // Taking the parent's layer makes camera culling treat the boxes like their parent.
            g.layer = parent.gameObject.layer;
            return g.transform;
        }

        static Material Mat(Color c, float smooth, float metal, Color? emission)
        {
            // Built-in Standard shader, Diffuse as fallback.
            Shader sh = Shader.Find("Standard");
            // Shader.Find returns null when a shader is not in the build, hence the fallback.
            if (sh == null) sh = Shader.Find("Diffuse");
            Material m = new Material(sh);
            m.name = "CockpitMat";
            // These guards let the same code serve the fallback shader, which lacks the gloss,
            // metallic and emission properties.
            if (m.HasProperty("_Color")) m.color = c;
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            if (emission.HasValue && m.HasProperty("_EmissionColor"))
            {
                // The Standard shader ignores _EmissionColor unless this keyword is enabled.
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission.Value);
            }
            return m;
        }
    }

    // Full-screen translucent blue tint over the view while the cockpit is active.
    internal sealed class MechCockpitTint : MonoBehaviour
    {
        void OnGUI()
        {
            // An alpha of 0.07 keeps the tint faint. GUI.color is global, so it is reset after
            // drawing.
            GUI.color = new Color(0.58f, 0.76f, 1f, 0.07f);
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = Color.white;
        }
    }
}
