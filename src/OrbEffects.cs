/*
 * Builds visual-only glowing orb effects and a short-lived colored smoke puff, all from objects
 * created at runtime. OrbEffects supplies shared parts: a cached shader choice, a soft radial
 * texture made on first use, tinted materials and a configured trail. Spawn and SpawnMini create a
 * root object and add an OrbView, which builds spheres, optional rings, a spark particle system, a
 * point light and a trail as its children. OrbView.Update then animates those children each frame
 * from one accumulated time value, and Kill destroys their materials and the root. Smoke adds a
 * SmokeFx that builds a particle puff and a flickering light, stops emitting shortly before its
 * life ends, then destroys its own object.
 */
using UnityEngine;

namespace StickHead
{
    // ---------------------------------------------------------------
    // OrbEffects (below): vibrant lime orb — pure white-hot core
    // nested in two bright lime glow shells, three tilted lime energy
    // rings, and lime spark motes, plus a matching colored smoke puff.
    //
    // Mini orbs (below): smaller variant with core, glow shells,
    // sparks, light and a short trail, but no rings.
    // ---------------------------------------------------------------
    internal static class OrbEffects
    {
        /// <summary>
        /// Built once by Soft and reused by every textured material. It is static, so all orbs and
        /// smoke puffs share the same texture.
        /// </summary>
        private static Texture2D _soft;
        private static Shader _add;     // additive glow shader
        /// <summary>
        /// Like _add, this is stored only after a search. If every lookup fails, null is stored, so
        /// the next call searches again.
        /// </summary>
        private static Shader _alpha;

        /// <summary>
        /// Returns the cached shader for additive or alpha-blended drawing, and searches a chain of
        /// built-in shader names on first request. The first name found wins. The additive chain
        /// ends in alpha-blended, sprite and unlit shaders, so a non-additive shader is used when
        /// no additive one exists. The result can be null if none of the names are found.
        /// </summary>
        public static Shader Pick(bool additive)
        {
            if (additive && _add != null) { return _add; }
            if (!additive && _alpha != null) { return _alpha; }
            Shader sh = null;
            if (additive)
            {
                sh = Shader.Find("Legacy Shaders/Particles/Additive");
                if (sh == null) { sh = Shader.Find("Particles/Additive"); }
                if (sh == null) { sh = Shader.Find("Mobile/Particles/Additive"); }
                if (sh == null) { sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended"); }
                if (sh == null) { sh = Shader.Find("Sprites/Default"); }
                if (sh == null) { sh = Shader.Find("Unlit/Transparent"); }
                _add = sh;
            }
            else
            {
                sh = Shader.Find("Sprites/Default");
                if (sh == null) { sh = Shader.Find("Unlit/Color"); }
                if (sh == null) { sh = Shader.Find("Unlit/Transparent"); }
                if (sh == null) { sh = Shader.Find("Legacy Shaders/Particles/Alpha Blended"); }
                _alpha = sh;
            }
            return sh;
        }

        /// <summary>
        /// Adds a child object with a TrailRenderer on an additive, soft-textured material tinted
        /// with col. Any exception returns null. Width is floored at 0.02 and time at 0.1 seconds,
        /// so time 0.05 becomes 0.1.
        /// </summary>
        public static TrailRenderer Trail(Transform parent, float width, Color col, float time)
        {
            try
            {
                GameObject tgo = new GameObject("trail");
                tgo.transform.SetParent(parent, false);
                TrailRenderer tr = tgo.AddComponent<TrailRenderer>();
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
                tr.material = Mat(Pick(true), col, true);
                tr.time = Mathf.Max(0.1f, time);
                tr.minVertexDistance = 0.03f;
                tr.numCapVertices = 4;
                tr.numCornerVertices = 2;
                tr.alignment = LineAlignment.View;
                tr.textureMode = LineTextureMode.Stretch;
                // With autodestruct off, the trail object is not removed when the trail empties,
                // so it lives as long as its parent.
                tr.autodestruct = false;
                tr.emitting = true;
                tr.startWidth = Mathf.Max(0.02f, width);
                tr.endWidth = 0f;
                // Color holds col for the first 35% of the trail, then darkens toward the tail.
                // For C_TRAIL (0.72, 1, 0.9) the tail color is about (0.25, 0.92, 0.45). Alpha
                // falls from 0.95 to 0.55 at 40%, then to 0.
                Gradient g = new Gradient();
                g.SetKeys(
                    new GradientColorKey[] {
                        new GradientColorKey(col, 0f),
                        new GradientColorKey(col, 0.35f),
                        new GradientColorKey(new Color(col.r * 0.35f, col.g * 0.92f, col.b * 0.5f), 1f) },
                    new GradientAlphaKey[] {
                        new GradientAlphaKey(0.95f, 0f),
                        new GradientAlphaKey(0.55f, 0.4f),
                        new GradientAlphaKey(0f, 1f) });
                tr.colorGradient = g;
                // Shapes the taper along the trail, from 1 at the head to 0.12 at the tail.
                tr.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.12f));
                return tr;
            }
            catch { return null; }
        }

