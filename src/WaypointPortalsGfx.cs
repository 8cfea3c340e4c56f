/*
 * Finds and caches an icon for portal map pins by scanning the scene's registered prefabs, and
 * supplies a helper that wraps pin labels in a fixed rich-text color.
 */
using UnityEngine;

namespace WaypointPortals
{
    internal static class WPGfx
    {
        internal static Sprite PortalPinSprite;

        /// <summary>
        /// A cached sprite ends the call at once; if no scene or matching prefab exists, the field
        /// stays null and the next call scans again.
        /// </summary>
        internal static void EnsurePortalSprite()
        {
            if (PortalPinSprite != null)
                return;
            var zns = ZNetScene.instance;
            if (zns == null)
                return;

            foreach (var prefab in zns.m_prefabs)
            {
                if (!prefab)
                    continue;
                if (prefab.GetComponent<TeleportWorld>() == null)
                    continue;
                var piece = prefab.GetComponent<Piece>();
                if (piece != null && piece.m_icon != null)
                {
                    PortalPinSprite = piece.m_icon;
                    return;
                }
            }
        }

        internal static class WPFormatting
        {
            public static string Colorize(string text)
            {
                return "<color=#8EE7FF>" + text + "</color>";
            }
        }
    }
}
