/*
 * Checks the HUD that the plug-in draws through OnGUI: its texts, its place near the bottom-right
 * corner of the 1920 by 1080 screen, its font size under the scale setting, and the setting that
 * hides it.
 */
using System.Linq;
using Driver;
using UnityEngine;
using Xunit;

namespace StickHead.Tests
{
    public class HudTests : Rig
    {
        /// <summary>
        /// Labels are cleared before each OnGUI pass, so this finds the text as the last stepped
        /// frame drew it.
        /// </summary>
        private static GUI.Drawn Drawn(string text) => GUI.Labels.Last(l => l.text == text);

        [Fact]
        public void HudShowsRidersStateAndMessageBottomRight()
        {
            Start(Mode.Host);
            Set("1.热键", "甩人按键", "Alpha3");
            World.AddMate("Ann", new Vector3(0f, 1.7f, 0f));
            Bob = World.AddMate("Bob", new Vector3(0f, 0f, 3f));
            World.Wait(0.5f);
            Assert.Contains("有人踩在你头上：按 3 让他落下", Hud);

            AttachTo(Bob);
            World.Wait(0.25f);
            Assert.Equal(new[] { "骑在 Bob（翻滚键落下）", "黏人：Bob（翻滚键落下）" }, Hud);
            GUI.Drawn state = Drawn("骑在 Bob（翻滚键落下）"), message = Drawn("黏人：Bob（翻滚键落下）");
            // The state label's right edge, less 6, sits 24 from the screen's right edge: 1920 -
            // 24 + 6 = 1902.
            Assert.Equal(1920f - 24f, state.rect.x + state.rect.width - 6f, 3);
            Assert.Equal(1080f - 68f - 3f, state.rect.y, 3);
            Assert.Equal(state.rect.y - 28f, message.rect.y, 3);

            // After 1.8 more seconds, 2.05 in all since the message, only the riding state is
            // left.
            World.Wait(1.8f);
            Assert.Equal(new[] { "骑在 Bob（翻滚键落下）" }, Hud);
        }

        [Fact]
        public void HudSettingHidesItAndScaleSizesIt()
        {
            Ride();
            Assert.Equal(13, Drawn("骑在 Bob（翻滚键落下）").fontSize);

            Set("5.显示", "界面缩放", "2");
            World.Step();
            Assert.Equal(26, Drawn("骑在 Bob（翻滚键落下）").fontSize);
            // Scale 2 doubles the font, 13 to 26, and also the 68 offset from the bottom: 1080 -
            // 136 - 3 = 941.
            Assert.Equal(1080f - 136f - 3f, Drawn("骑在 Bob（翻滚键落下）").rect.y, 3);

            Set("5.显示", "显示提示", "false");
            World.Step();
            Assert.Empty(GUI.Labels);
        }
    }
}