        /// <summary>
        /// Creates a new material on every call, so each renderer gets its own. The tint is written
        /// under three common color property names so that whichever one the chosen shader reads
        /// picks it up. Each write has its own try, so one failure does not skip the others.
        /// </summary>
        public static Material Mat(Shader sh, Color c, bool withTex)
        {
            Material m = new Material(sh);
            try { m.SetColor("_Color", c); } catch { }
            try { m.SetColor("_TintColor", c); } catch { }
            // Emission is boosted 2.6 times, so C_GLOW's green of 1.0 becomes 2.6, a value above
            // 1.
            try { m.SetColor("_EmissionColor", c * 2.6f); } catch { }
            // Ring materials pass false and stay untextured. Balls, trails and particles get the
            // shared soft texture.
            if (withTex)
            {
                try
                {
                    Texture2D t = Soft();
                    if (t != null)
                    {
                        m.mainTexture = t;
                        m.SetTexture("_MainTex", t);
                    }
                }
                catch { }
            }
            return m;
        }

        /// <summary>
        /// Generates a 64x64 white texture once and caches it. Alpha is 1 at the center and falls
        /// to 0 at the edge of the inscribed circle, then is cubed. Corners outside that circle
        /// clamp to 0. Clamp wrap stops edge pixels picking up the opposite side when sampled.
        /// </summary>
        public static Texture2D Soft()
        {
            if (_soft != null) { return _soft; }
            int sz = 64;
            Texture2D t = new Texture2D(sz, sz, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[sz * sz];
            // c is 31.5, midway between pixels 31 and 32, so dx and dy run from -1 to 1 across the
            // texture.
            float c = (sz - 1) * 0.5f;
            for (int y = 0; y < sz; y++)
            {
                for (int x = 0; x < sz; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // A pixel at half the radius has d = 0.5, so a = 0.5, which cubes to 0.125.
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a * a; // cubic falloff - radiant but not halo-noisy
                    px[y * sz + x] = new Color(1f, 1f, 1f, a);
                }
            }
            t.SetPixels(px);
            t.Apply();
            _soft = t;
            return _soft;
        }

        // ---------------- orb structure helpers ----------------

        private static GameObject Ball(string name, Transform parent, float size, Color col, Shader sh)
        {
            // Creates a sphere primitive, removes its collider so it stays visual only, parents it
            // with a uniform local scale and gives it its own material. Object.Destroy is deferred
            // to the end of the frame, so the collider still exists for the rest of the current
            // frame.
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            g.name = name;
            Collider c = g.GetComponent<Collider>();
            if (c != null) { Object.Destroy(c); }
            g.transform.SetParent(parent, false);
            g.transform.localScale = Vector3.one * size;
            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.material = Mat(sh, col, true);
            }
            return g;
        }

