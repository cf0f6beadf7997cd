using System.Collections.Generic;
using UnityEngine;

namespace StickHead
{
    /// <summary>
    /// Stick-head "5-round x 3" drone barrage.
    ///
    /// Each cast fires <see cref="ROUNDS"/> rounds of <see cref="PER"/> drones, fanned left /
    /// centre / right behind the caster, <see cref="ROUND_GAP"/> seconds apart. Each drone drifts
    /// with its own momentum and a small wander, slowing under drag. At most one drone at a time
    /// locks onto the nearest live enemy within <see cref="SEEK"/>, chases it at
    /// <see cref="CHASE"/> and strikes it through <see cref="Sync.Impact"/>. Drones expire after
    /// <see cref="LIFE"/> seconds.
    /// </summary>
    internal static class MiniOrb
    {
        /// <summary>Visual and fan-out scale of a mini drone.</summary>
        public const float SCALE = 0.34f;

        /// <summary>
        /// Equals the full cycle set when a cast starts: 5 rounds × 2 s + 15 s = 25 s.
        /// </summary>
        public const float Total        = 25f;
        private const int   ROUNDS      = 5;
        private const int   PER         = 3;
        /// <summary>
        /// Rounds go out at 0, 2, 4, 6 and 8 s. The cast only ends one gap later, so Firing stays
        /// true for about 10 s.
        /// </summary>
        private const float ROUND_GAP   = 2f;   // sec between rounds within a cast

        /// <summary>
        /// Measured from each drone's birth; drones of the last round survive until about 16 s
        /// after the press.
        /// </summary>
        private const float LIFE        = 8f;   // sec before a drone expires
        /// <summary>
        /// Measured from the drone's position, not the caster's.
        /// </summary>
        private const float SEEK        = 5f;    // lock radius around each drone
        private const float HIT_DIST    = 1f;
        private const float CHASE       = 9f;
        /// <summary>
        /// With DRAG at 60 fps, speed falls to about 28% per second: 2.6 m/s becomes about 0.74 m/s
        /// after 1 s.
        /// </summary>
        private const float LAUNCH      = 2.6f;  // initial outward burst m/s
        private const float DRAG        = 1.25f;
        private const float STUN_SEC    = 1f;
        /// <summary>
        /// Counted after the cast's 10 s span, not from the key press.
        /// </summary>
        private const float CD          = 15f;

        // ---------- state ----------------------------------------------------

        private class Ball
        {
            /// <summary>
            /// _seq is never reset, so ids stay unique across casts. The wander phase is (id % 628)
            /// / 100, which covers 0 to 6.27: id 700 gives 0.72.
            /// </summary>
            public int id;
            public Vector3 pos, vel;
            public float born, wander;
            public Enemy target;
            /// <summary>
            /// Once true it never clears; the drone either strikes, expires, or is removed when its
            /// target dies.
            /// </summary>
            public bool locked;
            public OrbView view;   // visual
            public float speed;    // current speed (m/s) for the visual
        }

        private static readonly List<Ball> _balls = new List<Ball>(24);

        private static float _nextCast;      // when the next 5x3 cast may start
        private static int   _round;         // rounds fired this cast (0..ROUNDS)
        private static float _nextRound;     // when the next round goes out
        private static bool  _firing;        // a cast is in progress

        private static int   _seq;
        private static float _scanAt;        // next enemy rescan
        /// <summary>
        /// A strike blocks any new lock for 1 s.
        /// </summary>
        private static float _nextHitAt;     // global strike cadence gate

        // ---------- public ---------------------------------------------------

        public static float CdLeft { get { return Mathf.Max(0f, _nextCast - Time.time); } }
        public static bool Firing { get { return _firing; } }
        public static int RoundsLeft { get { return Mathf.Max(0, ROUNDS - _round); } }

