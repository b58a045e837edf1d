using UnityEngine;
using MiraVia.Shared;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.CancerBeam
{
    /// A sick platform's glow: a red blur over it, a core in its middle, and a ring that pulses
    /// out from it. Where the platform is a simple sprite, a SpriteMask of that sprite keeps the
    /// glow inside the platform's outline.
    internal sealed class SickFace : MonoBehaviour
    {
        private StickyRoundedRectangle platform;
        private SpriteRenderer ren;
        private SickPlatformLook look;
        private int layer;
        /// <summary>
        /// The mask spans baseOrder to baseOrder+3; glow, core and ring use baseOrder+1 to
        /// baseOrder+3, so all three sort inside it.
        /// </summary>
        private int baseOrder;    // base sort order of the glow's pieces
        private bool masked;      // the platform is a simple sprite: the glow draws inside its mask

        private SpriteMask mask;
        private SpriteRenderer glow, core, ring;

        private float grow;       // how much of it there is
        private float ringAge = 9f;   // since the last pulse

        private float heal = -1f; // how long it has been healing; <0 while it's infected
        private float excite;     // its excitement, settling
        private float targetExcite;
        private float exprTime = -10f;  // when it last got an expression
        private float hide;             // how much of it's hidden
        private float hideTime = -10f;

        private const float GrowTime = 2f;

        public static SickFace Create(SickPlatformLook look, StickyRoundedRectangle platform,
            SpriteRenderer ren, int layer, int hi)
        {
            var head = new GameObject("MitarelMod_SickGlow");
            var f = head.AddComponent<SickFace>();
            f.look = look; f.platform = platform; f.ren = ren;
            // Six orders above hi keeps the glow's pieces in front of the platform's own sorting.
            f.layer = layer; f.baseOrder = hi + 6;
            // The mask lives under the platform's look, so it moves with it.
            f.Setup(look.transform);
            return f;
        }

        private void Setup(Transform platformSpace)
        {
            // A sliced sprite's outline says nothing about its fill. A simple one is a mask.
            masked = ren != null && ren.drawMode == SpriteDrawMode.Simple && ren.sprite != null;
            if (masked)
            {
                var m = new GameObject("MitarelMod_SickGlowMask");
                m.layer = platform.gameObject.layer;
                // worldPositionStays false keeps the mask at the look's local origin rather than
                // its current world spot.
                m.transform.SetParent(platformSpace, false);
                mask = m.AddComponent<SpriteMask>();
                mask.sprite = ren.sprite;
                mask.isCustomRangeActive = true;
                // Covers the glow, core and ring sort orders.
                mask.frontSortingLayerID = layer;
                mask.backSortingLayerID = layer;
                mask.backSortingOrder = baseOrder;
                mask.frontSortingOrder = baseOrder + 3;
                // Flipped the same way as the platform's sprite.
                m.transform.localScale = new Vector3(
                    ren.flipX ? -1f : 1f, ren.flipY ? -1f : 1f, 1f);
            }

            glow = Make("Glow", baseOrder + 1);
            core = Make("Core", baseOrder + 2);
            ring = Make("Pulse", baseOrder + 3);
            ring.sprite = CancerArt.BoldRing;
        }

        private SpriteRenderer Make(string name, int order)
        {
            var r = new GameObject("MitarelMod_Sick" + name).AddComponent<SpriteRenderer>();
            r.transform.SetParent(transform, false);
            r.sprite = IceArt.Glow;
            r.sharedMaterial = IceArt.DefaultSpriteMaterial;
            r.sortingLayerID = layer;
            r.sortingOrder = order;
            r.maskInteraction = masked
                ? SpriteMaskInteraction.VisibleInsideMask
                : SpriteMaskInteraction.None;
            // Starts invisible; LateUpdate sets the real colour every frame.
            r.color = Color.clear;
            return r;
        }

        /// How excited it should look.
        public void Express(float eyeOpen, float mouthOpen, Vector2 lookAt, bool wide, float moodValue)
        {
            // Strongest of three cues: wide gives 1, a fully open mouth 0.8, mood plus or minus 1
            // gives 0.5.
            targetExcite = Mathf.Clamp01(Mathf.Max(
                wide ? 1f : 0f, mouthOpen * 0.8f, Mathf.Abs(moodValue) * 0.5f));
            exprTime = Time.time;
        }

        /// Dims it for a moment.
        public void Hide()
        {
            hideTime = Time.time;
        }

        public void Pulse()
        {
            ringAge = 0.0f;
        }

        /// It's no longer sick: it shrinks away and goes.
        public void Heal()
        {
            if (heal < 0f) heal = 0f;
        }

        /// Infected again: back to growing.
        public void Revive()
        {
            heal = -1f;
        }

        internal float Grown => grow;
        internal float DebugGlow => glow != null ? glow.color.a : 0f;

        private void LateUpdate()
        {
            // Read before the platform check, but that check destroys the glow on the same path
            // either way.
            bool healing = heal >= 0f;
            if (platform == null || platform.IsDestroyed || platform.rr == null || look == null)
            {
                Destroy(gameObject);
                return;
            }

            float dt = Time.deltaTime;
            if (healing)
            {
                heal += dt;
                // Shrinks over 1.2 seconds from full, faster than the 2 seconds it takes to grow.
                grow = Mathf.Max(0f, grow - dt / 1.2f);
            }
            else
            {
                grow = Mathf.Min(1f, grow + dt / GrowTime);
            }
            // The target holds only for 0.15 s after each Express, so excitement fades unless it
            // keeps being refreshed.
            excite = Mathf.MoveTowards(excite, Time.time - exprTime < 0.15f ? targetExcite : 0f, dt * 1.5f);
            hide = Mathf.MoveTowards(hide, Time.time - hideTime < 0.15f ? 1f : 0f, dt / 0.25f);

            float breath = look.BreathLevel;
            float beat = look.Beat;
            // Hidden at most by half: full hide leaves the glow at 50%.
            float show = grow * look.Visible * (1f - 0.5f * hide);

            Vector2 n = ((Vector2)SickEvents.Normal(platform)).normalized;
            // Minus 90 degrees turns the sprite's up axis onto the platform's normal.
            float angle = Mathf.Atan2(n.y, n.x) * Mathf.Rad2Deg - 90f;

            float outX = (float)(platform.rr.CalcExtents().x + platform.rr.radius);
            float outY = (float)(platform.rr.CalcExtents().y + platform.rr.radius);
            Vector2 pos = (Vector2)platform.rr.position;

            // The floor keeps an empty sprite from dividing by zero.
            float size = Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);
            glow.transform.position = pos;
            glow.transform.rotation = Quaternion.Euler(0f, 0f, angle);
            glow.transform.localScale = new Vector3(
                outX * 2.6f / size, outY * 2.6f / size, 1f);
            glow.color = new Color(0.85f, 0.05f, 0.08f, show * Mathf.Min(0.8f,
                0.16f + 0.18f * breath + 0.10f * excite + 0.3f * beat));

            // An elongated core in the middle of the platform.
            float len = Mathf.Min(outX, outY * 1.8f) * (1.3f + 0.25f * breath + 0.35f * beat);
            core.transform.position = pos - n * outY * 0.1f;
            core.transform.rotation = glow.transform.rotation;
            core.transform.localScale = new Vector3(len * 1.6f / size, len / size, 1f);
            core.color = new Color(1f, 0.15f + 0.2f * beat, 0.10f + 0.1f * beat,
                show * Mathf.Min(0.9f, 0.12f + 0.22f * breath + 0.12f * excite + 0.45f * beat));

            ringAge += dt;
            float t = Mathf.Clamp01(ringAge / 0.7f);
            if (t < 1f)
            {
                float rs = Mathf.Max(0.001f, CancerArt.BoldRing.bounds.size.x);
                // Ease-out over 0.7 s: at t 0.5 the ring is already 75% of the way from 0.25 to
                // 2.3.
                float rk = Mathf.Lerp(0.25f, 2.3f, 1f - (1f - t) * (1f - t));
                ring.transform.position = pos - n * outY * 0.1f;
                ring.transform.rotation = glow.transform.rotation;
                ring.transform.localScale = new Vector3(outX * rk / rs, outY * rk * 1.3f / rs, 1f);
                ring.color = new Color(1f, 0.2f, 0.15f, show * 0.55f * (1f - t));
            }
            else ring.color = Color.clear;

            // Goes only once fully shrunk and more than 1.3 s into healing, i.e. after the 1.2 s
            // shrink has surely run out.
            if (grow <= 0.001f && heal > 1.3f) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // The mask is parented under the look, not this object, so it wouldn't go with it by
            // itself.
            if (mask != null) Destroy(mask.gameObject);
        }
    }
}
