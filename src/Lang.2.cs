/*
 * Bilingual text for the plugin's configuration options and messages. A static table holds one row
 * per option: an id, then the section, key and description, each as a Chinese column followed by
 * an English one. Sec, Key and Desc find a row by id and pick a column from a language flag passed
 * in as an argument. R instead chooses between two literal strings using the shared En field. The
 * static constructor copies every row's id into Ids in table order, and Retired marks ids that
 * start with "x_".
 */
using System;
using BepInEx.Configuration;

namespace StickHead
{
    /// <summary>
    /// UI language — English and Simplified Chinese, no third option.
    ///
    /// One row per option (id / section / key / description in both languages); the
    /// <see cref="SecLang"/>|<see cref="KeyLang"/> entry selects the language held in <see cref="En"/>.
    /// </summary>
    internal static class Lang
    {
        /// <summary>
        /// Section name of the language setting; its "0." prefix follows the same numbering scheme
        /// as the sections in the table.
        /// </summary>
        public const string SecLang = "0.Language";
        public const string KeyLang = "Language";

        public static ConfigFile Cfg;
        public static ConfigEntry<string> Entry;
        /// <summary>
        /// The flag R reads: true returns the English string and false the Chinese one. Sec, Key
        /// and Desc do not read it, because they take the language as a parameter.
        /// </summary>
        public static bool En;

        // id, section zh, section en, key zh, key en, desc zh, desc en   (single source of truth)
        private static readonly string[][] T =
        {
            new[]{"hotkey","1.热键","1. Hotkeys","准星挂载","Attach key","准星瞄着队友按一下，传到他头顶并挂上（挂着时按无效，要先按翻滚键落下）","Aim at a teammate and press to hop onto their head. Ignored while attached - press the tumble key to get down first."},
            new[]{"keyshake","1.热键","1. Hotkeys","甩人按键","Shake-off key","默认 F。原生甩人仅本实例拥有主机权限时可用；客机提示受限，不再伪造死亡/血量。",
                  "Default F. Native shake-off requires existing host authority; clients show an unavailable notice. Never spoofs death or HP."},
            new[]{"keyorb","1.热键","1. Hotkeys","灵球按键","Spirit orb key","释放追踪灵球，默认 G。None 为禁用；修改后立即生效。",
                  "Fire the spirit orb (default G). None disables the binding; changes apply immediately."},
            new[]{"keymini","1.热键","1. Hotkeys","三连球按键","Mini-orbs key","释放五轮三连球，默认 Y。None 为禁用。","Release five rounds of mini-orbs (default Y). None disables the binding."},
            new[]{"keydonate","1.热键","1. Hotkeys","输血按键","Transfer key","默认 H。严格客户端版只显示受限提示，不会修改队友血量或扣自己血；None 为禁用。",
                  "Default H. Strict client edition only shows the permission notice; it never changes anyone's HP. None disables this key."},
            new[]{"keydrop","1.热键","1. Hotkeys","额外落下按键","Extra detach key","独立的落下键，默认 None；原游戏翻滚键仍可落下。","Additional detach binding, disabled by default. The game's tumble binding still works."},
            new[]{"height","2.头顶","2. Head","高度偏移","Height offset","米。0 = 正好站在头顶最高点，负数陷进去，正数浮起来","Meters. 0 = standing right on the top surface; negative sinks into the head, positive floats above it."},
            new[]{"crouch","2.头顶","2. Head","蹲下额外补偿","Crouch offset","米。模型蹲下已自动跟随；只有队友蹲下时还偏高才填这个（0.3~0.8）","Meters. Height already follows the model; only raise this if you sit too high while they crouch (0.3-0.8)."},
            new[]{"fwd","2.头顶","2. Head","前后偏移","Forward offset","米。正数往他面朝的方向挪，负数往后挪","Meters. Positive moves toward where your teammate is facing, negative moves back."},
            new[]{"shield","3.护盾","3. Shield","护盾值","Shield points","50~200。挂载时只保护自己：原生回血成功多少才扣多少盾；不救已归零/倒地角色，不修改队友血量。扣空落下，重新挂上刷新。","50-200. Protects only you while attached: shield is charged only for successful native self-healing. No resurrection or teammate HP changes; an empty shield detaches you."},
            new[]{"cde","3.护盾","3. Shield","护盾扣空冷却","Cooldown after shield breaks","秒。护盾扣光被强制落下后，多久才能再挂","Seconds before you can attach again after an empty shield knocks you off."},
            new[]{"cds","3.护盾","3. Shield","主动落下冷却","Cooldown after dropping off","秒。自己按翻滚键落下后，多久才能再挂","Seconds before you can attach again after dropping off yourself."},
            new[]{"tpd","4.传送","4. Teleport","最大距离","Max distance","米。准星传送只在这么远以内生效","Meters. Aim-teleport only works within this range."},
            new[]{"tpa","4.传送","4. Teleport","准星角度","Aim cone","度。准星偏离队友超过这个角度就不算瞄着","Degrees. Beyond this the crosshair no longer counts as aimed at the teammate."},
            new[]{"hud","5.显示","5. Display","显示护盾条","Show shield bar","右下角的护盾条","The shield bar in the bottom-right corner."},
            new[]{"scale","5.显示","5. Display","界面缩放","HUD scale","0.6~2","0.6 - 2"},
            new[]{"msgsec","5.显示","5. Display","提示停留秒数","Message duration","秒。屏幕右下那条提示停留多久","Seconds the on-screen message stays visible."},

            new[]{"heal","7.队友护盾","7. Team shield","开启","Enable","旧设置兼容保留。严格客户端版不修改队友血量，此选项不生效，也不会扣护盾。",
                  "Legacy setting retained for config compatibility. Strict client edition never changes teammate HP; this option has no effect or shield cost."},
            new[]{"x_healhit","7.增益队友","7. Team support","触发阈值","Trigger threshold","队友一次挨打掉这么多血以上才触发（低于这个数不管）","Only triggers when a single hit costs the teammate at least this much HP."},
            new[]{"x_healcost","7.增益队友","7. Team support","扣多少＝回多少","HP moved","从自己身上扣多少血，就给他补多少（一比一）","HP taken from you, and the same amount handed to him - one for one."},
            new[]{"x_healtimes","7.增益队友","7. Team support","最多次数","Max donations","每次挂头顶最多能输几次，挂上去就重置","Donations allowed per attach; resets every time you hop on."},
            new[]{"x_healkeep","7.增益队友","7. Team support","自己最低保留","Your HP floor","自己血量扣完不能低于这个数，否则不输血（防自己死）","Never drop your own HP below this; under it no donation happens (keeps you alive)."},
            new[]{"donate","7.增益队友","7. Team support","允许输血","Enable transfer","旧设置兼容保留，开启后按输血键只提示当前功能受限。严格客户端版不做自定义输血，请使用游戏原生抓取输血。",
                  "Legacy compatibility toggle. Enables only the unavailable notice; strict client edition uses no custom HP transfer. Use native health grabbing instead."},

            new[]{"dbg","6.调试","6. Debug","写日志","Write log","开 = 把识别/挂载/落下写进 BepInEx 日志","On = log scanning / attaching / dropping to the BepInEx console."},
        };

