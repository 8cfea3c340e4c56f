using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WaypointPortals
{
    // ===== Intercept portal click -> select destination flow =====
    [HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    public static class TeleportWorld_Teleport_Intercept
    {
        // Show the prompt and abort vanilla teleport on OUR client
        private static bool Prefix(TeleportWorld __instance, Player player)
        {
            // Only the local player's teleport is intercepted.
            if (!WPState.IsLocal(player))
                return true; // remote clients use vanilla

            // Puts the UI into destination-selection mode and opens the large map. Returning false
            // skips the vanilla teleport.
            WPState.SelectingDestination = true;
            WPState.PendingCloseAfterTeleport = false;
            MapApi.OpenLarge();

            return false; // Skip vanilla
        }
    }

    // ===== Capture new TeleportWorld ZDOs on the ZDO server =====
    [HarmonyPatch]
    public static class ZDOMan_CreateNewZDO_PortalHook
    {
        // Patch the overload that has (ZDOID, Vector3, int).
        private static MethodBase TargetMethod()
        {
            // The overload is picked by its parameter types, (ZDOID, Vector3, int).
            return AccessTools.Method(typeof(ZDOMan), "CreateNewZDO", new Type[] { typeof(ZDOID), typeof(Vector3), typeof(int) });
        }

        private static void Postfix(ZDO __result, object[] __args)
        {
            if (__result == null || __args == null || __args.Length < 3)
                return;

            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            // __args[2] is the int prefab hash of the patched overload.
            int prefabHash = (int)__args[2];
            WaypointPortalsServer.QueueCreatedZDO(__result, prefabHash);
        }
    }

    // ===== Sync newly placed portals to everyone =====
    [HarmonyPatch(typeof(TeleportWorld), "Awake")]
    public static class TeleportWorld_Awake_Pin
    {
        /// <summary>
        /// Runs for every loaded portal. The pin is added locally on any machine, but the broadcast
        /// goes out only from the server.
        /// </summary>
        private static void Postfix(TeleportWorld __instance)
        {
            WPState.AddOrUpdatePortalPin(__instance);

            if (ZNet.instance != null && ZNet.instance.IsServer())
                WaypointPortalsServer.NotifyPortalChanged(__instance);
        }
    }
}
