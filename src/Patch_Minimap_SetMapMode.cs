/*
 * Reacts to each map mode change. Opening the large map within five seconds of a waypoint
 * teleport, near its destination, closes it again; any other mode ends destination selection.
 */
using HarmonyLib;

namespace WaypointPortals
{
    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    public static class Minimap_SetMapMode_WaypointClear
    {
        static void Postfix(Minimap.MapMode mode)
        {
            // If the large map opens right after our waypoint teleport, close it again.
            if (mode == Minimap.MapMode.Large)
            {
                float dt = UnityEngine.Time.unscaledTime - WPState.LastWaypointTeleportTime;
                // A negative dt would mean the stored time is ahead of the clock, so only the
                // window from 0 up to 5 seconds counts; for example, 3.2 s passes and 5.0 s does
                // not.
                if (dt >= 0f && dt < 5f)
                {
                    var p = Player.m_localPlayer;
                    if (p != null)
                    {
                        UnityEngine.Vector3 now = p.transform.position;
                        float d = (now - WPState.LastWaypointTeleportDest).sqrMagnitude;
                        // The squared distance is compared against 5 squared, so no square root is
                        // needed: 4 m away gives 16 and matches, while 6 m away gives 36 and does
                        // not.
                        if (d < 25f) // within 5m of destination
                        {
                            WPState.SelectingDestination = false;
                            WPState.PendingCloseAfterTeleport = false;
                            MapApi.CloseLarge();
                        }
                    }
                }
            }
            // Any other mode clears the selection
            else
            {
                WPState.SelectingDestination = false;
                WPState.PendingCloseAfterTeleport = false;
            }
        }
    }
}
