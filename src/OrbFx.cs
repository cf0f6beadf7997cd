/*
 * Builds, caches and hands out the procedural textures, meshes and additive materials that orb
 * visuals draw with, and defines OrbView, the component that lays out one orb from them and
 * animates it. Every resource is created lazily on first request and kept in a static field. Each
 * OrbView takes a share through Acquire when it wakes and gives it back in OnDestroy; when the
 * count falls to zero, Release destroys the cached textures, meshes and materials, and the next
 * request rebuilds them. Spawn, SpawnMini and Smoke create a root object, add and build a
 * component, and return null after tearing the root down if any step throws. Callers then push
 * position and speed through Pose, Update animates sizes and ring spin, and LateUpdate turns the
 * flat quads toward the camera.
 */
using System;
using UnityEngine;

namespace StickHead {
    // Procedural textures and materials shared by a cohort of orbs
    internal static class OrbFx {
        /// <summary>
        /// Shader caches are filled only with a non-null result, so a failed lookup is retried on
        /// every Pick call; Release never clears them.
        /// </summary>
        private static Shader _add;
        private static Shader _alpha;
        private static Texture2D _glowTex;
        private static Texture2D _puffTex;
        private static Mesh _quad;
        private static Material _matGlow;
        private static Material _matCore;
        private static Material _matRing;
        private static Material _matTrail;
        private static Material _matPuff;
        private static Mesh _orbitMesh;
        private static Mesh _impactMesh;
        private static Mesh _shardMesh;
        /// <summary>
        /// Number of live OrbView holders; Release frees the shared resources only when it returns
        /// to zero.
        /// </summary>
        private static int _users;
        /// <summary>
        /// Last camera found, plus the unscaled time before which a new search is not attempted.
        /// </summary>
        private static Camera _cam;
        private static float _camAt;

        /// <summary>
        /// True when an additive shader can be found; this also fills the additive cache as a side
        /// effect.
        /// </summary>
        internal static bool Ready => Pick(true) != null;

        // find a usable shader by name, null on failure
        public static Shader Pick(bool additive) {
            // A cached hit returns at once; a null cache falls through to a fresh search.
            if (additive && _add != null) return _add;
            if (!additive && _alpha != null) return _alpha;
            Shader sh;
            if (additive) {
                // Names are tried in order and the first supported one wins, so the legacy
                // particle shaders take precedence over the render pipeline ones.
                sh = Find("Legacy Shaders/Particles/Additive", "Particles/Additive",
                    "Mobile/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended",
                    "Sprites/Default", "Universal Render Pipeline/Particles/Unlit", "Universal Render Pipeline/Unlit");
                _add = sh;
            } else {
                sh = Find("Universal Render Pipeline/Unlit", "Sprites/Default", "Unlit/Transparent",
                    "Legacy Shaders/Particles/Alpha Blended");
                _alpha = sh;
            }
            return sh;
        }
        // find helper, skips bad shaders, null on failure
        private static Shader Find(params string[] names) {
            // Each Shader.Find call is wrapped so that a throwing or unsupported entry only skips
            // to the next name instead of aborting the search.
            for (int i = 0; i < names.Length; i++)
                try {
                    var s = Shader.Find(names[i]);
                    if (s != null && s.isSupported) return s;
                } catch { }
            return null;
        }

        // pick the camera, any recent one, null on failure
        public static Camera Cam() {
            // A cached camera is reused while it stays active and enabled; otherwise a new search
            // runs at most once every half second.
            if (_cam != null && _cam.isActiveAndEnabled) return _cam;
            // Between searches this returns null, so FaceCamera skips its billboarding until the
            // retry time passes.
            if (Time.unscaledTime < _camAt) return null;
            _camAt = Time.unscaledTime + 0.5f;
            try {
                // Camera.main is preferred; if it is null, the first active and enabled camera in
                // Camera.allCameras is taken instead.
                _cam = Camera.main;
                if (_cam == null) {
                    var all = Camera.allCameras;
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null && all[i].isActiveAndEnabled) { _cam = all[i]; break; }
                }
            } catch { _cam = null; }
            return _cam;
        }

