/*
 * Tests how the plug-in's settings follow a switch between Chinese (the default) and English. A
 * switch relabels every entry in place and keeps its value, and the old binding stops resolving.
 * The config menu is rebuilt a short while later, and only if its popup is open. At load, values
 * saved under section names the plug-in no longer uses are moved into the current entries and
 * those sections are deleted. An English file still takes a value saved under a Chinese label.
 */
using System.Collections.Generic;
using Driver;
using UnityEngine;
using Xunit;

namespace StickHead.Tests
{
    public class ConfigTests : Rig
    {
        [Fact]
        public void LanguageSwitchRelabelsInPlaceKeepingValues()
        {
            Ride();
            Set("2.头顶", "高度偏移", "0.3");
            Set("0.Language", "Language", "English");

            string cfg = Cfg;
            Assert.Contains("Language = English", cfg);
            Assert.Contains("[2. Head]", cfg);
            Assert.Contains("Height offset = 0.3", cfg);
            Assert.Contains("## Meters. 0 = standing right on the top surface", cfg);
            Assert.DoesNotContain("高度偏移", cfg);
            Assert.DoesNotContain("[1.热键]", cfg);
            // The old Chinese key is gone from the live table as well as from the file, so any
            // code still holding it would throw.
            Assert.Throws<KeyNotFoundException>(() => Plugin.Config["2.头顶", "高度偏移"]);
            // The switch and riding messages are checked only after a step, so they are not
            // expected to be on the HUD in the same call.
            World.Step();
            Assert.Contains("Switched to English", Hud);
            Assert.Contains("Riding Bob (tumble key to get down)", Hud);

            // The rebuilt table serves the new labels, and what is set there takes effect.
            Set("2. Head", "Height offset", "0");
            World.Step();
            Assert.Equal(1.8f, World.Me.transform.position.y, 3);

            Set("0.Language", "Language", "中文");
            Assert.Contains("高度偏移 = 0", Cfg);
            Assert.DoesNotContain("Height offset", Cfg);
        }

        [Theory]
        [InlineData(true, new[] { "CloseAllPagesAddedOnTop", "CreateModMenu" })]
        [InlineData(false, new string[0])]
        public void ConfigMenuIsRebuiltAfterTheSwitchOnlyWhenItsPopupIsOpen(bool open, string[] calls)
        {
            Start();
            World.SetConfigMenuOpen(open);
            Set("0.Language", "Language", "English");
            World.Step();
            // Nothing is called in the step of the switch itself; after 0.2 s the popup that is
            // open gets exactly these two calls in this order, and a closed one gets none.
            Assert.Empty(REPOConfig.ConfigMenu.Calls);
            World.Wait(0.2f);
            Assert.Equal(calls, REPOConfig.ConfigMenu.Calls);
        }

        [Fact]
        public void SavedValuesAreTakenOverAndLeftoversRemovedAtLoad()
        {
            // The expected outcome shows precedence: 准星角度 keeps 20 from its Chinese section over
            // 40 from the English one, while 提示停留秒数 becomes 4 from "[5. Display]" and not 9 from
            // "[4.显示]". Both shield sections are dropped whole, but the unrelated "[9.Other]"
            // section stays.
            Start(cfg: string.Join("\n",
                "[2. Head]", "Height offset = 0.4",
                "[4.传送]", "准星角度 = 20",
                "[4. Teleport]", "Aim cone = 40",
                "[3. Aim]", "Max distance = 25",
                "[5. Display]", "Message duration = 4",
                "[4.显示]", "提示停留秒数 = 9",
                "[3.护盾]", "护盾值 = 100",
                "[3. Shield]", "护盾值 = 5",
                "[9.Other]", "Foo = 1"));

            string cfg = Cfg;
            Assert.Contains("高度偏移 = 0.4", cfg);
            Assert.Contains("准星角度 = 20", cfg);
            Assert.Contains("最大距离 = 25", cfg);
            Assert.Contains("提示停留秒数 = 4", cfg);
            foreach (string gone in new[] { "[2. Head]", "[4. Teleport]", "[3. Aim]", "[5. Display]", "[4.显示]", "[3.护盾]", "[3. Shield]" })
                Assert.DoesNotContain(gone, cfg);
            Assert.Contains("[9.Other]", cfg);
            Assert.Contains("Foo = 1", cfg);
        }

        [Fact]
        public void EnglishConfigBindsEnglishLabelsAndTakesChineseOnes()
        {
            // The G saved under the Chinese label must carry over, because the G key press below
            // is what starts the ride.
            PlayerAvatar me = Start(cfg: "[0.Language]\nLanguage = English\n[1.热键]\n准星挂载 = G\n");
            Assert.Contains("[1. Hotkeys]", Cfg);
            Assert.DoesNotContain("准星挂载", Cfg);

            Bob = World.AddMate("Bob", new Vector3(0f, 0f, 3f));
            World.Wait(0.5f);
            World.Aim(new Vector3(0f, 0.9f, 3f));
            Key(KeyCode.G);
            Assert.True(Riding);
            Assert.Contains("Stick: Bob (tumble key to get down)", Hud);
        }
    }
}