        public static void Tick()
        {
            float now = Time.time;
            // Leaving or dying clears drones and stops the cast but keeps the cooldown, so death
            // does not refresh it.
            if (!Stick.AliveInMatch())
            {
                if (_balls.Count > 0 || _firing) Reset(resetCooldown: false);
                return;
            }
            // Input and motion each have their own guard, so a failure in one still lets the other
            // run.
            try { InputTick(now); } catch (System.Exception e) { Stick.Log("mini input: " + e.Message); }
            try { StepBalls(now); } catch (System.Exception e) { Stick.Log("mini step: " + e.Message); }
        }

        public static void Reset(bool resetCooldown = true)
        {
            for (int i = _balls.Count - 1; i >= 0; i--)
            {
                try { if (_balls[i] != null && _balls[i].view != null) _balls[i].view.Kill(); } catch { }
            }

            _balls.Clear();
            _firing = false;
            _round = 0;
            _nextRound = 0f;

            // The default clears the cooldown; only the match-exit path keeps it.
            if (resetCooldown) _nextCast = 0f;
            _scanAt = 0f;
            _nextHitAt = 0f;
        }

        // ---------- input ----------------------------------------------------

        private static void InputTick(float now)
        {
            if (Stick.Pressed(Stick.KMini))
            {
                if (_firing) return;   // already mid-cast; pressing again is ignored, not a reset
                // Remaining time is rounded up: 3.2 s shows as 4.
                if (now < _nextCast) { Stick.Say(Lang.R("小球冷却中 ", "Mini orbs cooling ") + Mathf.CeilToInt(_nextCast - now) + Lang.R(" 秒", "s")); return; }

                _firing = true;
                _round = 0;
                _nextRound = now;                     // round 1 goes out right away
                _nextCast  = now + ROUNDS * ROUND_GAP + CD;   // next cast once this one has actually left the player
            }

            if (!_firing) return;
            if (now < _nextRound) return;

            if (_round >= ROUNDS)
            {
                _firing = false;
                return;
            }

            FireRound(now);
            _round++;
            _nextRound = now + ROUND_GAP;      // the next round can fire even if an enemy is already locked on
        }

        /// <summary>One round of 3 drones — behind the caster, fanned left/centre/right relative to his forward axis.</summary>
        private static void FireRound(float now)
        {
            PlayerAvatar owner = Stick.Local;
            // A missing caster ends the cast early; the cooldown already set still applies.
            if (owner == null) { _firing = false; return; }
            Transform rig = owner.transform;
            if (rig == null) { _firing = false; return; }

            Vector3 fwd = rig.forward;
            fwd.y = 0f;
            // Looking straight up or down leaves almost no flat forward, so world forward is used
            // instead.
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();

            // Up × forward points to the caster's right: forward +Z gives right +X.
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            // 1.15 m up and 0.55 m behind the rig.
            Vector3 origin = rig.position + Vector3.up * 1.15f - fwd * 0.55f;

            for (int i = 0; i < PER; i++)
            {
                float band = i - 1f;   // -1 left, 0 centre, 1 right
                // Mostly backward, tilted up by SCALE, with the side drones swung ±SCALE to the
                // right axis.
                Vector3 dir = (-fwd + right * (band * MiniOrb.SCALE) + Vector3.up * MiniOrb.SCALE);
                if (dir.sqrMagnitude < 0.01f) dir = Vector3.up;
                dir.Normalize();

                int id = MakeId();
                var b = new Ball
                {
                    id = id,
                    pos = origin + right * (band * 0.14f),
                    vel = dir * LAUNCH,
                    born = now,
                    wander = (id % 628) / 100f,
                };
                // A failed visual still leaves a working drone with no view.
                try { b.view = OrbFx.SpawnMini(b.pos, MiniOrb.SCALE); } catch { }
                _balls.Add(b);
            }

            Stick.Log("MINI round " + (_round + 1) + " x" + PER + " total=" + _balls.Count);
        }

        private static int MakeId()
        {
            _seq += 1;
            return _seq;
        }

        // ---------- motion + hits --------------------------------------------

