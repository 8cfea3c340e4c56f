/*
 * Keeps portal pins current and makes portals report a target: portal updates and tag changes
 * refresh the pin, and both target checks are forced true.
 */
using HarmonyLib;

namespace WaypointPortals
{
    [HarmonyPatch(typeof(TeleportWorld), "UpdatePortal")]
    public static class TeleportWorld_UpdatePortal_Pin
    {
        static void Postfix(TeleportWorld __instance)
        {
            WPState.AddOrUpdatePortalPin(__instance);
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "HaveTarget")]
    public static class TeleportWorld_HaveTarget_AlwaysTrue
    {
        /// <summary>
        /// This runs after the game's own check and overwrites its result, so it passes for every
        /// portal.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            __result = true;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "TargetFound")]
    public static class TeleportWorld_TargetFound_AlwaysTrue
    {
        static void Postfix(ref bool __result)
        {
            __result = true;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
    public static class TeleportWorld_RPC_SetTag_UpdatePin
    {
        static void Postfix(TeleportWorld __instance)
        {
            WPState.AddOrUpdatePortalPin(__instance);

            // Only the host calls NotifyPortalChanged; on a client, a tag change only updates the
            // local pin.
            if (ZNet.instance != null && ZNet.instance.IsServer())
                WaypointPortalsServer.NotifyPortalChanged(__instance);
        }
    }
}
