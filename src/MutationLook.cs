/*
 * Dresses a slime body in a growing mutation while a radiation case runs, and removes it again
 * afterwards. Attach creates the component and Init builds every renderer once: a body-shaped
 * mask, veins, bruises, tumours, a glow, a form glow, and a countdown sign with digits. Each
 * LateUpdate reads the case's Progress and Remaining. It tints the material the body and tumours
 * share, places the decorations on the sprite's measured outline, and lifts the sign above any
 * visible ability indicators. It also emits particles and sounds. OnSpasm, OnReHit, Contagion and
 * Burst add one-off effects, and Remove puts back the saved colours and destroys everything the
 * component created.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using MiraVia.Abilities.FreezeRay;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// The body grows lumps and drips, and a green sign counts down the seconds.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class MutationLook : MonoBehaviour
    {
        /// <summary>
        /// Reads SlimeController's private spriteRen field: the body renderer that every decoration
        /// is parented to and sorted against.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, SpriteRenderer> slimeRenRef =
            AccessTools.FieldRefAccess<SlimeController, SpriteRenderer>("spriteRen");

        /// <summary>
        /// Reads the slime's private abilities list, which PlayerPos searches for the active
        /// ability object while the body is hidden.
        /// </summary>
        private static readonly AccessTools.FieldRef<SlimeController, List<AbilityMonoBehaviour>> abilitiesRef =
            AccessTools.FieldRefAccess<SlimeController, List<AbilityMonoBehaviour>>("abilities");

        /// <summary>
        /// Init checks only _ShadowColor before it saves all three body colours, so all three are
        /// saved together or none are.
        /// </summary>
        private static readonly int ShadowId = Shader.PropertyToID("_ShadowColor");
        private static readonly int MainId   = Shader.PropertyToID("_MainColor");
        private static readonly int ReflId   = Shader.PropertyToID("_ReflectionColour");
        /// <summary>
        /// These three belong to the sign material copied from the game's indicator, and LateUpdate
        /// writes them only when that material has them.
        /// </summary>
        private static readonly int PercentId = Shader.PropertyToID("_PercentDone");
        private static readonly int CircleId  = Shader.PropertyToID("_CircleColor");
        private static readonly int CenterId  = Shader.PropertyToID("_SpriteCenter");

        /// <summary>
        /// The case supplies Slime, PlayerId, Progress, Remaining and Total, which drive everything
        /// drawn here.
        /// </summary>
        private Radiation.Case c;
        private SlimeController slime;
        private SpriteRenderer slimeRen, glow;

        /// <summary>
        /// At thresholds are spread by index, so later list entries appear at higher progress; for
        /// example tumour 0 appears at 0.02 and tumour 17 at 0.02 + 0.7 * 17 / 18 ≈ 0.68.
        /// </summary>
        private const int TumorCount = 18, BruiseCount = 9, VeinCount = 4;
        /// <summary>
        /// All three lists hold the same Tumor record, and Remove destroys their renderers and
        /// clears them.
        /// </summary>
        private readonly List<Tumor> tumors = new List<Tumor>(), bruises = new List<Tumor>(), veins = new List<Tumor>();
        private const float SignSize = 1.45f;        // world units tall
        private SpriteRenderer sign, formGlow;        // radiation icon, and the glow shown while in an ability form
        private Material signMat;
        /// <summary>
        /// True only when the copied indicator material has _PercentDone; it gates the ring fill
        /// and colour writes.
        /// </summary>
        private bool signShader;
        /// <summary>
        /// World y of the highest visible indicator top, or of the head baseline, recomputed every
        /// frame.
        /// </summary>
        private float iconsTop;
        private Transform spriteT;
        private Material mat;
        private Color origBody, origShade, origRefl;
        /// <summary>
        /// colorsSaved gates both tinting and restoring, so the material is never tinted without
        /// originals to return to; removed makes Remove run once and stops every later update and
        /// effect call.
        /// </summary>
        private bool colorsSaved, removed;
        /// <summary>
        /// Starting at 999 lets the cough fire on the first frame when a case already starts with 5
        /// seconds or less left.
        /// </summary>
        private float lastRemaining = 999f;
        // Mask in the body's shape, so veins and bruises stay inside the outline.
        private SpriteMask bodyMask;

        private GameObject hud;
        private TextMesh text, textShadow;
        /// <summary>
        /// t feeds every sine wave; flash decays at 2.5 per second, so a full flash of 1 fades in
        /// 0.4 s; the last four count down to the next click, spore, drip and bubble.
        /// </summary>
        private float t, flash, clickTimer, moteTimer, dripTimer, bubbleTimer;

        // Loose skin follows the body's acceleration.
        private Vector2 lastPos, lastVel, jiggle, jiggleVel;
        private bool hasLast;

        /// <summary>
        /// Shared counters across all instances, raised by Burst, OnSpasm and Contagion.
        /// </summary>
        internal static int Bursts;
        internal static int Spasms;
        internal static int Contagions;

        // Outline radii per angle bin, taken from the sprite's opaque pixels.
        private const int SilhouetteBins = 36;
        /// <summary>
        /// The cache is keyed by Sprite and also stores null results, so a sprite that could not be
        /// measured is not tried again.
        /// </summary>
        private static readonly Dictionary<Sprite, float[]> silhouettes = new Dictionary<Sprite, float[]>();
        /// <summary>
        /// Counts tumours whose renderer is on, meaning their progress threshold has passed while
        /// the body is visible.
        /// </summary>
        internal int DebugTumors
        {
            get
            {
                int n = 0;
                foreach (var tu in tumors)
                {
                    if (tu.Ren != null && tu.Ren.enabled)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        internal string DebugTimerText => text != null ? text.text : "";

        internal bool DebugHasHud => hud != null && sign != null;

        internal float DebugHudGap => sign != null ? sign.bounds.min.y - iconsTop : -99f;

        internal bool DebugGameStyleHud => signShader;

        /// <summary>
        /// Builds a single diagnostic line about the body renderer, mask range, scale and first
        /// tumour; spriteT is set whenever slimeRen is non-null, so the true branch can read it.
        /// </summary>
        internal string DebugBodyInfo => slimeRen != null
            ? $"govde {SortingLayer.IDToName(slimeRen.sortingLayerID)}/{slimeRen.sortingOrder} maske {slimeRen.maskInteraction} acik {slimeRen.enabled} renk a{slimeRen.color.a:0.00}, maske araligi {(bodyMask != null ? bodyMask.backSortingOrder + ".." + bodyMask.frontSortingOrder : "-")}" +
              $", govde merkez {(Vector2)slimeRen.bounds.center} yari {(Vector2)slimeRen.bounds.extents} oyuncu {(Vector2)spriteT.position} fizik r {WorldRadius:0.00} olcek {spriteT.lossyScale.y:0.00}" +
              (tumors.Count > 0 && tumors[0].Ren != null ? $", tumor0 {(Vector2)tumors[0].Ren.transform.position} boy {tumors[0].Ren.bounds.size.x:0.00} acik {tumors[0].Ren.enabled} sira {tumors[0].Ren.sortingOrder} malzeme {tumors[0].Ren.sharedMaterial?.shader?.name}" : "") +
              $", govde malzeme {slimeRen.sharedMaterial?.shader?.name}, resim koseleri {(slimeRen.sprite != null ? slimeRen.sprite.vertices.Length : 0)}, gorunen yaricap {MeanSurface():0.00} (fizik {LocalRadius:0.00}, yerel)"
            : "-";

        /// <summary>
        /// Disabled tumours are ignored; the result is true only when every enabled one draws with
        /// the body material and the mask and at least one tumour exist.
        /// </summary>
        internal bool DebugTumorsIntegrated
        {
            get
            {
                foreach (Tumor tu in tumors)
                {
                    if (tu.Ren != null && tu.Ren.enabled && tu.Ren.sharedMaterial != mat)
                    {
                        return false;
                    }
                }

                return bodyMask != null && tumors.Count > 0;
            }
        }

        /// <summary>
        /// Counts bruises whose renderer is currently on.
        /// </summary>
        internal int DebugBruises
        {
            get
            {
                int n = 0;
                foreach (var b in bruises)
                {
                    if (b.Ren != null && b.Ren.enabled)
                    {
                        n++;
                    }
                }

                return n;
            }
        }

        /// <summary>
        /// The component lives on its own new GameObject, not under the slime, and Remove destroys
        /// that object; Init runs before the caller gets the reference.
        /// </summary>
        public static MutationLook Attach(Radiation.Case c)
        {
            GameObject go = new GameObject("MitarelMod_Mutation");
            MutationLook ml = go.AddComponent<MutationLook>();
            ml.Init(c);
            return ml;
        }

        /// <summary>
        /// If the slime or its renderer is missing, this returns with everything unset; the first
        /// LateUpdate then sees the null renderer and calls Remove(true).
        /// </summary>
        private void Init(Radiation.Case c)
        {
            this.c = c;
            slime = c.Slime;
            slimeRen = slime != null ? slimeRenRef(slime) : null;
            if (slimeRen == null)
            {
                return;
            }

            spriteT = slimeRen.transform;
            // This material is shared by the body and the tumours, so the colour writes in
            // LateUpdate recolour both at once.
            mat = slime.GetPlayerMaterial();
            if (mat != null && mat.HasProperty(ShadowId))
            {
                origBody = mat.GetColor(ShadowId);
                origShade = mat.GetColor(MainId);
                origRefl = mat.GetColor(ReflId);
                colorsSaved = true;
            }

            // Mask in the body's shape for the layers just above it.
            GameObject mg = new GameObject("MitarelMod_BodyMask");
            mg.layer = slimeRen.gameObject.layer;
            mg.transform.SetParent(spriteT, false);
            bodyMask = mg.AddComponent<SpriteMask>();
            // A custom range limits clipping to the sorting orders UpdateMask sets, just above the
            // body, so other sprites are not cut.
            bodyMask.isCustomRangeActive = true;
            UpdateMask();

            // Vein thresholds are 0.1, 0.25, 0.4 and 0.55. Angle is in radians, Dist is a fraction
            // of the outline radius at that angle, and Phase is used as a rotation in degrees.
            for (int i = 0; i < VeinCount; i++)
            {
                // Drawn above the body, clipped to its shape.
                SpriteRenderer ren = NewRenderer("Veins", spriteT, CancerArt.Veins, slimeRen.sortingOrder + 2);
                ren.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                ren.enabled = false;
                veins.Add(new Tumor
                {
                    Ren = ren,
                    Angle = VisualRandom.Range(0f, 6.28f),
                    Dist = VisualRandom.Range(0.1f, 0.45f),
                    Size = VisualRandom.Range(0.9f, 1.3f),
                    At = 0.1f + 0.6f * i / VeinCount,
                    Phase = VisualRandom.Range(0f, 360f)
                });
            }

            // Bruise thresholds run from 0.03 up to 0.03 + 0.65 * 8 / 9 ≈ 0.61, and Dist up to
            // 0.75 can place a bruise anywhere inside the outline.
            for (int i = 0; i < BruiseCount; i++)
            {
                SpriteRenderer ren = NewRenderer("Bruise", spriteT, CancerArt.Bruise, slimeRen.sortingOrder + 2);
                ren.maskInteraction = SpriteMaskInteraction.VisibleInsideMask;
                ren.enabled = false;
                bruises.Add(new Tumor
                {
                    Ren = ren,
                    Angle = VisualRandom.Range(0f, 6.28f),
                    Dist = VisualRandom.Range(0f, 0.75f),
                    Size = VisualRandom.Range(0.45f, 0.7f),
                    At = 0.03f + 0.65f * i / BruiseCount,
                    Phase = VisualRandom.Range(0f, 360f)
                });
            }

            // Angles from -40° to 220° cover the sides and top of the body and leave out the
            // bottom arc. Dist of 0.8 to 0.9 seats each lump just inside the edge, and Phase here
            // is a radian offset for the throb and wobble sines.
            for (int i = 0; i < TumorCount; i++)
            {
                // One layer above the body, with the body's own material.
                SpriteRenderer ren = NewRenderer("Tumor", spriteT, CancerArt.Lump, slimeRen.sortingOrder + 1);
                // Using the body material makes the lumps take the same tint; without one they
                // keep the default sprite material that NewRenderer sets.
                if (mat != null)
                {
                    ren.sharedMaterial = mat;
                }

                ren.enabled = false;
                tumors.Add(new Tumor
                {
                    Ren = ren,
                    Angle = VisualRandom.Range(-40f, 220f) * Mathf.Deg2Rad,
                    Dist = VisualRandom.Range(0.8f, 0.9f),
                    Size = VisualRandom.Range(0.45f, 0.7f),
                    At = 0.02f + 0.7f * i / TumorCount,
                    Phase = VisualRandom.Range(0f, 6.28f)
                });
            }

            // The glow is a child of the body sprite, so it follows it.
            glow = NewRenderer("RadiationGlow", spriteT, IceArt.Glow, 90, SortingLayer.NameToID("effect"));

            // fx is the explosion sorting layer shared by the form glow, sign and digits. The form
            // glow hangs under this component's own object and is placed in world space from
            // PlayerPos each frame.
            int fx = SortingLayer.NameToID("explosion");
            formGlow = NewRenderer("FormGlow", transform, IceArt.Glow, 5, fx);
            formGlow.enabled = false;

            // hud is an unparented root holding the sign and both digit meshes; LateUpdate sets
            // its world position, and destroying it in Remove takes its children too.
            hud = new GameObject("MitarelMod_RadiationTimer");
            // The game's own indicator look, taken from the indicators the slime already wears.
            sign = MakeSign(fx);

            // The seconds sit to the icon's right, whole figures only.
            try
            {
                // Any failure here leaves text null, and LateUpdate then skips the digits while
                // the sign still shows.
                Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (font != null)
                {
                    // The shadow draws at order 42, under the white digits at 43, and both sit
                    // above the sign at 41; LateUpdate offsets the shadow by 0.06 right and down.
                    textShadow = NewText(font, fx, 42, new Color(0.05f, 0.12f, 0.03f, 0.9f));
                    text = NewText(font, fx, 43, Color.white);
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogDebug("Geri sayim yazisi olusturulamadi: " + e.Message);
                text = textShadow = null;
            }
            // Starts with a full flash, so the body tint and glow begin bright and settle over 0.4
            // s.
            flash = 1f;
        }

        /// <summary>
        /// The MiddleLeft anchor makes the local x position the left edge of the digits, which
        /// LateUpdate places just right of the icon.
        /// </summary>
        private TextMesh NewText(Font font, int layer, int order, Color color)
        {
            GameObject go = new GameObject("Seconds");
            go.transform.SetParent(hud.transform, false);
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 64;
            tm.characterSize = 0.1015f;
            tm.anchor = TextAnchor.MiddleLeft;
            tm.alignment = TextAlignment.Left;
            tm.fontStyle = FontStyle.Bold;
            tm.color = color;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            // A TextMesh draws its glyphs with the font's material, so the renderer is given that
            // material.
            mr.sharedMaterial = font.material;
            mr.sortingLayerID = layer;
            mr.sortingOrder = order;
            return tm;
        }

        /// <summary>
        /// Copies the game's ability indicator with its scripts stripped, so the sign uses the
        /// game's circular fill shader. Falls back to a plain sprite.
        /// </summary>
        private SpriteRenderer MakeSign(int fx)
        {
            // The first indicator carrying a SpriteRenderer is the source; a null indicator array
            // is replaced by an empty one and gives no source.
            AbilityReadyIndicator source = null;
            foreach (var ind in slime.AbilityReadyIndicators ?? new AbilityReadyIndicator[0])
            {
                if (ind != null && ind.GetComponent<SpriteRenderer>() != null)
                {
                    source = ind;
                    break;
                }
            }

            Sprite icon = CancerArt.RadiationIcon(source != null ? source.GetComponent<SpriteRenderer>().sprite : null);

            SpriteRenderer sr = null;
            if (source != null)
            {
                try
                {
                    // The copy keeps the indicator's renderer and material. DestroyImmediate
                    // removes its scripts before it is activated, so none of them are still on it
                    // when it shows.
                    GameObject copy = Object.Instantiate(source.gameObject);
                    copy.name = "MitarelMod_RadiationSign";
                    // Strip the indicator's scripts.
                    foreach (MonoBehaviour mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
                    {
                        Object.DestroyImmediate(mb);
                    }

                    copy.transform.SetParent(hud.transform, false);
                    copy.transform.localPosition = Vector3.zero;
                    copy.transform.localRotation = Quaternion.identity;
                    copy.SetActive(true);

                    sr = copy.GetComponent<SpriteRenderer>();
                    sr.enabled = true;
                    sr.sprite = icon;
                    sr.color = Color.white;
                    sr.sortingLayerID = fx;
                    sr.sortingOrder = 41;
                    // Reading .material gives this renderer its own material instance, which is
                    // why Remove destroys signMat separately.
                    signMat = sr.material;
                    signShader = signMat != null && signMat.HasProperty(PercentId);
                    // The centre is normalised to the texture. For example, a textureRect centred
                    // at (96, 32) on a 128 × 64 texture gives (0.75, 0.5).
                    if (signMat != null && signMat.HasProperty(CenterId))
                    {
                        // Circular fill around the icon's own centre within its texture.
                        Vector2 center = icon.textureRect.center;
                        signMat.SetVector(CenterId, new Vector4(center.x / icon.texture.width, center.y / icon.texture.height, 0f, 0f));
                    }
                }
                catch (System.Exception e)
                {
                    // On any failure the sign falls back to a plain sprite with signShader off, so
                    // no fill is written.
                    Plugin.Log.LogDebug("Radyasyon sayaci gostergesi kopyalanamadi: " + e.Message);
                    sr = null;
                    signShader = false;
                }
            }

            if (sr == null)
            {
                sr = NewRenderer("Sign", hud.transform, icon, 41, fx);
            }

            // Scales the icon to SignSize tall; a sprite 0.5 units high gives s = 2.9, and the
            // 0.01 floor guards a zero-height sprite.
            float s = SignSize / Mathf.Max(0.01f, icon.bounds.size.y);
            sr.transform.localScale = new Vector3(s, s, 1f);
            return sr;
        }

        /// <summary>
        /// int.MinValue stands for no layer given, so the renderer takes the body's sorting layer.
        /// </summary>
        private SpriteRenderer NewRenderer(string name, Transform parent, Sprite sprite, int order,
            int layer = int.MinValue)
        {
            GameObject go = new GameObject("MitarelMod_" + name);
            go.transform.SetParent(parent, false);
            SpriteRenderer ren = go.AddComponent<SpriteRenderer>();
            ren.sprite = sprite;
            ren.sharedMaterial = IceArt.DefaultSpriteMaterial;
            ren.sortingLayerID = layer == int.MinValue ? slimeRen.sortingLayerID : layer;
            ren.sortingOrder = order;
            return ren;
        }

        /// <summary>
        /// The slime counts as being in an ability form when it still exists but its GameObject is
        /// inactive in the hierarchy.
        /// </summary>
        private bool InForm => slime != null && !slime.IsDestroyed && !slime.gameObject.activeInHierarchy;

        /// <summary>
        /// While in form, the first active ability with an IAbilityComponent gives the position.
        /// Otherwise the player's position is used, with z forced to 0 by the cast through Vector2.
        /// If there is no player, the sprite's position is used, and failing that this object's own
        /// position.
        /// </summary>
        private Vector3 PlayerPos()
        {
            // While the body is hidden in an ability form, use the position of an active ability.
            if (slime != null && !slime.IsDestroyed && !slime.gameObject.activeInHierarchy)
            {
                foreach (AbilityMonoBehaviour a in abilitiesRef(slime) ?? new List<AbilityMonoBehaviour>())
                {
                    if (a != null && !a.IsDestroyed && a.gameObject.activeInHierarchy &&
                        a.GetComponent<IAbilityComponent>() != null)
                    {
                        return a.transform.position;
                    }
                }
            }

            Player player = PlayerHandler.Get()?.GetPlayer(c.PlayerId);
            return player != null ? (Vector3)(Vector2)player.Position : (spriteT != null ? spriteT.position : transform.position);
        }

        /// <summary>World-space physics radius of the slime.</summary>
        private float WorldRadius => slime != null && !slime.IsDestroyed && slime.playerPhysics != null
            ? (float)slime.playerPhysics.radius
            : 0.76f;

        /// <summary>The same radius within parented sprite space.</summary>
        private float LocalRadius => WorldRadius / Mathf.Max(0.0001f, Mathf.Abs(spriteT.lossyScale.y));

        /// <summary>Outline of the sprite, measured once and cached.</summary>
        private static float[] Silhouette(Sprite sprite)
        {
            if (sprite == null)
            {
                return null;
            }

            if (silhouettes.TryGetValue(sprite, out float[] cached))
            {
                return cached;
            }

            cached = SpriteAlpha.Radii(sprite, SilhouetteBins) ?? VertexRadii(sprite);
            silhouettes[sprite] = cached;
            return cached;
        }

        /// <summary>
        /// Fallback when the sprite's pixels can't be read: the sprite's mesh vertices,
        /// pulled in slightly.
        /// </summary>
        private static float[] VertexRadii(Sprite sprite)
        {
            Vector2[] verts = sprite.vertices;
            if (verts == null || verts.Length <= 4)
            {
                return null;
            }

            float[] radii = new float[SilhouetteBins];
            foreach (Vector2 v in verts)
            {
                // The final modulo keeps the index below 36 should the fraction times 36 round up
                // to 36.
                int bin = Mathf.FloorToInt(Mathf.Repeat(Mathf.Atan2(v.y, v.x) / (Mathf.PI * 2f), 1f) * SilhouetteBins) % SilhouetteBins;
                radii[bin] = Mathf.Max(radii[bin], v.magnitude);
            }

            SpriteAlpha.FillGaps(radii);
            for (int i = 0; i < radii.Length; i++)
            {
                radii[i] *= 0.92f;
            }

            return radii;
        }

        /// <summary>Body surface at an angle — the real opaque edge when the sprite could be read.</summary>
        private float Surface(float angle)
        {
            float[] radii = slimeRen != null ? Silhouette(slimeRen.sprite) : null;
            if (radii == null)
            {
                return LocalRadius * 0.8f;
            }

            if (slimeRen.flipX)
            {
                angle = Mathf.PI - angle;
            }

            if (slimeRen.flipY)
            {
                angle = -angle;
            }

            float f = Mathf.Repeat(angle / (Mathf.PI * 2f), 1f) * SilhouetteBins;
            int i0 = Mathf.FloorToInt(f) % SilhouetteBins;
            // Bin 35 wraps to bin 0, so angles near 360° interpolate back to the start.
            int i1 = (i0 + 1) % SilhouetteBins;
            float r = Mathf.Lerp(radii[i0], radii[i1], f - Mathf.Floor(f));
            return r > 0f ? r : LocalRadius * 0.8f;
        }

        /// <summary>
        /// Plain average of the 36 radii, with the same fallback as Surface. It is the base size
        /// every decoration and the body glow are scaled from.
        /// </summary>
        private float MeanSurface()
        {
            float[] radii = slimeRen != null ? Silhouette(slimeRen.sprite) : null;
            if (radii == null)
            {
                return LocalRadius * 0.8f;
            }

            float s = 0f;
            foreach (float r in radii)
            {
                s += r;
            }

            return s / radii.Length;
        }

        /// <summary>
        /// Runs every frame because the body's sprite, flips and sorting order can change. The mask
        /// is mirrored with scale -1 to match a flipped renderer. Its range of order+1 to order+3
        /// covers the tumours at +1 and the veins and bruises at +2, and it is switched on only
        /// while the body is.
        /// </summary>
        private void UpdateMask()
        {
            if (bodyMask == null || slimeRen == null)
            {
                return;
            }

            if (bodyMask.sprite != slimeRen.sprite)
            {
                bodyMask.sprite = slimeRen.sprite;
            }

            bodyMask.transform.localScale = new Vector3(slimeRen.flipX ? -1f : 1f, slimeRen.flipY ? -1f : 1f, 1f);
            int order = slimeRen.sortingOrder;
            // Covers only the orders just above the body.
            bodyMask.frontSortingLayerID = slimeRen.sortingLayerID;
            bodyMask.backSortingLayerID = slimeRen.sortingLayerID;
            bodyMask.frontSortingOrder = order + 3;
            bodyMask.backSortingOrder = order + 1;
            bodyMask.enabled = slimeRen.enabled;
        }

        /// <summary>
        /// Estimates velocity and acceleration from frame-to-frame positions; the first call only
        /// records the start position. Acceleration above 1000 or speed above 200 is dropped as a
        /// teleport. The rest, in sprite-local space and mirrored for flips, drives a spring with
        /// stiffness 140 and damping 9. For example, a steady 100 units/s² to the right settles the
        /// offset at -100 * 0.0045 / 140 ≈ -0.003, lagging behind the push.
        /// </summary>
        private void UpdateJiggle(float dt)
        {
            // A zero delta, such as a paused frame, is skipped so neither finite difference
            // divides by zero.
            if (dt <= 0f)
            {
                return;
            }

            Vector2 p = spriteT.position;
            if (!hasLast)
            {
                hasLast = true;
                lastPos = p;
                lastVel = Vector2.zero;
                return;
            }

            Vector2 vel = (p - lastPos) / dt;
            Vector2 acc = (vel - lastVel) / dt;
            lastPos = p;
            lastVel = vel;
            if (acc.sqrMagnitude > 1e6f || vel.sqrMagnitude > 4e4f)
            {
                // Spawn and hide moves the body by teleport; that isn't loose skin.
                acc = Vector2.zero;
            }

            Vector2 local = spriteT.InverseTransformDirection(acc);
            if (slimeRen.flipX)
            {
                local.x = -local.x;
            }

            if (slimeRen.flipY)
            {
                local.y = -local.y;
            }

            // Damped spring.
            jiggleVel += (-local * 0.0045f - jiggle * 140f - jiggleVel * 9f) * dt;
            jiggle += jiggleVel * dt;
            if (jiggle.sqrMagnitude > 0.25f)
            {
                jiggle = jiggle.normalized * 0.5f;
            }
        }

        /// <summary>Every tumor must sit inside the shape the player actually sees.</summary>
        internal bool DebugTumorsAttached(out string why)
        {
            why = "";
            if (slimeRen == null || !slimeRen.enabled)
            {
                return true;
            }

            Sprite sprite = slimeRen.sprite;
            if (!SpriteAlpha.Known(sprite))
            {
                why = "resim okunamadi";
                return true;
            }

            foreach (Tumor tu in tumors)
            {
                if (tu.Ren == null || !tu.Ren.enabled)
                {
                    continue;
                }

                Vector2 local = tu.Ren.transform.localPosition;
                // Its own reach only: the centre can stick out while it's still seated.
                Vector2 u = new Vector2(Mathf.Cos(tu.Angle), Mathf.Sin(tu.Angle));
                // localScale.x already carries the jiggle stretch, so the reach grows and shrinks
                // with it.
                float reach = 0.44f * Mathf.Abs(tu.Ren.transform.localScale.x);
                Vector2 inner = local - u * reach * 0.6f;
                if (slimeRen.flipX)
                {
                    inner.x = -inner.x;
                }

                if (slimeRen.flipY)
                {
                    inner.y = -inner.y;
                }

                if (SpriteAlpha.Alpha(sprite, inner) < 0.5f)
                {
                    why = $"tumor {tumors.IndexOf(tu)} aci {tu.Angle * Mathf.Rad2Deg:0} ic nokta {inner} resim {sprite.name}";
                    return false;
                }
            }

            return true;
        }

        internal string DebugSilhouette => slimeRen != null && slimeRen.sprite != null
            ? $"{slimeRen.sprite.name}: okundu {SpriteAlpha.Known(slimeRen.sprite)}, ortalama {MeanSurface():0.00}, fizik {LocalRadius:0.00}"
            : "-";

        /// <summary>Spasm: goo sprays out and a ring flashes.</summary>
        public void OnSpasm()
        {
            if (this == null || removed)
            {
                return;
            }

            Spasms++;
            flash = Mathf.Max(flash, 0.7f);
            Vector3 at = PlayerPos();
            for (int i = 0; i < 9; i++)
            {
                Goo(at, new Vector2(VisualRandom.Range(-5f, 5f), VisualRandom.Range(-2f, 2f)), VisualRandom.Range(0.12f, 0.24f));
            }

            Debris shock = Debris.Spawn(CancerArt.BoldRing, at, WorldRadius * 2.2f, new Color(1f, 1f, 1f, 0.8f),
                SortingLayer.NameToID("explosion"), 29);
            shock.Growth = 3f;
            shock.MaxLife = 0.3f;
            shock.FadeStart = 0.3f;
            CancerSounds.Bubble(1f);
            CancerSounds.Click(0.8f);
        }

        /// <summary>The infection jumps from one point to another.</summary>
        public static void Contagion(Vector2 from, Vector2 to)
        {
            Contagions++;
            int layer = SortingLayer.NameToID("explosion");
            for (int i = 0; i <= 10; i++)
            {
                Vector2 p = Vector2.Lerp(from, to, i / 10f) + VisualRandom.InsideUnitCircle() * 0.3f;
                Debris bit = Debris.Spawn(CancerArt.Dot, p, VisualRandom.Range(0.3f, 0.45f),
                    i % 2 == 0 ? CancerArt.Core : CancerArt.Glow, layer, 30);
                bit.MaxLife = 0.4f;
                bit.Growth = -1.2f;
                bit.Velocity = VisualRandom.InsideUnitCircle() * 1.5f;
            }

            Debris strike = Debris.Spawn(IceArt.Glow, to, 3f, new Color(0.6f, 1f, 0.35f, 0.9f), layer, 29);
            strike.Growth = 2f;
            strike.MaxLife = 0.3f;
            Debris strikeRing = Debris.Spawn(CancerArt.BoldRing, to, 1.6f, Color.white, layer, 30);
            strikeRing.Growth = 3.5f;
            strikeRing.MaxLife = 0.4f;
            CancerSounds.Bubble(1f);
        }

        /// <summary>Tagged again mid-change: a flash and a spray of goo.</summary>
        public void OnReHit()
        {
            if (this == null || removed)
            {
                return;
            }

            flash = 1f;
            Vector3 at = PlayerPos();
            for (int i = 0; i < 14; i++)
            {
                Goo(at, VisualRandom.InsideUnitCircle() * 7f + Vector2.up * 3f, VisualRandom.Range(0.15f, 0.3f));
            }

            CancerSounds.Bubble(0.8f);
        }

        /// <summary>
        /// Works in a fixed order each frame: tint, mask, veins, bruises, tumours, body glow, sign
        /// and digits, form glow, then ambient particles and sounds. The component destroys itself
        /// as soon as the slime or its renderer is gone.
        /// </summary>
        private void LateUpdate()
        {
            if (removed)
            {
                return;
            }

            if (slime == null || slime.IsDestroyed || slimeRen == null)
            {
                Remove(true);
                return;
            }

            float dt = Time.deltaTime;
            t += dt;
            flash = Mathf.Max(0f, flash - dt * 2.5f);

            float p = c.Progress;
            float rem = Mathf.Max(0f, (float)c.Remaining);
            // dying also makes the 0-to-1 beat run at 14 radians per second instead of 5, which
            // speeds up every pulse below.
            bool dying = c.Remaining < CancerTuning.DyingTime;
            float beat = 0.5f + 0.5f * Mathf.Sin(t * (dying ? 14f : 5f));
            // A cough when five seconds remain.
            if (rem <= 5f && rem > 0.3f && lastRemaining > 5f)
            {
                CancerSounds.DeathCough();
            }

            lastRemaining = rem;

            // --- body tint: shifts as the cancer spreads, brightens on a flash
            if (colorsSaved && mat != null)
            {
                // ct is the blend toward the sick colours. For example, p = 0.5 with no flash
                // gives 0.2 + 0.425 = 0.625, and p ≈ 0.94 reaches 1 even without a flash. The
                // middle colour reaches its purple end at p ≈ 0.71, when p * 1.4 hits 1.
                float ct = Mathf.Clamp01(0.2f + p * 0.85f + flash * 0.5f);
                Color shadowTarget = Color.Lerp(new Color(0.55f, 0.92f, 0.2f, 1f), new Color(0.62f, 0.78f, 0.25f, 1f), p);
                mat.SetColor(ShadowId, Color.Lerp(origBody, shadowTarget, ct));
                mat.SetColor(MainId, Color.Lerp(origShade,
                    Color.Lerp(new Color(0.2f, 0.42f, 0.08f, 1f), new Color(0.36f, 0.12f, 0.4f, 1f), Mathf.Clamp01(p * 1.4f)), ct));
                mat.SetColor(ReflId, Color.Lerp(origRefl, new Color(0.85f, 1f, 0.55f, 1f), ct * 0.7f));
            }

            // The mask is refreshed before placing decorations, so clipping uses this frame's
            // sprite and flips.
            UpdateMask();
            float surface = MeanSurface();

            // --- veins: darkening patches that appear from the middle
            foreach (Tumor v in veins)
            {
                // Veins fade in over 0.25 of progress after their threshold; At 0.25 with p = 0.3
                // gives show 0.2. Size then grows from 0.5 to 1.2 times the base as show goes from
                // 0 to 1.
                float show = Mathf.Clamp01((p - v.At) / 0.25f);
                bool on = show > 0f && slimeRen.enabled;
                v.Ren.enabled = on;
                if (!on)
                {
                    continue;
                }

                float sz = surface * v.Size * (0.5f + 0.7f * show);
                v.Ren.transform.localPosition = new Vector3(Mathf.Cos(v.Angle), Mathf.Sin(v.Angle), 0f) * Surface(v.Angle) * v.Dist;
                v.Ren.transform.localRotation = Quaternion.Euler(0f, 0f, v.Phase);
                v.Ren.transform.localScale = new Vector3(sz, sz, 1f);
                // The order is reapplied each frame so it stays inside the mask's range if the
                // body's order changes.
                v.Ren.sortingOrder = slimeRen.sortingOrder + 2;
                v.Ren.color = new Color(1f, 1f, 1f, Mathf.Clamp01((0.45f + 0.4f * p) * show * (0.85f + 0.15f * beat)));
            }

            // --- bruises: dark, formless blotches that bloom and linger
            foreach (Tumor z in bruises)
            {
                // Bruises fade in over 0.15 of progress, their size also scales with show, and
                // they wobble by ±6%.
                float show = Mathf.Clamp01((p - z.At) / 0.15f);
                bool on = show > 0f && slimeRen.enabled;
                z.Ren.enabled = on;
                if (!on)
                {
                    continue;
                }

                float wob = 1f + 0.06f * Mathf.Sin(t * 3f + z.Phase);
                float sz = surface * z.Size * (0.7f + 0.5f * p) * show * wob;
                z.Ren.transform.localPosition = new Vector3(Mathf.Cos(z.Angle), Mathf.Sin(z.Angle), 0f) * Surface(z.Angle) * z.Dist;
                z.Ren.transform.localRotation = Quaternion.Euler(0f, 0f, z.Phase);
                z.Ren.transform.localScale = new Vector3(sz, sz, 1f);
                z.Ren.sortingOrder = slimeRen.sortingOrder + 2;
                z.Ren.color = new Color(1f, 1f, 1f, Mathf.Clamp01((0.6f + 0.35f * p) * show));
            }

            // --- tumours: grow on the slime, matching its own material
            surface = MeanSurface();
            // Jiggle is advanced once per frame, just before the tumours read it.
            UpdateJiggle(dt);
            foreach (Tumor tu in tumors)
            {
                // Tumours fade in over 0.1 of progress. The first frame a tumour shows, it pops
                // out a goo blob and a bubble sound once, since Shown then stays set.
                float show = Mathf.Clamp01((p - tu.At) / 0.1f);
                bool on = show > 0f && slimeRen.enabled;
                tu.Ren.enabled = on;
                if (!on)
                {
                    continue;
                }

                if (!tu.Shown)
                {
                    tu.Shown = true;
                    Goo(tu.Ren.transform.position, VisualRandom.InsideUnitCircle() * 3f + Vector2.up * 2f, 0.15f);
                    CancerSounds.Bubble(0.45f);
                }

                // Close to the end the beat is faster, and the lumps tremble too.
                float throb = 1f + (dying ? 0.16f : 0.06f) * Mathf.Sin(t * (dying ? 22f : 4f) + tu.Phase);
                // While appearing, a lump overshoots to 1.3 times its size at show 0.5 and settles
                // back to 1 at show 1.
                float pop = show < 1f ? 1f + 0.3f * Mathf.Sin(show * Mathf.PI) : 1f;   // swells, settles
                // For example, surface 0.5, Size 0.6, p 0.5 and show 1, with neutral throb and
                // pop, give 0.5 * 0.6 * 0.9 = 0.27.
                float sz = surface * tu.Size * (0.6f + 0.6f * p) * show * throb * pop;
                Vector2 trem = dying ? VisualRandom.InsideUnitCircle() * surface * 0.04f : Vector2.zero;
                Vector2 dir = new Vector2(Mathf.Cos(tu.Angle), Mathf.Sin(tu.Angle));
                // Projects the jiggle onto the lump's outward direction. Because the lump is
                // rotated along that radius, kick stretches its local x (radial) axis by 1 + kick
                // and squashes y by 0.35 * kick.
                float kick = Mathf.Clamp(Vector2.Dot(dir, jiggle), -0.3f, 0.45f);
                tu.Ren.transform.localPosition = (Vector3)(dir * Surface(tu.Angle) * tu.Dist + trem);
                tu.Ren.transform.localScale = new Vector3(sz * (1f + kick),
                    sz * (0.92f + 0.08f * Mathf.Sin(t * 3f + tu.Phase)) * (1f - kick * 0.35f), 1f);
                tu.Ren.sortingOrder = slimeRen.sortingOrder + 1;
                // Turned along the radius.
                tu.Ren.transform.localRotation = Quaternion.Euler(0f, 0f, tu.Angle * Mathf.Rad2Deg);
            }

            // --- glow around the slime
            glow.enabled = slimeRen.enabled;
            // The glow is a child of the sprite, so its size is in sprite-local units, divided by
            // the glow sprite's width to get a scale.
            float glowSize = surface * (3f + 0.6f * beat);
            float glowScale = glowSize / Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);
            glow.transform.localScale = new Vector3(glowScale, glowScale, 1f);
            glow.color = new Color(0.4f, 1f, 0.2f, Mathf.Clamp01(0.12f + 0.45f * p * (0.7f + 0.3f * beat) + flash * 0.5f));
            glow.sortingOrder = 90;

            // --- sign above the slime
            Vector3 pPos = PlayerPos();
            float worldR = WorldRadius;

            // The sign sits just above the top of whichever indicators are showing now,
            // or above the head alone, with a small gap below its lower edge.
            const float MutationGap = 0.3f;
            // The baseline sits 1.4 world radii plus 0.9 above the player; radius 0.76 gives about
            // y + 1.96. It is then raised to the top of any visible indicator, but indicators are
            // ignored while in form.
            iconsTop = pPos.y + worldR * 1.4f + 0.9f;
            var indicators = slime.AbilityReadyIndicators;
            if (indicators != null && !InForm)
            {
                foreach (AbilityReadyIndicator ind in indicators)
                {
                    if (ind == null || !ind.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    SpriteRenderer isr = ind.GetComponent<SpriteRenderer>();
                    if (isr != null && isr.enabled)
                    {
                        iconsTop = Mathf.Max(iconsTop, isr.bounds.max.y);
                    }
                }
            }

            // fill is the remaining fraction from 1 down to 0, so the ring empties as time runs out.
            // A zero Total would divide by zero here.
            float fill = Mathf.Clamp01((float)(c.Remaining / c.Total));
            // Ring colour goes from green to red over the second half.
            Color ringColor = Color.Lerp(new Color(0.55f, 1f, 0.25f, 1f), new Color(1f, 0.15f, 0.1f, 1f), Mathf.Clamp01((p - 0.5f) * 2f));
            // In the dying phase this blinks red for 40% of each 0.25 s cycle.
            bool pulse = dying && Mathf.Repeat(t * 4f, 1f) > 0.6f;   // quick red blink near the end
            // Rescales from the current sprite to keep the SignSize height. The beat adds up to 6%
            // (12% when dying) and a flash adds up to 25%.
            float ss = SignSize / Mathf.Max(0.01f, sign.sprite.bounds.size.y);
            float ps = ss * (1f + 0.06f * beat * (dying ? 2f : 1f) + flash * 0.25f);
            sign.transform.localScale = new Vector3(ps, ps, 1f);
            // The hud centre sits half a sign height plus the gap above iconsTop, so the sign's
            // lower edge is 0.3 above it; iconsTop 3 gives a centre of 4.025.
            hud.transform.position = new Vector3(pPos.x, iconsTop + SignSize * 0.5f + MutationGap, 0f);

            if (signShader)
            {
                signMat.SetFloat(PercentId, fill);
                if (signMat.HasProperty(CircleId))
                {
                    signMat.SetColor(CircleId, ringColor);
                }
            }
            sign.color = pulse ? new Color(1f, 0.45f, 0.4f, 1f) : Color.white;

            if (text != null)
            {
                // Rounds up, so 4.2 s shows 5, and the digits show 0 only once no time is left.
                int sec = Mathf.CeilToInt(rem);
                string digits = sec.ToString();
                // hud keeps unit scale, so the sign's world half-width can serve directly as a
                // local offset.
                float rightBound = sign.bounds.extents.x + 0.15f;   // clear of the icon
                text.text = digits;
                text.color = pulse ? new Color(1f, 0.4f, 0.35f, 1f) : ringColor;
                text.transform.localPosition = new Vector3(rightBound, 0f, 0f);
                if (textShadow != null)
                {
                    textShadow.text = digits;
                    textShadow.transform.localPosition = new Vector3(rightBound + 0.06f, -0.06f, 0f);
                }
            }

            // The form glow is placed in world space at the ability's position and scaled from the
            // world radius.
            bool inForm = InForm;
            formGlow.enabled = inForm;
            if (inForm)
            {
                formGlow.transform.position = pPos;
                float fg = WorldRadius * (3.4f + 0.5f * beat);
                float fs = fg / Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);
                formGlow.transform.localScale = new Vector3(fs, fs, 1f);
                formGlow.color = new Color(0.4f, 1f, 0.2f, 0.25f + 0.35f * p);
            }

            // When the body is hidden and not in an ability form, the ambient effects stop, except
            // during the dying phase.
            if (!inForm && !slimeRen.enabled && !dying)
            {
                return;
            }

            // --- random clicking, faster as it spreads
            float rateHz = Mathf.Lerp(1.5f, 24f, Mathf.Pow(p, 1.5f));
            clickTimer -= dt;
            if (clickTimer <= 0f)
            {
                clickTimer = -Mathf.Log(Mathf.Max(0.02f, VisualRandom.Range(0f, 1f))) / rateHz;
                CancerSounds.Click(0.3f + 0.35f * p);
            }

            // --- spores drifting off
            moteTimer -= dt;
            if (moteTimer <= 0f)
            {
                // Spores spawn 3 per second at p = 0, rising to 25 per second at p = 1.
                moteTimer = 1f / (3f + 22f * p);
                Debris spore = Debris.Spawn(CancerArt.Dot,
                    pPos + (Vector3)(VisualRandom.InsideUnitCircle() * worldR * 1.2f),
                    VisualRandom.Range(0.1f, 0.22f), new Color(0.6f, 1f, 0.3f, 0.9f),
                    slimeRen.sortingLayerID, slimeRen.sortingOrder + 2);
                spore.Velocity = Vector2.up * VisualRandom.Range(1f, 2.5f) + VisualRandom.InsideUnitCircle() * 0.6f;
                spore.MaxLife = VisualRandom.Range(0.6f, 1.1f);
                spore.FadeStart = 0.4f;
            }

            // --- sludge dripping, heavier later
            if (p > 0.35f)
            {
                dripTimer -= dt;
                if (dripTimer <= 0f)
                {
                    dripTimer = VisualRandom.Range(0.35f, 1f) / (0.5f + p);
                    Debris drip = Debris.Spawn(CancerArt.Dot,
                        pPos + new Vector3(VisualRandom.Range(-worldR, worldR) * 0.7f, -worldR * 0.5f, 0f),
                        VisualRandom.Range(0.14f, 0.24f), CancerArt.Toxic,
                        slimeRen.sortingLayerID, slimeRen.sortingOrder + 2);
                    drip.Velocity = new Vector2(VisualRandom.Range(-0.5f, 0.5f), -1f);
                    drip.Gravity = 18f;
                    drip.MaxLife = 0.8f;
                    drip.Stretch = true;
                }
            }

            // --- burbles during the last seconds
            if (dying)
            {
                bubbleTimer -= dt;
                if (bubbleTimer <= 0f)
                {
                    bubbleTimer = VisualRandom.Range(0.25f, 0.6f);
                    CancerSounds.Bubble(0.5f);
                }
            }
        }

        /// <summary>
        /// Spawns one tumbling blob of goo on the explosion layer that falls under gravity 22 and
        /// fades out within 0.6 to 1.1 s.
        /// </summary>
        private static void Goo(Vector3 at, Vector2 velocity, float size)
        {
            Debris d = Debris.Spawn(CancerArt.Tumor, at, size, Color.white,
                SortingLayer.NameToID("explosion"), 30);
            d.Velocity = velocity;
            d.Gravity = 22f;
            d.Spin = VisualRandom.Range(-500f, 500f);
            d.MaxLife = VisualRandom.Range(0.6f, 1.1f);
            d.FadeStart = 0.6f;
        }

        /// <summary>End of the change: the body bursts.</summary>
        public void Burst()
        {
            if (this == null || removed)
            {
                return;
            }

            Bursts++;
            Vector3 at = PlayerPos();
            int layer = SortingLayer.NameToID("explosion");

            Debris boom = Debris.Spawn(IceArt.Glow, at, 6f, new Color(0.6f, 1f, 0.3f, 1f), layer, 28);
            boom.Growth = 2f;
            boom.MaxLife = 0.35f;
            for (int i = 0; i < 4; i++)
            {
                Debris ring = Debris.Spawn(CancerArt.Ring, at, 1.5f + i, new Color(0.55f, 1f, 0.3f, 0.9f), layer, 29);
                ring.Growth = 3f + i;
                ring.MaxLife = 0.45f;
            }

            for (int i = 0; i < 26; i++)
            {
                Goo(at, VisualRandom.InsideUnitCircle() * VisualRandom.Range(6f, 14f) + Vector2.up * 4f,
                    VisualRandom.Range(0.2f, 0.55f));
            }

            IceVisuals.ShakeCamera(0.6f);
            CancerSounds.Death();
            Remove(true);
        }

        /// <summary>
        /// The removed flag makes this run once. It restores the saved colours on the shared
        /// material so the body returns to its own look. It then destroys every renderer, the mask,
        /// the glow, the hud, the sign's material instance, and finally this object, which also
        /// holds the form glow.
        /// </summary>
        public void Remove(bool died)
        {
            if (this == null || removed)
            {
                return;
            }

            removed = true;
            if (colorsSaved && mat != null)
            {
                mat.SetColor(ShadowId, origBody);
                mat.SetColor(MainId, origShade);
                mat.SetColor(ReflId, origRefl);
            }

            foreach (Tumor tu in tumors)
            {
                if (tu.Ren != null)
                {
                    Object.Destroy(tu.Ren.gameObject);
                }
            }

            tumors.Clear();
            foreach (Tumor z in bruises)
            {
                if (z.Ren != null)
                {
                    Object.Destroy(z.Ren.gameObject);
                }
            }

            bruises.Clear();
            foreach (Tumor v in veins)
            {
                if (v.Ren != null)
                {
                    Object.Destroy(v.Ren.gameObject);
                }
            }

            veins.Clear();
            if (bodyMask != null)
            {
                Object.Destroy(bodyMask.gameObject);
            }

            if (glow != null)
            {
                Object.Destroy(glow.gameObject);
            }

            if (hud != null)
            {
                Object.Destroy(hud);
            }

            // The sign's own material instance does not go with hud.
            if (signMat != null)
            {
                Object.Destroy(signMat);
            }

            // Destroying the component's own object also takes the form glow, which is parented to
            // it.
            Object.Destroy(gameObject);
        }

        /// <summary>
        /// Placement data for one decoration: Angle in radians, Dist as a fraction of the outline
        /// radius, Size relative to the mean outline radius, and At as the progress at which it
        /// starts to show. Phase is in degrees for vein and bruise rotation and in radians for
        /// tumour sines. Shown is used only by tumours.
        /// </summary>
        private sealed class Tumor
        {
            public SpriteRenderer Ren;
            public float Angle;
            public float Dist;
            public float Size;
            public float At;
            public float Phase;
            public bool Shown;
        }
    }
}
