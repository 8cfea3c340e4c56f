/*
 * After a teleport of the local player that a waypoint click marked as pending, clears both
 * selection flags and closes the large map.
 */
using HarmonyLib;

namespace WaypointPortals
{
    [HarmonyPatch(typeof(Player), "TeleportTo")]
    public static class Player_TeleportTo_WaypointCloseMap
    {
        static void Postfix(Player __instance)
        {
            if (!WPState.IsLocal(__instance)) return;

            // Only close after a waypoint teleport we initiated
            if (!WPState.PendingCloseAfterTeleport) return;

            WPState.PendingCloseAfterTeleport = false;
            WPState.SelectingDestination = false;

            MapApi.CloseLarge();
        }
    }
}