        private static void StepBalls(float now)
        {
            // No drones in flight: skip the enemy scan too.
            if (_balls.Count == 0) return;

            float dt = Time.deltaTime;
            // Fallback step for a zero or negative frame time, about one 60 fps frame.
            if (dt <= 0f) dt = 0.016f;

            // Locks are only tried on scan frames, every 0.4 s, right after the enemy list is
            // refreshed.
            bool scan = now >= _scanAt;
            if (scan)
            {
                _scanAt = now + 0.4f;
                Enemies.Refresh();
            }

            // Walked backward so RemoveAt never skips the next drone.
            for (int i = _balls.Count - 1; i >= 0; i--)
            {
                // KillBall shrinks the list; guard the index.
                if (i >= _balls.Count) continue;

                Ball b = _balls[i];
                if (b == null) { _balls.RemoveAt(i); continue; }

                float age = now - b.born;

                if (age >= LIFE)
                {
                    KillBall(i, 0.7f, sendGone: true);
                    continue;
                }

                // ---- LOCK phase (only until it picks a target) ----------------
                // Throttled: only one drone locked at a time, and none before the strike gate reopens.
                bool launched = age > 0.20f && !b.locked;
                // Fresh drones must be 0.2 s old first, so they fan out before seeking.
                if (launched && scan && now >= _nextHitAt && !AnyLocked())
                {
                    Enemy pick = Enemies.Nearest(b.pos, SEEK);
                    if (pick != null)
                    {
                        b.target = pick;
                        b.locked = true;
                        Stick.Log("MINI lock id=" + b.id);
                    }
                }

                // A dead target removes the drone rather than sending it back to drifting.
                if (b.locked && !Enemies.Alive(b.target))
                {
                    KillBall(i, 0.5f, sendGone: true);
                    continue;
                }

                // ---- motion --------------------------------------------------
                b.speed = 0f;   // speed for the visual this frame
                if (b.target != null && Enemies.Alive(b.target))
                {
                    Vector3 to = Enemies.Pos(b.target) - b.pos;
                    float d = to.magnitude;

                    // The strike closes the lock gate for 1 s and removes the drone without smoke.
                    if (d <= HIT_DIST)
                    {
                        _nextHitAt = now + 1f;
                        try { Sync.Impact(b.target, Enemies.Pos(b.target), STUN_SEC); } catch (System.Exception e) { Stick.Log("mini hit: " + e.Message); }
                        KillBall(i, 0.0f, sendGone: false);
                        continue;
                    }

                    if (d > 0.001f)
                    {
                        b.speed = CHASE;
                        // The step is capped at the remaining distance to avoid overshoot; at 60
                        // fps a full step is 0.15 m.
                        b.pos += to / d * Mathf.Min(CHASE * dt, d);
                    }
                }
                else
                {
                    // Drift about with its own momentum plus a small independent wander, slowly shedding speed.
                    b.vel *= Mathf.Max(0f, 1f - DRAG * dt);
                    // Separate frequencies per axis keep the drift from repeating a simple loop;
                    // horizontal reach is at most 0.28 m/s.
                    float k = now * 1.7f + b.wander;
                    Vector3 wander = new Vector3(Mathf.Sin(k) * 0.28f,
                                                 Mathf.Cos(k * 1.31f) * 0.18f,
                                                 Mathf.Cos(k * 0.87f) * 0.28f);
                    b.pos += (b.vel + wander) * dt;
                }

                // Visual follows the new pos + current speed.
                if (b.view != null)
                {
                    try
                    {
                        b.view.transform.position = b.pos;
                        b.view.SetSpeed(b.speed);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The index is range-checked, so a stale index removes nothing. Smoke of zero or less
        /// shows none.
        /// </summary>
        private static void KillBall(int i, float smoke, bool sendGone)
        {
            if (i < 0 || i >= _balls.Count) return;
            Ball b = _balls[i];
            _balls.RemoveAt(i);
            if (b == null) return;

            try { if (b.view != null) b.view.Kill(); } catch { }

            if (smoke > 0f)
            {
                try { OrbFx.Smoke(b.pos, smoke); } catch { }
            }
        }

        private static bool AnyLocked()
        {
            for (int i = 0; i < _balls.Count; i++)
            {
                Ball b = _balls[i];
                if (b != null && b.locked) return true;
            }
            return false;
        }
    }
}
