/*
 * Turns a direct beam hit into terrain damage plus a matching effect. ChernobylCraters.Make scans
 * the rounded-rect physics bodies for the nearest live, non-boulder sticky platform within a
 * scale-widened search radius. It then picks a direction into that platform, carves a tunnel with
 * ToxicTunnels.Carve, stains the ground with RadZones.Stain and calls CraterLook.Create.
 * CraterLook keeps the entry and exit points in the platform's local space, so its four sprites
 * follow a moving platform. Each frame it fades them over the given life and spawns flame, spark
 * and smoke debris. DebugCraters counts craters made, and Live counts crater looks that have not
 * yet been destroyed.
 */
using MiraVia.Abilities.FreezeRay;
using BoplFixedMath;

namespace MiraVia.Abilities.CancerBeam
{
    // =====================================================================
    //  DirectHitCratering.
    //
    //  A direct hit carves a hole into the nearest platform within
    //  CraterSearch, stains the ground around it and shows a burning
    //  wound on the platform.
    // =====================================================================
    internal static class ChernobylCraters
    {
        // Number of craters made.
        internal static int DebugCraters;

        /// <summary>
        /// Returns false and changes nothing when no platform lies within reach. Otherwise it
        /// carves, stains, creates the look and returns true. Scale only widens the search: at
        /// scale 0.5 the search stays 4.5, and at scale 2 it becomes 9.
        /// </summary>
        public static bool Make(Vec2 at, Fix scale, int owner)
        {
            DetPhysics phys = DetPhysics.Get();
            Fix search = CancerTuning.CraterSearch *
                Fix.Max(Fix.One, scale);
            // Squared distances avoid a square root. Starting bestSq at search squared means only
            // platforms strictly closer than the search radius can win. On a tie, the earlier body
            // in the list is kept.
            Fix bestSq = search * search;
            StickyRoundedRectangle best = null;
            Vec2 bestP = Vec2.zero;
            PhysicsBodyList<RoundedRect> rects = phys.roundedRects;
            for (int i = 0; i < rects.Length; i++)
            {
                FixTransform ft = rects.physicsParents[i].fixTrans;
                // Destroyed or inactive bodies are skipped before GetComponent is called, so dead
                // platforms are never cratered.
                if (ft == null || ft.IsDestroyed ||
                    !ft.gameObject.activeInHierarchy)
                    continue;
                StickyRoundedRectangle s = ft.gameObject
                    .GetComponent<StickyRoundedRectangle>();
                // Boulders carry a StickyRoundedRectangle too, but they are excluded so that only
                // platforms get holes.
                if (s == null || s.IsDestroyed || s.rr == null ||
                    s.GetComponent<Boulder>() != null)
                    continue;
                Vec2 p = s.GetClosestPoint(at);
                Fix d2 = Vec2.SqrMagnitude(p - at);
                if (d2 < bestSq)
                {
                    bestSq = d2;
                    best = s;
                    bestP = p;
                }
            }
            if (best == null) return false;

            // Direction into the surface; when the hit sits on the
            // surface itself, the platform's normal is used instead.
            Vec2 n = bestP - at;
            Fix mag = Vec2.Magnitude(n);
            // Below 0.15, the hit-to-surface vector is too short to normalise reliably, and at
            // zero length the division would be undefined. In that case the negated surface normal
            // at bestP gives the inward direction instead.
            n = mag > (Fix)0.15 ? n / mag : -best.currentNormal(bestP);
            Fix holeRadius = CancerTuning.CraterRadius *
                Fix.Max(Fix.One, scale);
            // The carve starts 0.3 back along n, on the hit side of the surface, so the tunnel
            // opens at the surface rather than inside it. The returned stamp's Thickness sets
            // where the look places its exit.
            ToxicTunnels.Tunnel stamp = ToxicTunnels.Carve(best, bestP - n * (Fix)0.3, n, holeRadius);
            // The stain is 1.5 times the hole radius. With the base CraterRadius of 1.3 it is 1.95
            // wide and lasts PierceHoleLife, which is 25.
            RadZones.Stain(best, bestP, owner, holeRadius * (Fix)1.5, CancerTuning.PierceHoleLife);
            DebugCraters++;
            // The exit point is bestP + n × Thickness, so the look spans the tunnel that was just
            // carved. Fix values are converted to Unity types only at this boundary.
            CraterLook.Create(best, (UnityEngine.Vector2)bestP,
                (UnityEngine.Vector2)(bestP + n * stamp.Thickness),
                (UnityEngine.Vector2)n, (float)holeRadius,
                (float)CancerTuning.PierceHoleLife);
            return true;
        }
    }

