/*
 * Loads the plug-in, then checks that it wrote its config file with the language setting and a
 * section and key for every text id, patched the five tumble methods of PlayerTumble under its
 * GUID, and logged its version; destroying its object removes those patches again.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace StickHead.Tests
{
    public class LoadTests : Rig
    {
        private static readonly string[] Patched = { "TumbleRequest", "TumbleSet", "TumbleSetRPC", "TumbleForce", "TumbleTorque" };

        private static bool IsPatched(string method)
        {
            MethodInfo m = AccessTools.Method(typeof(PlayerTumble), method);
            HarmonyLib.Patches info = Harmony.GetPatchInfo(m);
            // Harmony gives no patch info for a method that was never patched, hence the null
            // test; the owners name who patched it.
            return info != null && info.Owners.Contains(StickHeadPlugin.GUID);
        }

        [Fact]
        public void LoadingBindsSettingsPatchesTumblesAndLogs_DestroyUnpatches()
        {
            Start();

            string cfg = File.ReadAllText(CfgPath);
            Assert.Contains("[0.Language]", cfg);
            Assert.Contains("Language = 中文", cfg);
            foreach (string id in Lang.Ids)
            {
                Assert.Contains("[" + Lang.Sec(id, false) + "]", cfg);
                Assert.Contains(Lang.Key(id, false) + " = ", cfg);
            }
            Assert.All(Patched, m => Assert.True(IsPatched(m), m));
            Assert.Contains("StickHead v1.3.1 loaded", Log.ToString());

            // World.Destroy runs the destroy at once, so the patches must be gone before any
            // further frame.
            Driver.World.Destroy(Plugin.gameObject);
            Assert.All(Patched, m => Assert.False(IsPatched(m), m));
        }
    }
}