        // soft white falloff so the glow reads round, not square
        // the soft round blob static texture
        public static Texture2D GlowTex() {
            // Built once; later calls return the same texture until Release destroys it.
            if (_glowTex != null) return _glowTex;
            const int n = 96;
            var px = new Color32[n * n];
            float c = n / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++) {
                    // Pixel centres are mapped to -1..1 about the middle. For n = 96, pixel
                    // (47,47) gives dx = dy ≈ -0.0104, so d ≈ 0.0147 and a ≈ 0.985.
                    float dx = (x + 0.5f - c) / c, dy = (y + 0.5f - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    // With the extra factor, the centre pixel reaches 0.985² × (0.25 + 0.75 ×
                    // 0.985) ≈ 0.96, stored as alpha 245. At half radius, a = 0.5 gives 0.25 ×
                    // 0.625 ≈ 0.16, stored as alpha 40, so the edge fades fast.
                    a = a * a * (0.25f + 0.75f * a);
                    px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
                }
            return _glowTex = NewTex(n, px, "StickHeadOrbGlow");
        }

        // hot centered blob for the little core and bright puffs
        // the tighter hotter blob texture
        public static Texture2D PuffTex() {
            if (_puffTex != null) return _puffTex;
            const int n = 48;
            var px = new Color32[n * n];
            float c = n / 2f;
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++) {
                    float dx = (x + 0.5f - c) / c, dy = (y + 0.5f - c) / c;
                    // Squared distance is used without a square root, so the falloff is 1 − r². At
                    // half radius this gives (1 − 0.25)² ≈ 0.56, stored as alpha 143, keeping the
                    // blob brighter further out than GlowTex does.
                    float d = dx * dx + dy * dy;
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a;
                    px[y * n + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255));
                }
            return _puffTex = NewTex(n, px, "StickHeadOrbCore");
        }

        // builds one square blob texture, wraps, filters, retains
        private static Texture2D NewTex(int n, Color32[] px, string texName) {
            // The texture has no mipmaps, and Clamp wrapping keeps bilinear sampling at the border
            // from bleeding in the opposite edge.
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.name = texName;
            t.SetPixels32(px);
            // Uploads the pixels; passing false as the second argument leaves the CPU copy
            // readable.
            t.Apply(false, false);
            return t;
        }

        // builds and retains one quad mesh
        public static Mesh Quad() {
            // The quad is a unit square centred on the origin in the XY plane, with UVs 0..1 and
            // two triangles, so a part's localScale equals its world size under an unscaled root.
            if (_quad != null) return _quad;
            Mesh m = new Mesh();
            m.name = "StickHeadOrbQuad";
            m.SetVertices(new Vector3[] {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
            });
            m.SetUVs(0, new Vector2[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) });
            m.SetTriangles(new int[] { 0, 1, 2, 0, 2, 3 }, 0);
            m.RecalculateBounds();
            return _quad = m;
        }

        // builds one ring mesh of a single open arc
        internal static Mesh OrbitMesh() {
            // One arc of 48 segments covering 0.72 of the circle, about 259°, gives 98 vertices, a
            // visible gap and a band half-width of 0.011 around radius 0.5.
            if (_orbitMesh == null) _orbitMesh = Bands("StickHeadOrbOrbit", 1, 48, 0.72f, 0.011f);
            return _orbitMesh;
        }

        // builds one bold expanding ring mesh of three evenly spaced arcs
        internal static Mesh ImpactMesh() {
            // Three arcs of 16 segments, each covering 0.86 of its 120° slot (about 103°),
            // starting at 0°, 120° and 240°.
            if (_impactMesh == null) _impactMesh = Bands("StickHeadImpactRing", 3, 16, 0.86f, 0.014f);
            return _impactMesh;
        }
        // makes a mesh of several arc segments
        private static Mesh Bands(string name, int arcs, int segments, float fraction, float width) {
            // Each arc has segments + 1 steps, with an inner and an outer vertex per step; each
            // segment adds two triangles, which is six indices.
            int vertices = arcs * (segments + 1) * 2;
            Vector3[] v = new Vector3[vertices];
            Vector2[] u = new Vector2[vertices];
            int[] t = new int[arcs * segments * 6];
            for (int k = 0; k < arcs; k++) {
                int vb = k * (segments + 1) * 2;
                for (int i = 0; i <= segments; i++) {
                    // The angle runs from k/arcs of a full turn to (k + fraction)/arcs. For arcs =
                    // 3, k = 1 and i = segments, that is (1 + 0.86) × 120° ≈ 223°.
                    float angle = (k + fraction * i / segments) * Mathf.PI * 2f / arcs;
                    Vector3 direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                    v[vb + i * 2] = direction * (0.5f - width);
                    v[vb + i * 2 + 1] = direction * (0.5f + width);
                    // Every UV sits at the texture centre, so the whole band picks up the centre
                    // texel's colour, and the tint alone decides its look.
                    u[vb + i * 2] = new Vector2(0.5f, 0.5f); u[vb + i * 2 + 1] = new Vector2(0.5f, 0.5f);
                    if (i < segments) {
                        int tb = (k * segments + i) * 6;
                        int a = vb + i * 2;
                        t[tb] = a; t[tb + 1] = a + 1; t[tb + 2] = a + 2;
                        // The two triangles span the inner/outer pair at step i and the pair at
                        // step i + 1, so consecutive steps form one quad strip per arc.
                        t[tb + 3] = a + 1; t[tb + 4] = a + 3; t[tb + 5] = a + 2;
                    }
                }
            }
            var m = new Mesh(); m.name = name;
            m.vertices = v; m.uv = u; m.triangles = t; m.RecalculateBounds(); return m;
        }

        // builds the final burst mesh once
        internal static Mesh ShardMesh() {
            if (_shardMesh != null) return _shardMesh;
            var v = new Vector3[24]; var u = new Vector2[24]; var t = new int[36];
            for (int i = 0; i < 6; i++) {
                // Six shards are spaced 60° apart, shifted by 0.2 rad.
                float angle = i * Mathf.PI * 2f / 6f + .2f;
                var dir = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                var side = new Vector3(-dir.y, dir.x, 0f);
                // Radii cycle through 0.34, 0.365 and 0.39 via i % 3, so alternate shards stagger
                // outward.
                var center = dir * (.34f + .025f * (i % 3));
                int vb = i * 4;
                // Each shard is a thin diamond, 0.094 long along its direction and 0.016 wide
                // across it, drawn as two triangles.
                v[vb] = center - dir * .047f; v[vb + 1] = center + side * .008f;
                v[vb + 2] = center + dir * .047f; v[vb + 3] = center - side * .008f;
                for (int k = 0; k < 4; k++) u[vb + k] = new Vector2(.5f, .5f);
                int tb = i * 6; t[tb] = vb; t[tb + 1] = vb + 1; t[tb + 2] = vb + 2;
                t[tb + 3] = vb; t[tb + 4] = vb + 2; t[tb + 5] = vb + 3;
            }
            _shardMesh = new Mesh(); _shardMesh.name = "StickHeadImpactShards"; _shardMesh.vertices = v; _shardMesh.uv = u; _shardMesh.triangles = t;
            _shardMesh.RecalculateBounds(); return _shardMesh;
        }

        internal static void Acquire() {
            // Every call must be matched by one Release; OrbView pairs them through its _held
            // flag.
            _users++;
        }

        internal static void Release() {
            // Extra releases are ignored, so the count never goes below zero.
            if (_users <= 0) return;
            if (--_users != 0) return;
            // References are copied out and the fields cleared before anything is destroyed, so
            // any getter called afterwards rebuilds a fresh resource instead of returning a
            // destroyed one.
            var glow = _matGlow; var core = _matCore; var ring = _matRing; var trail = _matTrail; var puff = _matPuff;
            var glowTexture = _glowTex; var puffTexture = _puffTex; var quad = _quad; var orbit = _orbitMesh; var impact = _impactMesh; var shards = _shardMesh;
            _matPuff = null; _matTrail = null; _matRing = null; _matCore = null; _matGlow = null;
            _puffTex = null; _glowTex = null; _shardMesh = null; _impactMesh = null; _orbitMesh = null; _quad = null;
            // The camera cache is reset too, so the next Cam call searches immediately.
            _cam = null; _camAt = 0f;
            DestroyResource(glow); DestroyResource(core); DestroyResource(ring);
            DestroyResource(trail); DestroyResource(puff); DestroyResource(glowTexture);
            DestroyResource(puffTexture); DestroyResource(quad); DestroyResource(orbit); DestroyResource(impact); DestroyResource(shards);
        }

        private static void DestroyResource(UnityEngine.Object resource) {
            // Object.Destroy is deferred to the end of the frame, so anything still drawing with
            // these resources this frame is not cut off mid-use.
            if (resource != null) UnityEngine.Object.Destroy(resource);
        }

        public static Material GlowMat() {
            // All five getters use the additive shader and cache a separate Material. Core, puff,
            // ring and trail share PuffTex but stay distinct instances, and Release destroys each
            // of them.
            if (_matGlow == null) _matGlow = Mat(Pick(true), GlowTex(), "StickHeadOrbGlowMat");
            return _matGlow;
        }
        public static Material CoreMat() {
            if (_matCore == null) _matCore = Mat(Pick(true), PuffTex(), "StickHeadOrbCoreMat");
            return _matCore;
        }
        public static Material PuffMat() {
            if (_matPuff == null) _matPuff = Mat(Pick(true), PuffTex(), "StickHeadOrbPuffMat");
            return _matPuff;
        }
        public static Material RingMat() {
            if (_matRing == null) _matRing = Mat(Pick(true), PuffTex(), "StickHeadOrbRingMat");
            return _matRing;
        }
        public static Material TrailMat() {
            if (_matTrail == null) _matTrail = Mat(Pick(true), PuffTex(), "StickHeadOrbTrailMat");
            return _matTrail;
        }

        /// <summary>
        /// This overload caches nothing, so the returned material is not freed by Release and
        /// belongs to the caller.
        /// </summary>
        public static Material Mat(Shader sh, Texture2D tex) {
            return Mat(sh, tex, "StickHeadMat");
        }

        private static Material Mat(Shader sh, Texture2D tex, string matName) {
            // A null shader falls back to the additive one, then to the alpha one; if neither is
            // found, no material is made.
            if (sh == null) sh = Pick(true) ?? Pick(false);
            if (sh == null) return null;
            var m = new Material(sh);
            m.name = matName;
            if (tex != null) {
                try {
                    m.mainTexture = tex;
                    // The texture is set under both the legacy and the render pipeline property
                    // names, because the shader lists in Pick mix the two families.
                    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
                    if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
                } catch { }
            }
            try {
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f); // transparent
                if (m.HasProperty("_Blend")) m.SetFloat("_Blend", 2f); // additive
                // SrcAlpha/One blending adds colour weighted by alpha, so overlapping glows
                // brighten each other, and the tint alpha controls their strength.
                if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
                // Depth writes are off so that transparent layers do not hide one another, and
                // culling is off so that quads and rings show from both sides.
                if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
                if (m.HasProperty("_Cull")) m.SetInt("_Cull", 0);
                if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", Color.white);
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", Color.white);
                m.SetOverrideTag("RenderType", "Transparent");
                // Render pipeline shaders need their keywords and depth or shadow passes set by
                // hand; otherwise they would still draw as opaque or cast shadows.
                if (sh.name.StartsWith("Universal Render Pipeline/", StringComparison.Ordinal)) {
                    m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    m.DisableKeyword("_ALPHAMODULATE_ON");
                    m.DisableKeyword("_ALPHATEST_ON");
                    if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);
                    if (m.HasProperty("_SrcBlendAlpha")) m.SetInt("_SrcBlendAlpha", (int)UnityEngine.Rendering.BlendMode.One);
                    if (m.HasProperty("_DstBlendAlpha")) m.SetInt("_DstBlendAlpha", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    m.SetShaderPassEnabled("ShadowCaster", false);
                    m.SetShaderPassEnabled("DepthOnly", false);
                    m.SetShaderPassEnabled("DepthNormals", false);
                    m.SetShaderPassEnabled("DepthNormalsOnly", false);
                }
                m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            } catch { }
            return m;
        }

        internal static void Tint(Renderer r, Color c) {
            if (r == null) return;
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            Tint(r, block, c);
        }

        internal static void Tint(Renderer r, MaterialPropertyBlock block, Color c) {
            if (r == null || block == null) return;
            // The tint is written under all three common colour names so that whichever one the
            // chosen shader reads takes it. Emission gets 1.8× the tint, for example 0.5 becomes
            // 0.9.
            block.SetColor("_Color", c); block.SetColor("_BaseColor", c); block.SetColor("_TintColor", c);
            // Each call overwrites every colour in the block before applying it, so one block can
            // be reused across parts without one part keeping another's tint.
            block.SetColor("_EmissionColor", c * 1.8f); r.SetPropertyBlock(block);
        }

        public static TrailRenderer Trail(Transform parent, float width, Color col, float time) {
            GameObject go = null;
            try {
                go = new GameObject("trail");
                go.transform.SetParent(parent, false);
                var tr = go.AddComponent<TrailRenderer>();
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                tr.sharedMaterial = TrailMat();
                // Without a material, the trail is left disabled rather than drawn with a default
                // one.
                tr.enabled = tr.sharedMaterial != null;
                // Time and width are floored at 0.08 s and 0.012, so a zero or negative request
                // still leaves a visible trail.
                tr.time = Mathf.Max(.08f, time);
                tr.minVertexDistance = .04f; tr.numCapVertices = 2; tr.numCornerVertices = 1;
                tr.alignment = LineAlignment.View; tr.textureMode = LineTextureMode.Stretch; tr.emitting = true;
                tr.startWidth = Mathf.Max(0.012f, width); tr.endWidth = 0f;
                var g = new Gradient();
                // Over its length the trail loses red first, then some green, while alpha falls
                // from 0.9 to 0.38 by a third of the way and reaches 0 at the tail.
                g.SetKeys(
                    new [] { new GradientColorKey(col, 0f), new GradientColorKey(new Color(col.r*.7f, col.g, col.b), .32f), new GradientColorKey(new Color(col.r*.2f, col.g*.7f, col.b), 1f) },
                    new [] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0.38f, 0.35f), new GradientAlphaKey(0f, 1f) }
                );
                tr.colorGradient = g;
                // The width curve multiplies startWidth, shrinking the trail to 8% of it at the
                // tail.
                tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, .08f));
                return tr;
            } catch (Exception e) {
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
                Stick.Log("trail: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// A shared tint palette passed to Tint; with SrcAlpha/One blending, each alpha scales how
        /// much that layer adds.
        /// </summary>
        public static readonly Color C_CORE = new Color(0.96f, 1.0f, 1.0f);
        public static readonly Color C_GLOW = new Color(0.26f, 0.94f, 1.00f, 0.82f);
        public static readonly Color C_GLOW2 = new Color(0.18f, 0.45f, 1.00f, 0.34f);
        public static readonly Color C_RING = new Color(0.42f, 0.90f, 1.00f, 0.80f);
        public static readonly Color C_LIGHT = new Color(0.35f, 0.85f, 1.00f);
        public static readonly Color C_SMOKE = new Color(0.24f, 0.78f, 1.00f, 0.72f);
        public static readonly Color C_TRAIL = new Color(0.35f, 0.90f, 1.00f, 0.82f);
        public static readonly Color C_SHARD = new Color(0.62f, 0.96f, 1.00f, 0.78f);

        // spawn for one real ball, null on fail
        public static OrbView Spawn(Vector3 at, float scale) {
            GameObject go = null;
            try {
                // Setting the position before AddComponent means OrbView.Awake runs on an active
                // object at its final spot, and Build then creates its trail there.
                go = new GameObject("StickOrb");
                go.transform.position = at;
                var v = go.AddComponent<OrbView>();
                // If Build throws, the view has already deactivated and destroyed the root; this
                // catch also cleans up and logs, then returns null.
                v.Build(scale);
                return v;
            } catch (Exception e) {
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
                Stick.Log("orb spawn: " + e.Message);
                return null;
            }
        }

        public static OrbView SpawnMini(Vector3 at, float scale) {
            GameObject go = null;
            try {
                go = new GameObject("StickOrbMini");
                go.transform.position = at;
                var v = go.AddComponent<OrbView>();
                v.BuildMini(scale);
                return v;
            } catch (Exception e) {
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
                Stick.Log("mini spawn: " + e.Message);
                return null;
            }
        }

        public static GameObject Smoke(Vector3 at, float dur) {
            GameObject go = null;
            try {
                go = new GameObject("StickOrbImpact");
                go.transform.position = at;
                var s = go.AddComponent<SmokeFx>();
                // Lifetime is clamped to 0.2–6 s before Build runs.
                s.life = Mathf.Clamp(dur, .2f, 6f);
                s.Build();
                return go;
            } catch (Exception e) {
                if (go != null) { go.SetActive(false); UnityEngine.Object.Destroy(go); }
                Stick.Log("smoke: " + e.Message);
                return null;
            }
        }
    }

    // a glowing brain core with a corona and orbiting rings, all unshaded.
    // follows motion state pushed from the mod; never touches game state.
    internal class OrbView : MonoBehaviour {
        private Transform _core;      // bright white core
        private Transform _glow;      // cyan corona
        private Transform _halo;      // faint outer blue haze
        private Transform _orbitA;    // inclined orbit ring
        private Transform _orbitB;    // second inclined orbit ring
        private TrailRenderer _trail;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Clamped scale: 0.2–3 for a full orb, 0.05–3 for a mini.
        /// </summary>
        private float _scale;
        /// <summary>
        /// Time.time at build; age for the birth ramp is measured from it.
        /// </summary>
        private float _born;
        /// <summary>
        /// A random offset of 0–2π, so the pulses of orbs spawned together do not move in step.
        /// </summary>
        private float _phase;
        private float _speed;
        private float _coreSize, _glowSize, _haloSize;
        private float _trailWidth, _trailTime;
        /// <summary>
        /// _built gates per-frame work, _held records this view's one share of the OrbFx resources,
        /// and _dying blocks further building, posing and animation.
        /// </summary>
        private bool _built, _held, _dying;

        // take the shared resources as soon as the view exists
        private void Awake() {
            // On an object created active, Awake runs during AddComponent, so the share is taken
            // before Build.
            HoldResources();
        }

        // take a share of the shared textures, materials and meshes
        private void HoldResources() {
            if (_held) return;
            // Awake only runs once the object is active; this check makes a build of an inactive
            // view fail loudly instead of using resources it never counted.
            if (!gameObject.activeInHierarchy)
                throw new InvalidOperationException("Activate OrbView once before Build.");
            OrbFx.Acquire(); _held = true;
        }

        // build one full orb
        public void Build(float scale) { BuildInternal(scale, true); }

        // build one tiny ball
        public void BuildMini(float scale) { BuildInternal(scale, false); }

        // make the pieces, delete root on fail
        private void BuildInternal(float scale, bool big) {
            // A second build call, or one after Kill, does nothing.
            if (_built || _dying) return;
            HoldResources();
            // On failure the root is deactivated at once and destroyed, and the exception is
            // rethrown, so Spawn can log it and return null.
            try { BuildParts(scale, big); _built = true; } catch { _dying = true; gameObject.SetActive(false); Destroy(gameObject); throw; }
        }
        // lay out quads, orbit and trail
        private void BuildParts(float scale, bool big) {
            // For example, a full orb at scale 1 gets core 0.19, glow 0.64, halo 1.04, rings 0.66
            // and 0.82, and a trail 0.073 wide lasting 0.24 s.
            _scale = Mathf.Clamp(scale, big ? .2f : .05f, 3f);
            _born = Time.time;
            _phase = UnityEngine.Random.value * Mathf.PI * 2f;
            _block = new MaterialPropertyBlock();
            _coreSize = (big ? 0.19f : .23f) * _scale;
            _glowSize = (big ? 0.64f : .66f) * _scale;
            _haloSize = 1.04f * _scale;
            _core = MeshPart("white-core", OrbFx.Quad(), OrbFx.CoreMat(), OrbFx.C_CORE);
            _glow = MeshPart("cyan-glow", OrbFx.Quad(), OrbFx.GlowMat(), OrbFx.C_GLOW);
            // Only a full orb gets the halo and the two rings; a mini has just the core, glow and
            // trail.
            if (big) {
                _halo = MeshPart("blue-halo", OrbFx.Quad(), OrbFx.GlowMat(), OrbFx.C_GLOW2);
                _orbitA = MeshPart("orbit-cyan", OrbFx.OrbitMesh(), OrbFx.RingMat(), OrbFx.C_RING);
                var cr = new Color(0.28f, 0.62f, 1.0f, 0.52f);
                _orbitB = MeshPart("orbit-blue", OrbFx.OrbitMesh(), OrbFx.RingMat(), cr);
                _orbitA.localScale = Vector3.one * (0.66f * _scale);
                _orbitB.localScale = Vector3.one * (0.82f * _scale);
            }
            _trailWidth = (big ? .073f : .105f) * _scale; _trailTime = big ? .24f : .18f;
            _trail = OrbFx.Trail(transform, _trailWidth, OrbFx.C_TRAIL, _trailTime);
            // Clears any trail points recorded so far, before the first frame.
            if (_trail != null) _trail.Clear();
            // Running both steps here means the first rendered frame already has the right sizes
            // and facing, instead of raw unit quads.
            Animate();
            FaceCamera();
        }
        // child mesh quad, flat texture color
        // make one mesh part, set its color
        private Transform MeshPart(string partName, Mesh mesh, Material material, Color color) {
            var go = new GameObject(partName);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off; // no probe lookups
            r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Parts whose material could not be made are kept but hidden, so the Animate and
            // FaceCamera code that uses them still works.
            r.enabled = material != null;
            OrbFx.Tint(r, _block, color);
            return go.transform;
        }

        // clamp the speed to a sane non-negative value
        public void SetSpeed(float v) { _speed = float.IsNaN(v) || float.IsInfinity(v) ? 0f : Mathf.Max(0f, v); }

        // move the ball a frame, skip if dying
        public void Pose(Vector3 position) {
            // After Kill, positions pushed by the caller are ignored.
            if (!_dying) transform.position = position;
        }

        // move it and set speed, skip if dying
        public void Pose(Vector3 position, float speed) {
            Pose(position);
            SetSpeed(speed);
        }

        // step anim, skip if dying
        private void Update() { if (_built && !_dying) Animate(); }

        // drive the pulse and orbit
        private void Animate() {
            float age = Mathf.Max(0f, Time.time - _born);
            float t = age + _phase;
            float birth01 = Mathf.Clamp01(age / 0.12f);
            // A smoothstep ramp from 0.58 to 1 over the first 0.12 s. At age 0.06, birth01 is 0.5
            // and birth is 0.58 + 0.42 × 0.5 = 0.79.
            float birth = 0.58f + 0.42f * (birth01 * birth01 * (3f - 2f * birth01));
            // Speed saturates at 16. At speed 8, sp = 0.5, so the core grows 4.5%, and a scale-1
            // full orb gets a trail 0.073 × 0.775 ≈ 0.057 wide lasting 0.24 × 0.85 = 0.204 s.
            float sp = Mathf.Clamp01(_speed / 16f);                        // trail thickens with speed
            // A ±3.5% size wobble at 4.2 rad/s; the halo uses its own 2.7 rad/s wave, so the two
            // layers drift apart.
            float pulse = 1f + Mathf.Sin(t * 4.2f) * 0.035f;
            if (_core != null) _core.localScale = Vector3.one * (_coreSize * birth * (1f + sp * 0.09f));
            if (_glow != null) _glow.localScale = Vector3.one * (_glowSize * pulse * birth);
            if (_halo != null) _halo.localScale = Vector3.one * (_haloSize * (1f + Mathf.Sin(t * 2.7f) * 0.035f) * birth);
            // Ring A tilts about 67° ± 9° and spins on two axes; ring B keeps a fixed −48° tilt
            // and turns the other way at different rates, so the two orbits never line up.
            if (_orbitA != null) _orbitA.localRotation = Quaternion.Euler(67f + Mathf.Sin(t * .7f) * 9f, t * 24f, t * 74f);
            if (_orbitB != null) _orbitB.localRotation = Quaternion.Euler(-48f, t * -28f + 32f, t * -48f);
            if (_trail != null) { _trail.startWidth = Mathf.Max(0.012f, _trailWidth * (0.55f + sp * 0.45f)); _trail.time = _trailTime * (0.7f + sp * 0.3f); }
        }

        // face the cam, skip if dying
        private void LateUpdate() { if (_built && !_dying) FaceCamera(); }

        // billboard the quads
        private void FaceCamera() {
            var cam = OrbFx.Cam();
            if (cam == null) return;
            // Only the core, glow and halo quads copy the camera rotation; the rings keep the
            // rotation Animate gives them.
            Quaternion q = cam.transform.rotation;
            if (_core != null) _core.rotation = q;
            if (_glow != null) _glow.rotation = q;
            if (_halo != null) _halo.rotation = q;
        }

        // trail restart
        private void OnEnable() {
            // Clearing on re-enable keeps the trail from drawing a streak from where the orb was
            // last seen.
            if (_trail != null) { _trail.Clear(); _trail.emitting = true; }
        }

        // trail stop
        private void OnDisable() {
            if (_trail != null) { _trail.emitting = false; _trail.Clear(); }
        }

        public void Kill() {
            if (_dying) return;
            _dying = true;
            // Deactivating at once hides the orb, and through OnDisable stops its trail, before
            // the deferred Destroy runs at the end of the frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }

        private void OnDestroy() {
            // The share is returned exactly once per view. When the last view goes, Release
            // destroys the shared resources that every orb draws with.
            if (!_held) return;
            _held = false;
            OrbFx.Release();
        }
    }
}