        /// <summary>
        /// Builds a closed 56-point circle of the given radius in the local XZ plane. With loop on,
        /// the last point joins the first, so the start point is not repeated. Color fades from
        /// opaque at the start to alpha 0.15 at the end of the loop.
        /// </summary>
        private static LineRenderer Ring(Transform parent, float radius, int idx)
        {
            GameObject g = new GameObject("ring" + idx);
            g.transform.SetParent(parent, false);
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = 56;
            lr.widthMultiplier = 0.022f;
            Shader sh = Pick(true);
            lr.material = Mat(sh, C_RING, false);
            lr.startColor = C_RING;
            lr.endColor = new Color(C_RING.r, C_RING.g, C_RING.b, 0.15f);
            lr.numCapVertices = 2;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            for (int i = 0; i < 56; i++)
            {
                // The angle steps by 2π/56, about 6.4 degrees per point.
                float a = (i / 56f) * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }
            return lr;
        }

        // ---------------- color system ----------------
        public static readonly Color C_CORE = new Color(1.00f, 1.00f, 1.00f, 1.0f);   // white-hot core
        public static readonly Color C_GLOW = new Color(0.62f, 1.00f, 0.84f, 0.95f);  // lime
        public static readonly Color C_GLOW2 = new Color(0.36f, 1.00f, 0.66f, 0.55f); // saturated green
        public static readonly Color C_RING = new Color(0.78f, 1.00f, 0.92f, 1.0f);   // lime-bright rings
        public static readonly Color C_LIGHT = new Color(0.58f, 1.00f, 0.80f, 1f);    // vivid lime point light
        public static readonly Color C_SMOKE = new Color(0.42f, 1.00f, 0.62f, 0.85f); // vivid green puff
        public static readonly Color C_TRAIL = new Color(0.72f, 1.00f, 0.90f, 1f);    // lime-white trail

        // --------------- public API ------------------
        // Full orb: visual only. No collider, rigidbody or Photon.
        public static OrbView Spawn(Vector3 at, float scale)
        {
            // Build runs straight away, so every child exists when this returns. There is no try
            // here, so exceptions reach the caller.
            GameObject go = new GameObject("NovaOrbView");
            go.transform.position = at;
            OrbView ov = go.AddComponent<OrbView>();
            ov.Build(scale);
            return ov;
        }

        // Colored smoke puff. It destroys itself once its life runs out.
        public static GameObject Smoke(Vector3 at, float dur)
        {
            // life is set before Build because Build reads it for the particle duration. dur is
            // clamped, so 10 becomes 6 and 0.1 becomes 0.25. Any exception is logged and null is
            // returned.
            try
            {
                GameObject go = new GameObject("NovaOrbSmoke");
                go.transform.position = at;
                SmokeFx s = go.AddComponent<SmokeFx>();
                s.life = Mathf.Clamp(dur, 0.25f, 6f);
                s.Build();
                return go;
            }
            catch (System.Exception ex) { Stick.Log("smoke: " + ex.Message); return null; }
        }

