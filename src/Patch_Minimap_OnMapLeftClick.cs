using UnityEngine;
using HarmonyLib;

namespace WaypointPortals
{
    [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
    public static class Minimap_OnMapLeftClick_WaypointTeleport
    {
        /// <summary>
        /// Returning true lets the normal map click run. Only a click while selecting, near a
        /// portal pin, with a local player, is consumed.
        /// </summary>
        static bool Prefix()
        {
            if (!WPState.SelectingDestination)
                return true;

            Vector3 wp;
            if (!MapApi.TryClickWorld(out wp))
                return true;

            // The pin must lie within 300 units of the clicked world point.
            var pin = WPState.FindNearestPortalPin(wp, 300f);
            if (pin == null)
                return true;

            var player = Player.m_localPlayer;
            if (player == null)
                return true;

            // Block waypoint teleport if the local player can't teleport
            try
            {
                if (!player.IsTeleportable())
                {
                    // Give user feedback (standard Valheim message)
                    player.Message(MessageHud.MessageType.Center, "$msg_noteleport_carry");

                    // Keep the selection behavior consistent: cancel waypoint selection mode
                    WPState.SelectingDestination = false;
                    WPState.PendingCloseAfterTeleport = false;

                    // Consume the click so the map doesn't do the normal teleport selection
                    return false;
                }
            }
            catch
            {
                // If something unexpected happens, fail open.
            }

            // A pin may have no portal object within 10 units, so the code falls back to the pin
            // position.
            TeleportWorld tw = WPState.FindNearestPortal(pin.m_pos, 10f);
            Vector3 dest;
            Quaternion rot;

            if (tw != null)
            {
                // Spawn in front of the actual portal (in world space via portal transform)
                Vector3 forward = tw.transform.forward;
                // Flattening keeps the spawn point level. A portal facing straight up or down
                // leaves a near-zero vector, so world forward is used instead.
                forward.y = 0f;

                if (forward.sqrMagnitude < 0.001f)
                    forward = Vector3.forward;

                forward.Normalize();

                float push = 4f;
                // For a portal at (10, 30, 0) facing +z, the destination is (10, 30.5, 4), facing
                // +z.
                dest = tw.transform.position + forward * push;
                dest.y = tw.transform.position.y + 0.5f;

                rot = Quaternion.LookRotation(forward);
            }
            else
            {
                // Fallback: no portal found, use pin position + a small upward nudge
                dest = pin.m_pos + Vector3.up * 0.5f;
                rot = Quaternion.identity;
            }

            // These must be set before TeleportTo, because its postfix checks the pending flag
            // during the call.
            WPState.LastWaypointTeleportTime = Time.unscaledTime;
            WPState.LastWaypointTeleportDest = dest;
            WPState.PendingCloseAfterTeleport = true;

            player.TeleportTo(dest, rot, distantTeleport: true);
            return false;
        }
    }
}
