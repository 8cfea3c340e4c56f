/*
 * After the minimap wakes, drops pin state tied to the old map, runs maintenance, then gets portal
 * pins again through the server side.
 */
using HarmonyLib;

namespace WaypointPortals
{
    [HarmonyPatch(typeof(Minimap), "Awake")]
    public static class Minimap_Awake_Rebuild
    {
        static void Postfix()
        {
            // Minimap rebuilt/recreated; old pins are gone
            WPState.ResetPinsForNewMinimap();
            WPState.Maintenance();

            if (ZNet.instance != null)
            {
                // A host syncs locally; a client asks the server only while ReceivedServerSync is
                // false, so later minimap rebuilds skip the request.
                if (ZNet.instance.IsServer())
                    WaypointPortalsServer.SyncPortalsToLocalPlayer(); // direct
                else if (!WPState.ReceivedServerSync)
                    WaypointPortalsClient.RequestSync(force: false); // once per session
            }
        }
    }
}
