/*
 * Holds the bilingual text for every config setting and for on-screen messages. Each row of T
 * pairs a setting id with its section, key and description in Chinese and English. Sec, Key and
 * Desc look a row up by id and pick the column for the language passed in. R instead chooses
 * between two literal strings using the shared En flag. Ids exposes the row ids in table order so
 * callers can walk every setting.
 */
using BepInEx.Configuration;

namespace StickHead
{
    internal static class Lang
    {
        public const string SecLang = "0.Language";
        public const string KeyLang = "Language";

        public static ConfigFile Cfg;
        public static ConfigEntry<string> Entry;
        /// <summary>
        /// Language switch read only by R; Sec, Key and Desc ignore it and take the language as an
        /// argument.
        /// </summary>
        public static bool En;

        /// <summary>
        /// Every row has exactly seven columns: 0 is the id, 1/2 the section in Chinese/English,
        /// 3/4 the key, and 5/6 the description; rows with the same section text share one section.
        /// </summary>
        private static readonly string[][] T =
        {
            new[]{"hotkey","1.热键","1. Hotkeys","准星挂载","Attach key",
                "准星瞄着队友按一下，传到他头顶并挂上。挂着时保持僵硬，不会被击打翻滚，只能自己按翻滚键（Q）落下。",
                "Aim at a teammate and press to hop onto their head. While attached you stay stiff and cannot be knocked into a tumble; only your own tumble key (Q) gets you down."},
            new[]{"keyshake","1.热键","1. Hotkeys","甩人按键","Shake-off key",
                "默认 F。有人踩在你头上时按它让他落下（屏幕会提示）：对方也装了本模组时任何玩家都能用；你是房主时还会发起原生翻滚，对没装模组的人也有效。",
                "Default F. When someone stands on your head (a prompt appears) press it to make them get down: works for any player if the rider also has this mod; the host additionally triggers a native tumble, which also works on riders without the mod."},
            new[]{"keydrop","1.热键","1. Hotkeys","额外落下按键","Extra detach key",
                "独立的落下键，默认 None；原游戏翻滚键仍可落下。",
                "Additional detach binding, disabled by default. The game's tumble binding still works."},

            new[]{"height","2.头顶","2. Head","高度偏移","Height offset",
                "米。0 = 正好站在头顶最高点，负数陷进去，正数浮起来",
                "Meters. 0 = standing right on the top surface; negative sinks into the head, positive floats above it."},
            new[]{"crouch","2.头顶","2. Head","蹲下额外补偿","Crouch offset",
                "米。模型蹲下已自动跟随；只有队友蹲下时还偏高才填这个（0.3~0.8）",
                "Meters. Height already follows the model; only raise this if you sit too high while they crouch (0.3-0.8)."},
            new[]{"fwd","2.头顶","2. Head","前后偏移","Forward offset",
                "米。正数往他面朝的方向挪，负数往后挪",
                "Meters. Positive moves toward where your teammate is facing, negative moves back."},

            new[]{"cds","3.落下","3. Drop","落下冷却","Drop cooldown",
                "秒。自己主动按翻滚键落下后，多久才能再挂。默认 3 秒。",
                "Seconds before you can attach again after dropping off yourself. Default 3."},

            new[]{"tpd","4.传送","4. Teleport","最大距离","Max distance",
                "米。准星传送只在这么远以内生效",
                "Meters. Aim-teleport only works within this range."},
            new[]{"tpa","4.传送","4. Teleport","准星角度","Aim cone",
                "度。准星偏离队友超过这个角度就不算瞄着",
                "Degrees. Beyond this the crosshair no longer counts as aimed at the teammate."},

            new[]{"hud","5.显示","5. Display","显示提示","Show messages",
                "右下角的状态和操作提示",
                "Status and operation messages in the bottom-right corner."},
            new[]{"scale","5.显示","5. Display","界面缩放","HUD scale","0.6~2","0.6 - 2"},
            new[]{"msgsec","5.显示","5. Display","提示停留秒数","Message duration",
                "秒。屏幕右下那条提示停留多久",
                "Seconds the on-screen message stays visible."},

            new[]{"dbg","6.调试","6. Debug","写日志","Write log",
                "开 = 把识别/挂载/落下写进 BepInEx 日志",
                "On = log scanning / attaching / dropping to the BepInEx console."},
        };

        public static readonly string[] Ids;

        /// <summary>
        /// Static field initializers run before this body, so T is already filled when Ids is
        /// built, and Ids[i] matches T[i], for example Ids[0] is "hotkey".
        /// </summary>
        static Lang()
        {
            Ids = new string[T.Length];
            for (var i = 0; i < T.Length; i++) Ids[i] = T[i][0];
        }

        /// <summary>
        /// Returns the Chinese column when en is false and the English one otherwise; for Key with
        /// en true this gives column 4.
        /// </summary>
        private static int ix(bool en, int zh, int enIx) { return en ? enIx : zh; }

        public static string Sec(string id, bool en) { return Row(id)[ix(en, 1, 2)]; }
        public static string Key(string id, bool en) { return Row(id)[ix(en, 3, 4)]; }
        public static string Desc(string id, bool en) { return Row(id)[ix(en, 5, 6)]; }

        /// <summary>
        /// Linear search by exact, case-sensitive id over the small table.
        /// </summary>
        private static string[] Row(string id)
        {
            for (var i = 0; i < T.Length; i++) if (T[i][0] == id) return T[i];
            // An unknown id falls back to the first row, so a mistyped id yields the hotkey texts
            // rather than an error.
            return T[0];
        }

        /// <summary>
        /// Used for message strings that are not in the table, such as HUD text.
        /// </summary>
        public static string R(string zh, string en) { return En ? en : zh; }
    }
}
