/*
 * Runs one spirit-orb ability from a per-frame Tick: pressing G launches an orb along the view
 * direction, it flies up to 5 m, hovers, and locks onto the nearest active enemy within 5 m,
 * chasing until it is within 0.85 m. On contact the orb is torn down and the enemy is stunned for
 * 3 seconds, its position re-randomised around the hit point every 0.055 s with smoke following
 * it. All state lives in static fields: _phase drives the orb (idle, fly, hover, chase), while the
 * stun fields run on their own, so a stun keeps going after the orb is gone. Enemies are found by
 * reflection on a type named "Enemy" and rescanned every 0.4 s into a shared list that
 * NearestEnemy reads. While the orb exists its position is broadcast every 0.09 s, and Kill
 * destroys the visuals and announces the orb's removal only when it was active.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace StickHead
{
    // KEY G：灵球追锁怪物。沿视线飞出最远 5m，悬停 3 秒；5m 内有怪物就锁定冲去贴脸撞它，
    // 撞中后把它原地抖动定住 3 秒 + 绿烟。15s 冷却；白色核心 + 双层光球 + 三道自转环 + 点光源 + 火花 + 拖尾。
    internal static class SpiritOrb
    {
        const KeyCode KEY = KeyCode.G;
        public const float CD = 15f;
        /// <summary>
        /// At 9 m/s over a 5 m range, the flight reaches the hover point in about 0.56 s.
        /// </summary>
        const float FLY_SPEED = 9f, MAX_RANGE = 5f, HOVER_SEC = 3f, SEEK_RADIUS = 5f;
        const float CHASE_SPEED = 16f, HIT_DIST = 0.85f;
        /// <summary>
        /// The stun teleports the enemy every 0.055 s, about 55 jumps over 3 s. Each jump lands
        /// within ±1.05 horizontally and 0 to 1.575 upward of the hit point.
        /// </summary>
        const float STUN_SEC = 3f, STUN_STEP = 0.055f, STUN_AMP = 1.05f;

        // ---- 体型 ----
        const float CORE_SIZE = 0.17f;
        /// <summary>
        /// A Unity sphere primitive is 1 unit across at scale 1, so these sizes are the diameters
        /// of the core and the two glow shells.
        /// </summary>
        const float GLOW_SIZE = 0.58f;
        const float GLOW2_SIZE = 1.18f;

        static readonly Color C_CORE = new Color(1.00f, 1.00f, 1.00f, 1.0f);   // 纯白耀眼（emission>1）
        static readonly Color C_GLOW = new Color(0.62f, 1.00f, 0.86f, 0.95f);  // 薄荷光
        static readonly Color C_GLOW2 = new Color(0.36f, 1.00f, 0.68f, 0.50f);  // 翠绿外光
        static readonly Color C_RING = new Color(0.80f, 1.00f, 0.94f, 1.0f);
        static readonly Color C_LIGHT = new Color(0.58f, 1.00f, 0.82f);

        /// <summary>
        /// The orb moves fly → hover → chase, or fly → chase directly. Any of these can end in
        /// Kill, which returns the phase to idle.
        /// </summary>
        const int P_IDLE = 0, P_FLY = 1, P_HOVER = 2, P_CHASE = 3;
        static int _phase = P_IDLE;
        /// <summary>
        /// Holds the Time.time at which the next cast is allowed. It is set when the cast starts,
        /// not when the orb ends.
        /// </summary>
        static float _nextCast;
        public static bool Busy { get { return _phase != P_IDLE; } }
        public static float CdLeft { get { return Mathf.Max(0f, _nextCast - Time.time); } }

        /// <summary>
        /// _start and _dir stay fixed for the whole flight. _pos is recomputed from them while
        /// flying, then moved freely while chasing.
        /// </summary>
        static Vector3 _start, _dir, _pos;
        /// <summary>
        /// _pulse is an elapsed-time accumulator that drives every visual oscillation in
        /// VisualTick. It is reset to zero on each cast.
        /// </summary>
        static float _traveled, _hoverUntil, _pulse;
        static Component _target;

        static GameObject _root;
        static Transform _core, _glow, _glow2;
        static LineRenderer[] _rings;
        static Light _light;
        static TrailRenderer _trail;
        static Transform _ringRoot;
        // 三道环的初始朝向
        static readonly Quaternion[] _ringBase = new Quaternion[]
        {
            Quaternion.Euler(0f, 0f, 0f),
            Quaternion.Euler(74f, 0f, 0f),
            Quaternion.Euler(38f, 62f, 0f)
        };
        /// <summary>
        /// The soft spark texture is built once and reused by every later spark material.
        /// </summary>
        static Texture2D _softTex;

        /// <summary>
        /// Stun state does not depend on _phase, so StunTick keeps working after Hit has already
        /// called Kill on the orb.
        /// </summary>
        static Component _stunEnemy;
        static GameObject _stunFx;
        /// <summary>
        /// _stunBase is the fixed hit point. _stunPos is the current jittered position and is
        /// reapplied every frame.
        /// </summary>
        static Vector3 _stunBase, _stunPos;
        static float _stunUntil, _stunNext;

        /// <summary>
        /// The reflected enemy type is cached after the first lookup succeeds. A failed lookup is
        /// retried on each scan.
        /// </summary>
        static Type _enemyType;
        static float _scanAt;
        static float _netAt;

        // ============ per-frame ============
        public static void Tick()
        {
            // Any exception anywhere in the frame is logged and swallowed, so one bad frame does
            // not stop later ticks.
            try
            {
                // Both calls run before the idle early-return, so a stun and its smoke keep
                // updating after the orb is gone.
                StunTick();
                NetTick();

                if (Input.GetKeyDown(KEY)) TryCast();

                if (_phase == P_IDLE) return;
                // If the local avatar disappears mid-flight, the orb is removed rather than left
                // flying.
                if (Stick.Local == null) { Kill(); return; }

                // Scans are throttled to every 0.4 s. TryCast sets _scanAt to 0, so the first
                // active frame after a cast scans straight away.
                if (Time.time >= _scanAt) { _scanAt = Time.time + 0.4f; ScanEnemies(); }

                // Each phase handler may change the phase or call Kill. After Kill, _root is null,
                // so the visual update below is skipped that frame.
                if (_phase == P_FLY)   FlyTick();
                else if (_phase == P_HOVER) HoverTick();
                else if (_phase == P_CHASE) ChaseTick();

                if (_root != null) { _root.transform.position = _pos; VisualTick(); }
            }
            catch (Exception ex) { Stick.Log("orb tick: " + ex.Message); }
        }

        // ============ net ============
        // 灵球存在期间每 0.09 秒广播一次灵球位置
        static void NetTick()
        {
            // Broadcasts stop once the orb is idle. Kill sends its own final removal message
            // instead.
            if (_phase == P_IDLE) return;
            if (Time.time < _netAt) return;
            _netAt = Time.time + 0.09f;
            try { Sync.OrbState(_pos); } catch (Exception ex) { Stick.Log("orb net: " + ex.Message); }
        }

        // ============ stun fx ============
        static void DropStunFx()
        {
            // Clears the reference even if Destroy throws, so the effect is never destroyed twice.
            if (_stunFx == null) return;
            try { UnityEngine.Object.Destroy(_stunFx); } catch { }
            _stunFx = null;
        }

        // ============ cast ============
        static void TryCast()
        {
            // The checks are ordered: alive in match, then cooldown (with the remaining seconds to
            // one decimal, e.g. "Spirit orb cooling 7.3s"), then avatar, then a usable view. The
            // cooldown is only spent if all of them pass.
            if (!Stick.AliveInMatch()) return;
            if (Time.time < _nextCast) { Stick.Say(Lang.R("灵球冷却 ", "Spirit orb cooling ") + CdLeft.ToString("0.0") + Lang.R(" 秒", "s")); return; }
            if (Stick.Local == null) { Stick.Say(Lang.R("灵球：还没认到自己的角色", "Orb: avatar not found yet")); return; }

            Vector3 p, d;
            if (!Muzzle(out p, out d)) { Stick.Say(Lang.R("灵球：找不到视角", "Orb: no camera")); return; }

            // Clears any orb still in flight, including its visuals and its removal broadcast,
            // before the fields are reused.
            if (_phase != P_IDLE) Kill();

            // Normalising the direction keeps _traveled in metres when it is multiplied by _dir in
            // FlyTick.
            _start = p; _dir = d.normalized; _pos = p; _traveled = 0f;
            _pulse = 0f; _target = null;
            _phase = P_FLY;
            _nextCast = Time.time + CD;
            _scanAt = 0f;

            BuildVisual(p);
            Stick.Log("ORB cast dir=" + _dir.ToString("0.00"));
        }

        // ============ fly ============
        static void FlyTick()
        {
            // Distance accumulates per frame. At 60 fps each step is 0.15 m, so the 5 m cap is
            // reached on about the 34th frame.
            float step = FLY_SPEED * Time.deltaTime;
            _traveled += step;
            if (_traveled >= MAX_RANGE)
            {
                // Clamping lands the orb exactly 5 m out, however far the last step overshot.
                _traveled = MAX_RANGE;
                _pos = _start + _dir * MAX_RANGE;
                _phase = P_HOVER;
                _hoverUntil = Time.time + HOVER_SEC;
            }
            else
            {
                _pos = _start + _dir * _traveled;
            }

            // The seek runs even on the frame the orb switches to hover, so a nearby enemy turns
            // the orb straight into a chase.
            Component target = NearestEnemy(_pos, SEEK_RADIUS);
            if (target != null) StartChase(target);
        }

        // ============ hover ============
        static void HoverTick()
        {
            // Each hover frame checks for an enemy before checking the timer, so a target found on
            // the last frame still wins.
            Component target = NearestEnemy(_pos, SEEK_RADIUS);
            if (target != null) { StartChase(target); return; }
            if (Time.time >= _hoverUntil) Kill();
        }

        // ============ chase ============
        static void ChaseTick()
        {
            // The target counts as lost once it is null, destroyed or inactive in the hierarchy.
            // The orb is then removed instead of chasing a stale position.
            if (!Alive(_target)) { Kill(); return; }

            // The target's position is re-read every frame, so the orb follows a moving enemy.
            Vector3 ep = EnemyPos(_target);
            Vector3 to = ep - _pos;
            float dist = to.magnitude;
            if (dist <= HIT_DIST)
            {
                // 灵球贴到怪物身上后命中
                _pos = ep;
                // The root is moved here because Hit calls Kill, and the usual position update at
                // the end of Tick is then skipped.
                if (_root != null) _root.transform.position = _pos;
                Hit(_target, ep);
                return;
            }

            // The step is min(16·dt, dist), so the orb never passes the target. With dt = 0.02 it
            // moves 0.32 m. The 0.0001 floor only guards the division.
            _pos += (to / Mathf.Max(dist, 0.0001f)) * Mathf.Min(CHASE_SPEED * Time.deltaTime, dist);
        }

        /// <summary>
        /// A lock is permanent for this orb. Later scans never switch it to a closer enemy.
        /// </summary>
        static void StartChase(Component e)
        {
            _target = e;
            _phase = P_CHASE;
            Stick.Log("ORB lock " + EnemyLabel(e));
        }

        /// <summary>
        /// The label is read before Kill, while the target reference is still valid for logging.
        /// </summary>
        static void Hit(Component e, Vector3 at)
        {
            string who = EnemyLabel(e);
            // Kill removes only the orb. The stun fields set below are separate and are not
            // touched by Kill.
            Kill();

            _stunEnemy = e;
            _stunBase = at;
            _stunPos = at;
            _stunUntil = Time.time + STUN_SEC;
            // A next-jump time of zero makes the first StunTick jump immediately.
            _stunNext = 0f;

            // A random value from 1 to 999998 is sent along with the stun parameters. Failures are
            // logged and the local stun still runs.
            try { Sync.BroadcastStun(e, at, STUN_SEC, STUN_AMP, STUN_STEP, UnityEngine.Random.Range(1, 999999)); }
            catch (Exception ex) { Stick.Log("orb stun sync: " + ex.Message); }
            // The smoke lasts 0.2 s longer than the stun, so it is still visible when StunTick
            // drops it.
            try { _stunFx = OrbEffects.Smoke(at, STUN_SEC + 0.2f); }
            catch { }

            Stick.Log("ORB hit " + who);
            Stick.Say(Lang.R("灵球命中：", "Orb hit: ") + who);
        }

        /// <summary>
        /// A new Hit replaces any stun in progress, since only one enemy is held at a time.
        /// </summary>
        static void StunTick()
        {
            if (_stunEnemy == null) { DropStunFx(); return; }
            // The stun ends by time only. An enemy that is destroyed mid-stun is still held until
            // _stunUntil, with failures swallowed.
            if (Time.time >= _stunUntil) { _stunEnemy = null; DropStunFx(); return; }
            if (Time.time >= _stunNext)
            {
                _stunNext = Time.time + STUN_STEP;
                _stunPos = _stunBase + new Vector3(
                    UnityEngine.Random.Range(-STUN_AMP, STUN_AMP),
                    UnityEngine.Random.Range(0f, STUN_AMP * 1.5f),
                    UnityEngine.Random.Range(-STUN_AMP, STUN_AMP));
                // The enemy's EnemyTeleported method is invoked by reflection with the new
                // position before the transform is moved. Errors are ignored.
                try { ReflectionHelper.Call(_stunEnemy, "EnemyTeleported", new object[] { _stunPos }); } catch { }
            }
            // Writing the position every frame, not only on each jump, pins the enemy at the last
            // jittered point between jumps.
            try { _stunEnemy.transform.position = _stunPos; } catch { }
            try { if (_stunFx != null) _stunFx.transform.position = _stunPos; } catch { }
        }

        // ============ enemy queries ============
        static readonly System.Collections.Generic.List<Component> _enemies =
            new System.Collections.Generic.List<Component>();

        /// <summary>
        /// The list is cleared first, so when the type or the objects cannot be found, no enemies
        /// are seen until a later scan succeeds.
        /// </summary>
        static void ScanEnemies()
        {
            _enemies.Clear();
            if (_enemyType == null) _enemyType = ReflectionHelper.FindType("Enemy");
            if (_enemyType == null) return;
            UnityEngine.Object[] arr = null;
            try { arr = UnityEngine.Object.FindObjectsOfType(_enemyType); } catch { }
            if (arr == null) return;
            for (int i = 0; i < arr.Length; i++)
            {
                Component c = arr[i] as Component;
                if (c == null) continue;
                // Inactive enemies, and any whose gameObject access throws, are left out of the
                // list.
                try { if (!c.gameObject.activeInHierarchy) continue; } catch { continue; }
                _enemies.Add(c);
            }
        }

        /// <summary>
        /// bestSq starts at radius², so only enemies strictly inside the radius qualify. On a tie
        /// in distance, the earlier list entry is kept.
        /// </summary>
        static Component NearestEnemy(Vector3 from, float radius)
        {
            Component best = null;
            float bestSq = radius * radius;
            for (int i = 0; i < _enemies.Count; i++)
            {
                Component e = _enemies[i];
                if (!Alive(e)) continue;
                float sq = (EnemyPos(e) - from).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = e; }
            }
            return best;
        }

        /// <summary>
        /// The CenterTransform member is read by reflection and preferred, with the root transform
        /// as the fallback. A null or failing enemy gives Vector3.zero.
        /// </summary>
        static Vector3 EnemyPos(Component e)
        {
            if (e == null) return Vector3.zero;
            try { Transform t = ReflectionHelper.Get(e, "CenterTransform") as Transform; if (t != null) return t.position; } catch { }
            try { return e.transform.position; } catch { return Vector3.zero; }
        }

        /// <summary>
        /// Tries EnemyParent.enemyName by reflection, then the object's name, then the literal
        /// "Enemy".
        /// </summary>
        static string EnemyLabel(Component e)
        {
            try
            {
                object ep = ReflectionHelper.Get(e, "EnemyParent");
                string n = ep != null ? (ReflectionHelper.Get(ep, "enemyName") as string) : null;
                if (!string.IsNullOrEmpty(n)) return n;
            }
            catch { }
            try { return e.name; } catch { return "Enemy"; }
        }

        /// <summary>
        /// Counts active-in-hierarchy as alive. Any exception, such as on a destroyed object,
        /// counts as dead.
        /// </summary>
        static bool Alive(Component c)
        {
            if (c == null) return false;
            try { return c.gameObject != null && c.gameObject.activeInHierarchy; } catch { return false; }
        }

        // ============ visual ============
        static void BuildVisual(Vector3 at)
        {
            _root = new GameObject("StickSpiritOrb");
            _root.transform.position = at;
            // The glows, rings and sparks use the additive shader, and only the core uses the
            // solid one.
            Shader add = PickShader(true);
            Shader solid = PickShader(false);

            _core = Ball(_root.transform, "core", CORE_SIZE, solid, C_CORE);
            _glow = Ball(_root.transform, "glow", GLOW_SIZE, add, C_GLOW);
            _glow2 = Ball(_root.transform, "glow2", GLOW2_SIZE, add, C_GLOW2);

            // The rings share a parent so VisualTick can bob all three with one position write.
            _ringRoot = new GameObject("rings").transform;
            _ringRoot.SetParent(_root.transform, false);
            _rings = new LineRenderer[3];
            for (int i = 0; i < 3; i++)
            {
                // Ring i gets radius 0.29 + 0.075i and width 0.019 + 0.008i: radii 0.29, 0.365,
                // 0.44 and widths 0.019, 0.027, 0.035.
                _rings[i] = Ring(_ringRoot, 0.29f + i * 0.075f, 0.019f + i * 0.008f, add);
                try { _rings[i].transform.localRotation = _ringBase[i]; } catch { }
            }

            Spark(_root.transform, add);

            // Failing to create the light leaves _light null. VisualTick checks for that.
            try
            {
                GameObject lg = new GameObject("light");
                lg.transform.SetParent(_root.transform, false);
                Light l = lg.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = C_LIGHT;
                l.range = 6.5f;
                l.intensity = 4.4f;
                l.shadows = LightShadows.None;
                _light = l;
            }
            catch { }

            try { _trail = OrbEffects.Trail(_root.transform, 0.38f, OrbEffects.C_TRAIL, 0.6f); } catch { }
        }

        /// <summary>
        /// Runs only while the orb exists. Each part pulses with its own sine frequency so they do
        /// not beat in step.
        /// </summary>
        static void VisualTick()
        {
            _pulse += Time.deltaTime;
            // The shared vertical bob is ±0.05 m at about 0.41 Hz, applied to every layer so they
            // stay centred together.
            float bob = Mathf.Sin(_pulse * 2.6f) * 0.05f;
            float glowMul = 1f + Mathf.Sin(_pulse * 9f) * 0.1f;
            float glow2Mul = 1f + Mathf.Sin(_pulse * 4.5f) * 0.16f;
            Vector3 off = new Vector3(0f, bob, 0f);

            if (_core != null)
            {
                _core.localPosition = off;
                // The core scale varies by ±7%, the glow by ±10% and the outer glow by ±16%.
                _core.localScale = Vector3.one * (CORE_SIZE * (1f + Mathf.Sin(_pulse * 13f) * 0.07f));
            }
            if (_glow != null) { _glow.localPosition = off; _glow.localScale = Vector3.one * (GLOW_SIZE * glowMul); }
            if (_glow2 != null) { _glow2.localPosition = off; _glow2.localScale = Vector3.one * (GLOW2_SIZE * glow2Mul); }
            if (_ringRoot != null) _ringRoot.localPosition = off;

            if (_rings != null)
            {
                for (int i = 0; i < _rings.Length; i++)
                {
                    if (_rings[i] == null) continue;
                    // Ring i spins at (210 + 95i, 130 + 45i) degrees per second around X and Y:
                    // 210/130, 305/175 and 400/220. The spin is applied on top of its base tilt.
                    float spinX = 210f + i * 95f;
                    float spinY = 130f + i * 45f;
                    _rings[i].transform.localRotation = Quaternion.Euler(_pulse * spinX, _pulse * spinY, 0f) * _ringBase[i];
                }
            }

            // The light intensity oscillates between 3.1 and 5.7 around its base of 4.4.
            if (_light != null) _light.intensity = 4.4f + Mathf.Sin(_pulse * 7f) * 1.3f;
        }

        /// <summary>
        /// Returns null on any failure. Every user of the result checks for null.
        /// </summary>
        static Transform Ball(Transform parent, string name, float size, Shader sh, Color c)
        {
            try
            {
                GameObject go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                go.name = name;
                // The collider is removed so the visual sphere has no physical collider.
                try { Collider col = go.GetComponent<Collider>(); if (col != null) UnityEngine.Object.Destroy(col); } catch { }
                go.transform.SetParent(parent, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localScale = Vector3.one * size;
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                if (mr != null)
                {
                    mr.material = MakeMat(sh, c);
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }
                return go.transform;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null on any failure, which VisualTick skips.
        /// </summary>
        static LineRenderer Ring(Transform parent, float radius, float width, Shader sh)
        {
            try
            {
                GameObject go = new GameObject("ring");
                go.transform.SetParent(parent, false);
                LineRenderer lr = go.AddComponent<LineRenderer>();
                // Local space with loop on lets the ring follow and rotate with its parent while
                // the 56 points close into a circle.
                lr.useWorldSpace = false;
                lr.loop = true;
                lr.positionCount = 56;
                lr.startWidth = width;
                lr.endWidth = width;
                lr.numCornerVertices = 2;
                lr.alignment = LineAlignment.View;
                lr.startColor = C_RING;
                // The colour fades from opaque to alpha 0.35 along the ring's length.
                lr.endColor = new Color(C_RING.r, C_RING.g, C_RING.b, 0.35f);
                lr.material = MakeMat(sh, Color.white);
                lr.shadowCastingMode = ShadowCastingMode.Off;
                lr.receiveShadows = false;
                for (int i = 0; i < lr.positionCount; i++)
                {
                    // The points are evenly spaced angles in the local XY plane. For example, i =
                    // 14 gives 14/56·2π = π/2, the top of the circle.
                    float ang = (float)i / lr.positionCount * Mathf.PI * 2f;
                    lr.SetPosition(i, new Vector3(Mathf.Cos(ang) * radius, Mathf.Sin(ang) * radius, 0f));
                }
                return lr;
            }
            catch { return null; }
        }

        static void Spark(Transform parent, Shader sh)
        {
            try
            {
                GameObject go = new GameObject("spark");
                go.transform.SetParent(parent, false);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();

                ParticleSystem.MainModule main = ps.main;
                main.duration = 1f;
                main.loop = true;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.95f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.35f, 1.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.17f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 1f, 0.88f, 1f), new Color(0.3f, 1f, 0.58f, 1f));
                main.maxParticles = 320;
                // World simulation space leaves emitted sparks behind as the orb moves, forming a
                // drifting wake.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.gravityModifier = 0f;
                main.playOnAwake = true;

                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = true;
                em.rateOverTime = 110f;

                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.26f;
                shape.radiusThickness = 1f;

                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                grad.SetKeys(
                    new GradientColorKey[]
                    {
                        new GradientColorKey(new Color(0.95f, 1f, 0.97f), 0f),
                        new GradientColorKey(new Color(0.4f, 1f, 0.68f), 0.45f),
                        new GradientColorKey(new Color(0.1f, 0.65f, 0.38f), 1f)
                    },
                    new GradientAlphaKey[]
                    {
                        new GradientAlphaKey(1f, 0f),
                        new GradientAlphaKey(0.75f, 0.55f),
                        new GradientAlphaKey(0f, 1f)
                    });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.sizeMultiplier = 1f;
                // Particles shrink from full size to 15% over their lifetime on an ease-in-out
                // curve.
                sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.15f));

                ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
                if (psr != null)
                {
                    // Only this material gets the soft round texture. The spheres and rings use
                    // untextured materials.
                    psr.material = MakeMat(sh, Color.white, true);
                    psr.renderMode = ParticleSystemRenderMode.Billboard;
                    psr.sortingFudge = 3f;
                    psr.minParticleSize = 0.005f;
                    psr.maxParticleSize = 0.6f;
                }
            }
            catch (Exception ex) { Stick.Log("orb spark: " + ex.Message); }
        }

        /// <summary>
        /// Tries the candidate names in order and returns the first shader found, or null if none
        /// exist. MakeMat then falls back to its own defaults.
        /// </summary>
        static Shader PickShader(bool additive)
        {
            string[] names = additive
                ? new string[] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default", "Unlit/Transparent" }
                : new string[] { "Sprites/Default", "Unlit/Color", "Unlit/Transparent", "Legacy Shaders/Particles/Alpha Blended" };
            for (int i = 0; i < names.Length; i++)
            {
                Shader s = null;
                try { s = Shader.Find(names[i]); } catch { }
                if (s != null) return s;
            }
            return null;
        }

        /// <summary>
        /// A null shader falls back to "Sprites/Default", then "Hidden/Internal-Colored". If no
        /// material can be made, the result is null.
        /// </summary>
        static Material MakeMat(Shader sh, Color c, bool withTex)
        {
            if (sh == null) { try { sh = Shader.Find("Sprites/Default"); } catch { } }
            if (sh == null) { try { sh = Shader.Find("Hidden/Internal-Colored"); } catch { } }
            Material m = null;
            try { m = new Material(sh); } catch { }
            if (m == null) return null;
            // Different shaders read colour from different properties, so all three are set and
            // missing ones are ignored. Emission is boosted 2.6×.
            try { m.SetColor("_Color", c); } catch { }
            try { m.SetColor("_TintColor", c); } catch { }
            try { m.SetColor("_EmissionColor", c * 2.6f); } catch { }
            if (withTex) { try { m.mainTexture = SoftTex(); } catch { } }
            return m;
        }

        static Material MakeMat(Shader sh, Color c)
        {
            return MakeMat(sh, c, false);
        }

        // 柔边圆点贴图（火花用）
        static Texture2D SoftTex()
        {
            // Alpha is (1 − r)³ of the distance from the centre, normalised. At r = 0.5 that gives
            // 0.125, stored as 31. Outside the inscribed circle the alpha is clamped to 0.
            if (_softTex != null) return _softTex;
            const int N = 64;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[N * N];
            // With N = 64, half is 31.5, so the centre falls between pixels 31 and 32 and the
            // falloff is symmetric.
            float half = (N - 1) * 0.5f;
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float dx = (x - half) / half;
                    float dy = (y - half) / half;
                    float a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    a = a * a * a;
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            _softTex = tex;
            return tex;
        }

        // 发射点与方向：优先相机视线，否则用自己的角色朝向
        static bool Muzzle(out Vector3 pos, out Vector3 dir)
        {
            pos = Vector3.zero;
            dir = Vector3.forward;

            // Camera.main is used first. Otherwise the first active and enabled camera is used.
            Camera cam = null;
            try { cam = Camera.main; } catch { }
            if (cam == null)
            {
                try
                {
                    Camera[] all = Camera.allCameras;
                    if (all != null)
                    {
                        for (int i = 0; i < all.Length; i++)
                        {
                            if (all[i] != null && all[i].isActiveAndEnabled) { cam = all[i]; break; }
                        }
                    }
                }
                catch { }
            }

            if (cam != null)
            {
                dir = cam.transform.forward;
                // A near-zero forward vector is replaced with world forward before normalising.
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                dir = dir.normalized;
                // The orb starts 0.55 m in front of the camera and 0.16 m below it.
                pos = cam.transform.position + dir * 0.55f + Vector3.down * 0.16f;
                return true;
            }

            // Without any camera, the avatar's facing is used instead. The start point is 1.15 m
            // above the avatar and 0.45 m ahead.
            if (Stick.Local != null)
            {
                Transform t = Stick.Local.transform;
                dir = t.forward;
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                dir = dir.normalized;
                pos = t.position + Vector3.up * 1.15f + dir * 0.45f;
                return true;
            }
            return false;
        }

        public static void Kill()
        {
            // The active flag and last position are captured before the reset, because the removal
            // message needs them after the fields are cleared.
            bool wasActive = _phase != P_IDLE;
            Vector3 last = _pos;
            _phase = P_IDLE;
            _target = null;
            // The materials made at runtime for the orb's parts do not go with the root.
            try { if (_root != null) foreach (Renderer r in _root.GetComponentsInChildren<Renderer>(true)) if (r.sharedMaterial != null) UnityEngine.Object.Destroy(r.sharedMaterial); } catch { }
            // Destroying the root also removes its child spheres, rings, light, sparks and trail.
            try { if (_root != null) UnityEngine.Object.Destroy(_root); } catch { }
            _root = null;
            _core = null; _glow = null; _glow2 = null;
            _ringRoot = null;
            _rings = null;
            _light = null;
            _trail = null;
            // Kill runs even when nothing is active, such as from TryCast or when the avatar is
            // lost, so the removal message is sent only for a real orb.
            if (wasActive)
            {
                try { Sync.OrbGone(last, 0.7f); } catch { }
            }
        }
    }
}
