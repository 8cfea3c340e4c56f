/*
 * On each player spawn, runs state maintenance and then gets portal pins: a host pushes them to
 * its own player and stops, and a client requests a non-forced sync.
 */
using HarmonyLib;

namespace WaypointPortals
{
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class Player_OnSpawned_Rebuild_And_RequestSync
    {
        static void Postfix(Player __instance)
        {
            WPState.Maintenance();

            if (ZNet.instance != null)
            {
                if (ZNet.instance.IsServer())
                {
                    WaypointPortalsServer.SyncPortalsToLocalPlayer();
                    return;
                }
                WaypointPortalsClient.RequestSync(force: false);
            }
        }
    }
}