    // ---------------------------------------------------------------------
    //  The visual payload of a direct-hit crater. Look-only; it follows
    //  the platform and removes itself when the platform is gone or its
    //  life runs out.
    // ---------------------------------------------------------------------
    internal sealed class CraterLook : UnityEngine.MonoBehaviour
    {
        private UnityEngine.SpriteRenderer rim, rimOuter, molten,
            exitGlow;
        /// <summary>
        /// t counts seconds since creation. flameTimer and smokeTimer count down to the next
        /// particle spawn and start at zero, so both emit on the first frame that is bright enough.
        /// </summary>
        private float t, life, radius, flameTimer, smokeTimer;
        private UnityEngine.Vector2 dir;
        // The holed platform; every look rides it so it stays on the wound.
        private UnityEngine.Transform platformT;
        /// <summary>
        /// The points are stored in the platform's local space so that a moving or rotating
        /// platform carries the wound with it.
        /// </summary>
        private UnityEngine.Vector3 localEntry, localExit;

        internal static int Live;

        /// <summary>
        /// The sorting layer is looked up by name on every read. All sprites and debris here share
        /// this layer.
        /// </summary>
        private static int Layer
        {
            get { return UnityEngine.SortingLayer.NameToID("explosion"); }
        }

        /// <summary>
        /// The crater GameObject is not parented to the platform. Instead, LateUpdate repositions
        /// its sprites from platformT every frame. Sorting orders put rimOuter and exitGlow at 22,
        /// molten at 23 and rim at 24 on top.
        /// </summary>
        public static void Create(StickyRoundedRectangle platform,
            UnityEngine.Vector2 entry, UnityEngine.Vector2 exit,
            UnityEngine.Vector2 dir, float radius, float life)
        {
            UnityEngine.GameObject go = new UnityEngine.GameObject("MitarelMod_Crater");
            CraterLook c = go.AddComponent<CraterLook>();
            c.platformT = platform.transform;
            c.localEntry = platform.transform.InverseTransformPoint(entry);
            c.localExit = platform.transform.InverseTransformPoint(exit);
            c.dir = dir;
            c.radius = radius;
            c.life = life;
            c.rimOuter = c.Sprite(IceArt.Glow, 22);
            c.molten = c.Sprite(IceArt.Glow, 23);
            c.rim = c.Sprite(CancerArt.BoldRing, 24);
            c.exitGlow = c.Sprite(IceArt.Glow, 22);
            Live++;
            int layer = Layer;

            // A single bright flash five radii wide grows and disappears within 0.4 seconds.
            Debris flash = Debris.Spawn(IceArt.Glow, entry, radius * 5f,
                new UnityEngine.Color(0.85f, 1f, 0.6f, 1f), layer, 30);
            flash.Growth = 1.4f; flash.MaxLife = 0.4f;
            for (int i = 0; i < 22; i++)
            {
                // Ground chips thrown out of the wound mouth.
                Debris d = Debris.Spawn(IceArt.RandomChunk(), entry,
                    VisualRandom.Range(0.2f, 0.5f),
                    new UnityEngine.Color(0.4f, 0.55f, 0.3f, 1f), layer, 28);
                // Chips fly along -dir, back out of the wound toward the hit side. A spread of 0.9
                // and speeds of 8 to 18 scatter them.
                d.Velocity = (-dir + VisualRandom.InsideUnitCircle() * 0.9f) *
                    VisualRandom.Range(8f, 18f);
                d.Gravity = 24f;
                d.Spin = VisualRandom.Range(-700f, 700f);
                d.MaxLife = VisualRandom.Range(0.6f, 1.1f);
            }
            IceVisuals.ShakeCamera(0.5f);
            CancerSounds.Sizzle();
        }

        /// <summary>
        /// SetParent with worldPositionStays false places each part at the crater object's origin.
        /// LateUpdate then sets world positions directly.
        /// </summary>
        private UnityEngine.SpriteRenderer Sprite(UnityEngine.Sprite sprite, int order)
        {
            UnityEngine.GameObject g = new UnityEngine.GameObject("Part");
            UnityEngine.SpriteRenderer r = g.AddComponent<UnityEngine.SpriteRenderer>();
            g.transform.SetParent(transform, false);
            r.sprite = sprite;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = Layer;
            r.sortingOrder = order;
            return r;
        }

