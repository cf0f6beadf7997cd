/*
 * Boots the mod as a BepInEx plugin. Awake stores the instance, initialises Stick from the config
 * and Net, and then applies every Harmony patch in the assembly. Update, LateUpdate and OnGUI
 * forward to Stick every frame. OnDestroy shuts Stick down, clears the instance and removes the
 * patches.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace StickHead
{
    [BepInPlugin(GUID, "StickHead 头顶黏人", VERSION)]
    public class StickHeadPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.branonix.stickhead";
        public const string VERSION = "1.3.1";
        /// <summary>
        /// Used by LogInfo and LogWarn; it is null before Awake and after OnDestroy, and logging
        /// then does nothing.
        /// </summary>
        internal static StickHeadPlugin I;
        internal static Harmony H;

        private void Awake()
        {
            I = this;
            // Stick and Net are set up before PatchAll, so the prefixes that call Stick only start
            // running after initialisation.
            Stick.Init(Config);
            Net.Init();
            // A patching failure is only logged, so the mod still loads and ticks without tumble
            // blocking.
            try { H = new Harmony(GUID); H.PatchAll(typeof(Patches).Assembly); Logger.LogInfo("StickHead harmony patched"); }
            catch (Exception e) { Logger.LogWarning("harmony: " + e); }
            Logger.LogInfo("StickHead v" + VERSION + " loaded");
        }
        private void OnDestroy()
        {
            try { Stick.Shutdown(); } catch { }
            I = null;
            try { H?.UnpatchAll(GUID); } catch { }
        }
        internal static void LogInfo(string m) { try { I?.Logger.LogInfo(m); } catch { } }
        internal static void LogWarn(string m) { try { I?.Logger.LogWarning(m); } catch { } }

        /// <summary>
        /// Each frame's exception is caught so later frames still run; only Update logs it.
        /// </summary>
        private void Update()    { try { Stick.Tick(); }     catch (Exception e) { LogWarn("tick: " + e.Message); } }
        private void LateUpdate(){ try { Stick.LateTick(); } catch { } }
        private void OnGUI()     { try { Stick.DrawHud(); }  catch { } }
    }
}

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