        /// <summary>
        /// One id per table row, in table order: Ids[0] is "hotkey" and the last entry is "dbg".
        /// The retired "x_" ids are included.
        /// </summary>
        public static readonly string[] Ids;

        /// <summary>
        /// Static field initializers run in textual order before this body, so T is already filled
        /// when Ids is sized from it.
        /// </summary>
        static Lang()
        {
            Ids = new string[T.Length];
            // Column 0 of each row is the id, so this copies ids only, with no text in either
            // language.
            for (int i = 0; i < T.Length; i++) Ids[i] = T[i][0];
        }

        /// <summary>
        /// Maps the language flag to a column index. For example, Key with en false passes zh = 3
        /// and reads column 3, while with en true it reads column 4.
        /// </summary>
        private static int ix(bool en, int zh, int e) { return en ? e : zh; }

        /// <summary>
        /// Each of these three lookups does its own linear search through Row, so a loop over Ids
        /// calling all three scans the table three times per id.
        /// </summary>
        public static string Sec(string id, bool en) { return Row(id)[ix(en, 1, 2)]; }
        public static string Key(string id, bool en) { return Row(id)[ix(en, 3, 4)]; }
        public static string Desc(string id, bool en) { return Row(id)[ix(en, 5, 6)]; }
        private static string[] Row(string id)
        {
            // Compares ids with string equality. If two rows ever share an id, only the first one
            // can be reached.
            for (int i = 0; i < T.Length; i++) if (T[i][0] == id) return T[i];
            // An unknown or null id does not throw: it returns the first row, so the caller gets
            // the hotkey texts instead.
            return T[0];
        }

        /// <summary>Retired options carry the "x_" id prefix.</summary>
        public static bool Retired(string id) => id != null && id.StartsWith("x_");

        /// <summary>Picks the UI language for a string given straight-Chinese / straight-English.</summary>
        public static string R(string zh, string en) { return En ? en : zh; }
    }
}