        private void LateUpdate()
        {
            // The platform may be gone; the crater goes with it.
            if (platformT == null || !platformT.gameObject.activeInHierarchy)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            float dt = UnityEngine.Time.deltaTime;
            t += dt;
            // Quick fade in, slow fade out over the last three seconds
            float a = UnityEngine.Mathf.Clamp01((life - t) / 3f) *
                UnityEngine.Mathf.Clamp01(t / 0.2f);
            if (t >= life)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            UnityEngine.Vector2 entry = platformT.TransformPoint(localEntry),
                exit = platformT.TransformPoint(localExit);
            // Flicker ranges from about 0.64 to 1.06 and scales the size of every sprite.
            float flicker = 0.85f + 0.15f *
                UnityEngine.Mathf.Sin(t * 23f) +
                0.06f * UnityEngine.Mathf.Sin(t * 57f);
            // Dividing by the Glow sprite's width makes each glow scale equal a world size. The
            // rim uses BoldRing and is scaled without this division.
            float bb = IceArt.Glow.bounds.size.x;
            float rot = UnityEngine.Mathf.Atan2(dir.y, dir.x) * UnityEngine.Mathf.Rad2Deg;
            rim.transform.position = entry;
            rim.transform.rotation = UnityEngine.Quaternion.Euler(0f, 0f, rot);
            // A thin, elongated scorch slit at the mouth.
            rim.transform.localScale =
                new UnityEngine.Vector3(radius * 0.9f, radius * 2.3f, 1f) * flicker;
            rim.color = new UnityEngine.Color(0.8f, 1f, 0.5f, 0.9f * a);
            // A translucent glow around the hole
            rimOuter.transform.position = entry;
            rimOuter.transform.localScale =
                UnityEngine.Vector3.one * radius * 4.2f * flicker / bb;
            rimOuter.color = new UnityEngine.Color(0.4f, 1f, 0.25f, 0.45f * a);
            // Molten residue burning inside the wound
            molten.transform.position =
                UnityEngine.Vector2.Lerp(entry, exit, 0.35f);
            molten.transform.rotation = UnityEngine.Quaternion.Euler(0f, 0f, rot);
            molten.transform.localScale = new UnityEngine.Vector3(
                UnityEngine.Vector2.Distance(entry, exit) * 1.4f + radius,
                radius * 2f, 1f) / bb;
            molten.color = new UnityEngine.Color(1f, 0.95f, 0.5f, 0.35f * a * flicker);
            exitGlow.transform.position = exit;
            exitGlow.transform.localScale =
                UnityEngine.Vector3.one * radius * 3f * flicker / bb;
            exitGlow.color = new UnityEngine.Color(0.45f, 1f, 0.3f, 0.35f * a);
            // Below 0.2 alpha no particles spawn. That covers roughly the first 0.04 seconds and
            // the last 0.6 seconds of life.
            if (a < 0.2f) return;

            flameTimer -= dt;
            // A catch-up loop spawns one flame per 0.06 seconds of elapsed time, so a 0.2-second
            // frame spawns three or four.
            while (flameTimer <= 0f)
            {
                flameTimer += 0.06f;
                UnityEngine.Vector2 perp = new UnityEngine.Vector2(-dir.y, dir.x) *
                    VisualRandom.Range(-radius, radius) * 0.8f;
                UnityEngine.Vector2 p = entry + perp;
                Debris flame = Debris.Spawn(IceArt.Glow, p,
                    VisualRandom.Range(0.5f, 1f) * radius,
                    VisualRandom.Range(0f, 1f) < 0.5f
                        ? new UnityEngine.Color(0.5f, 1f, 0.25f, 0.6f)
                        : new UnityEngine.Color(0.9f, 1f, 0.55f, 0.55f),
                    Layer, 25);
                flame.Velocity = -dir *
                    VisualRandom.Range(2f, 5f) + UnityEngine.Vector2.up * 2.5f;
                flame.Growth = -0.6f;
                flame.MaxLife = VisualRandom.Range(0.35f, 0.6f);
                // About 35% of flames also throw a stretched spark that falls under gravity 14.
                if (VisualRandom.Range(0f, 1f) < 0.35f)
                {
                    Debris spark = Debris.Spawn(CancerArt.Dot, p, 0.16f,
                        CancerArt.Core, Layer, 26);
                    spark.Velocity = (-dir +
                        VisualRandom.InsideUnitCircle() * 0.7f) *
                        VisualRandom.Range(4f, 9f);
                    spark.Gravity = 14f; spark.MaxLife = 0.5f; spark.Stretch = true;
                }
            }
            smokeTimer -= dt;
            // Smoke does not catch up: at most one puff spawns per frame, every 0.15 to 0.3
            // seconds.
            if (smokeTimer <= 0f)
            {
                smokeTimer = VisualRandom.Range(0.15f, 0.3f);
                Debris smoke = Debris.Spawn(IceArt.Glow, entry,
                    VisualRandom.Range(1f, 1.8f) * radius,
                    new UnityEngine.Color(0.18f, 0.3f, 0.12f, 0.4f), Layer, 21);
                smoke.Velocity = UnityEngine.Vector2.up *
                    VisualRandom.Range(1.5f, 3f) + VisualRandom.InsideUnitCircle();
                smoke.Growth = 1.2f; smoke.MaxLife = 1.4f;
                smoke.FadeIn = 0.15f; smoke.FadeStart = 0.3f;
            }
        }

        private void OnDestroy()
        {
            // The clamp keeps Live from going below zero if destroys outnumber creates.
            Live = UnityEngine.Mathf.Max(0, Live - 1);
        }
    }
}
