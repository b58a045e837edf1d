/*
 * Answers "how opaque is this sprite at this local point" by mapping sprite-local coordinates
 * through an affine map to a cached byte array of texture alpha. Read turns a texture into that
 * array, using a GPU copy when the texture is not CPU-readable. MapOf picks three mesh vertices
 * and their UVs to build the map. Results of both steps are cached per texture and per sprite, and
 * failures are cached as null so they are not retried. Alpha and Known sit on top of the map.
 * Radii casts rays from the local origin to trace the sprite's outline, and FillGaps patches
 * directions where no ray hit anything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiraVia.Abilities.CancerBeam
{
    /// <summary>
    /// Sprite dokusunun saydamligini sprite'in yerel koordinatlarindan okur.
    /// Okunamazsa sonuc yok sayilir.
    /// </summary>
    internal static class SpriteAlpha
    {
        /// <summary>
        /// Values may be null: a texture that failed to read stays cached as null.
        /// </summary>
        private static readonly Dictionary<Texture2D, Tex> texs = new Dictionary<Texture2D, Tex>();
        private static readonly Dictionary<Sprite, Map> maps = new Dictionary<Sprite, Map>();

        private sealed class Tex
        {
            /// <summary>
            /// One alpha byte per pixel, row-major, in the order GetPixels32 returns.
            /// </summary>
            public byte[] A;
            public int W, H;
        }

        /// <summary>Radyal tarama icin: yerel noktadan kaynak dokuya gidis haritasi.</summary>
        private sealed class Map
        {
            public Tex T;
            /// <summary>
            /// P0, E1 and E2 are the origin vertex and two edge vectors in local space. Uv0, F1 and
            /// F2 are the matching UV origin and edges. Det is the 2D cross product of E1 and E2.
            /// </summary>
            public Vector2 P0, E1, E2, Uv0, F1, F2;
            public float Det;
            public float Step;          // ornek basina ~yarim piksel
            /// <summary>
            /// 5% beyond the vertex farthest from the local origin; this bounds how far Radii
            /// scans.
            /// </summary>
            public float MaxR;
        }

        private static Tex Read(Texture2D tex)
        {
            // A cached null is returned as well, so a failed texture is never read twice.
            if (texs.TryGetValue(tex, out Tex cached)) return cached;
            Tex result = null;
            try
            {
                int w = tex.width, h = tex.height;
                Color32[] px;
                // Non-readable textures are blitted into a temporary render texture and read back
                // through a scratch Texture2D.
                if (tex.isReadable) px = tex.GetPixels32();
                else
                {
                    var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    // The previously active render texture is saved and restored, so other
                    // rendering is left as it was.
                    var prev = RenderTexture.active;
                    Graphics.Blit(tex, rt);
                    RenderTexture.active = rt;
                    var copy = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
                    copy.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                    px = copy.GetPixels32();
                    // The scratch texture is destroyed as soon as its pixels are copied out.
                    UnityEngine.Object.Destroy(copy);
                }
                var byteAlpha = new byte[px.Length];
                for (int i = 0; i < px.Length; i++) byteAlpha[i] = px[i].a;
                result = new Tex { A = byteAlpha, W = w, H = h };
            }
            catch (Exception e) { Plugin.Log.LogDebug("Resim saydamligi okunamadi: " + e.Message); }
            // Stored even when null.
            texs[tex] = result;
            return result;
        }

        private static Map MapOf(Sprite s)
        {
            if (s == null) return null;
            if (maps.TryGetValue(s, out Map cached)) return cached;
            Map map = null;
            try
            {
                var texture = s.texture;
                var verts = s.vertices;
                var uvs = s.uv;
                Tex tx = texture != null ? Read(texture) : null;
                // Needs at least three vertices and exactly one UV per vertex.
                if (tx != null && verts != null && uvs != null && verts.Length >= 3 && uvs.Length == verts.Length)
                {
                    // En cok alan barindiran uc noktayi sec (sekil disi kose varsa ters cevirmesin)
                    int a = 0, b = 1, c = 2;
                    float best = 0f;
                    float maxR = 0f;
                    int vn = verts.Length;
                    foreach (var t in verts) maxR = Mathf.Max(maxR, t.magnitude);
                    // The triple loop tests every vertex triple for meshes with at most 64
                    // vertices. Above that the k-loop condition is false from the start, so no
                    // triple is tested and the cheaper search below runs instead.
                    const int MaxPts = 64;
                    for (int i = 0; i < vn; i++)
                        for (int j = i + 1; j < vn; j++)
                            for (int k = j + 1; k < vn && vn <= MaxPts; k++)
                            {
                                Vector2 e1n = verts[j] - verts[i], e2n = verts[k] - verts[i];
                                // The absolute 2D cross product is twice the triangle's area; a
                                // larger triangle makes the solve in Sample less sensitive to
                                // rounding.
                                float ar = Mathf.Abs(e1n.x * e2n.y - e1n.y * e2n.x);
                                if (ar > best) { best = ar; a = i; b = j; c = k; }
                            }
                    // Fallback: vertex 0, then the vertex farthest from it, then the vertex that
                    // makes the largest area with that edge.
                    if (vn > MaxPts)
                    {
                        a = 0;
                        for (int i = 1; i < vn; i++) if ((verts[i] - verts[a]).sqrMagnitude > (verts[b] - verts[a]).sqrMagnitude) b = i;
                        for (int i = 1; i < vn; i++)
                        {
                            Vector2 e1n = verts[b] - verts[a], e2n = verts[i] - verts[a];
                            float ar = Mathf.Abs(e1n.x * e2n.y - e1n.y * e2n.x);
                            if (ar > best) { best = ar; c = i; }
                        }
                    }
                    Vector2 e1 = verts[b] - verts[a], e2 = verts[c] - verts[a];
                    float det = e1.x * e2.y - e1.y * e2.x;
                    // Near-collinear picks leave the map null, so the sprite counts as unknown.
                    if (Mathf.Abs(det) > 1e-8f)
                        map = new Map
                        {
                            T = tx, P0 = verts[a], E1 = e1, E2 = e2, Det = det,
                            Uv0 = uvs[a], F1 = uvs[b] - uvs[a], F2 = uvs[c] - uvs[a],
                            Step = 0.5f / Mathf.Max(1f, s.pixelsPerUnit),
                            MaxR = maxR * 1.05f
                        };
                }
            }
            catch (Exception e) { Plugin.Log.LogDebug("Resim haritasi kurulamadi: " + e.Message); map = null; }
            maps[s] = map;
            return map;
        }

        /// <summary>
        /// Calling this also builds and caches the map.
        /// </summary>
        public static bool Known(Sprite s)
        {
            return MapOf(s) != null;
        }

        /// <summary>Yerel noktadaki saydamlik; harita kurulamazsa -1.</summary>
        public static float Alpha(Sprite s, Vector2 local)
        {
            // Returns -1 only when no map exists; points that fall off the texture return 0.
            Map m = MapOf(s);
            return m != null ? Sample(m, local) : -1f;
        }

        private static float Sample(Map m, Vector2 local)
        {
            Vector2 d = local - m.P0;
            // Solves d = u·E1 + v·E2 by Cramer's rule. For example, with E1 (1,0), E2 (0,1), Det 1
            // and d (0.3,0.2), the result is u 0.3, v 0.2.
            float u = (d.x * m.E2.y - d.y * m.E2.x) / m.Det;
            float v = (m.E1.x * d.y - m.E1.y * d.x) / m.Det;
            // The same weights on the UV edges give the texture coordinate. This is exact when
            // local positions and UVs are related by one affine map.
            Vector2 uv = m.Uv0 + m.F1 * u + m.F2 * v;
            // Floor picks a single texel, with no filtering.
            int x = Mathf.FloorToInt(uv.x * m.T.W), y = Mathf.FloorToInt(uv.y * m.T.H);
            // Points outside the texture count as fully transparent.
            if (x < 0 || y < 0 || x >= m.T.W || y >= m.T.H) return 0f;
            return m.T.A[y * m.T.W + x] / 255f;
        }

        /// <summary>
        /// Her yonde merkezden en uzak dolu noktaya kadar olan yaricap. Dolu noktadan sonra
        /// uzun bir bosluk gelirse tarama durur; hic dolu nokta bulunmazsa null.
        /// </summary>
        public static float[] Radii(Sprite s, int bins)
        {
            Map m = MapOf(s);
            if (m == null) return null;
            var raw = new float[bins];
            // Six half-pixel steps, so an empty run of about 3 pixels after filled pixels ends the
            // ray.
            float gap = m.Step * 6f;
            bool any = false;
            for (int i = 0; i < bins; i++)
            {
                // Bin i points at i·360/bins degrees, counterclockwise from +x.
                float ang = i * Mathf.PI * 2f / bins;
                Vector2 dir = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                float last = 0f, bad = 0f;
                bool found = false;
                for (float r = 0f; r <= m.MaxR; r += m.Step)
                {
                    // Alpha of 0.5 or more counts as filled, and each filled sample resets the
                    // empty run.
                    if (Sample(m, dir * r) >= 0.5f) { last = r; found = true; bad = 0f; }
                    else if (found)
                    {
                        bad += m.Step;
                        // Filled pieces separated from the sprite by a larger gap are ignored.
                        if (bad > gap) break;
                    }
                }
                // Adding half a step puts the edge between the last filled sample and the first
                // empty one. For example, last 0.4 with step 0.005 gives 0.4025.
                if (found) { raw[i] = last + m.Step * 0.5f; any = true; }
            }
            // Null only when no direction hit anything; otherwise the zero bins are filled from
            // their neighbours.
            if (!any) return null;
            FillGaps(raw);
            return raw;
        }

        /// <summary>Bos kalan yonleri komsu yonlerin yaricapiyla doldurur.</summary>
        public static void FillGaps(float[] radii)
        {
            int bins = radii.Length;
            // Each pass spreads values at least one bin further. Updates are made in place, so a
            // bin filled in a pass can feed the next bin in the same pass; bins passes is
            // therefore always enough.
            for (int pass = 0; pass < bins; pass++)
            {
                bool more = false;
                for (int i = 0; i < bins; i++)
                {
                    if (radii[i] > 0f) continue;
                    float lo = radii[(i + bins - 1) % bins], hi = radii[(i + 1) % bins];
                    if (lo <= 0f && hi <= 0f) continue;
                    // For example, circular [0.4, 0, 0, 0.6]: bin 1 sees only 0.4 and takes it,
                    // then bin 2 sees 0.4 and 0.6 and becomes 0.5.
                    radii[i] = lo > 0f && hi > 0f ? (lo + hi) * 0.5f : Mathf.Max(lo, hi);
                    more = true;
                }
                // Stops when a pass changes nothing, so an all-zero array is returned unchanged.
                if (!more) break;
            }
        }
    }
}
