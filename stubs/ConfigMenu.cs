// Stand-in for the config menu mod: the two types that the plug-in finds by name to rebuild the
// menu's page after a language switch. They only record that they were called.
using System.Collections.Generic;

namespace MenuLib
{
    public static class MenuAPI
    {
        public static void CloseAllPagesAddedOnTop() => REPOConfig.ConfigMenu.Calls.Add("CloseAllPagesAddedOnTop");
    }
}

namespace REPOConfig
{
    public static class ConfigMenu
    {
        /// <summary>Whether the menu's popup page is open.</summary>
        public static bool hasPopupMenuOpened;
        /// <summary>The calls made to the menu, in order.</summary>
        public static readonly List<string> Calls = new List<string>();

        public static void CreateModMenu() => Calls.Add("CreateModMenu");
    }
}
