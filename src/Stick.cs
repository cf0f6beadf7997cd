/*
 * Keeps the local player's avatar on top of a teammate picked with the crosshair, and handles the
 * config entries, HUD text and language switch that go with it. Tick runs once a frame in a fixed
 * order: the delayed menu refresh, the scene-change reset, a player rescan every 0.5 s, hotkeys,
 * the rider count, the ride checks and the tumble-undo retries. LateTick then moves the avatar
 * back into place after the frame's other updates. While riding, the local rigidbody is made
 * kinematic and moved to StandPos, and its earlier flags are saved so ReleaseRb can restore them.
 * Tumbles sent by the host are absorbed, and the host is asked to undo them. Config entries are
 * bound under the current language's section and key, take old values from orphaned entries, and
 * are relabelled in place through reflection when the language changes, so Init must run before
 * anything reads them.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StickHead
{
    /// <summary>
    /// 黏人核心：把本地角色固定在准星瞄到的队友头顶，翻滚键落下，甩人键把头上的人甩下来。
    /// </summary>
    internal static class Stick
    {
        // ---------------- 配置键位 section / key 由 Lang 按当前语言提供 ----------------
        private static ConfigEntry<KeyCode> KMount, KShake, KDrop;
        /// <summary>
        /// Height offset above the head, extra lowering for a crouching or crawling target, and how
        /// long HUD messages stay; StandPos, TopY and Say clamp or floor these when they read them.
        /// </summary>
        private static ConfigEntry<float> FHeight, FCrouchFix, FMsgSec;
        private static ConfigEntry<float> FScale, FFwd; // 1.2.8：横向偏移 / 界面缩放
        /// <summary>
        /// Cooldown after dropping off, plus the maximum distance and cone angle that SelectAim
        /// uses to pick a target.
        /// </summary>
        private static ConfigEntry<float> FCdSelf, FTpDist, FTpAngle;
        private static ConfigEntry<bool> BHud, BDbg;

        // ---------------- 运行状态 ----------------
        public static PlayerAvatar Local;
        /// <summary>
        /// Teammate currently being ridden; it is only meaningful while On is true, and EndRide
        /// clears both together.
        /// </summary>
        public static PlayerAvatar Target;
        // 本局实时玩家集合。
        public static readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
        /// <summary>
        /// Display names keyed by Unity instance id, so NameOf resolves each avatar only once per
        /// scene; SceneWatch clears it.
        /// </summary>
        private static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        /// <summary>
        /// Local player controller; PinPos moves its rigidbody, and GameplayInputAllowed reads its
        /// input-disable timer.
        /// </summary>
        public static PlayerController Ctrl;
        public static bool On;

        /// <summary>
        /// Frame number of the last hotkey that was handled, so at most one hotkey acts per frame.
        /// </summary>
        private static int _inputFrame = -1;
        /// <summary>
        /// Set only by Mount and cleared when the ride ends; the tumble blockers act only while it
        /// is true.
        /// </summary>
        private static bool _stiff;

        /// <summary>
        /// Time of the next Scan; resetting it to 0 forces a rescan on the next Tick.
        /// </summary>
        private static float _scanAt;
        /// <summary>
        /// Time at which the drop cooldown ends; Drop and OnShakeReceived set it to now plus the
        /// configured cooldown.
        /// </summary>
        private static float _cdUntil;
        private static string _msg = "";
        private static float _msgUntil;

        // 头顶高度用的碰撞体 / 渲染器缓存，1.5 秒刷新一次。
        private static PlayerAvatar _topFor;
        /// <summary>
        /// Component lists from the last TopY refresh; they belong to _topFor and are rebuilt when
        /// the target changes or _topAt passes.
        /// </summary>
        private static Collider[] _topCols;
        private static Renderer[] _topRends;
        private static float _topAt;

        /// <summary>
        /// Last value of the scan signature; starting at -1 makes the first scan always log.
        /// </summary>
        private static int _lastSig = -1; // 1.1.9：扫描日志签名去抖

        // 提示文字描边
        private static readonly Vector2[] _outline = new Vector2[] {
            new Vector2(-1,-1), new Vector2(1,-1),
            new Vector2(-1,1), new Vector2(1,1),
            new Vector2(0,-1.5f), new Vector2(0,1.5f),
            new Vector2(-1.5f,0), new Vector2(1.5f,0) };
        /// <summary>
        /// Label style created lazily inside Line, because GUI.skin can only be read during OnGUI.
        /// </summary>
        private static GUIStyle _st;
        /// <summary>
        /// Cached lookup of ConfigFile's entries field; EntriesField fills it on first use.
        /// </summary>
        private static FieldInfo _fEntries; // ConfigFile._entries 反射缓存
        /// <summary>
        /// Zero means no menu refresh is pending.
        /// </summary>
        private static float _uiRefreshAt = 0f; // 1.2.9：延迟刷新游戏内菜单的截止时间

        /// <summary>
        /// Time before which another shake-off is ignored, so a held key can't spam shake messages.
        /// </summary>
        private static float _shakeUntil; // 甩人冷却
        public static int RidersOnMe { get; private set; } // 头上站着的人数

        /// <summary>
        /// Next time RidersTick may recount; recounting happens at most every 0.2 s.
        /// </summary>
        private static float _ridersAt;
        /// <summary>
        /// Reused buffer that Riders fills, so no list is allocated on each count.
        /// </summary>
        private static readonly List<PlayerAvatar> _riders = new List<PlayerAvatar>();

        // 挂载期间接管本地刚体，落下时恢复
        private static Rigidbody _pinnedRb;
        /// <summary>
        /// Flags the pinned rigidbody had before it was taken over; ReleaseRb writes them back.
        /// </summary>
        private static bool _savedKinematic;
        private static bool _savedGravity;

        // 房主下发的被动翻滚：吞掉并请求房主撤销
        private const int ResetTries = 8;
        /// <summary>
        /// Seconds between undo requests; with ResetTries at 8, SwallowTick gives the host about
        /// 2.4 s to undo a tumble before it gives in.
        /// </summary>
        private const float ResetGap = 0.3f;
        /// <summary>
        /// Absorbs are counted inside a 3-second window; the 7th absorb within one window is let
        /// through so the local state can't stay out of step with the host indefinitely.
        /// </summary>
        private const float AbsorbWindowSec = 3f;
        private const int MaxAbsorbs = 6;
        private static float _absorbWindow;
        private static int _absorbCount;
        /// <summary>
        /// True after a host tumble has been absorbed and before the host reverts it or the retries
        /// run out.
        /// </summary>
        private static bool _swallowing;
        /// <summary>
        /// Set only during AcceptHostTumble's own call into TumbleSetRPC, so AbsorbTumbleRpc
        /// doesn't intercept that call.
        /// </summary>
        private static bool _bypass;
        private static int _swallowTries;
        private static float _swallowNext;

        /// <summary>
        /// int.MinValue marks that no scene has been seen yet.
        /// </summary>
        private static int _sceneHandle = int.MinValue;
        /// <summary>场景一换，全局状态清零。</summary>
        private static void SceneWatch()
        {
            // Compares the active scene's handle each frame; any change counts as a new scene.
            int h = SceneManager.GetActiveScene().handle;
            if (h == _sceneHandle) return;
            bool first = _sceneHandle == int.MinValue;
            _sceneHandle = h;
            // The first call only records the handle, so state set before the first scene is kept.
            if (first) return;

            On = false; Target = null; _stiff = false;
            _swallowing = false;
            _names.Clear();
            _cdUntil = 0f; _shakeUntil = 0f; _scanAt = 0f;
            _topFor = null; _topCols = null; _topRends = null;
            RidersOnMe = 0;
            // The rigidbody's flags are restored before Local and Ctrl are dropped; otherwise the
            // saved flags would point at an object nobody restores.
            ReleaseRb();
            Local = null; Ctrl = null;
            Players.Clear();
        }
        /// <summary>
        /// Ends any ride, gives the rigidbody back, stops networking and unhooks the language
        /// handler; none of this touches config values.
        /// </summary>
        public static void Shutdown()
        {
            On = false; Target = null; _stiff = false; _swallowing = false; RidersOnMe = 0;
            ReleaseRb();
            // Removes the handler that Init added, so a later Init doesn't subscribe it twice.
            Net.Shutdown();
            if (Lang.Entry != null) Lang.Entry.SettingChanged -= OnLangChanged;
        }

        // ============== 扫描 ==============
        private static void Scan()
        {
            try
            {
                // A failing find leaves the list empty rather than stale, so stale avatars are
                // never kept.
                Players.Clear();
                PlayerAvatar[] found = UnityEngine.Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
                foreach (PlayerAvatar p in found) if (p != null) Players.Add(p);
            }
            catch { }

            Local = null;
            foreach (PlayerAvatar p in Players)
                if (p.isLocal) { Local = p; break; }
            // Fallbacks run in order: the isLocal flag, then PlayerAvatar.instance, then the
            // single-player case below.
            if (Local == null) Local = PlayerAvatar.instance;
            // 单机有时读不到 local 标记
            if (Local == null && Players.Count == 1 && !GameManager.Multiplayer())
                Local = Players[0];

            Ctrl = PlayerController.instance;
            if (Local != null)
            {
                // A controller on the local avatar itself is preferred over the global instance.
                PlayerController lc = Local.GetComponent<PlayerController>();
                if (lc != null) Ctrl = lc;
            }

            // 1.1.9：扫描日志只在数字真正变化时写一行
            int sig = Players.Count * 31 + (Local != null ? 7 : 0) + (Ctrl != null ? 101 : 0);
            // Example: 3 players, local and controller both found gives 3*31+7+101 = 201; the line
            // is logged again only when this sum changes.
            if (sig != _lastSig)
            {
                _lastSig = sig;
                Log("scan players=" + Players.Count + " local=" + (Local != null ? NameOf(Local) : "null") + " ctrl=" + (Ctrl != null ? "ok" : "null"));
            }
        }

        /// <summary>
        /// Picks the living teammate closest in angle to the camera's forward direction, within the
        /// configured range and cone, and skips anyone hidden behind other geometry.
        /// </summary>
        private static PlayerAvatar SelectAim()
        {
            Camera cam = Cam();
            if (cam == null) return null;
            Vector3 origin = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            // The raw settings are clamped here, so a distance of 500 acts as 100 and a cone of 1°
            // acts as 3°.
            float maxR = Mathf.Clamp(FTpDist.Value, 1f, 100f);
            float maxAng = Mathf.Clamp(FTpAngle.Value, 3f, 80f);
            PlayerAvatar best = null;
            float bestAng = 999f;
            foreach (PlayerAvatar p in Players)
            {
                if (p == null || IsLocal(p) || p.deadSet) continue;
                // Aims at a point 0.9 above the avatar's root instead of its feet.
                Vector3 to = (p.transform.position + Vector3.up * 0.9f) - origin;
                float dist = to.magnitude;
                if (dist > maxR || dist < 0.2f) continue;
                float ang = Vector3.Angle(fwd, to);
                // Skipping angles that aren't better before the raycast means the raycast runs
                // only for candidates that would become the new best.
                if (ang > maxAng || ang >= bestAng) continue;
                try
                {
                    RaycastHit hit;
                    // 中间被别的东西挡住就跳过
                    if (Physics.Raycast(origin, to.normalized, out hit, dist - 0.3f, -1, QueryTriggerInteraction.Ignore))
                        if (!hit.collider.transform.IsChildOf(p.transform)) continue;
                }
                catch { }
                // Example: with a 30° cone, teammates at 12° and 5° that are both visible end with
                // the 5° one chosen.
                bestAng = ang; best = p;
            }
            return best;
        }

        private static Camera Cam()
        {
            // Camera.main is tried first, and the game's own camera helper is the fallback;
            // exceptions from either are swallowed.
            try { Camera c = Camera.main; if (c != null) return c; } catch { }
            try { return SemiFunc.MainCamera(); } catch { }
            return null;
        }

        public static bool IsLocal(PlayerAvatar p)
        {
            // Compares against the Local found by the last scan, not the isLocal flag, so the
            // single-player fallback also counts.
            return p != null && p == Local;
        }

        /// <summary>
        /// Falls back to the controller's position, then to the origin, when no avatar is known.
        /// </summary>
        public static Vector3 LocalPos()
        {
            if (Local != null) return Local.transform.position;
            if (Ctrl != null) return Ctrl.transform.position;
            return Vector3.zero;
        }

        /// <summary>
        /// True only in the main game state with a living local avatar whose health is above zero;
        /// HUD and rider logic use it to stay quiet in menus and after death.
        /// </summary>
        public static bool AliveInMatch()
        {
            PlayerAvatar l = Local;
            if (l == null || GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main || l.deadSet)
                return false;
            return Hp(l) > 0;
        }

        /// <summary>
        /// Returns -1 when health can't be read, and -1 always counts as down wherever this is
        /// compared with 0.
        /// </summary>
        private static int Hp(PlayerAvatar p)
        {
            try { return p != null && p.playerHealth != null ? p.playerHealth.health : -1; }
            catch { return -1; }
        }

        public static string NameOf(PlayerAvatar p)
        {
            if (p == null) return "?";
            int id = p.GetInstanceID();
            string cached;
            // An empty cached name is treated as missing and resolved again.
            if (_names.TryGetValue(id, out cached) && !string.IsNullOrEmpty(cached)) return cached;
            string s = p.playerName;
            if (string.IsNullOrEmpty(s)) s = p.steamID;
            // The last fallback strips Unity's "(Clone)" suffix from the GameObject name, or uses
            // the localized teammate word if the name is null.
            if (string.IsNullOrEmpty(s)) s = (p.name ?? Lang.R("队友", "Teammate")).Replace("(Clone)", "").Trim();
            _names[id] = s;
            return s;
        }

        // ============== 配置绑定 ==============
        private static void BindAll()
        {
            ConfigFile c = Lang.Cfg;
            KMount = B(c, "hotkey", KeyCode.R);
            KShake = B(c, "keyshake", KeyCode.F);
            KDrop = B(c, "keydrop", KeyCode.None);
            FHeight = B(c, "height", -0.2f, new AcceptableValueRange<float>(-1f, 1f));
            FFwd = B(c, "fwd", -0.5f, new AcceptableValueRange<float>(-1f, 1f));
            FCrouchFix = B(c, "crouch", 0f, new AcceptableValueRange<float>(0f, 2f));
            FCdSelf = B(c, "cds", 3f, new AcceptableValueRange<float>(0f, 60f));
            // Without a range, these values are clamped where they are read (SelectAim and
            // DrawHud) instead of by the config system.
            FTpDist = B<float>(c, "tpd", 10f);
            FTpAngle = B<float>(c, "tpa", 30f);
            BHud = B<bool>(c, "hud", true);
            FScale = B<float>(c, "scale", 1.0f);
            FMsgSec = B<float>(c, "msgsec", 2.0f);
            BDbg = B<bool>(c, "dbg", false);
            PurgeLegacy(c);
            PurgeOther(c);
        }

        // 历史版本用过的 section + key，启动时不分语言从孤儿条目里清掉。
        private static readonly string[][] Legacy = new string[][] {
            // { 中文 section, 英文 section, 中文 key, 英文 key }
            new string[] { "1.热键", "1. Hotkeys", "灵球按键", "Spirit orb key" },
            new string[] { "1.热键", "1. Hotkeys", "三连球按键", "Mini-orbs key" },
            new string[] { "1.热键", "1. Hotkeys", "输血按键", "Transfer key" },
            new string[] { "1.热键", "1. Hotkeys", "下来按键", "Get-down key" },
            new string[] { "1.热键", "1. Hotkeys", "把别人挂我头上", "Put-on-my-head key" },
            new string[] { "1.热键", "1. Hotkeys", "取消挂", "Cancel key" },
            new string[] { "1.热键", "1. Hotkeys", "挂载", "Mount" },
            new string[] { "1.热键", "1. Hotkeys", "准星传送", "Aim teleport" },
            new string[] { "3.护盾", "3. Shield", "护盾值", "Shield points" },
            new string[] { "3.护盾", "3. Shield", "护盾扣空冷却", "Cooldown after shield breaks" },
            new string[] { "3.护盾", "3. Shield", "主动落下冷却", "Cooldown after dropping off" },
            new string[] { "7.队友护盾", "7. Team shield", "开启", "Enable" },
            new string[] { "7.增益队友", "7. Team support", "允许输血", "Enable transfer" },
            new string[] { "7.增益队友", "7. Team support", "H 键输血", "H-key transfer" },
            new string[] { "7.增益队友", "7. Team support", "触发阈值", "Trigger threshold" },
            new string[] { "7.增益队友", "7. Team support", "扣多少＝回多少", "HP moved" },
            new string[] { "7.增益队友", "7. Team support", "最多次数", "Max donations" },
            new string[] { "7.增益队友", "7. Team support", "自己最低保留", "Your HP floor" },
            new string[] { "3.传送", "3. Aim", "最大距离", "Max distance" },
            new string[] { "3.传送", "3. Aim", "准星角度", "Aim cone" },
            new string[] { "4.显示", "4. Display", "显示提示", "Show messages" },
            new string[] { "4.显示", "4. Display", "界面缩放", "HUD scale" },
            new string[] { "4.显示", "4. Display", "提示停留秒数", "Message duration" },
            new string[] { "5.显示", "5. Display", "显示护盾条", "Show shield bar" },
            new string[] { "5.调试", "5. Debug", "写日志", "Write log" },
        };

        // 旧键名候选：迁移时从这些孤儿条目里取回旧值。
        private static string[][] Aliases(string id)
        {
            switch (id)
            {
                case "tpd": return new string[][] { new string[] { "3.传送", "最大距离", "3. Aim", "Max distance" } };
                case "tpa": return new string[][] { new string[] { "3.传送", "准星角度", "3. Aim", "Aim cone" } };
                case "hud": return new string[][] { new string[] { "4.显示", "显示提示", "4. Display", "Show messages" }, new string[] { "5.显示", "显示护盾条", "5. Display", "Show shield bar" } };
                case "scale": return new string[][] { new string[] { "4.显示", "界面缩放", "4. Display", "HUD scale" } };
                case "msgsec": return new string[][] { new string[] { "4.显示", "提示停留秒数", "4. Display", "Message duration" } };
                case "dbg": return new string[][] { new string[] { "5.调试", "写日志", "5. Debug", "Write log" } };
                default: return null;
            }
        }

        // 按当前语言绑定；另一语言或旧键名下的孤儿值迁移过来。
        private static ConfigEntry<T> B<T>(ConfigFile c, string id, T def, AcceptableValueBase range = null)
        {
            ConfigDefinition cur = new ConfigDefinition(Lang.Sec(id, Lang.En), Lang.Key(id, Lang.En));
            ConfigDefinition oth = new ConfigDefinition(Lang.Sec(id, !Lang.En), Lang.Key(id, !Lang.En));
            string saved = null;
            // Orphans are entries read from the file that no Bind has claimed yet; when they can't
            // be read, no migration happens.
            System.Collections.IDictionary orphans = Orphans(c);
            if (orphans != null)
            {
                // The order is: current language, then the other language, then older alias names.
                if (orphans.Contains(cur)) saved = orphans[cur] as string;
                else if (orphans.Contains(oth)) saved = orphans[oth] as string;
                else saved = FromAlias(orphans, id);
            }
            // The range is attached to the entry's description.
            ConfigEntry<T> e = c.Bind<T>(cur, def, new ConfigDescription(Lang.Desc(id, Lang.En), range));
            if (!string.IsNullOrEmpty(saved))
            {
                // The saved text goes through the entry's own parser; a value it can't parse is
                // logged and the default is kept.
                try { e.SetSerializedValue(saved); }
                catch (Exception ex) { Log("migrate " + id + " fail: " + ex.Message); }
            }
            return e;
        }

        /// <summary>
        /// Returns the first alias value found, checking the Chinese then the English name of each
        /// row in order, or null when the id has none.
        /// </summary>
        private static string FromAlias(System.Collections.IDictionary orphans, string id)
        {
            string[][] al = Aliases(id);
            if (al == null) return null;
            foreach (string[] k in al)
            {
                ConfigDefinition cn = new ConfigDefinition(k[0], k[1]);
                ConfigDefinition en = new ConfigDefinition(k[2], k[3]);
                if (orphans.Contains(cn)) return orphans[cn] as string;
                if (orphans.Contains(en)) return orphans[en] as string;
            }
            return null;
        }

        /// <summary>
        /// Removes every section and key pairing of each legacy row, Chinese and English mixed both
        /// ways, and saves only when something was removed.
        /// </summary>
        private static void PurgeLegacy(ConfigFile c)
        {
            bool changed = false;
            foreach (string[] k in Legacy)
            {
                // The orphan dictionary is fetched again for each row, and the loop stops if it
                // can't be read.
                System.Collections.IDictionary orphans = Orphans(c);
                if (orphans == null) break;
                foreach (string s in new string[] { k[0], k[1] })
                    foreach (string n in new string[] { k[2], k[3] })
                    {
                        ConfigDefinition d = new ConfigDefinition(s, n);
                        if (orphans.Contains(d)) { orphans.Remove(d); changed = true; }
                    }
            }
            if (changed) { try { c.Save(); } catch { } }
        }

        /// <summary>
        /// Removes the other language's copy of each id; this runs after B has already copied its
        /// value, so nothing is lost.
        /// </summary>
        private static void PurgeOther(ConfigFile c)
        {
            bool changed = false;
            foreach (string id in Lang.Ids)
            {
                System.Collections.IDictionary orphans = Orphans(c);
                if (orphans == null) break;
                ConfigDefinition d = new ConfigDefinition(Lang.Sec(id, !Lang.En), Lang.Key(id, !Lang.En));
                if (orphans.Contains(d)) { orphans.Remove(d); changed = true; }
            }
            if (changed) { try { c.Save(); } catch { } }
        }

        /// <summary>ConfigFile.OrphanedEntries 不是公开属性，反射读取。</summary>
        private static System.Collections.IDictionary Orphans(ConfigFile c)
        {
            // Property lookup failures and exceptions both return null, and callers then skip
            // migration or purging.
            try
            {
                PropertyInfo pi = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                return pi?.GetValue(c, null) as System.Collections.IDictionary;
            }
            catch { return null; }
        }

        // ============== 热键 / 翻滚 ==============

        /// <summary>主动落下后的冷却是否还在。</summary>
        public static bool Cooling { get { return Time.time < _cdUntil; } }
        /// <summary>
        /// Never negative, so the HUD shows 0.0 at worst.
        /// </summary>
        public static float CdLeft { get { return Mathf.Max(0f, _cdUntil - Time.time); } }

        /// <summary>
        /// Safe to call before Init, because a missing or unreadable setting means false.
        /// </summary>
        internal static bool Dbg { get { try { return BDbg != null && BDbg.Value; } catch { return false; } } }
        internal static void Log(string m) { if (Dbg) StickHeadPlugin.LogInfo("[Stick] " + m); }

        // ============== 生命周期 ==============
        public static void Init(ConfigFile c)
        {
            // 语言项必须在最前面绑定（按语言选 section / key 的依据）。
            Lang.Cfg = c;
            // The language entry is bound under a fixed bilingual section and key, so it can be
            // found before the language is known.
            Lang.Entry = c.Bind<string>(Lang.SecLang, Lang.KeyLang, "中文",
                new ConfigDescription("界面语言 / Interface language（改完立即生效，不用重启 / applies immediately, no restart needed）",
                    new AcceptableValueList<string>("中文", "English")));
            // Every string that is not exactly "English" selects Chinese.
            Lang.En = Lang.Entry.Value == "English";
            BindAll();
            // Subscribed after BindAll, so the first binding doesn't trigger a relabel.
            Lang.Entry.SettingChanged += OnLangChanged;
        }

        // 每帧
        public static void Tick()
        {
            // The refresh runs before SceneWatch so a pending menu rebuild isn't held back by the
            // scene reset.
            MenuRefreshTick();
            SceneWatch();
            // Players, Local and Ctrl are refreshed every 0.5 s; everything after this line reads
            // them.
            if (Time.time >= _scanAt) { _scanAt = Time.time + 0.5f; Scan(); }
            Keys();
            RidersTick();
            // Checks the ride before SwallowTick, so a ride ended this frame is seen when deciding
            // whether to accept the host tumble.
            if (On) StickTick();
            SwallowTick();
        }

        // 每帧最后
        public static void LateTick()
        {
            // Runs after the game's own movement code has moved the avatar, and puts it back on
            // the target.
            if (!On || Target == null) return;
            PinPos();
            ForceGrounded();
        }

        /// <summary>
        /// Input is ignored when dead, when input is disabled, when a text field has focus, in the
        /// state treated as menu-open, or while the controller's input timer is running.
        /// </summary>
        internal static bool GameplayInputAllowed()
        {
            if (!AliveInMatch() || GameDirector.instance.DisableInput
                || !SemiFunc.NoTextInputsActive()) return false;
            // 游戏菜单打开时不处理按键
            if (MenuManager.instance != null && MenuManager.instance.currentMenuState == 0)
                return false;
            return Ctrl != null && Ctrl.InputDisableTimer <= 0f;
        }

        internal static bool Pressed(ConfigEntry<KeyCode> binding)
        {
            // Checks the cheap conditions first; an unbound key (None) never fires.
            if (binding == null || binding.Value == KeyCode.None || _inputFrame == Time.frameCount || !GameplayInputAllowed()) return false;
            if (!Input.GetKeyDown(binding.Value)) return false;
            // Marks the frame, so a second binding on the same key can't also fire in this frame.
            _inputFrame = Time.frameCount;
            return true;
        }

        private static void Keys()
        {
            try
            {
                if (!GameplayInputAllowed()) return;

                // The game's tumble input also drops the rider; marking the frame stops the shake
                // or mount keys from acting in the same frame.
                if (On && (SemiFunc.InputDown(InputKey.Tumble) || Pressed(KDrop)))
                { _inputFrame = Time.frameCount; Drop(); }
                else if (Pressed(KShake)) ShakeOff();
                else if (Pressed(KMount))
                {
                    if (On) Say(Lang.R("已经挂着了，先按翻滚键落下", "Already attached - press the tumble key to get down first"));
                    else RideAim();
                }
            }
            catch { }
        }

        // ============== 头上的人 / 甩人 ==============
        private static void RidersTick()
        {
            // Recounts every 0.2 s, and the count is forced to 0 while riding or when not alive.
            if (Time.time < _ridersAt) return;
            _ridersAt = Time.time + 0.2f;
            RidersOnMe = !On && AliveInMatch() ? Riders(_riders, 1.5f) : 0;
        }

        /// <summary>
        /// Counts living teammates whose root is 0.9 to 3 above the local position and within a
        /// horizontal radius of near. Example: an offset of (1, 2, 1) with near 1.5 gives 1+1 = 2 ≤
        /// 2.25, so that teammate counts.
        /// </summary>
        private static int Riders(List<PlayerAvatar> outList, float near)
        {
            outList.Clear();
            Vector3 me = LocalPos();
            foreach (PlayerAvatar p in Players)
            {
                if (p == null || IsLocal(p) || p.deadSet) continue;
                Vector3 d = p.transform.position - me;
                if (d.y >= 0.9f && d.y <= 3f && d.x * d.x + d.z * d.z <= near * near)
                    outList.Add(p);
            }
            return outList.Count;
        }

        private static void ShakeOff()
        {
            if (Local == null) { Say(Lang.R("甩人：还没认到自己的角色", "Shake-off: your avatar is not recognized yet")); return; }
            if (On) { Say(Lang.R("甩人：先按翻滚键从别人头上下来", "Shake-off: get off their head first (tumble key)")); return; }
            // Cooldown and being down return silently, without a message.
            if (Time.time < _shakeUntil || Hp(Local) <= 0) return;
            if (Riders(_riders, 1.5f) <= 0) { Say(Lang.R("头上没人", "Nobody on your head")); return; }

            // The host applies the tumble to each rider directly as well; other clients can only
            // send the shake message, which a rider without this mod won't act on.
            bool host = SemiFunc.IsMasterClientOrSingleplayer();
            foreach (PlayerAvatar p in _riders)
            {
                Net.SendShake(p);
                if (host)
                {
                    try { p.tumble?.TumbleRequest(true, false); } catch { }
                }
            }
            _shakeUntil = Time.time + 1f;
            Say(host ? Lang.R("已甩人", "Shaken off")
                     : Lang.R("已通知头上的人落下（对方需装本模组）", "Asked the rider to get down (they need this mod)"));
        }

        /// <summary>
        /// Only the owner of the avatar being ridden can shake this player off; shakes from anyone
        /// else are ignored.
        /// </summary>
        public static void OnShakeReceived(int senderActor)
        {
            if (!On || Target == null || Target.photonView == null || Target.photonView.OwnerActorNr != senderActor) return;
            string who = NameOf(Target);
            EndRide();
            // Ends the ride before starting a self-tumble, so Release isn't triggered a second
            // time by StickTick seeing the tumble.
            SelfTumble(true);
            _cdUntil = Time.time + Mathf.Max(0f, FCdSelf.Value);
            Say(who + Lang.R(" 把你甩下来了", " shook you off"));
            Log("shaken off by " + who);
        }

        // ============== 挂载 / 落下 ==============
        private static void RideAim()
        {
            if (Local == null) { Say(Lang.R("挂载：还没认到自己的角色", "Attach: your avatar is not recognized yet")); return; }
            PlayerAvatar tg = SelectAim();
            if (tg == null) { Say(Lang.R("挂载：准星上没瞄到队友", "Attach: no teammate under the crosshair")); return; }
            Mount(tg);
        }

        private static void Mount(PlayerAvatar tg)
        {
            // Mounting is refused while tumbling; otherwise StickTick would release on the next
            // frame.
            if (Local.tumble != null && Local.tumble.isTumbling)
            {
                Say(Lang.R("先从翻滚状态起身，再挂载队友", "Stand up from tumble before attaching"));
                return;
            }
            if (Time.time < _cdUntil)
            {
                Say(Lang.R("黏人：冷却中 ", "Stick: cooling down ") + CdLeft.ToString("0.0") + Lang.R(" 秒", "s"));
                return;
            }
            // Pins and marks grounded at once, so the first frame of the ride is already on the
            // target.
            On = true; Target = tg; _stiff = true;
            PinPos();
            ForceGrounded();
            Say(Lang.R("黏人：", "Stick: ") + NameOf(tg) + Lang.R("（翻滚键落下）", " (tumble key to get down)"));
            Log("ON target=" + NameOf(tg));
        }

        /// <summary>
        /// Common exit for all endings. A pending absorbed tumble is accepted before the rigidbody
        /// is released, so the local tumble state catches up with the host.
        /// </summary>
        private static void EndRide()
        {
            On = false; Target = null; _stiff = false;
            if (_swallowing) AcceptHostTumble();
            ReleaseRb();
        }

        /// <summary>
        /// A voluntary drop tumbles the player off and starts the cooldown; Release only ends the
        /// ride, with no tumble and no cooldown.
        /// </summary>
        private static void Drop()
        {
            if (!On) return;
            EndRide();
            SelfTumble(true);
            _cdUntil = Time.time + Mathf.Max(0f, FCdSelf.Value);
            Say(Lang.R("黏人：落下（冷却 ", "Stick: dropped (cooldown ") + FCdSelf.Value.ToString("0.#") + Lang.R(" 秒）", "s)"));
            Log("OFF dropped");
        }

        /// <summary>
        /// A null zh ends the ride without a message, and en is still logged.
        /// </summary>
        private static void Release(string zh, string en)
        {
            if (!On) return;
            EndRide();
            if (zh != null) Say(Lang.R(zh, en));
            Log("OFF " + en);
        }

        /// <summary>
        /// Checks the ride each frame in this order: target lost, target down, self down or
        /// disabled, self tumbling. The first failure ends the ride; otherwise the position is
        /// pinned again.
        /// </summary>
        private static void StickTick()
        {
            PlayerAvatar t = Target;
            if (t == null || Local == null) { Release(null, "no target"); return; }
            if (t.deadSet || Hp(t) <= 0) { Release("黏人：队友倒了，自动落下", "Stick: teammate died - released"); return; }
            if (Local.deadSet || Hp(Local) <= 0 || Local.isDisabled) { Release(null, "self down"); return; }
            if (Local.tumble != null && Local.tumble.isTumbling) { Release("黏人：被强制翻滚，已落下", "Stick: forced tumble - released"); return; }
            PinPos();
        }

        private static void ForceGrounded()
        {
            // Tells the grounded checker that the player is on the ground, with a 0.2 s timer, so
            // standing on a head isn't treated as falling.
            PlayerCollisionGrounded g = PlayerCollisionGrounded.instance;
            if (g == null) return;
            g.Grounded = true;
            g.GroundedTimer = 0.2f;
            if (g.CollisionController != null) g.CollisionController.Grounded = true;
        }

        /// <summary>
        /// Moves the rigidbody, avatar and player transform all to the stand point, and sets the
        /// controller's previous position to it as well.
        /// </summary>
        private static void PinPos()
        {
            PlayerAvatar t = Target;
            PlayerController pc = Ctrl != null ? Ctrl : PlayerController.instance;
            if (t == null || pc == null) return;
            Vector3 pos = StandPos(t);
            Rigidbody rb = pc.rb != null ? pc.rb : pc.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Original flags are saved only the first time a rigidbody is pinned; a new
                // rigidbody restores the old one first.
                if (_pinnedRb != rb)
                {
                    ReleaseRb();
                    _pinnedRb = rb;
                    _savedKinematic = rb.isKinematic;
                    _savedGravity = rb.useGravity;
                }
                // Velocities are zeroed while the body is still non-kinematic, because Unity
                // doesn't support setting velocity on a kinematic body.
                if (!rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.position = pos;
            }
            if (Local != null)
            {
                Local.transform.position = pos;
                if (Local.playerTransform != null) Local.playerTransform.position = pos;
            }
            pc.positionPrevious = pos;
        }

        /// <summary>
        /// Clears _pinnedRb before restoring, so a second call does nothing. The restored body
        /// starts with no velocity, so it doesn't fly off with leftover motion.
        /// </summary>
        private static void ReleaseRb()
        {
            Rigidbody rb = _pinnedRb;
            _pinnedRb = null;
            if (rb == null) return;
            rb.isKinematic = _savedKinematic;
            rb.useGravity = _savedGravity;
            if (!rb.isKinematic)
            {
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        // ============== 挂载期间挡住外来翻滚 ==============
        internal static bool BlockExternalTumble(PlayerTumble t)
        {
            // True only while riding stiffly and only for the local avatar's own tumble component.
            if (!On || !_stiff || t == null || Local == null || Local.tumble != t) return false;
            Log("BLOCK tumble");
            return true;
        }

        internal static bool BlockTumbleSet(PlayerTumble t, bool isTumbling, bool playerInput)
        {
            // Lets player-requested tumbles and tumble-off changes through, and blocks only
            // passive tumble-on.
            if (!isTumbling || playerInput) return false;
            return BlockExternalTumble(t);
        }

        /// <summary>
        /// Applies only to the local avatar's tumble on a non-host client, and in multiplayer only
        /// to messages from the master client. It returns true when it takes a passive tumble-on or
        /// the host's undo.
        /// </summary>
        internal static bool AbsorbTumbleRpc(PlayerTumble t, bool isTumbling, bool playerInput, int revision, PhotonMessageInfo info)
        {
            if (_bypass || Local == null || t != Local.tumble || SemiFunc.IsMasterClientOrSingleplayer()) return false;
            if (GameManager.Multiplayer() && info.Sender != PhotonNetwork.MasterClient) return false;

            if (On && _stiff && isTumbling && !playerInput)
            {
                if (Time.time - _absorbWindow > AbsorbWindowSec)
                {
                    _absorbWindow = Time.time;
                    _absorbCount = 0;
                }
                if (++_absorbCount > MaxAbsorbs)
                {
                    _swallowing = false;
                    Log("too many tumbles, letting it through");
                    return false;
                }
                // Records the host's revision and resets the request timer without starting the
                // tumble; SwallowTick then asks for it to be undone.
                t.tumbleStateRevision = revision;
                t.tumbleRequestTimer = 0f;
                _swallowing = true;
                _swallowTries = 0;
                _swallowNext = 0f;
                Log("absorb passive tumble rev=" + revision);
                return true;
            }
            // The host's tumble-off after a swallow is also recorded here, which ends the swallow.
            if (_swallowing && !isTumbling)
            {
                t.tumbleStateRevision = revision;
                t.tumbleRequestTimer = 0f;
                _swallowing = false;
                Log("host undid tumble rev=" + revision);
                return true;
            }
            return false;
        }

        // 吞下翻滚后反复请求房主撤销；次数用完就认了。
        private static void SwallowTick()
        {
            if (!_swallowing) return;
            PlayerTumble t = Local != null ? Local.tumble : null;
            // If the avatar is tumbling anyway, the swallow has failed and retrying stops.
            if (t == null || t.isTumbling) { _swallowing = false; return; }
            if (Time.time < _swallowNext) return;
            // After 8 requests with no undo, the ride ends. The second check covers the case where
            // no ride was active, since then Release doesn't reach EndRide.
            if (_swallowTries >= ResetTries)
            {
                Release("黏人：被强制翻滚，已落下", "Stick: forced tumble - released");
                if (_swallowing) AcceptHostTumble();
                return;
            }
            _swallowTries++;
            _swallowNext = Time.time + ResetGap;
            // Sends a tumble-off request to the master client using the revision stored when the
            // tumble was absorbed.
            try { t.photonView.RPC("TumbleRequestRPC", RpcTarget.MasterClient, false, false, t.tumbleStateRevision); }
            catch { }
        }

        /// <summary>
        /// Applies the host's tumble locally by calling the RPC handler directly with a message
        /// marked as coming from the master client.
        /// </summary>
        private static void AcceptHostTumble()
        {
            _swallowing = false;
            PlayerTumble t = Local != null ? Local.tumble : null;
            if (t == null) return;
            try
            {
                // The flag stays set only for this call, and finally clears it even if the handler
                // throws.
                _bypass = true;
                PhotonMessageInfo info = new PhotonMessageInfo(PhotonNetwork.MasterClient, PhotonNetwork.ServerTimestamp, t.photonView);
                t.TumbleSetRPC(true, false, t.tumbleStateRevision, info);
            }
            catch { }
            finally { _bypass = false; }
        }

        /// <summary>
        /// Requests a tumble change as player input, so BlockTumbleSet lets it through; it falls
        /// back to the controller's avatar if Local is unknown.
        /// </summary>
        public static void SelfTumble(bool on)
        {
            try
            {
                PlayerAvatar p = Local;
                if (p == null && Ctrl != null) p = Ctrl.playerAvatarScript;
                if (p != null && p.tumble != null) p.tumble.TumbleRequest(on, true);
            }
            catch { }
        }

        // 1.2.8：理想站位。横向偏移沿队友自己的水平朝向；0 时站位不变。
        private static Vector3 StandPos(PlayerAvatar target)
        {
            float top = TopY(target);
            float h = Mathf.Clamp(FHeight.Value, -1f, 1f);
            Vector3 off = Vector3.zero;
            // The forward direction is flattened to horizontal, so a target looking up or down
            // doesn't change the offset height; a vertical forward gives no offset.
            float f = FFwd != null ? Mathf.Clamp(FFwd.Value, -1f, 1f) : 0f;
            if (Mathf.Abs(f) > 0.001f)
            {
                Vector3 fwd = target.transform.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude > 0.0001f) off = fwd.normalized * f;
            }
            Vector3 t = target.transform.position;
            return new Vector3(t.x + off.x, top + h, t.z + off.z);
        }

        /// <summary>
        /// 队友最高碰撞体顶部 y（世界坐标），用可见渲染器修正；没算出来退回 +2。
        /// 碰撞体与渲染器列表缓存 1.5 秒。
        /// </summary>
        private static float TopY(PlayerAvatar p)
        {
            if (p == null) return 0f;
            // The component lists are rebuilt when the target changes or 1.5 s have passed; the
            // bounds are measured again on every call.
            if (_topFor != p || Time.time >= _topAt)
            {
                _topFor = p; _topAt = Time.time + 1.5f;
                try { _topCols = p.GetComponentsInChildren<Collider>(true); } catch { _topCols = null; }
                try { _topRends = p.GetComponentsInChildren<Renderer>(true); } catch { _topRends = null; }
            }

            float above = 0f; // 碰撞体最高点
            if (_topCols != null)
                foreach (Collider c in _topCols)
                {
                    // Trigger, disabled and inactive colliders are ignored, so only solid parts
                    // set the height.
                    if (c == null || c.isTrigger || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                    above = Mathf.Max(above, c.bounds.max.y);
                }

            float vis = 0f;
            if (_topRends != null)
                foreach (Renderer r in _topRends)
                {
                    if (r == null || !r.enabled) continue;
                    // Inactive mesh renderers are skipped, while other renderer types such as
                    // skinned meshes count whenever they are enabled.
                    if (r is MeshRenderer && !r.gameObject.activeInHierarchy) continue;
                    vis = Mathf.Max(vis, r.bounds.max.y);
                }

            float top = above;
            // A visible top above 0.5 caps the collider top at that value plus 0.12. Example:
            // collider 1.8 and renderer 1.6 give min(1.8, 1.72) = 1.72; with no collider top, 1.72
            // is used directly.
            if (vis > 0.5f)
                top = top > 0.01f ? Mathf.Min(top, vis + 0.12f) : vis + 0.12f;
            // When nothing measured, the avatar's root plus 2 is used.
            if (top <= 0.01f) top = p.transform.position.y + 2f;
            if (p.isCrouching || p.isCrawling) top -= Mathf.Max(0f, FCrouchFix.Value);
            return top;
        }

        /// <summary>
        /// Replaces any current message, and a message stays up for at least 0.5 s.
        /// </summary>
        internal static void Say(string t) { _msg = t; _msgUntil = Time.time + Mathf.Max(0.5f, FMsgSec != null ? FMsgSec.Value : 2f); }

        // 按键显示名；未绑定返回 null，数字键去掉 "Alpha" 前缀。
        private static string KeyLabel(ConfigEntry<KeyCode> binding)
        {
            if (binding == null || binding.Value == KeyCode.None) return null;
            string k = binding.Value.ToString();
            // Example: KeyCode.Alpha3 shows as "3"; other keys keep their enum name.
            if (!k.StartsWith("Alpha", StringComparison.Ordinal)) return k;
            return k.Substring(5);
        }

        // 屏幕提示：头上有人、挂载状态 / 落下冷却、最近一条消息
        public static void DrawHud()
        {
            if (BHud == null || !BHud.Value) return;
            // Example: at scale 1 on a 1920x1080 screen, lines are right-aligned at x 1896, with
            // the state at y 1012, the message at 984 and the rider warning at 956.
            float sc = Mathf.Clamp(FScale.Value, 0.6f, 2.0f);
            float sw = Screen.width - 24f * sc;
            float h = Screen.height - 68f * sc;

            if (RidersOnMe > 0)
            {
                string k = KeyLabel(KShake);
                string s = k != null ? Lang.R("有人踩在你头上：按 " + k + " 让他落下", "Someone is on your head: press " + k + " to shake them off")
                                     : Lang.R("有人踩在你头上（甩人键未绑定）", "Someone is on your head (shake-off key not bound)");
                Line(sw, h - 56f * sc, s, Mathf.RoundToInt(14f * sc), new Color(1f, 0.62f, 0.38f));
            }

            string state = null;
            if (On && Target != null)
                state = Lang.R("骑在 ", "Riding ") + NameOf(Target) + Lang.R("（翻滚键落下）", " (tumble key to get down)");
            else if (Cooling && AliveInMatch())
                state = Lang.R("落下冷却 ", "Drop cooldown ") + CdLeft.ToString("0.0") + "s";
            // The state line shows either the ride or the cooldown, never both; the cooldown shows
            // only when alive in a match.
            if (state != null) Line(sw, h, state, Mathf.RoundToInt(13f * sc), new Color(0.72f, 0.9f, 1f, 0.95f));

            if (Time.time < _msgUntil && !string.IsNullOrEmpty(_msg))
                Line(sw, h - 28f * sc, _msg, Mathf.RoundToInt(14f * sc), new Color(1f, 0.88f, 0.55f));
        }

        /// <summary>
        /// Draws text right-aligned at x and vertically centred on y, first in black at the eight
        /// outline offsets, then in col on top.
        /// </summary>
        private static void Line(float x, float y, string text, int fs, Color col)
        {
            if (_st == null)
            {
                _st = new GUIStyle(GUI.skin.label);
                _st.fontStyle = FontStyle.Bold;
                _st.alignment = TextAnchor.MiddleLeft;
                _st.richText = false;
            }
            // The font size is clamped to 10–32 so extreme scale values stay readable.
            _st.fontSize = Mathf.Clamp(fs, 10, 32);
            Vector2 sz = _st.CalcSize(new GUIContent(text));
            Rect r = new Rect(x - sz.x - 6f, y - 3f, sz.x + 12f, sz.y + 6f);
            // The style is shared, so its colour is put back after drawing.
            Color orig = _st.normal.textColor;
            // 黑色描边 8 方向
            _st.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
            foreach (Vector2 off in _outline)
                GUI.Label(new Rect(r.x + off.x, r.y + off.y, r.width, r.height), text, _st);
            _st.normal.textColor = col;
            GUI.Label(r, text, _st);
            _st.normal.textColor = orig;
        }

        // ============== 1.2.9：界面语言切换 ==============

        // 语言项改动后，把本模块所有条目的 section / key / 说明换成新语言，条目值不变。
        private static void OnLangChanged(object sender, EventArgs e)
        {
            try
            {
                // Returns early when the language hasn't really changed, so this handler doesn't
                // relabel twice.
                bool en = Lang.Entry != null && Lang.Entry.Value == "English";
                if (en == Lang.En) return;
                Lang.En = en;

                ConfigFile c = Lang.Cfg;

                // 1) 换条目的 Definition 与说明文字
                int done = 0;
                foreach (System.Collections.DictionaryEntry kv in EntriesDict(c))
                {
                    ConfigEntryBase be = kv.Value as ConfigEntryBase;
                    // The language entry itself keeps its fixed bilingual name.
                    if (be == null || be == Lang.Entry) continue;
                    // Entries that belong to other mods don't match any id and are left alone.
                    string id = IdOf(be.Definition);
                    if (id == null) continue;
                    try
                    {
                        // Definition and Description have no public setters, so the backing fields
                        // are overwritten; the value stays untouched.
                        SetBacking(be, "Definition", typeof(ConfigDefinition),
                            new ConfigDefinition(Lang.Sec(id, en), Lang.Key(id, en)));
                        SetBacking(be, "Description", typeof(ConfigDescription), BuildDesc(id, en, be.Description));
                        done++;
                    }
                    catch (Exception ex) { Log("lang relabel " + id + " fail: " + ex.Message); }
                }

                // 2) 重建 _entries 字典，让换了身份的条目生效。
                RebuildEntries(c);

                // 3) 保存文件。
                try { c.Save(); } catch { }

                // 3.5) 清掉另一语言留下的孤儿条目。
                PurgeOther(c);

                // 4) 游戏内菜单 0.15 秒后刷新。
                _uiRefreshAt = Time.time + 0.15f;
                Say(Lang.R("已切换为中文", "Switched to English"));
                Log("lang relabeled=" + done);
            }
            catch (Exception ex)
            {
                Log("lang switch fail: " + ex);
                Say("语言切换失败，重启游戏后生效 / restart to apply");
            }
        }

        /// <summary>定义 → 本模块条目 id（中英任一种 section+key 都算）。</summary>
        private static string IdOf(ConfigDefinition d)
        {
            if (d == null) return null;
            foreach (string id in Lang.Ids)
            {
                bool k = d.Key == Lang.Key(id, true) || d.Key == Lang.Key(id, false);
                bool s = d.Section == Lang.Sec(id, true) || d.Section == Lang.Sec(id, false);
                if (k && s) return id;
            }
            return null;
        }

        /// <summary>新语言的说明文字，保留原值域与 tags。</summary>
        private static ConfigDescription BuildDesc(string id, bool en, ConfigDescription old)
        {
            string s = Lang.Desc(id, en);
            AcceptableValueBase rng = old == null ? null : old.AcceptableValues;
            object[] tags = old == null ? null : old.Tags;
            if (rng == null && (tags == null || tags.Length == 0))
                return new ConfigDescription(s);
            return new ConfigDescription(s, rng, tags ?? new object[0]);
        }

        /// <summary>ConfigEntryBase 的自动属性 backing 字段按类型与名字片段定位。</summary>
        private static void SetBacking(object entry, string hint, Type fieldType, object value)
        {
            for (Type t = entry.GetType(); t != null; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Public))
                    if (f.FieldType == fieldType && f.Name.IndexOf(hint, StringComparison.Ordinal) >= 0)
                    { f.SetValue(entry, value); return; }
            throw new Exception(hint + " backing field not found");
        }

        /// <summary>先找 &lt;Entries&gt;k__BackingField，找不到退到第一个 IDictionary 类型字段。</summary>
        private static FieldInfo EntriesField()
        {
            if (_fEntries != null) return _fEntries;
            Type t = typeof(ConfigFile);
            FieldInfo f = t.GetField("<Entries>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (f == null)
            {
                foreach (FieldInfo x in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                    if (typeof(System.Collections.IDictionary).IsAssignableFrom(x.FieldType)) { f = x; break; }
            }
            _fEntries = f;
            return f;
        }

        /// <summary>条目字典；取不到时返回空字典。</summary>
        private static System.Collections.IDictionary EntriesDict(ConfigFile c)
        {
            // A fresh empty Hashtable stands in when the field can't be read, so callers can loop
            // without a null check.
            return EntriesField()?.GetValue(c) as System.Collections.IDictionary ?? new System.Collections.Hashtable();
        }

        /// <summary>按各条目当前的 Definition 重建 _entries 字典。</summary>
        private static void RebuildEntries(ConfigFile c)
        {
            FieldInfo f = EntriesField();
            if (f == null) return;
            if (!(f.GetValue(c) is System.Collections.IDictionary dict)) return;
            try
            {
                // The new dictionary has the same runtime type as the old one, so the field can
                // hold it.
                System.Collections.IDictionary ndict = (System.Collections.IDictionary)Activator.CreateInstance(dict.GetType());
                foreach (System.Collections.DictionaryEntry e in dict)
                {
                    ConfigEntryBase be = e.Value as ConfigEntryBase;
                    // Each entry is stored under its current Definition; if two entries now share
                    // a definition, the later one replaces the earlier.
                    if (be != null) ndict[be.Definition] = be;
                }
                f.SetValue(c, ndict);
            }
            catch (Exception ex) { Log("lang: rebuild fail " + ex.Message); }
        }

        /// <summary>
        /// Runs the refresh once when its time comes, then clears the deadline.
        /// </summary>
        private static void MenuRefreshTick()
        {
            if (_uiRefreshAt > 0f && Time.time >= _uiRefreshAt)
            {
                _uiRefreshAt = 0f;
                RefreshMenu();
            }
        }

        /// <summary>
        /// 配置菜单开着时关掉叠加页并重建模组菜单，让新语言立刻显示。
        /// </summary>
        private static void RefreshMenu()
        {
            // Everything is found by name through reflection, so it does nothing when those types
            // aren't loaded.
            try
            {
                Type api = FindType("MenuLib.MenuAPI");
                Type cm = FindType("REPOConfig.ConfigMenu");
                if (cm == null) return;

                FieldInfo openField = cm.GetField("hasPopupMenuOpened", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                // Rebuilds only when that static flag says a popup menu is open.
                bool open = openField != null && openField.GetValue(null) is bool b && b;
                if (!open) return;

                if (api != null)
                {
                    MethodInfo close = api.GetMethod("CloseAllPagesAddedOnTop", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                    close?.Invoke(null, DefArgs(close));
                }

                MethodInfo build = cm.GetMethod("CreateModMenu", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                // Only a parameterless CreateModMenu is called.
                if (build != null && build.GetParameters().Length == 0)
                    build.Invoke(null, null);
            }
            catch (Exception ex)
            {
                Log("lang: menu refresh fail " + ex.Message);
            }
        }

        /// <summary>bool 参数填 true，其他值类型填默认值，引用类型填 null。</summary>
        private static object[] DefArgs(MethodInfo m)
        {
            ParameterInfo[] ps = m.GetParameters();
            object[] a = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                // Example: parameters (bool, int, string) become { true, 0, null }.
                a[i] = t == typeof(bool) ? true : (t.IsValueType ? Activator.CreateInstance(t) : null);
            }
            return a;
        }

        private static Type FindType(string fullName)
        {
            try
            {
                // Returns the first loaded assembly that defines the type; a failing assembly scan
                // gives null.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type t = asm?.GetType(fullName, false);
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }
    }
}
