using UnityEngine;
using MiraVia.Abilities.FreezeRay;

namespace MiraVia.Abilities.CancerBeam
{
    // the radioactive arrow look: the original arrow sprite hidden and a glow, a fletching in the
    // player's colour and a body drawn in its place, with green motes and drips falling off it
    internal sealed class RadioactiveArrowLook : MonoBehaviour
    {
        private SpriteRenderer original;
        private SpriteRenderer body;
        private SpriteRenderer fletch;
        private SpriteRenderer glow;
        private Transform holder;
        private float t, moteTimer, dripTimer;
        private Arrow arrow;
        private Color playerColor = Color.white;
        private static readonly int MainId = Shader.PropertyToID("_MainColor");
        internal static int Built;
        internal SpriteRenderer DebugBody { get { return body; } }

        public static void Attach(GameObject go)
        {
            // Attach is idempotent: a second call on the same object adds no second look, so the
            // arrow is never dressed twice.
            if (go.GetComponent<RadioactiveArrowLook>() == null) go.AddComponent<RadioactiveArrowLook>();
        }

        private void Start()
        {
            arrow = GetComponent<Arrow>();
            Build();
            var burst = Debris.Spawn(CancerArt.BoldRing, transform.position, 1.5f, Color.white, SortingLayer.NameToID("explosion"), 20);
            burst.Growth = 3.0f; burst.MaxLife = 0.3f;
            CancerSounds.Bubble(0.6f);
        }

        private SpriteRenderer FindOriginal()
        {
            var own = GetComponent<SpriteRenderer>();
            if (own != null) return own;
            foreach (var sr in GetComponentsInChildren<SpriteRenderer>(true))
                if (sr != null && !sr.name.StartsWith("MitarelMod_")) return sr;
            return null;
        }

        private void Build()
        {
            // Build can run again from LateUpdate; the original found on the first try is kept,
            // and the lookup is only repeated while none was found.
            if (original == null) original = FindOriginal();
            // With no original or no sprite yet, Build leaves holder null and LateUpdate retries
            // it every frame until a sprite turns up.
            if (original == null || original.sprite == null) return;
            // the player colour comes from the original's material
            var mat = original.sharedMaterial;
            if (mat != null && mat.HasProperty(MainId)) playerColor = mat.GetColor(MainId);
            playerColor.a = 1f;

            // holder under the original, centred on its sprite and scaled to its long side,
            // so the parts line up for a held and a thrown arrow alike
            var holderGo = new GameObject("MitarelMod_RadArrow");
            holder = holderGo.transform;
            holder.SetParent(original.transform, false);
            // placement by sprite rect metrics, falling back to the bounds where the rect is unavailable
            var src = original.sprite;
            Vector2 localSize; Vector2 localCenter;
            try
            {
                var rect = src.textureRect;
                localSize = rect.size / src.pixelsPerUnit;
                // Offset of the rect centre from the pivot in units; for example a 32x128 rect at
                // offset 0 with pivot (16,0) and 32 pixels per unit gives a centre of (0,2).
                localCenter = (src.textureRectOffset + rect.size * 0.5f - src.pivot) / src.pixelsPerUnit;
            }
            catch (System.Exception)
            {
                localSize = src.bounds.size;
                localCenter = src.bounds.center;
            }
            // The parts are drawn upright, so a sprite wider than tall is turned -90 degrees and
            // the longer side always sets the scale.
            bool portrait = localSize.y >= localSize.x;
            float size = portrait ? localSize.y : localSize.x;
            holder.localPosition = localCenter;
            holder.localRotation = portrait ? Quaternion.identity : Quaternion.Euler(0f, 0f, -90f);
            holder.localScale = new Vector3(size, size, 1f);
            glow = Part("Glow", IceArt.Glow, original.sortingOrder - 1);
            fletch = Part("Fletch", RadArrowArt.Fletch, original.sortingOrder);
            body = Part("Body", RadArrowArt.Body, original.sortingOrder);
            fletch.color = playerColor;
            // The original is only hidden, never destroyed; OnDestroy enables it again and removes
            // the parts, so the plain arrow comes back when the look goes.
            original.enabled = false;
            Built++;
        }

