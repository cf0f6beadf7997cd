/*
 * Plays a short impact effect made of four camera-facing parts that spin, scale and fade over life
 * seconds, then destroys itself. Awake or Build takes a hold on OrbFx's shared resources, and
 * OnDestroy releases it once. Build creates the parts, Update advances the age and calls Animate,
 * and LateUpdate turns the parts toward the camera. The object must have been active once before
 * Build, and a failed Build destroys it and rethrows.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace StickHead
{
    internal class SmokeFx : MonoBehaviour
    {
        public float life = 0.5f;

        private Transform _contract, _echo, _shards, _flash;
        private Renderer _contractRenderer, _echoRenderer, _shardRenderer, _flashRenderer;
        private MaterialPropertyBlock _block;
        private float _age, _scale, _angle;
        private bool _built, _held, _dying;

        private void Awake() { HoldResources(); }

        private void HoldResources()
        {
            if (_held) return;
            // Build on a never-activated object throws here rather than taking a hold.
            if (!gameObject.activeInHierarchy) throw new System.InvalidOperationException("Activate SmokeFx once before Build.");
            OrbFx.Acquire();
            _held = true;
        }

        public void Build()
        {
            if (_built || _dying) return;
            HoldResources();
            try { BuildParts(); _built = true; }
            catch
            {
                // _dying blocks any later Build, and deactivating first keeps Update and
                // LateUpdate off the half-built parts.
                _dying = true;
                gameObject.SetActive(false);
                Object.Destroy(gameObject);
                throw;
            }
        }

        private void BuildParts()
        {
            // Clamped to 0.2–6 s. Lives up to 1.2 s get the smaller 0.64 scale and a converge ring
            // that fades out completely.
            life = Mathf.Clamp(life, 0.2f, 6f);
            _age = 0f;
            _scale = life <= 1.2f ? 0.64f : 1f;
            _angle = Random.value * 360f;
            _block = new MaterialPropertyBlock();
            _contract = Part("converge", OrbFx.ImpactMesh(), OrbFx.RingMat(), out _contractRenderer);
            _echo = Part("echo", OrbFx.ImpactMesh(), OrbFx.RingMat(), out _echoRenderer);
            _shards = Part("six-fragments", OrbFx.ShardMesh(), OrbFx.RingMat(), out _shardRenderer);
            _flash = Part("white-flash", OrbFx.Quad(), OrbFx.CoreMat(), out _flashRenderer);
            Animate();
        }

        private Transform Part(string partName, Mesh mesh, Material material, out Renderer renderer)
        {
            GameObject g = new GameObject(partName);
            g.transform.SetParent(transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = g.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            mr.enabled = material != null;
            renderer = mr;
            return g.transform;
        }

        private void Update()
        {
            if (!_built) return;
            _age += Time.deltaTime;
            if (_age >= life)
            { _dying = true; gameObject.SetActive(false); Destroy(gameObject); return; }
            Animate();
        }

        private void LateUpdate()
        {
            if (!_built) return;
            Camera c = OrbFx.Cam();
            if (c == null) return;
            Quaternion q = c.transform.rotation;
            // Each part faces the camera and rolls about the view axis from a shared random start
            // angle; the two rings turn in opposite directions at 46 and 35 degrees per second.
            _contract.rotation = q * Quaternion.Euler(0f, 0f, _angle + _age * 46f);
            _echo.rotation = q * Quaternion.Euler(0f, 0f, -_angle - _age * 35f);
            _shards.rotation = q * Quaternion.Euler(0f, 0f, _angle + _age * 12f);
            _flash.rotation = q;
        }

        private void Animate()
        {
            // Fade falls to zero over the last min(0.25, life/2) seconds. For example, with life
            // 0.5 at age 0.375, fade = 0.125/0.25 = 0.5.
            float fade = Mathf.Clamp01((life - _age) / Mathf.Min(0.25f, life * 0.5f));
            float t = Mathf.Clamp01(_age / 0.30f);
            // Ease-out over the first 0.30 s. At t 0.5, ease is 0.75, so the ring is 1.05 −
            // 0.68×0.75 = 0.54 before _scale.
            float ease = 1f - (1f - t) * (1f - t);
            float ringSize = Mathf.Lerp(1.05f, 0.37f, ease) * _scale;
            // Long effects keep the converge ring at alpha 0.13 until the final fade; short ones
            // take it to 0.
            float ringAlpha = (life > 1.2f ? 0.13f : 0f);
            float convergeAlpha = Mathf.Lerp(0.78f, ringAlpha, t) * fade;
            _contract.localScale = Vector3.one * ringSize;
            Set(_contractRenderer, OrbFx.C_RING, convergeAlpha);
            float echoT = Mathf.Clamp01(_age / 0.42f);
            float echoEase = 1f - (1f - echoT) * (1f - echoT);
            _echo.localScale = Vector3.one * Mathf.Lerp(0.28f, 1.18f, echoEase) * _scale;
            Set(_echoRenderer, OrbFx.C_GLOW2, (1f - echoT) * 0.42f * fade);
            float shardT = Mathf.Clamp01(_age / 0.48f);
            _shards.localScale = Vector3.one * Mathf.Lerp(0.30f, 1.50f, shardT) * _scale;
            Set(_shardRenderer, OrbFx.C_SHARD, (1f - shardT) * (1f - shardT) * 0.80f * fade);
            float flashT = Mathf.Clamp01(_age / 0.16f);
            _flash.localScale = Vector3.one * Mathf.Lerp(0.27f, 0.055f, flashT) * _scale;
            Set(_flashRenderer, OrbFx.C_CORE, (1f - flashT) * fade);
        }

        private void Set(Renderer renderer, Color color, float alpha)
        {
            if (renderer == null) return;
            // Near-zero alpha disables the renderer instead of drawing it invisibly. Otherwise the
            // alpha goes into the colour passed to OrbFx.Tint with the one shared property block.
            bool en = alpha > 0.003f && renderer.sharedMaterial != null;
            renderer.enabled = en;
            if (en) { color.a = alpha; OrbFx.Tint(renderer, _block, color); }
        }

        private void OnDestroy()
        {
            // Releases only if this instance still holds, so acquire and release stay paired even
            // when Build failed.
            if (_held) { _held = false; OrbFx.Release(); }
        }
    }
}
