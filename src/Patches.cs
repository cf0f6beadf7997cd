/*
 * Harmony prefixes on PlayerTumble ask Stick whether a tumble request, state set, network RPC,
 * force or torque should be suppressed. Returning false from a prefix skips the original method,
 * so each prefix returns the inverse of Stick's answer.
 */
using HarmonyLib;
using Photon.Pun;

namespace StickHead
{
    // 防止头顶黏人时被“挤出去”而栽倒。

    internal static class Patches
    {
        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleRequest))]
        internal static class P_TumbleRequest
        {
            /// <summary>
            /// Only calls with the first flag true and the second false reach Stick; every other
            /// combination runs the original unchanged.
            /// </summary>
            private static bool Prefix(PlayerTumble __instance, bool __0, bool __1)
            {
                if (!__0) return true;
                if (__1) return true;
                return !Stick.BlockExternalTumble(__instance);
            }
        }

        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet))]
        internal static class P_TumbleSet
        {
            private static bool Prefix(PlayerTumble __instance, bool __0, bool __1)
            {
                // Both flags go to Stick unfiltered, so Stick handles every combination itself.
                return !Stick.BlockTumbleSet(__instance, __0, __1);
            }
        }

        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSetRPC))]
        internal static class P_TumbleSetRPC
        {
            private static bool Prefix(PlayerTumble __instance, bool __0, bool __1, int __2, PhotonMessageInfo __3)
            {
                // All four RPC arguments, including the sender info, are passed to Stick.
                return !Stick.AbsorbTumbleRpc(__instance, __0, __1, __2, __3);
            }
        }

        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleForce))]
        internal static class P_TumbleForce
        {
            /// <summary>
            /// Force and torque use the same check as TumbleRequest, with no argument filter.
            /// </summary>
            private static bool Prefix(PlayerTumble __instance) { return !Stick.BlockExternalTumble(__instance); }
        }

        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleTorque))]
        internal static class P_TumbleTorque
        {
            private static bool Prefix(PlayerTumble __instance) { return !Stick.BlockExternalTumble(__instance); }
        }
    }
}
