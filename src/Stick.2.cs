/*
 * Pins the local player above a teammate's head while they are "stuck" on them, and pays back
 * health the player loses during that time from a shield pool; when the shield runs out the player
 * is forced off. Tick drives the feature each frame, in this order: scene-change reset, a player
 * scan every half second, hotkey handling, the checks that run while attached, and the health
 * watch. LateTick re-pins the player after other updates have run, and DrawHud draws ability
 * pills, the shield bar and one timed message. Init binds every config entry under section and key
 * names for the current language. A language switch renames those same entries through reflection,
 * rebuilds BepInEx's internal entry dictionary, purges orphans stored under the other language's
 * names and, if a config menu is open, asks it to rebuild. Static fields such as On, Target,
 * _shield, _cdUntil and _pinnedRb carry state between mounting, dropping and the HUD.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StickHead
{
    /// <summary>
    /// Every member is static, so there is one stick session per process. Init must run before Tick
    /// or DrawHud, because several paths read config entries like FMsgSec and FScale without a null
    /// check.
    /// </summary>
    internal static class Stick
    {
        /// <summary>
        /// A binding set to KeyCode.None never fires, because Pressed rejects None before it reads
        /// input.
        /// </summary>
        static ConfigEntry<KeyCode> KMount, KShake;
        /// <summary>
        /// These two are visible outside this class; here they supply the key labels shown on the
        /// HUD pills.
        /// </summary>
        internal static ConfigEntry<KeyCode> KOrb, KMini;
        static ConfigEntry<KeyCode> KDonate, KDrop;
        /// <summary>
        /// FHeight and FFwd are clamped again to [-1, 1] in PinPos, FScale to [0.6, 2] in DrawHud,
        /// and FMsgSec to at least 0.5 s in Say.
        /// </summary>
        static ConfigEntry<float> FHeight, FCrouchFix, FMsgSec, FScale;
        static ConfigEntry<float> FFwd;
        /// <summary>
        /// The shield size is read through ShieldCfgMax, which clamps it to 50..200.
        /// </summary>
        static ConfigEntry<int> NShield;
        /// <summary>
        /// Cooldowns are in seconds, and a negative cooldown counts as 0. TpToAim clamps FTpDist to
        /// 1..100 metres and FTpAngle to 3..80 degrees.
        /// </summary>
        static ConfigEntry<float> FCdSelf, FCdEnergy, FTpDist, FTpAngle;
        static ConfigEntry<bool> BHud, BDbg, BHeal, BDonate;

        /// <summary>
        /// Scan rebuilds Local every 0.5 s. Target is non-null only while On is true, because every
        /// path that clears On also clears Target.
        /// </summary>
        public static PlayerAvatar Local, Target;
        public static PlayerController Ctrl;
        public static bool On;
        /// <summary>
        /// Remaining shield points. Mount, a normal Drop and a scene change refill it to
        /// _shieldMax, and it is left at 0 after a shield break until the next Mount.
        /// </summary>
        static int _shield;
        /// <summary>
        /// Time until which DrawShield draws the white hit flash; ShieldAbsorb sets it to 0.28 s
        /// ahead.
        /// </summary>
        static float _shieldFlashAt;
        public static readonly List<PlayerAvatar> Players = new List<PlayerAvatar>();
        /// <summary>
        /// Display names keyed by Unity instance ID. The cache is cleared on scene change because
        /// IDs are not kept across scenes.
        /// </summary>
        static readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        /// <summary>
        /// _uiRefreshAt equal to 0 means no menu refresh is pending; a positive value is the time
        /// at which MenuRefreshTick should run it.
        /// </summary>
        static float _scanAt, _cdUntil, _uiRefreshAt;
        static string _msg = "";
        static float _msgUntil;
        /// <summary>
        /// A value of -1 means the last health is unknown, so HealthWatch skips the comparison for
        /// that frame.
        /// </summary>
        static int _lastHp = -1, _shieldMax = 100;
        /// <summary>
        /// int.MinValue marks that no scene has been seen yet, which lets SceneWatch skip the reset
        /// for the first scene.
        /// </summary>
        static int _sceneHandle = int.MinValue;
        /// <summary>
        /// While this flag is set, BlockExternalTumble may cancel tumbles that the player did not
        /// start.
        /// </summary>
        static bool _stiff;
        static float _logCd;
        static readonly List<PlayerAvatar> _riders = new List<PlayerAvatar>();
        static int _lastTgHp = -1;
        static float _shakeUntil;
        /// <summary>
        /// Frame number of the last consumed hotkey press. Pressed refuses a second key in the same
        /// frame, so one frame triggers at most one action.
        /// </summary>
        static int _inputFrame = -1;
        static float _cancelAt;
        /// <summary>
        /// Signature of the last logged scan result, so the scan log is written only when the
        /// result changes.
        /// </summary>
        static int _lastSig = -1;
        /// <summary>
        /// Soft circle texture that Capsule creates on first use and Shutdown destroys.
        /// </summary>
        static Texture2D _dot;
        /// <summary>
        /// Created lazily on first use, because GUI.skin can only be read during OnGUI.
        /// </summary>
        static GUIStyle _stc, _st;
        internal static bool Dbg
        {
            // Returns false both before the entry is bound and if reading it throws.
            get { try { return BDbg != null && BDbg.Value; } catch { return false; } }
        }

        public static int Shield { get { return _shield; } }
        /// <summary>
        /// Kept at 1 or more so HUD fractions never divide by zero.
        /// </summary>
        public static int ShieldMax { get { return Mathf.Max(1, _shieldMax); } }
        public static bool Cooling { get { return Time.time < _cdUntil; } }
        public static float CdLeft { get { return Mathf.Max(0f, _cdUntil - Time.time); } }

        /// <summary>
        /// Logs only when the debug entry is on.
        /// </summary>
        internal static void Log(string m) { if (Dbg) StickHeadPlugin.LogInfo("[Stick] " + m); }

        /// <summary>
        /// The language entry is bound first, so Lang.En is known before BindAll picks the section
        /// and key names for every other entry. The change handler is hooked only after BindAll, so
        /// binding cannot trigger a relabel.
        /// </summary>
        public static void Init(ConfigFile c)
        {
            Lang.Cfg = c;
            // The entry is limited to these two exact strings; anything other than "English" is
            // treated as Chinese.
            Lang.Entry = c.Bind(Lang.SecLang, Lang.KeyLang, "中文",
                new ConfigDescription(
                    "界面语言 / Interface language（改完立即生效，不用重启 / applies immediately, no restart needed）",
                    new AcceptableValueList<string>("中文", "English")));
            Lang.En = Lang.Entry.Value == "English";

            BindAll();
            Lang.Entry.SettingChanged += OnLangChanged;
            _shieldMax = ShieldCfgMax();
            _shield = _shieldMax;
        }

        /// <summary>
        /// Returns 100 if the entry is not bound yet or throws. Otherwise the value is clamped, so
        /// 300 becomes 200 and 20 becomes 50.
        /// </summary>
        static int ShieldCfgMax()
        {
            try { return NShield == null ? 100 : Mathf.Clamp(NShield.Value, 50, 200); }
            catch { return 100; }
        }

        // ---------------------------------------------------------------- language switch
        static void OnLangChanged(object sender, System.EventArgs e)
        {
            // Renames every entry that belongs to this mod to the new language's section, key and
            // description, then re-keys the internal dictionary, saves, drops the other language's
            // orphans, and schedules a menu refresh. Each entry is relabeled in its own try block,
            // so one failure only skips that entry.
            try
            {
                bool en = Lang.Entry != null && Lang.Entry.Value == "English";
                // This also filters out SettingChanged events that fire without the language
                // actually changing.
                if (en == Lang.En) return;          // 没真变
                Lang.En = en;

                ConfigFile c = Lang.Cfg;
                int done = 0, skipped = 0;
                // This walks the ConfigFile's private entry dictionary, which EntriesDict reaches
                // through reflection.
                foreach (System.Collections.DictionaryEntry de in EntriesDict(c))
                {
                    ConfigEntryBase entry = de.Value as ConfigEntryBase;
                    if (entry == null || entry == Lang.Entry) continue;   // 切换开关自己不动
                    // IdOf matches against both languages, because Lang.En has already been
                    // flipped by the time this runs.
                    string id = IdOf(entry.Definition);
                    if (id == null) { skipped++; continue; }          // 不是本模组的条目，绝不碰
                    try
                    {
                        // Definition and Description are written directly into the entry's backing
                        // fields, so the entry object stays the same and every ConfigEntry
                        // reference held in this class keeps working.
                        SetBacking(entry, "Definition", typeof(ConfigDefinition),
                            new ConfigDefinition(Lang.Sec(id, en), Lang.Key(id, en)));
                        SetBacking(entry, "Description", typeof(ConfigDescription),
                            BuildDesc(id, en, entry.Description));
                        done++;
                    }
                    catch (System.Exception ex) { Log("lang relabel " + id + " fail: " + ex.Message); }
                }

                // 字典只按定义分桶，改 Definition 后桶错位，需要重建。
                bool rebuilt = RebuildEntries(c);
                // Saving writes the values under the new section and key names.
                try { c.Save(); } catch (System.Exception er) { Log("lang save fail: " + er.Message); }
                // Purging after the save removes orphan slots under the names that now belong to
                // the other language.
                PurgeOther(c);

                Log("lang switch -> " + (en ? "English" : "Chinese") + " relabeled=" + done + " skipped=" + skipped
                    + " dict=" + (rebuilt ? "ok" : "FAIL"));

                // The 0.15 s delay hands the menu rebuild to MenuRefreshTick on a later Tick,
                // outside this event callback.
                _uiRefreshAt = Time.time + 0.15f;
                Say(Lang.R("已切换为中文", "Switched to English"));
            }
            catch (System.Exception ex)
            {
                // If anything above throws, the player is told to restart instead.
                Log("lang switch fail: " + ex);
                Say("语言切换失败，重启游戏后生效 / restart the game to apply");
            }
        }

        // 关菜单页 → 重建菜单；菜单未开则跳过
        static void MenuRefreshTick()
        {
            // The timer is reset to 0 before refreshing, so each request triggers exactly one
            // refresh attempt.
            if (_uiRefreshAt <= 0f || Time.time < _uiRefreshAt) return;
            _uiRefreshAt = 0;
            RefreshMenu();
        }

        static void RefreshMenu()
        {
            try
            {
                // Both menu types are looked up by name at runtime, so the mod needs neither
                // assembly to load.
                System.Type mapi = FindType("MenuLib.MenuAPI");
                System.Type cm = FindType("REPOConfig.ConfigMenu");
                if (cm == null) return;                 // 没装配置菜单模组，不用刷
                // The popup flag is a static field on the menu type; when it is missing or not a
                // bool, the menu counts as closed and nothing is rebuilt.
                System.Reflection.FieldInfo fPop = cm.GetField("hasPopupMenuOpened",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                bool open = false;
                try { open = fPop != null && fPop.GetValue(null) is bool && (bool)fPop.GetValue(null); }
                catch { }
                if (!open) { Log("lang: menu closed, skip refresh"); return; }
                if (mapi != null)
                {
                    System.Reflection.MethodInfo closeTop = mapi.GetMethod("CloseAllPagesAddedOnTop",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    // Whatever the method's parameters are, DefArgs supplies values for them.
                    if (closeTop != null) closeTop.Invoke(null, DefArgs(closeTop));
                }
                System.Reflection.MethodInfo create = cm.GetMethod("CreateModMenu",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // The rebuild method is called only if it takes no parameters.
                if (create != null && create.GetParameters().Length == 0)
                    create.Invoke(null, null);
                Log("lang: menu rebuilt");
            }
            catch (System.Exception ex) { Log("lang: menu refresh fail " + ex.Message); }
        }

        // bool 参数给 true，其余给默认值
        static object[] DefArgs(System.Reflection.MethodInfo m)
        {
            // Fills each parameter by type. For example, (bool, int, string) becomes { true, 0,
            // null }.
            System.Reflection.ParameterInfo[] ps = m.GetParameters();
            object[] a = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                System.Type pt = ps[i].ParameterType;
                if (pt == typeof(bool)) a[i] = true;
                else if (pt.IsValueType) a[i] = System.Activator.CreateInstance(pt);
                else a[i] = null;
            }
            return a;
        }

        static System.Type FindType(string fullName)
        {
            try
            {
                // Searches every loaded assembly and returns the first match. GetType with false
                // returns null instead of throwing when the type is absent.
                System.Reflection.Assembly[] asms = System.AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < asms.Length; i++)
                {
                    if (asms[i] == null) continue;
                    System.Type t = asms[i].GetType(fullName, false);
                    if (t != null) return t;
                }
            }
            catch { }
            return null;
        }

        static string IdOf(ConfigDefinition d)
        {
            // Maps a definition back to its id in Lang.Ids, or returns null if the entry does not
            // belong to this mod.
            if (d == null) return null;
            for (int i = 0; i < Lang.Ids.Length; i++)
            {
                // 两套词都比对：切换时 En 已经变了，单比当前一套会错判
                string id = Lang.Ids[i];
                // The key must equal either language's key for this id, and the section must equal
                // either language's section, so a mixed pair such as a Chinese key under an
                // English section also matches.
                if (d.Key != Lang.Key(id, true) && d.Key != Lang.Key(id, false)) continue;
                if (d.Section == Lang.Sec(id, true) || d.Section == Lang.Sec(id, false)) return id;
            }
            return null;
        }

        static ConfigDescription BuildDesc(string id, bool en, ConfigDescription old)
        {
            // Only the text is replaced; the acceptable-value range and the tags come from the
            // existing description.
            string s = Lang.Desc(id, en);
            AcceptableValueBase range = old == null ? null : old.AcceptableValues;
            object[] tags = old == null ? null : old.Tags;
            if (range == null && (tags == null || tags.Length == 0))
                return new ConfigDescription(s, null, System.Array.Empty<object>());
            return new ConfigDescription(s, range, tags == null ? new object[0] : tags);
        }

        // 按类型 + 名字片段找 backing field 直接写
        static void SetBacking(object entry, string hint, System.Type fieldType, object value)
        {
            // Walks from the runtime type up through its base types and writes the first declared
            // field whose type matches exactly and whose name contains the hint, compared
            // ordinally. Throwing when no field matches lets the caller's catch skip that entry.
            for (System.Type t = entry.GetType(); t != null; t = t.BaseType)
            {
                System.Reflection.FieldInfo[] fs = t.GetFields(
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly);
                for (int i = 0; i < fs.Length; i++)
                {
                    if (fs[i].FieldType != fieldType) continue;
                    if (fs[i].Name.IndexOf(hint, System.StringComparison.Ordinal) < 0) continue;
                    fs[i].SetValue(entry, value);
                    return;
                }
            }
            throw new System.Exception(hint + " backing field not found");
        }

        /// <summary>
        /// The field lookup is cached for all later calls; the ConfigFile argument is not used to
        /// find it.
        /// </summary>
        static System.Reflection.FieldInfo _fEntries;

        static System.Reflection.FieldInfo EntriesField(ConfigFile c)
        {
            if (_fEntries != null) return _fEntries;
            System.Type ct = typeof(ConfigFile);
            // Tries the compiler-named backing field of the Entries auto-property first, then
            // falls back to the first instance field whose type implements IDictionary.
            System.Reflection.FieldInfo fEntries =
                ct.GetField("<Entries>k__BackingField",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (fEntries == null)
            {
                System.Reflection.FieldInfo[] fs = ct.GetFields(
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                for (int i = 0; i < fs.Length; i++)
                    if (typeof(System.Collections.IDictionary).IsAssignableFrom(fs[i].FieldType))
                    { fEntries = fs[i]; break; }
            }
            _fEntries = fEntries;
            return fEntries;
        }

        /// <summary>
        /// Returns an empty Hashtable when the field or value is missing, so callers just loop over
        /// nothing.
        /// </summary>
        static System.Collections.IDictionary EntriesDict(ConfigFile c)
        {
            System.Reflection.FieldInfo fEntries = EntriesField(c);
            if (fEntries == null) return new System.Collections.Hashtable();
            System.Collections.IDictionary d = fEntries.GetValue(c) as System.Collections.IDictionary;
            return d == null ? new System.Collections.Hashtable() : d;
        }

        // 重建内部字典，使字典桶的命中结果与当前定义的哈希相符
        static bool RebuildEntries(ConfigFile c)
        {
            // The old dictionary is still keyed by the definitions the entries had before
            // relabeling, so lookups by the new definitions would miss. A new dictionary of the
            // same runtime type is filled with each entry keyed by its current Definition and then
            // swapped in.
            System.Reflection.FieldInfo fEntries = EntriesField(c);
            if (fEntries == null) return false;
            try
            {
                System.Collections.IDictionary old = fEntries.GetValue(c) as System.Collections.IDictionary;
                if (old == null) return false;
                System.Collections.IDictionary fresh =
                    (System.Collections.IDictionary)System.Activator.CreateInstance(old.GetType());
                foreach (System.Collections.DictionaryEntry de in old)
                {
                    ConfigEntryBase v = de.Value as ConfigEntryBase;
                    // Assigning through the indexer overwrites rather than throws, so two entries
                    // that share one definition collapse into one.
                    if (v != null) fresh[v.Definition] = v;
                }
                fEntries.SetValue(c, fresh);
                // Reports success only if no entries collapsed, meaning the counts match.
                return fresh.Count == old.Count;
            }
            catch (System.Exception ex) { Log("lang: rebuild entries fail " + ex.Message); return false; }
        }

        /// <summary>
        /// Binds every setting by id with its default, and adds a value range where one is given.
        /// The purge at the end drops orphans that the migrations in B did not claim.
        /// </summary>
        static void BindAll()
        {
            ConfigFile c = Lang.Cfg;
            KMount = B(c, "hotkey", KeyCode.R);
            KShake = B(c, "keyshake", KeyCode.F);
            KOrb = B(c, "keyorb", KeyCode.G);
            KMini = B(c, "keymini", KeyCode.Y);
            KDonate = B(c, "keydonate", KeyCode.H);
            // Drop has no key by default, so out of the box only the tumble input drops the
            // player.
            KDrop = B(c, "keydrop", KeyCode.None);
            FHeight = B(c, "height", -0.2f, new AcceptableValueRange<float>(-1f, 1f));
            FFwd = B(c, "fwd", -0.5f, new AcceptableValueRange<float>(-1f, 1f));
            FCrouchFix = B(c, "crouch", 0f, new AcceptableValueRange<float>(0f, 2f));
            NShield = B(c, "shield", 100, new AcceptableValueRange<int>(50, 200));
            FCdEnergy = B(c, "cde", 10f);
            FCdSelf = B(c, "cds", 5f);
            FTpDist = B(c, "tpd", 10f);
            FTpAngle = B(c, "tpa", 30f);
            BHud = B(c, "hud", true);
            FScale = B(c, "scale", 1f);
            FMsgSec = B(c, "msgsec", 2f);
            BHeal = B(c, "heal", true);
            BDonate = B(c, "donate", true);
            BDbg = B(c, "dbg", false);
            PurgeOther(c);
        }

        // 按当前语言绑定；两种语言的孤儿槽里有旧值就迁过来
        static ConfigEntry<T> B<T>(ConfigFile c, string id, T def, AcceptableValueBase range = null)
        {
            // Builds the definition this entry will use and the one it would have in the other
            // language, so a value saved under either one can be carried over.
            ConfigDefinition keyCur = new ConfigDefinition(Lang.Sec(id, Lang.En), Lang.Key(id, Lang.En));
            ConfigDefinition keyOther = new ConfigDefinition(Lang.Sec(id, !Lang.En), Lang.Key(id, !Lang.En));
            string migrated = null;
            // Orphans holds raw string values read from the file that no bound entry has claimed
            // yet.
            System.Collections.IDictionary orph = Orphans(c);
            if (orph != null)
            {
                // A value saved under the current language wins over one saved under the other
                // language.
                if (orph.Contains(keyCur)) migrated = orph[keyCur] as string;
                else if (orph.Contains(keyOther)) migrated = orph[keyOther] as string;
            }
            // 旧版输血条目的段名 / 键名，迁到现在的 donate
            if (id == "donate" && migrated == null && orph != null)
            {
                // For donate, two fixed section and key pairs are also checked, one per language.
                // Both pairs are removed once one of them supplies a value, so the purge has
                // nothing left to log.
                ConfigDefinition zh = new ConfigDefinition("7.增益队友", "H 键输血");
                ConfigDefinition en = new ConfigDefinition("7. Team support", "H-key transfer");
                if (orph.Contains(zh)) migrated = orph[zh] as string;
                else if (orph.Contains(en)) migrated = orph[en] as string;
                if (migrated != null) { orph.Remove(zh); orph.Remove(en); }
            }
            ConfigDescription desc = range == null
                ? new ConfigDescription(Lang.Desc(id, Lang.En))
                : new ConfigDescription(Lang.Desc(id, Lang.En), range);
            ConfigEntry<T> ce = c.Bind(keyCur, def, desc);
            // The carried-over string is parsed by the entry itself; if parsing fails, this is
            // logged and the default stays.
            if (!string.IsNullOrEmpty(migrated))
            {
                try { ce.SetSerializedValue(migrated); }
                catch (System.Exception ex) { Log("migrate " + id + " fail: " + ex.Message); }
            }
            return ce;
        }

        // 清孤儿槽：(1) 已退役条目的任意语言槽 (2) 另一种语言的槽 (3) 旧版热键段里的退役条目
        static void PurgeOther(ConfigFile c)
        {
            // Retired ids lose their slots in both languages, while live ids lose only the other
            // language's slot, which B has already migrated by this point.
            bool changed = false;
            for (int i = 0; i < Lang.Ids.Length; i++)
            {
                bool gone = Lang.Retired(Lang.Ids[i]);
                string[] secs = gone
                    ? new[] { Lang.Sec(Lang.Ids[i], true), Lang.Sec(Lang.Ids[i], false) }
                    : new[] { Lang.Sec(Lang.Ids[i], !Lang.En) };
                string[] keys = gone
                    ? new[] { Lang.Key(Lang.Ids[i], true), Lang.Key(Lang.Ids[i], false) }
                    : new[] { Lang.Key(Lang.Ids[i], !Lang.En) };
                for (int j = 0; j < secs.Length; j++)
                {
                    ConfigDefinition d = new ConfigDefinition(secs[j], keys[j]);
                    // Orphans is fetched fresh each time, and a missing slot is skipped.
                    System.Collections.IDictionary orph = Orphans(c);
                    if (orph == null || !orph.Contains(d)) continue;
                    if (gone) Log("drop retired entry [" + secs[j] + "] " + keys[j] + " = " + (orph[d] as string));
                    orph.Remove(d);
                    changed = true;
                }
            }
            // Each of the two fixed sections is crossed with each of the four keys, so eight
            // definitions are checked and any that exist are removed.
            string[] oldSecs = { "1.热键", "1. Hotkeys" };
            string[] oldKeys = { "挂载", "Mount", "准星传送", "Aim teleport" };
            for (int i = 0; i < oldSecs.Length; i++)
                for (int j = 0; j < oldKeys.Length; j++)
                {
                    System.Collections.IDictionary orph = Orphans(c);
                    ConfigDefinition od = new ConfigDefinition(oldSecs[i], oldKeys[j]);
                    if (orph != null && orph.Contains(od))
                    {
                        Log("drop legacy entry [" + oldSecs[i] + "] " + oldKeys[j] + " = " + (orph[od] as string));
                        orph.Remove(od);
                        changed = true;
                    }
                }
            // The file is written only when something was actually removed.
            if (changed) { try { c.Save(); } catch (System.Exception ex) { Log("purge save fail: " + ex.Message); } }
        }

        static System.Collections.IDictionary Orphans(ConfigFile c)
        {
            try
            {
                // The orphan dictionary is reached through reflection; any failure returns null,
                // and every caller treats null as "nothing to migrate or purge".
                System.Reflection.PropertyInfo pOrph = typeof(ConfigFile).GetProperty("OrphanedEntries",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pOrph == null) return null;
                return pOrph.GetValue(c, null) as System.Collections.IDictionary;
            }
            catch { return null; }
        }

        public static void Tick()
        {
            // The order matters. SceneWatch resets state before the scan refills it, key handling
            // runs before StickTick so a drop this frame skips pinning, and HealthWatch runs last
            // so it compares health against the previous frame.
            MenuRefreshTick();
            SceneWatch();
            if (Time.time >= _scanAt)
            {
                _scanAt = Time.time + 0.5f;
                Scan();
            }
            Keys();
            if (On) StickTick();
            HealthWatch();
        }

        /// <summary>
        /// Runs after the Update of other scripts, so the pin wins over any movement they applied
        /// this frame.
        /// </summary>
        public static void LateTick() { if (On && Target != null) PinPos(); }

        // 菜单 / 文本输入 / 输入禁用期间不处理按键
        internal static bool GameplayInputAllowed()
        {
            // Input is refused outside a live match, while the game has input disabled, while a
            // text field is active, during a menu spot change, or while the controller's own
            // input-disable timer is running.
            if (!AliveInMatch() || GameDirector.instance.DisableInput || !SemiFunc.NoTextInputsActive())
                return false;
            if (MenuManager.instance != null && MenuManager.instance.currentMenuState == MenuManager.MenuState.ChangingSpot)
                return false;
            return Ctrl != null && Ctrl.InputDisableTimer <= 0f;
        }

        internal static bool Pressed(ConfigEntry<KeyCode> binding)
        {
            // A key press is ignored if the binding is unset, if another hotkey already fired this
            // frame, or if gameplay input is blocked.
            if (binding == null || binding.Value == KeyCode.None || _inputFrame == Time.frameCount
                || !GameplayInputAllowed())
                return false;
            if (!Input.GetKeyDown(binding.Value)) return false;
            _inputFrame = Time.frameCount;
            return true;
        }
        // 仅格式化 Unity KeyCode（Alpha1 → 1）
        internal static string KeyLabel(ConfigEntry<KeyCode> binding)
        {
            // Examples: Alpha1 becomes "1", F stays "F", and an unset binding shows a dash.
            if (binding == null || binding.Value == KeyCode.None) return "—";
            string s = binding.Value.ToString();
            return s.StartsWith("Alpha", System.StringComparison.Ordinal) ? s.Substring(5) : s;
        }

        static void Keys()
        {
            // The else-if chain sets the priority: while attached, drop comes first; then
            // shake-off, then donate if enabled, then mount. Only one branch runs per frame, and
            // any exception is swallowed so input handling never breaks Tick.
            try
            {
                if (!GameplayInputAllowed()) return;   // 菜单 / 聊天期间绝不碰这里
                // 挂着时翻滚键或落下键 = 落下
                if (On && (SemiFunc.InputDown(InputKey.Tumble) || Pressed(KDrop)))
                { _inputFrame = Time.frameCount; Drop(true); }
                else if (Pressed(KShake)) ShakeOff();
                else if (BDonate != null && BDonate.Value && Pressed(KDonate))
                    Donate();
                else if (Pressed(KMount))
                {
                // While attached, the mount key only shows a hint; when free it goes through
                // TpToAim, which picks the target and calls Mount.
                if (On) Say(Lang.R("已经挂着了，先按翻滚键落下", "Already attached - press the tumble key to get down first"));
                else TpToAim();
                }
            }
            catch { }
        }

        static void Mount(PlayerAvatar tg)
        {
            // The checks run in this order: own tumble, own avatar missing, target missing,
            // cooldown. The first one that fails shows its message and aborts.
            if (Local != null && Local.tumble != null && Local.tumble.isTumbling)
            { Say(Lang.R("先从翻滚状态起身，再挂载队友", "Stand up from tumble before attaching")); return; }
            if (Local == null) { Say(Lang.R("黏人：还没认到自己的角色", "Stick: your avatar is not recognized yet")); return; }
            if (tg == null) { Say(Lang.R("黏人：附近没有队友", "Stick: no teammate nearby")); return; }
            if (Time.time < _cdUntil) { Say(Lang.R("黏人：冷却中 ", "Stick: cooling down ") + (_cdUntil - Time.time).ToString("0.0") + Lang.R(" 秒", "s")); return; }
            On = true; Target = tg;
            // Each mount starts with a full shield, sized from the current config.
            _shieldMax = ShieldCfgMax(); _shield = _shieldMax;
            _shieldFlashAt = 0;
            _lastHp = Hp(Local);                            // 刚上去的那口血不算「掉血」
            _lastTgHp = Hp(tg);
            // Tumble blocking is enabled, any tumble the player is in is cleared, and the player
            // is pinned right away so there is no frame at the old position.
            SetStiff(true);
            SelfTumble(false);                               // 清掉自己的翻滚状态
            PinPos();
            Say(Lang.R("黏人：", "Stick: ") + NameOf(tg) + Lang.R("（翻滚键落下）", " (tumble key to drop)"));
            Log("ON target=" + NameOf(tg) + " ctrl=" + (Ctrl != null ? "ok" : "null"));
        }

        // 落下（rolled=true 时带翻滚落下）；护盾碎了走 DropByShield
        static void Drop(bool rolled)
        {
            // Does nothing when not attached, so a repeated drop press is harmless.
            if (!On) return;
            On = false; Target = null;
            SetStiff(false);
            ReleaseRb();                                     // 只在挂载期间持有 kinematic，落下立刻交还物理系统
            if (rolled)
                SelfTumble(true);
            // The self-drop cooldown is used here. For example, with FCdSelf 5 a remount is
            // refused for 5 s.
            _cdUntil = Time.time + Mathf.Max(0f, FCdSelf.Value);
            _shield = _shieldMax;
            // Health is resampled so any change during the drop is not counted as shield damage
            // next frame.
            _lastHp = Hp(Local); _lastTgHp = -1;
            Say(rolled ? Lang.R("黏人：落下（冷却 ", "Stick: dropped (cooldown ") + FCdSelf.Value.ToString("0") + Lang.R(" 秒）", "s)") : Lang.R("黏人：已松开", "Stick: released"));
            Log("OFF rolled=" + rolled);
        }

        // 护盾碎掉 = 强制落下并翻滚，冷却按护盾冷却配置
        static void DropByShield()
        {
            // Skips the On check; its only caller here, ShieldAbsorb, has already checked On.
            On = false; Target = null;
            SetStiff(false);
            ReleaseRb();
            SelfTumble(true);
            // The shield-break cooldown is FCdEnergy, not the self-drop cooldown.
            _cdUntil = Time.time + Mathf.Max(0f, FCdEnergy.Value);
            // The shield is left empty; the next Mount refills it.
            _shield = 0;
            _lastHp = Hp(Local); _lastTgHp = -1;
            Say(Lang.R("黏人：护盾碎了！强制落下（冷却 ", "Stick: shield broken - forced off (cooldown ") + FCdEnergy.Value.ToString("0") + Lang.R(" 秒）", "s)"));
            Log("OFF shield-broken");
        }

        static void StickTick()
        {
            PlayerAvatar tg = Target;
            // As a non-host client, any tumble of the player's own avatar while attached ends the
            // stick without a roll. On the host or in single player, KillTumble below cancels the
            // tumble instead.
            if (Local != null && Local.tumble != null && Local.tumble.isTumbling
                && !SemiFunc.IsMasterClientOrSingleplayer())
            {
                Drop(false);
                return;
            }

            // 队友或自己没了 → 直接松开
            if (tg == null || Local == null)
            {
                // When the target or the player's avatar disappears, the stick ends without a
                // cooldown or a message.
                On = false; Target = null;
                SetStiff(false);
                ReleaseRb();
                return;
            }
            // 队友倒了 → 强制落下
            if (tg.deadSet || Hp(tg) <= 0)
            {
                On = false; Target = null;
                SetStiff(false);
                ReleaseRb();
                Say(Lang.R("黏人：队友倒了，松开", "Stick: teammate is down - released"));
                Log("OFF target-dead");
                return;
            }
            // When the player dies or is disabled, the stick also ends silently and without a
            // cooldown.
            if (Local.deadSet || Hp(Local) <= 0 || Local.isDisabled)
            {
                On = false; Target = null;
                SetStiff(false);
                ReleaseRb();
                return;
            }

            // Tumble is cancelled first and the pin comes last, so the position written this frame
            // is the final one.
            KillTumble();
            MateHealTick();
            PinPos();
        }

        static void MateHealTick()
        {
        }

        /// <summary>
        /// Shows a message only; no health is taken or given.
        /// </summary>
        static void Donate()
        {
            Say(Lang.R("输血不可用：严格客户端版不修改队友血量，未扣血。请使用原版抓取输血。",
                "Transfer unavailable: strict client edition never modifies teammate HP. No HP spent; use native health grabbing."));
        }

        static void KillTumble()
        {
            if (Time.time < _cancelAt) return;   // 节流：每 0.1s 最多补一次
            PlayerAvatar a = Local;
            if (a == null) return;
            PlayerTumble t = a.tumble;
            if (t == null || !t.isTumbling) return;
            // The throttle is armed only when a tumble is actually found, so an idle frame costs
            // nothing.
            _cancelAt = Time.time + 0.1f;
            try
            {
                t.TumbleRequest(false, true);
                Log("auto-cancel tumble");
            }
            catch { }
        }

        // 把自己钉在队友头顶：刚体转 kinematic，位置和上一帧位置一起写，避免差分速度
        static void PinPos()
        {
            // Worked example: the target's top is 1.8, FHeight is -0.2, FFwd is -0.5 and the
            // target faces +z. The result is the target's x, a height of 1.6, and the target's z
            // minus 0.5, which places the player slightly behind the head.
            PlayerAvatar tg = Target;
            if (tg == null) return;
            PlayerController pc = Ctrl != null ? Ctrl : CtrlInst();
            if (pc == null) return;
            float top = TopY(tg);
            float lift = Mathf.Clamp(FHeight.Value, -1f, 1f);
            Vector3 offset = Vector3.zero;
            float fwd = FFwd != null ? Mathf.Clamp(FFwd.Value, -1f, 1f) : 0f;
            if (Mathf.Abs(fwd) > 0.001f)
            {
                Vector3 f = tg.transform.forward;
                // Forward is flattened so the target's pitch does not shift the offset; a
                // near-vertical forward gives no offset at all.
                f.y = 0f;
                if (f.sqrMagnitude > 0.0001f) offset = f.normalized * fwd;
            }
            Vector3 tp = tg.transform.position;
            Vector3 pos = new Vector3(tp.x + offset.x, top + lift, tp.z + offset.z);
            UnityEngine.Rigidbody rb = pc.rb;
            if (rb == null) rb = pc.GetComponent<UnityEngine.Rigidbody>();
            if (rb != null)
            {
                // Original kinematic and gravity flags are saved only when a new rigidbody gets
                // pinned; the previous one is restored first, so at most one body is held.
                if (_pinnedRb != rb)
                {
                    ReleaseRb();
                    _pinnedRb = rb;
                    _savedKinematic = rb.isKinematic;
                    _savedGravity = rb.useGravity;
                }
                // Residual motion is cleared before the body switches to kinematic.
                if (!rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                rb.isKinematic = true;
                rb.useGravity = false;
                rb.position = pos;
            }
            PlayerAvatar me = Local;
            if (me != null)
            {
                // The avatar transform and its playerTransform are moved as well, so they match
                // the body.
                me.transform.position = pos;
                Transform pt = me.playerTransform;
                if (pt != null) pt.position = pos;
            }
            pc.positionPrevious = pos;
        }

        // 还原挂载前的 kinematic / 重力设置
        static void ReleaseRb()
        {
            // _pinnedRb is cleared before restoring, so a second call does nothing. This is why
            // every drop path can call it without first checking whether anything is pinned.
            UnityEngine.Rigidbody rb = _pinnedRb;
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

        /// <summary>
        /// The collider and renderer lists for the last measured player are cached, together with
        /// the time they expire.
        /// </summary>
        static PlayerAvatar _topFor;
        static Collider[] _topCols;
        static Renderer[] _topRends;
        static float _topAt;

        /// <summary>
        /// Finds the world Y of the top of a player's head from collider and renderer bounds; see
        /// the worked example before the final combination.
        /// </summary>
        static float TopY(PlayerAvatar p)
        {
            if (p == null) return 0f;
            // 组件列表每 1.5s 刷新一次
            if (_topFor != p || Time.time >= _topAt)
            {
                // The lists are re-fetched when the player changes or after 1.5 s; the bounds are
                // read fresh every call.
                _topFor = p; _topAt = Time.time + 1.5f;
                try
                {
                    // Inactive children are included here and filtered out in the loops below.
                    _topCols = p.GetComponentsInChildren<Collider>(true);
                }
                catch { _topCols = null; }

                try
                {
                    _topRends = p.GetComponentsInChildren<Renderer>(true);
                }
                catch { _topRends = null; }
            }

            // —— collider 侧 ——
            float best = 0f;
            if (_topCols != null)
                for (int i = 0; i < _topCols.Length; i++)
                {
                    Collider c = _topCols[i];
                    if (c == null || c.isTrigger || !c.enabled) continue;          // trigger 不算
                    if (!c.gameObject.activeInHierarchy) continue;
                    // The highest solid, enabled, active collider top wins.
                    float tY = c.bounds.max.y;
                    if (tY > best) best = tY;
                }

            // —— Renderer 侧 ——
            float headTop = 0f;
            if (_topRends != null)
                for (int i = 0; i < _topRends.Length; i++)
                {
                    Renderer r = _topRends[i];
                    if (r == null || !r.enabled) continue;
                    // A MeshRenderer on an inactive object is skipped, while other renderer types
                    // only need to be enabled.
                    if (r is MeshRenderer && !r.gameObject.activeInHierarchy) continue;
                    float tY = r.bounds.max.y;
                    if (tY > headTop) headTop = tY;
                }

            // Renderer 顶面 +0.12 与 collider 顶面取较低者
            float top = best;
            // Example: a collider top of 2.1 and a renderer top of 1.7 give min(2.1, 1.82) = 1.82.
            // A renderer top of 0.5 or less is ignored, and without a collider top the renderer
            // top plus 0.12 is used.
            if (headTop > 0.5f) top = top > 0.01f ? Mathf.Min(top, headTop + 0.12f) : headTop + 0.12f;

            // If no bounds were found, the top is set 2 above the player's origin.
            if (top <= 0.01f) top = p.transform.position.y + 2f;                   // 兜底
            // While crouching or crawling the top is lowered by FCrouchFix, which cannot go below
            // zero.
            if (p.isCrouching || p.isCrawling) top -= Mathf.Max(0f, FCrouchFix.Value);
            return top;
        }

        // ================================================================= getting bullied
        // 挂着时掉的血用护盾补回，补多少护盾就扣多少

        static void HealthWatch()
        {
            // An unknown health resets the baseline, so the first valid reading after it is never
            // treated as a loss.
            int me = Hp(Local);
            if (me < 0) { _lastHp = -1; return; }
            int prev = _lastHp; _lastHp = me;
            // Only a drop in health counts, and only while attached and still alive; a fatal hit
            // that leaves 0 health is not healed.
            if (prev > me && me > 0 && On && Local != null && !Local.deadSet && !Local.isDisabled)
            {
                // Example: health goes from 80 to 65 with 10 shield left. The player is healed by
                // min(10, 15) = 10, the shield absorbs 10, falls to 0, and the player is forced
                // off.
                int restored = HealSelf(Mathf.Min(_shield, prev - me));
                if (restored > 0) ShieldAbsorb(restored, "SELF restored=" + restored);
                // The baseline is resampled after healing, so the next frame compares against the
                // healed value.
                _lastHp = Hp(Local);
            }
        }

        static int Hp(PlayerAvatar p)
        {
            // Returns -1 for a missing avatar or health component, or when reading it throws;
            // callers treat -1 as unknown.
            if (p == null) return -1;
            try
            {
                PlayerHealth h = p.playerHealth;
                if (h == null) return -1;
                return h.health;
            }
            catch { return -1; }
        }

        // ================================================================= immovable during boarding
        // 挂载期间阻挡非玩家输入引起的翻滚

        static void SetStiff(bool on)
        {
            // Only stores the flag, which BlockExternalTumble and OnBlockedHit read.
            _stiff = on;
        }

        internal static void AuthoritativeTumble(PlayerTumble t)
        {
            // A tumble on the player's own avatar while attached ends the stick without a roll.
            if (On && Local != null && Local.tumble == t) Drop(false);
        }

        // 场景切换 / 卸载时的硬复位
        public static void Shutdown()
        {
            // Ends any stick, restores the pinned body, unhooks the language handler so it does
            // not fire after shutdown, and frees the texture.
            On = false; Target = null;
            SetStiff(false);
            ReleaseRb();
            if (Lang.Entry != null) Lang.Entry.SettingChanged -= OnLangChanged;
            if (_dot != null) Object.Destroy(_dot);
            _dot = null;
        }

        internal static bool BlockExternalTumble(PlayerTumble t)
        {
            // Returns true, meaning the tumble should be blocked, only for the player's own tumble
            // while attached and stiff.
            if (!On || !_stiff || t == null) return false;
            PlayerAvatar a = Local;
            if (a == null) return false;
            PlayerTumble mine = a.tumble;
            if (mine == null || mine != t) return false;
            OnBlockedHit();
            return true;
        }

        internal static bool BlockTumbleSet(PlayerTumble t, bool isTumbling, bool playerInput)
        {
            // Only the start of a tumble that the player did not ask for is blocked; ending a
            // tumble and player-started tumbles pass through.
            if (!isTumbling) return false;
            if (playerInput) return false;
            return BlockExternalTumble(t);
        }

        static void OnBlockedHit()
        {
            // The block log is throttled to once every 0.35 s.
            if (!On || !_stiff || Time.time < _logCd) return;
            _logCd = Time.time + 0.35f;
            Log("BLOCK tumble shield=" + _shield);
        }

        static int ShieldAbsorb(int amount, string why)
        {
            // Takes at most the remaining shield and returns how much it took. Reaching 0 forces
            // the drop in the same call.
            if (!On) return 0;
            if (amount <= 0) return 0;
            if (_shield <= 0) return 0;
            int taken = Mathf.Min(_shield, amount);
            _shield -= taken;
            _shieldFlashAt = Time.time + 0.28f;
            Log(why + " shield-=" + taken + " -> " + _shield + "/" + _shieldMax);
            if (_shield <= 0)
            {
                Say(Lang.R("护盾碎了！", "Shield broken!"));
                DropByShield();
            }
            return taken;
        }

        // 只给自己（本机拥有的 PlayerHealth）回血，返回实际回了多少
        static int HealSelf(int amount)
        {
            PlayerAvatar a = Local;
            // Heals only the player's own avatar, and only while it is alive, enabled and has
            // health.
            if (amount <= 0 || a == null || a.deadSet || a.isDisabled) return 0;
            PlayerHealth h = a.playerHealth;
            // In multiplayer, healing also requires that this client owns the health component's
            // photon view.
            if (h == null || h.health <= 0
                || (GameManager.Multiplayer() && (h.photonView == null || !h.photonView.IsMine)))
                return 0;
            int before = h.health;
            // The heal is capped at the missing health. For example, with health 90, max 100 and a
            // request of 25, only 10 is requested.
            int want = Mathf.Min(amount, h.maxHealth - before);
            if (want <= 0) return 0;
            try { h.Heal(want, true); }
            catch (System.Exception ex) { Log("self heal: " + ex.Message); }
            // Returns the real gain measured after the heal, kept between 0 and the requested
            // amount, so a heal that throws or is rejected counts as 0.
            return Mathf.Clamp(h.health - before, 0, want);
        }

        static int Riders(List<PlayerAvatar> outList, float near)
        {
            // Fills outList with living non-local players who stand at least 0.9 above the player
            // and within `near` horizontally.
            outList.Clear();
            Vector3 me = LocalPos();
            foreach (PlayerAvatar p in Players)
            {
                if (p == null || IsLocal(p) || p.deadSet) continue;
                Vector3 d = p.transform.position - me;
                // Squared distances avoid a square root. For example, near = 1.8 compares against
                // 3.24.
                if (d.y < 0.9f || d.x * d.x + d.z * d.z > near * near) continue;
                outList.Add(p);
            }
            return outList.Count;
        }

        static void ShakeOff()
        {
            if (Local == null) { Say(Lang.R("甩人：还没认到自己的角色", "Shake-off: your avatar is not recognized yet")); return; }
            if (On) { Say(Lang.R("甩人：先按翻滚键从别人头上下来", "Shake-off: get off their head first (tumble key)")); return; }
            // Shake-off is rate-limited to once per second and ignored while the player is at 0
            // health.
            if (Time.time < _shakeUntil || Hp(Local) <= 0) return;
            if (Riders(_riders, 1.8f) <= 0) { Say(Lang.R("头上没人", "Nobody on your head")); return; }
            // Only the host or a single-player session may request tumbles for other players.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                Say(Lang.R("甩人不可用：客机无其他玩家翻滚权限；不会伪造血量", "Shake-off unavailable: no authority over another player; HP is not spoofed"));
                return;
            }
            // Each rider gets its own try block, so a failure on one rider does not stop the
            // others.
            foreach (PlayerAvatar r in _riders)
            {
                if (r == null || r.tumble == null || !SemiFunc.IsMasterClientOrSingleplayer()) continue;
                try { r.tumble.TumbleRequest(true, false); }
                catch { }
            }
            _shakeUntil = Time.time + 1f;
            Say(Lang.R("甩人请求已发送（不再伪造死亡或血量）", "Shake-off requested (no fake death or HP spoofing)"));
        }

        static void Scan()
        {
            try
            {
                // Rebuilds Players from every PlayerAvatar in the scene; if the search throws, the
                // list is left empty or partial.
                Players.Clear();
                PlayerAvatar[] all = Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None);
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null) Players.Add(all[i]);
            }
            catch { }
            Local = null;
            for (int i = 0; i < Players.Count; i++)
            {
                // Local is picked by the isLocal flag first, then the only player if there is just
                // one, then the static instance.
                if (Players[i].isLocal) { Local = Players[i]; break; }
            }
            if (Local == null && Players.Count == 1) Local = Players[0];
            if (Local == null) Local = PlayerAvatar.instance;
            // The local avatar's own controller component wins over the static instance. Only when
            // neither exists are all controllers searched for one that points at Local.
            Ctrl = CtrlInst();
            if (Local != null)
            {
                PlayerController own = Local.GetComponent<PlayerController>();
                if (own != null) Ctrl = own;
                else if (Ctrl == null)
                {
                    try
                    {
                        PlayerController[] pcs = Object.FindObjectsByType<PlayerController>(FindObjectsSortMode.None);
                        for (int i = 0; i < pcs.Length; i++)
                        {
                            if (pcs[i] != null && pcs[i].playerAvatarScript == Local) { Ctrl = pcs[i]; break; }
                        }
                    }
                    catch { }
                }
            }
            LogSig();
        }

        // 扫描结果有变化才打日志
        static void LogSig()
        {
            // Example: 4 players with both Local and Ctrl found gives 4*31 + 7 + 101 = 232.
            int sig = Players.Count * 31 + (Local != null ? 7 : 0) + (Ctrl != null ? 101 : 0);
            if (sig == _lastSig) return;
            _lastSig = sig;
            Log("scan players=" + Players.Count + " local=" + (Local != null ? NameOf(Local) : "null")
                + " ctrl=" + (Ctrl != null ? "ok" : "null"));
        }

        static PlayerController CtrlInst() { return PlayerController.instance; }

        public static bool IsLocal(PlayerAvatar p) { return p != null && p == Local; }

        public static Vector3 LocalPos()
        {
            if (Local != null) return Local.transform.position;
            if (Ctrl != null) return Ctrl.transform.position;
            return Vector3.zero;
        }

        // 准星锥内、视线无遮挡、夹角最小的队友 → 挂上去
        static void TpToAim()
        {
            // Picks the living teammate with the smallest angle from the camera's forward
            // direction, within the distance and angle limits, and with a clear line of sight. If
            // one is found it goes through Mount, which applies its own checks.
            if (Local == null) { Say(Lang.R("传送：还没认到自己的角色", "Teleport: your avatar is not recognized yet")); return; }
            if (On) { Say(Lang.R("已经挂着了，先按翻滚键落下", "Already attached - press the tumble key to get down first")); return; }
            if (Time.time < _cdUntil) { Say(Lang.R("传送：冷却中 ", "Teleport: cooling down ") + CdLeft.ToString("0.0") + Lang.R(" 秒", "s")); return; }
            Camera cam = Cam();
            if (cam == null) { Say(Lang.R("传送：找不到相机", "Teleport: camera not found")); return; }
            Vector3 eye = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            float maxDist = Mathf.Clamp(FTpDist.Value, 1f, 100f);
            float maxAng = Mathf.Clamp(FTpAngle.Value, 3f, 80f);
            PlayerAvatar best = null;
            float bestAng = 999f;
            foreach (PlayerAvatar p in Players)
            {
                if (p == null || IsLocal(p) || p.deadSet) continue;
                // The aim point is 0.9 above the player's origin.
                Vector3 to = p.transform.position + Vector3.up * 0.9f - eye;
                float dist = to.magnitude;
                // Candidates closer than 0.2 are skipped.
                if (dist > maxDist || dist < 0.2f) continue;
                float ang = Vector3.Angle(fwd, to);
                if (ang > maxAng) continue;
                try
                {
                    RaycastHit hit;
                    // The ray stops 0.3 short of the aim point. A hit on anything that is not part
                    // of the candidate blocks it, and a failing raycast leaves the candidate in.
                    if (Physics.Raycast(eye, to.normalized, out hit, dist - 0.3f, -1, QueryTriggerInteraction.Ignore)
                        && !hit.collider.transform.IsChildOf(p.transform))
                        continue;
                }
                catch { }
                // The smallest angle wins, not the shortest distance.
                if (ang < bestAng) { bestAng = ang; best = p; }
            }
            if (best == null)
            {
                Say(Lang.R("传送：准星上没瞄到 " + maxDist.ToString("0") + " 米内的队友",
                    "Teleport: no teammate within " + maxDist.ToString("0") + " m under the crosshair"));
                return;
            }
            Mount(best);
            Log("TP aim=" + NameOf(best) + " ang=" + bestAng.ToString("0.0")
                + " dist=" + Vector3.Distance(eye, best.transform.position).ToString("0.0"));
        }

        static Camera Cam()
        {
            try
            {
                // The camera is taken from Camera.main, then SemiFunc.MainCamera, then OrbFx.Cam;
                // each earlier source is skipped if it is null or throws.
                Camera c = Camera.main;
                if (c != null) return c;
            }
            catch { }
            try { Camera c = SemiFunc.MainCamera(); if (c != null) return c; }
            catch { }
            return OrbFx.Cam();
        }

        // 换场景时复位所有运行状态
        static void SceneWatch()
        {
            // A change of the active scene handle triggers a full reset of the runtime state.
            int h = SceneManager.GetActiveScene().handle;
            if (h == _sceneHandle) return;
            bool first = _sceneHandle == int.MinValue;
            _sceneHandle = h;
            if (first) return;
            // The stick ends, the caches are cleared and the cooldown is lifted; the next Tick
            // rescans at once because _scanAt is set to 0.
            On = false; Target = null;
            SetStiff(false);
            _names.Clear();
            _shield = _shieldMax;
            _lastHp = -1;
            _cdUntil = 0f;
            _scanAt = 0f;
            _topFor = null;
            _topCols = null;
            _topRends = null;
            // The resets that can throw are wrapped one by one, so one failure does not skip the
            // rest.
            try { ReleaseRb(); } catch { }
            try { SpiritOrb.Reset(true); } catch { }
            try { MiniOrb.Reset(true); } catch { }
            try { Sync.Reset(); } catch { }
            Local = null;
            Ctrl = null;
            Players.Clear();
            Enemies.Reset();
            _lastTgHp = -1;
            _shakeUntil = _cancelAt = 0f;
        }

        public static void SelfTumble(bool on)
        {
            try
            {
                PlayerAvatar a = Local;
                // If there is no Local, this falls back to the avatar script of the current
                // controller.
                if (a == null && Ctrl != null) a = Ctrl.playerAvatarScript;
                if (a == null) return;
                PlayerTumble t = a.tumble;
                if (t != null) t.TumbleRequest(on, true);
            }
            catch { }
        }

        public static string NameOf(PlayerAvatar p)
        {
            if (p == null) return "?";
            string n;
            // A cached non-empty name is returned first. Otherwise the order is playerName, then
            // steamID, then the object name without "(Clone)", and the result is cached.
            if (_names.TryGetValue(p.GetInstanceID(), out n) && !string.IsNullOrEmpty(n)) return n;
            n = p.playerName;
            if (string.IsNullOrEmpty(n)) n = p.steamID;
            if (string.IsNullOrEmpty(n)) n = (p.name ?? Lang.R("队友", "Teammate")).Replace("(Clone)", "").Trim();
            _names[p.GetInstanceID()] = n;
            return n;
        }

        internal static void Say(string t)
        {
            // Only one message is kept; a newer one replaces it, and it stays visible for at least
            // 0.5 s.
            _msg = t;
            _msgUntil = Time.time + Mathf.Max(0.5f, FMsgSec.Value);
        }

        // ---------------------------------------------------------------- HUD
        public static void DrawHud()
        {
            // Nothing is drawn when the HUD setting is off. The ability pills are drawn only
            // during a live match, and the width they take pushes the shield bar to the left.
            if (BHud != null && !BHud.Value) return;
            float sc = Mathf.Clamp(FScale.Value, 0.6f, 2f);
            float reserve = AliveInMatch() ? DrawOrbHud(sc) : 0f;
            if (On && Target != null) DrawShield(sc, reserve);
            if (Time.time < _msgUntil && !string.IsNullOrEmpty(_msg))
            {
                int fs = Mathf.RoundToInt(14f * sc);
                Line(Screen.width - 24f * sc, Screen.height - 96f * sc, _msg, fs, new Color(1f, 0.88f, 0.55f), true);
            }
        }

        public static bool AliveInMatch()
        {
            PlayerAvatar a = Local;
            // True only in the Main game state with a living local avatar that has more than 0
            // health.
            if (a == null || GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main)
                return false;
            try { if (a.deadSet) return false; }
            catch { }
            return Hp(a) > 0;
        }

        // 右下角两个技能胶囊，返回占用的宽度
        static float DrawOrbHud(float sc)
        {
            // At scale 1, each pill is 46 wide with a gap of 8, so the method returns 46*2 + 8 +
            // 10 = 110 of reserved width.
            float h = 32f * sc;
            float w = 46f * sc;
            float gap = 8f * sc;
            float xOrb = Screen.width - w - 22f * sc;
            float xMini = xOrb - w - gap;
            float y = Screen.height - h - 26f * sc;
            Pill(xOrb, y, w, h, sc, KeyLabel(KOrb), SpiritOrb.CdLeft, SpiritOrb.CD, null,
                new Color(0.3f, 0.8f, 1f), new Color(0.82f, 0.96f, 1f, 1f));
            // While MiniOrb is firing, its pill shows the remaining rounds instead of the key or
            // the cooldown.
            string mid = MiniOrb.Firing ? "×" + MiniOrb.RoundsLeft : null;
            Pill(xMini, y, w, h, sc, KeyLabel(KMini), MiniOrb.CdLeft, MiniOrb.Total, mid,
                new Color(0.48f, 0.62f, 1f), new Color(0.88f, 0.9f, 1f, 1f));
            return w * 2f + gap + 10f * sc;
        }

        static void Pill(float x, float y, float w, float h, float sc, string label, float cd, float total,
            string midText, Color edge, Color txtCol)
        {
            bool ready = cd <= 0f;
            Capsule(new Rect(x + 2f * sc, y + 3f * sc, w, h), new Color(0f, 0f, 0f, 0.26f));
            // A ready pill's edge pulses; one still cooling down shows a dim, steady edge.
            float pulse = ready ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 3f)) : 0.18f;
            Capsule(new Rect(x, y, w, h), new Color(edge.r, edge.g, edge.b, (ready ? 0.42f : 0.14f) * pulse + 0.05f));
            Capsule(new Rect(x + 1f * sc, y + 1f * sc, w - 2f * sc, h - 2f * sc), new Color(0.05f, 0.07f, 0.08f, 0.86f));
            if (!ready)
            {
                // The fill grows from the bottom as the cooldown runs out. For example, 3 s left
                // of 10 gives a fill of 0.7.
                float frac = Mathf.Clamp01(1f - cd / Mathf.Max(0.01f, total));
                float fill = (h - 8f * sc) * frac;
                if (fill > 1f)
                    Capsule(new Rect(x + 4f * sc, y + h - 4f * sc - fill, w - 8f * sc, fill), new Color(edge.r, edge.g, edge.b, 0.3f));
            }
            bool hasMid = !string.IsNullOrEmpty(midText);
            // The pill shows the middle text if there is one, otherwise the key label when ready,
            // otherwise the seconds left with one decimal.
            string text = hasMid ? midText : ready ? label : cd.ToString("0.0");
            // Font size is 15 for a ready key label, 12 for text longer than one character, and 13
            // otherwise, all multiplied by the scale.
            int fs = Mathf.RoundToInt((!hasMid && ready ? 15f : text.Length > 1 ? 12f : 13f) * sc);
            Color col = ready || hasMid ? txtCol : new Color(1f, 0.84f, 0.45f, 0.95f);
            CenterText(new Rect(x, y, w, h), text, fs, col);
        }

        static void CenterText(Rect r, string text, int fs, Color col)
        {
            if (_stc == null)
            {
                _stc = new GUIStyle(GUI.skin.label);
                _stc.fontStyle = FontStyle.Bold;
                _stc.alignment = TextAnchor.MiddleCenter;
                _stc.richText = false;
            }
            // Font size is clamped to 10..32, and the style's text colour is put back after
            // drawing, because the style is shared.
            _stc.fontSize = Mathf.Clamp(fs, 10, 32);
            Color old = _stc.normal.textColor;
            _stc.normal.textColor = col;
            GUI.Label(r, text, _stc);
            _stc.normal.textColor = old;
        }

        static void DrawShield(float sc, float reserveW)
        {
            // The bar shows the shield clamped to 0..max as a fraction; its colour moves from red
            // when empty to cyan when full.
            int max = Mathf.Max(1, _shieldMax);
            int cur = Mathf.Clamp(_shield, 0, max);
            float padX = 12f * sc;
            float padY = 9f * sc;
            float barH = 16f * sc;
            float barW = 208f * sc;
            float boxW = barW + padX * 2f;
            float boxH = barH + padY * 2f;
            // The bar sits left of the reserved pill width, in the same bottom-right row.
            float x = Screen.width - boxW - 22f * sc - reserveW;
            float y = Screen.height - boxH - 26f * sc;
            Capsule(new Rect(x + 2f * sc, y + 3f * sc, boxW, boxH), new Color(0f, 0f, 0f, 0.26f));
            Capsule(new Rect(x, y, boxW, boxH), new Color(0.48f, 0.7f, 0.95f, 0.2f));
            float innerW = boxW - 2f * sc;
            float innerH = boxH - 2f * sc;
            Capsule(new Rect(x + 1f * sc, y + 1f * sc, innerW, innerH), new Color(0.05f, 0.065f, 0.09f, 0.86f));
            float bx = x + padX;
            float by = y + padY;
            Capsule(new Rect(bx, by, barW, barH), new Color(0.14f, 0.16f, 0.2f, 0.92f));
            float frac = Mathf.Clamp01((float)cur / max);
            Color fillCol = Color.Lerp(new Color(1f, 0.3f, 0.28f), new Color(0.34f, 0.88f, 1f), frac);
            float pulse = 1f;
            // At 25% or less, the fill pulses.
            if (frac <= 0.25f) pulse = 0.72f + 0.28f * Mathf.Abs(Mathf.Sin(Time.time * 4.2f));
            float fillW = Mathf.Max(0f, (barW - 4f * sc) * frac);
            float fillH = barH - 4f * sc;
            if (fillW > 0f && fillH > 0f)
            {
                Color c = fillCol;
                c.a = 0.95f * pulse;
                Capsule(new Rect(bx + 2f * sc, by + 2f * sc, fillW, fillH), c);
                Capsule(new Rect(bx + 2f * sc, by + 2.6f * sc, fillW, fillH * 0.42f), new Color(1f, 1f, 1f, 0.2f * pulse));
            }
            if (Time.time < _shieldFlashAt)
            {
                // The flash fades linearly over the 0.28 s window that ShieldAbsorb set.
                float k = Mathf.Clamp01((_shieldFlashAt - Time.time) / 0.28f);
                Capsule(new Rect(bx + 1f * sc, by + 1f * sc, barW - 2f * sc, barH - 2f * sc), new Color(1f, 1f, 1f, 0.14f * k));
            }
            // The label shows the target's name and the shield count, plus a note when the heal
            // setting is off.
            string label = NameOf(Target) + Lang.R("    护盾 ", "    Shield ") + cur + "/" + max;
            if (BHeal == null || !BHeal.Value) label += Lang.R("    输血关", "    support off");
            Line(x + innerW - 2f * sc, y - 22f * sc, label, Mathf.RoundToInt(13f * sc), new Color(0.82f, 0.92f, 1f, 0.92f), true);
        }

        // 两端圆点 + 中间白条拼成胶囊
        static void Capsule(Rect r, Color c)
        {
            // Draws a capsule as two circles at the ends joined by a white strip. When the rect is
            // no wider than it is tall, one stretched circle is drawn; an empty rect draws
            // nothing.
            if (_dot == null) _dot = MakeDot(64);
            if (r.width <= 0f || r.height <= 0f) return;
            Color old = GUI.color;
            GUI.color = c;
            float d = r.height;
            if (r.width <= d)
                GUI.DrawTexture(r, _dot);
            else
            {
                GUI.DrawTexture(new Rect(r.x, r.y, d, d), _dot);
                GUI.DrawTexture(new Rect(r.x + r.width - d, r.y, d, d), _dot);
                // The strip starts half a height in, so it covers from the centre of the left
                // circle to the centre of the right one.
                GUI.DrawTexture(new Rect(r.x + d * 0.5f, r.y, r.width - d, d), Texture2D.whiteTexture);
            }
            GUI.color = old;
        }

        static Texture2D MakeDot(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[size * size];
            float r = size * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - r;
                    float dy = y + 0.5f - r;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is 1 inside the radius minus one pixel and falls to 0 across the last
                    // pixel, which gives an antialiased edge.
                    float a = Mathf.Clamp01(r - dist);
                    px[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(a * 255f));
                }
            }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Draws bold text on a half-transparent black box with 6 px of horizontal padding; with
        /// rightAlign, x is the right edge of the text.
        /// </summary>
        static void Line(float x, float y, string text, int fs, Color col, bool rightAlign = false)
        {
            if (_st == null)
            {
                _st = new GUIStyle(GUI.skin.label);
                _st.fontStyle = FontStyle.Bold;
                _st.alignment = TextAnchor.MiddleLeft;
                _st.richText = false;
            }
            _st.fontSize = Mathf.Clamp(fs, 10, 32);
            Vector2 size = _st.CalcSize(new GUIContent(text));
            float left = rightAlign ? x - size.x : x;
            Rect bg = new Rect(left - 6f, y - 3f, size.x + 12f, size.y + 6f);
            Color old = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.5f);
            GUI.DrawTexture(bg, Texture2D.whiteTexture);
            GUI.color = old;
            Color oldTxt = _st.normal.textColor;
            _st.normal.textColor = col;
            GUI.Label(bg, text, _st);
            _st.normal.textColor = oldTxt;
        }

        /// <summary>
        /// The rigidbody currently held as kinematic, and its flags from before pinning, which
        /// ReleaseRb restores.
        /// </summary>
        static UnityEngine.Rigidbody _pinnedRb;
        static bool _savedKinematic, _savedGravity;
    }
}
