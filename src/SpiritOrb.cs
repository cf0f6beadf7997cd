/*
 * Runs a single spirit orb as a static state machine driven by Tick. A cast launches the orb from
 * the view; it flies straight, hovers, then chases the nearest enemy and stuns it on contact.
 * Because all state is static, only one orb exists at a time, and recasting kills the old one.
 * Tick handles input first, then advances whichever phase is active and moves the OrbView to the
 * computed position. Leaving the match resets the orb but keeps the cooldown.
 */
using System;
using UnityEngine;

namespace StickHead
{
    internal static class SpiritOrb
    {
        public const float CD = 15f;
        private const float FLY_SPEED = 9f;
        private const float MAX_RANGE = 5f;
        private const float HOVER_SEC = 3f;
        private const float SEEK_RADIUS = 5f;
        private const float CHASE_SPEED = 16f;
        private const float HIT_DIST = 0.85f;
        private const float STUN_SEC = 3f;

        private const int P_IDLE = 0, P_FLY = 1, P_HOVER = 2, P_CHASE = 3;
        private static int _phase;
        private static float _nextCast;
        private static Vector3 _start, _dir, _pos;
        private static float _traveled;
        private static float _hoverUntil;
        private static OrbView _view;
        private static Enemy _target;
        private static float _scanAt;

        public static bool Busy { get { return _phase != P_IDLE; } }
        public static float CdLeft { get { return Mathf.Max(0f, _nextCast - Time.time); } }

        public static void Tick()
        {
            // Reset(false) drops any live orb without clearing the cooldown, so dying or leaving
            // the match does not skip it.
            if (!Stick.AliveInMatch()) { if (_phase != P_IDLE) Reset(false); return; }
            try { if (Stick.Pressed(Stick.KOrb)) TryCast(); }
            catch (Exception e) { Stick.Log("orb input: " + e.Message); }
            // --- flight logic ---
            if (_phase == P_IDLE) return;
            try
            {
                if (Stick.Local == null) { Kill(); return; }
                // The enemy list is refreshed at most every 0.4 s; TryCast zeroes _scanAt so the
                // first flight tick refreshes at once.
                if (Time.time >= _scanAt) { _scanAt = Time.time + 0.4f; Enemies.Refresh(false); }
                float speed = 0f;
                if (_phase == P_FLY) speed = FlyTick();
                else if (_phase == P_HOVER) HoverTick();
                else if (_phase == P_CHASE) speed = ChaseTick();
                // The view is placed after the phase step, with speed 0 while hovering.
                if (_view != null) { try { _view.transform.position = _pos; _view.SetSpeed(speed); } catch { } }
            }
            catch (Exception e) { Stick.Log("orb tick: " + e.Message); }
        }

        private static void TryCast()
        {
            if (!Stick.AliveInMatch()) return;
            if (Time.time < _nextCast) { Stick.Say(Lang.R("灵球冷却 ", "Spirit orb cooling ") + CdLeft.ToString("0.0") + Lang.R(" 秒", "s")); return; }
            if (Stick.Local == null) { Stick.Say(Lang.R("灵球：还没认到自己的角色", "Orb: avatar not found yet")); return; }
            Vector3 pos, dir;
            if (!Muzzle(out pos, out dir)) { Stick.Say(Lang.R("灵球：找不到视角", "Orb: no camera")); return; }
            if (_phase != P_IDLE) Kill();
            _start = pos; _dir = dir.normalized; _pos = pos; _traveled = 0f; _target = null;
            // The 15 s cooldown starts at cast time, whether or not the orb hits.
            _phase = P_FLY; _nextCast = Time.time + CD; _scanAt = 0f;
            _view = OrbFx.Spawn(pos, 1f);
            Stick.Log("ORB cast dir=" + _dir.ToString("0.00"));
        }

        private static float FlyTick()
        {
            // At 9 units/s the orb reaches its 5-unit range in about 0.56 s, then stays there and
            // hovers for 3 s.
            float step = FLY_SPEED * Time.deltaTime;
            _traveled += step;
            if (_traveled >= MAX_RANGE)
            {
                _traveled = MAX_RANGE;
                _pos = _start + _dir * MAX_RANGE;
                _phase = P_HOVER;
                _hoverUntil = Time.time + HOVER_SEC;
            }
            else _pos = _start + _dir * _traveled;
            // The seek also runs on the tick that switched to hover, so an enemy within 5 units
            // can take over at once.
            Enemy e = Enemies.Nearest(_pos, SEEK_RADIUS);
            if (e != null) StartChase(e);
            return FLY_SPEED;
        }

        private static void HoverTick()
        {
            Enemy e = Enemies.Nearest(_pos, SEEK_RADIUS);
            if (e != null) { StartChase(e); return; }
            if (Time.time >= _hoverUntil) Kill();
        }

        private static float ChaseTick()
        {
            // A target that Enemies.Alive rejects ends the orb with no hit.
            if (!Enemies.Alive(_target)) { Kill(); return 0f; }
            Vector3 tp = Enemies.Pos(_target);
            Vector3 d = tp - _pos;
            float dist = d.magnitude;
            if (dist <= HIT_DIST) { _pos = tp; Hit(_target, _pos); return 0f; }
            // The step is capped at the remaining distance, so the orb never passes the target. At
            // 60 fps it moves 16/60 ≈ 0.27 units per tick.
            _pos = _pos + (d / Mathf.Max(dist, 0.0001f)) * Mathf.Min(CHASE_SPEED * Time.deltaTime, dist);
            return CHASE_SPEED;
        }

        private static void StartChase(Enemy e)
        {
            _target = e;
            _phase = P_CHASE;
            Stick.Log("ORB lock " + Enemies.NameOf(e));
        }

        private static void Hit(Enemy e, Vector3 at)
        {
            string n = Enemies.NameOf(e);   // capture before Kill() clears _target
            Kill();
            // Kill runs first, so the orb is gone before Sync.Impact applies the 3 s stun; the
            // message appears only when Impact reports success.
            bool ok = Sync.Impact(e, at, STUN_SEC);
            Stick.Log("ORB hit " + n + " controlled=" + ok);
            if (ok) Stick.Say(Lang.R("灵球命中并眩晕：", "Orb hit and stunned: ") + n);
        }

        public static void Kill()
        {
            _phase = P_IDLE; _target = null;
            try { if (_view != null) _view.Kill(); } catch { }
            _view = null;
        }

        public static void Reset(bool resetCooldown = true)
        {
            Kill();
            _scanAt = 0f;
            if (resetCooldown) _nextCast = 0f;
        }

        private static bool Muzzle(out Vector3 pos, out Vector3 dir)
        {
            pos = Vector3.zero; dir = Vector3.forward;
            Camera c = OrbFx.Cam();
            if (c != null)
            {
                dir = c.transform.forward; if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                // Spawns 0.55 units ahead of the camera and 0.16 below it, so the orb starts just
                // in front of the view.
                dir = dir.normalized; pos = c.transform.position + dir * 0.55f + Vector3.down * 0.16f;
                return true;
            }
            // Without a camera, the avatar's forward is used instead, starting 1.15 up and 0.45
            // ahead of its position.
            if (Stick.Local != null)
            {
                Transform tr = Stick.Local.transform;
                dir = tr.forward; if (dir.sqrMagnitude < 0.01f) dir = Vector3.forward;
                dir = dir.normalized;
                pos = tr.position + Vector3.up * 1.15f + dir * 0.45f;
                return true;
            }
            return false;
        }
    }
}