        // Visual-only "mini orb" - same glow language but no rings and
        // no collider.
        public static OrbView SpawnMini(Vector3 at, float scale)
        {
            // Same flow as Spawn but calls BuildMini. Any exception is logged and null is
            // returned.
            try
            {
                GameObject go = new GameObject("NovaOrbMini");
                go.transform.position = at;
                OrbView ov = go.AddComponent<OrbView>();
                ov.BuildMini(scale);
                return ov;
            }
            catch (System.Exception ex) { Stick.Log("spawnmini: " + ex.Message); return null; }
        }
    }

    // --------------------------------------------------------------
    // Orb view: visual-only, no collider.
    // --------------------------------------------------------------
    internal class OrbView : MonoBehaviour
    {
        /// <summary>
        /// Clamps scale to 0.2–3 and creates every child under this transform; Update animates them
        /// afterwards. The primitive sphere is 1 unit across, so at scale 1 the nested diameters
        /// are 0.15 for the core, 0.52 for glow and 1.02 for glow2.
        /// </summary>
        public void Build(float scale)
        {
            _scale = Mathf.Clamp(scale, 0.2f, 3f);
            Shader add = OrbEffects.Pick(true);
            Shader alp = OrbEffects.Pick(false);

            // The core uses the alpha-blended shader and stays a solid white center, while both
            // shells use additive blending.
            _core = Ball("core", transform, 0.15f * _scale, OrbEffects.C_CORE, alp).transform;
            // _glowSize and _glow2Size must be set before the glow balls are built, because Update
            // rescales the shells from these same fields every frame.
            _glowSize = 0.52f;
            _glow2Size = 1.02f;
            _glow = Ball("glow", transform, _glowSize * _scale, OrbEffects.C_GLOW, add).transform;
            _glow2 = Ball("glow2", transform, _glow2Size * _scale, OrbEffects.C_GLOW2, add).transform;

            _ringRoot = new GameObject("rings").transform;
            _ringRoot.SetParent(transform, false);
            _rings = new LineRenderer[3];
            // Ring radii are 0.62, 0.75 and 0.88 times scale. These are all larger than glow2's
            // radius of 0.51 at scale 1, so the rings circle outside both shells.
            for (int i = 0; i < 3; i++)
            {
                _rings[i] = Ring(_ringRoot, (0.62f + i * 0.13f) * _scale, i);
            }
            // A fixed tilt for each ring, combined with the spin in Update. There are three
            // entries, one for each of the three rings.
            _ringBase = new Quaternion[]
            {
                Quaternion.Euler(72f, 0f, 18f),
                Quaternion.Euler(-38f, 44f, -22f),
                Quaternion.Euler(12f, -58f, 66f)
            };

            GameObject pg = new GameObject("spark");
            pg.transform.SetParent(transform, false);
            _ps = pg.AddComponent<ParticleSystem>();
            // Sparks spawn within a sphere of radius 0.26×scale, with sizes from 0.05 to 0.17
            // times scale.
            BuildParticles(_ps, add, 0.26f * _scale, 0.05f * _scale, 0.17f * _scale);

            GameObject lg = new GameObject("light");
            lg.transform.SetParent(transform, false);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = OrbEffects.C_LIGHT;
            _light.range = 5.5f * _scale;
            // Stored separately so Update can pulse the intensity around this base value.
            _lightBase = 4.4f;
            _light.intensity = _lightBase;
            _light.shadows = LightShadows.None;

            // Width is 0.36 × max(0.6, scale), so scale 0.3 gives 0.216 rather than 0.108.
            _trail = OrbEffects.Trail(transform, 0.36f * Mathf.Max(0.6f, _scale), OrbEffects.C_TRAIL, 0.55f);
        }

        // Lightweight visual-only orb: small core, two glow shells,
        // spark motes, soft light, short trail - no rings, no collider.
        public void BuildMini(float scale)
        {
            // The lower clamp of 0.05 allows much smaller orbs than Build. The core and shell
            // multipliers (0.22, 0.66, 1.14) are larger relative to scale. No rings are built, so
            // _rings and _ringRoot stay null and Update skips the ring animation.
            _scale = Mathf.Clamp(scale, 0.05f, 3f);
            Shader add = OrbEffects.Pick(true);
            Shader alp = OrbEffects.Pick(false);

            _core = Ball("core", transform, 0.22f * _scale, OrbEffects.C_CORE, alp).transform;
            _glowSize = 0.66f;
            _glow2Size = 1.14f;
            _glow = Ball("glow", transform, _glowSize * _scale, OrbEffects.C_GLOW, add).transform;
            _glow2 = Ball("glow2", transform, _glow2Size * _scale, OrbEffects.C_GLOW2, add).transform;

            GameObject pg = new GameObject("spark");
            pg.transform.SetParent(transform, false);
            _ps = pg.AddComponent<ParticleSystem>();
            BuildParticles(_ps, add, 0.20f * _scale, 0.05f * _scale, 0.14f * _scale);
            // Replaces the BuildParticles values of 320 particles and 110 per second with 90 and
            // 34 for a sparser sparkle.
            try
            {
                ParticleSystem.MainModule m = _ps.main;
                m.maxParticles = 90;
                ParticleSystem.EmissionModule em = _ps.emission;
                em.rateOverTime = 34f;
            }
            catch { }

            GameObject lg = new GameObject("light");
            lg.transform.SetParent(transform, false);
            _light = lg.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = OrbEffects.C_LIGHT;
            // Range is floored at 3.2, so scale 0.2, which would give 1.1, still lights 3.2 units.
            _light.range = Mathf.Max(3.2f, 5.5f * _scale);
            _lightBase = 2.8f;
            _light.intensity = _lightBase;
            _light.shadows = LightShadows.None;

            // Tiny trail so it reads solid at glance in night scenes
            _trail = OrbEffects.Trail(transform, Mathf.Max(0.12f, 0.26f * _scale), OrbEffects.C_TRAIL, 0.45f);
        }

        /// <summary>
        /// Same construction as OrbEffects.Ball: a collider-less sphere with its own textured
        /// material.
        /// </summary>
        private static GameObject Ball(string n, Transform p, float s, Color c, Shader sh)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            g.name = n;
            Collider c0 = g.GetComponent<Collider>();
            if (c0 != null) { Object.Destroy(c0); }
            g.transform.SetParent(p, false);
            g.transform.localScale = Vector3.one * s;
            MeshRenderer mr = g.GetComponent<MeshRenderer>();
            if (mr != null)
            {
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.material = OrbEffects.Mat(sh, c, true);
            }
            return g;
        }

        /// <summary>
        /// Unlike OrbEffects.Ring, line width scales with radius as 0.022 × radius / 0.62. Radius
        /// 0.88 gives about 0.031, so outer rings draw thicker.
        /// </summary>
        private static LineRenderer Ring(Transform p, float radius, int idx)
        {
            GameObject g = new GameObject("ring" + idx);
            g.transform.SetParent(p, false);
            LineRenderer lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = false;
            lr.loop = true;
            lr.positionCount = 56;
            lr.widthMultiplier = 0.022f * (radius / 0.62f);
            lr.material = OrbEffects.Mat(OrbEffects.Pick(true), OrbEffects.C_RING, false);
            lr.startColor = OrbEffects.C_RING;
            lr.endColor = new Color(OrbEffects.C_RING.r, OrbEffects.C_RING.g, OrbEffects.C_RING.b, 0.15f);
            lr.numCapVertices = 2;
            lr.alignment = LineAlignment.View;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            for (int i = 0; i < 56; i++)
            {
                float a = (i / 56f) * Mathf.PI * 2f;
                lr.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius));
            }
            return lr;
        }

        /// <summary>
        /// Sets up a looping, prewarmed spark system, so it looks full from its first frame. World
        /// simulation space leaves emitted particles where they spawned while the orb moves, so
        /// they trail behind it.
        /// </summary>
        internal static void BuildParticles(ParticleSystem ps, Shader sh, float radius, float sMin, float sMax)
        {
            ParticleSystem.MainModule main = ps.main;
            main.duration = 1f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.95f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(sMin, sMax);
            main.startColor = OrbEffects.C_GLOW;
            main.maxParticles = 320;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.prewarm = true;

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            em.rateOverTime = 110f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            // vivid green sparkle palette - mint flash, saturated lime, deep green tail
            Gradient g = new Gradient();
            // Alpha starts at 0 so new sparks fade in, peaks at 0.85 at 18% of their life, then
            // fades out.
            g.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(0.7f, 1.0f, 0.85f), 0f),
                    new GradientColorKey(new Color(0.28f, 0.95f, 0.55f), 0.55f),
                    new GradientColorKey(new Color(0.10f, 0.55f, 0.3f), 1f) },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.85f, 0.18f),
                    new GradientAlphaKey(0.35f, 0.7f),
                    new GradientAlphaKey(0f, 1f) });
            col.color = g;

            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Size multiplier eases from 1 down to 0.15 over each particle's life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.15f));

            ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                // A white tint lets startColor and the lifetime gradient set the particle color.
                pr.material = OrbEffects.Mat(sh, Color.white, true);
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                pr.sortingFudge = 3f;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
            }
        }

        /// <summary>
        /// _pulse only grows, and every motion below is a sine of it, so the animation repeats
        /// smoothly. The core bobs by ±0.05×scale and the ring root by half that.
        /// </summary>
        private void Update()
        {
            _pulse += Time.deltaTime;
            float bob = Mathf.Sin(_pulse * 2.6f) * 0.05f * _scale;
            float s1 = 1f + Mathf.Sin(_pulse * 6.2f) * 0.10f;          // inner halo pulse
            float s2 = 1f + Mathf.Sin(_pulse * 4.1f + 1.3f) * 0.16f;   // outer shell pulse
            // The scale is rebuilt from _glowSize/_glow2Size and _scale each frame, not multiplied
            // onto the current scale, so the pulse cannot drift. The inner shell ranges 0.9 to 1.1
            // and the outer 0.84 to 1.16 times its base size.
            if (_glow != null) { _glow.localScale = Vector3.one * (_glowSize * _scale * s1); }
            if (_glow2 != null) { _glow2.localScale = Vector3.one * (_glow2Size * _scale * s2); }
            if (_core != null) { _core.localPosition = new Vector3(0f, bob, 0f); }
            if (_light != null)
            {
                // Intensity swings by ±30% around _lightBase, e.g. 4.4 gives 3.08 to 5.72, so it
                // never reaches zero.
                _light.intensity = _lightBase + Mathf.Sin(_pulse * 7f) * (_lightBase * 0.3f);
            }
            if (_rings != null && _ringBase != null)
            {
                // The loop is bounded by both array lengths, so a mismatch cannot index past
                // either one.
                for (int i = 0; i < _rings.Length && i < _ringBase.Length; i++)
                {
                    if (_rings[i] == null) { continue; }
                    // Angles are in degrees per second of _pulse: ring 0 spins at 26 and 34, ring
                    // 1 at 40 and 43, ring 2 at 54 and 52. The spin is composed with the fixed
                    // tilt from _ringBase.
                    _rings[i].transform.localRotation = 
                        Quaternion.Euler(_pulse * (26f + i * 14f), _pulse * (34f + i * 9f), 0f) * _ringBase[i];
                }
            }
            if (_ringRoot != null)
            {
                _ringRoot.localPosition = new Vector3(0f, bob * 0.5f, 0f);
            }
        }

        /// <summary>
        /// Destroy is deferred, so the materials and the object disappear at the end of the frame,
        /// not at once. Each renderer got its own material from OrbEffects.Mat, so destroying
        /// sharedMaterial per renderer removes each material once.
        /// </summary>
        public void Kill()
        {
            // Destroying the root also takes all child particle systems, but not the materials
            // made for them at runtime, so those go first. Safe if already destroyed.
            try { foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) { if (r.sharedMaterial != null) { Destroy(r.sharedMaterial); } } }
            catch { }
            try { if (gameObject != null) { Destroy(gameObject); } }
            catch { }
        }

        /// <summary>
        /// Set by Build or BuildMini and null before that, which is why Update checks each one.
        /// </summary>
        private Transform _core, _glow, _glow2, _ringRoot;
        private LineRenderer[] _rings;
        private Light _light;
        private ParticleSystem _ps;
        private TrailRenderer _trail;
        private float _pulse;
        private float _scale = 1f;
        private Quaternion[] _ringBase;
        /// <summary>
        /// Both Build and BuildMini overwrite these defaults before the shells or the light exist.
        /// </summary>
        private float _glowSize = 0.46f, _glow2Size = 0.9f, _lightBase = 3.2f;
    }

    // --------------------------------------------------------------
    // Puff of soft colored smoke.
    // Destroys itself - all renderers/systems are children so no leak.
    // --------------------------------------------------------------
    internal class SmokeFx : MonoBehaviour
    {
        /// <summary>
        /// Seconds until the object destroys itself; OrbEffects.Smoke sets it before Build.
        /// </summary>
        public float life = 0.5f;
        private float _t;
        private ParticleSystem _ps;
        private ParticleSystem.EmissionModule _em;
        private Light _li;
        /// <summary>
        /// A random phase offset from 0 to 10, so puffs spawned together do not flicker in step.
        /// </summary>
        private float _seed;

        public void Build()
        {
            _seed = UnityEngine.Random.value * 10f;
            Shader add = OrbEffects.Pick(true);

            GameObject go = new GameObject("smoke");
            go.transform.SetParent(transform, false);
            _ps = go.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = _ps.main;
            // Duration is floored at 0.3 seconds.
            main.duration = Mathf.Max(0.3f, life);
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.55f, 1.25f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.55f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.85f);
            main.startColor = OrbEffects.C_SMOKE;
            main.maxParticles = 260;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.prewarm = true;

            // Kept so Update can stop emission later; module structs pass their setters through to
            // the particle system.
            _em = _ps.emission;
            _em.enabled = true;
            _em.rateOverTime = 48f;

            ParticleSystem.ShapeModule shape = _ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.45f;

            ParticleSystem.ColorOverLifetimeModule col = _ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[] {
                    new GradientColorKey(new Color(0.75f, 1.0f, 0.88f), 0f),
                    new GradientColorKey(new Color(0.25f, 1.0f, 0.48f), 0.45f),
                    new GradientColorKey(new Color(0.06f, 0.45f, 0.22f), 1f) },
                new GradientAlphaKey[] {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.8f, 0.15f),
                    new GradientAlphaKey(0.4f, 0.6f),
                    new GradientAlphaKey(0f, 1f) });
            col.color = g;

            ParticleSystem.SizeOverLifetimeModule sol = _ps.sizeOverLifetime;
            sol.enabled = true;
            // Size grows from 0.6 to 1.6 over each particle's life, so puffs spread as they fade.
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.6f));

            ParticleSystemRenderer pr = _ps.GetComponent<ParticleSystemRenderer>();
            if (pr != null)
            {
                pr.material = OrbEffects.Mat(add, Color.white, true);
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                pr.sortingFudge = 4f;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
            }

            // A little green point light so the smoke reads at night too
            GameObject lg = new GameObject("light");
            lg.transform.SetParent(transform, false);
            _li = lg.AddComponent<Light>();
            _li.type = LightType.Point;
            _li.color = new Color(0.35f, 1f, 0.55f);
            _li.range = 4.2f;
            _li.intensity = 2.4f;
            _li.shadows = LightShadows.None;
        }

        private void Update()
        {
            _t += Time.deltaTime;
            if (_li != null)
            {
                // Intensity swings between 1.6 and 3.2.
                _li.intensity = 2.4f + Mathf.Sin((_t + _seed) * 8f) * 0.8f;
            }
            // Emission stops 0.4 s before the end. enabled stays true, so the rate is set to 0
            // again every frame after that. At the minimum life of 0.25 the condition holds from
            // the first frame, and only the prewarmed particles show.
            if (_t > life - 0.4f && _em.enabled)
            {
                _em.rateOverTime = 0f;
            }
            if (_t >= life)
            {
                // Destroying the root removes the child particle system and light, along with any
                // particles still alive.
                Destroy(gameObject);
            }
        }
    }
}