        private SpriteRenderer Part(string name, Sprite sprite, int order)
        {
            var sr = new GameObject("MitarelMod_RadArrow" + name).AddComponent<SpriteRenderer>();
            sr.transform.SetParent(holder, false);
            sr.sprite = sprite;
            sr.sharedMaterial = IceArt.DefaultSpriteMaterial;
            sr.sortingLayerID = original.sortingLayerID;
            sr.sortingOrder = order;
            sr.maskInteraction = original.maskInteraction;
            return sr;
        }

        private void LateUpdate()
        {
            if (holder == null)
            {
                Build();
                // Everything below needs the parts built, so a frame with no holder draws nothing.
                if (holder == null) return;
            }
            float dt = Time.deltaTime;
            t += dt;
            float pulse = 0.5f + 0.5f * Mathf.Sin(t * 8f);

            // a pulsing green glow on the upper shaft; the body tint pulses with it
            float gu = Mathf.Max(0.001f, IceArt.Glow.bounds.size.x);
            glow.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            glow.transform.localScale = new Vector3(0.32f / gu, 0.55f / gu, 1f);
            glow.color = new Color(0.4f, 1f, 0.25f, 0.4f + 0.3f * pulse);
            body.color = Color.Lerp(Color.white, new Color(0.85f, 1f, 0.8f, 1f), pulse);

            // in flight: green motes off the tail, now and then a pulsing dot along the shaft
            bool inFlight = arrow != null && arrow.enabled && arrow.IsEnabled();
            Vector2 head = holder.TransformPoint(new Vector3(0f, 0.45f, 0f));
            Vector2 tail = holder.TransformPoint(new Vector3(0f, -0.4f, 0f));
            // Mote sizes scale with the arrow but never below half, so a very small arrow still
            // leaves visible motes.
            float unit = Mathf.Max(0.5f, holder.lossyScale.y);
            int effect = SortingLayer.NameToID("effect");
            if (inFlight)
            {
                moteTimer -= dt;
                // A fixed 0.025 s emission step: one long frame spawns several motes to catch up,
                // and any remainder carries over to the next frame.
                while (moteTimer <= 0f)
                {
                    moteTimer += 0.025f;
                    var gas = Debris.Spawn(IceArt.Glow, tail, 0.12f * unit, new Color(0.45f, 1f, 0.25f, 0.5f), effect, 6);
                    gas.Growth = 0.8f; gas.MaxLife = 0.45f; gas.FadeStart = 0.2f;
                    if (VisualRandom.Range(0f, 1f) < 0.35f)
                    {
                        var burn = Debris.Spawn(CancerArt.Dot, Vector2.Lerp(tail, head, VisualRandom.Range(0f, 1f)) + VisualRandom.InsideUnitCircle() * 0.04f * unit, VisualRandom.Range(0.15f, 0.3f), CancerArt.Core, effect, 7);
                        burn.Velocity = VisualRandom.InsideUnitCircle() * 1.5f;
                        burn.MaxLife = 0.5f;
                        burn.Pulse = true;
                    }
                }
            }

            // drip sparks rain off the arrow: frequent in flight, slow when held or idle
            dripTimer -= dt;
            if (dripTimer <= 0f)
            {
                // The next drip is drawn at random, 0.08-0.16 s in flight or 0.35-0.7 s otherwise,
                // so drips never fall in an even rhythm.
                dripTimer = inFlight ? VisualRandom.Range(0.08f, 0.16f) : VisualRandom.Range(0.35f, 0.7f);
                var spark = Debris.Spawn(CancerArt.Dot, Vector2.Lerp(tail, head, VisualRandom.Range(0.3f, 0.9f)), VisualRandom.Range(0.12f, 0.2f), CancerArt.Toxic, effect, 7);
                spark.Velocity = Vector2.down * 0.5f; spark.Gravity = 16f; spark.MaxLife = 0.8f; spark.Stretch = true;
            }
        }

        private void OnDestroy()
        {
            if (original != null) original.enabled = true;
            if (holder != null) Destroy(holder.gameObject);
        }
    }
}
