/*
 * Holds the local player's portal pins and the flags of the waypoint flow. Portal data arriving as
 * id, position and name is stored in _portalData first. A minimap pin is then created, or an
 * existing one updated in place, and tracked in _portalPins. Maintenance periodically replays the
 * stored data so missing pins return.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WaypointPortals
{
    internal static class WPState
    {
        // ---- local UI state ----
        internal static bool SelectingDestination = false;
        internal static bool PendingCloseAfterTeleport = false;
        /// <summary>
        /// Set once a full portal list has been applied; cleared each session and when a sync
        /// arrives before the minimap exists.
        /// </summary>
        internal static bool ReceivedServerSync = false;
        private static float _lastMaintenance = 0f;
        private const float MaintenanceInterval = 5f;

        // MP-safe: do NOT use Object.FindObjectsOfType (can corrupt ZDO enumerators).
        private static System.Reflection.FieldInfo _objectsByIDField;

        /// <summary>
        /// Same reflected, lazily run walk over ZDOMan's private object dictionary as the server
        /// uses; yields nothing if the manager or field is missing.
        /// </summary>
        private static IEnumerable<ZDO> EnumerateAllZDOs()
        {
            var zdoman = ZDOMan.instance;
            if (zdoman == null)
                yield break;

            if (_objectsByIDField == null)
                _objectsByIDField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

            var dict = _objectsByIDField?.GetValue(zdoman) as Dictionary<ZDOID, ZDO>;
            if (dict == null)
                yield break;

            foreach (var kv in dict)
            {
                if (kv.Value != null)
                    yield return kv.Value;
            }
        }

        // ---- local waypoint markers on MY client only ----
        internal static float LastWaypointTeleportTime = 0f;
        internal static Vector3 LastWaypointTeleportDest = Vector3.zero;
        private static System.Reflection.FieldInfo _minimapPinsField;
        /// <summary>
        /// Pins created here, keyed by portal id; an entry may point to a pin the minimap no longer
        /// lists, which IsPinStillRegistered detects.
        /// </summary>
        private static readonly Dictionary<ZDOID, Minimap.PinData> _portalPins = new Dictionary<ZDOID, Minimap.PinData>();
        /// <summary>
        /// Last known position and name per portal, kept even without a minimap so Maintenance can
        /// create the pins later.
        /// </summary>
        private static readonly Dictionary<ZDOID, PortalData> _portalData = new Dictionary<ZDOID, PortalData>();

        private sealed class PortalData
        {
            internal Vector3 Position;
            internal string Name;
        }

        internal static void AddOrUpdatePortalPin(TeleportWorld tp)
        {
            if (tp == null || Minimap.instance == null)
                return;

            var zn = tp.GetComponent<ZNetView>();
            if (zn == null)
                return;

            var zdo = zn.GetZDO();
            if (zdo == null)
                return;

            AddOrUpdatePortalPinFromZDO(zdo);
        }

        internal static void AddOrUpdatePortalPinFromZDO(ZDO zdo)
        {
            if (zdo == null || Minimap.instance == null)
                return;

            ZDOID id = zdo.m_uid;
            Vector3 pos = zdo.GetPosition();
            // A stored empty tag gets past the default, so it is replaced too: a tag of "" becomes
            // "Portal".
            string name = zdo.GetString("tag", "Portal");

            if (string.IsNullOrEmpty(name))
                name = "Portal";

            AddOrUpdatePortalPinFromData(id, pos, name);
        }

        /// <summary>
        /// Data is stored before the minimap check, so a call made without a map is kept. A tracked
        /// pin the minimap still lists is edited in place; one it no longer lists is forgotten and
        /// replaced by a new pin. Labels are colorized, so "Home" shows as
        /// "&lt;color=#8EE7FF&gt;Home&lt;/color&gt;".
        /// </summary>
        internal static void AddOrUpdatePortalPinFromData(ZDOID id, Vector3 pos, string name)
        {
            if (string.IsNullOrEmpty(name))
                name = "Portal";

            _portalData[id] = new PortalData()
            {
                Position = pos,
                Name = name
            };

            if (Minimap.instance == null)
                return;

            WPGfx.EnsurePortalSprite();

            if (_portalPins.TryGetValue(id, out Minimap.PinData existing))
            {
                if (IsPinStillRegistered(existing))
                {
                    existing.m_pos = pos;
                    existing.m_name = WPGfx.WPFormatting.Colorize(name);
                    existing.m_type = Minimap.PinType.Icon3;

                    if (WPGfx.PortalPinSprite != null)
                        existing.m_icon = WPGfx.PortalPinSprite;

                    return;
                }

                _portalPins.Remove(id);
            }

            var pin = Minimap.instance.AddPin(
                pos,
                Minimap.PinType.Icon3,
                WPGfx.WPFormatting.Colorize(name),
                false,
                false
            );

            if (pin != null)
            {
                pin.m_save = false;
                pin.m_doubleSize = false;
                pin.m_checked = false;
                pin.m_type = Minimap.PinType.Icon3;

                if (WPGfx.PortalPinSprite != null)
                    pin.m_icon = WPGfx.PortalPinSprite;

                // Only a non-null pin is tracked, so a failed AddPin is tried again on this id's
                // next call.
                _portalPins[id] = pin;
            }
        }

        /// <summary>
        /// Reads Minimap's private m_pins list through a reflected field cached once found and
        /// checks whether it contains the pin, a linear search. Any failure counts as not
        /// registered, which makes callers replace or skip the pin.
        /// </summary>
        private static bool IsPinStillRegistered(Minimap.PinData pin)
        {
            if (pin == null || Minimap.instance == null)
                return false;

            try
            {
                if (_minimapPinsField == null)
                    _minimapPinsField = AccessTools.Field(typeof(Minimap), "m_pins");

                var list = _minimapPinsField?.GetValue(Minimap.instance) as IList<Minimap.PinData>;
                return list != null && list.Contains(pin);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every tracked pin whose id is not in validIds is taken off the map, if still listed, and
        /// dropped from both dictionaries; ids are removed after the loop because a Dictionary
        /// cannot change during its own foreach. An empty set clears all portal pins.
        /// </summary>
        internal static void RemovePinsNotIn(HashSet<ZDOID> validIds)
        {
            if (Minimap.instance == null || validIds == null)
                return;

            List<ZDOID> removeIds = new List<ZDOID>();

            foreach (var kv in _portalPins)
            {
                if (validIds.Contains(kv.Key))
                    continue;

                if (kv.Value != null && IsPinStillRegistered(kv.Value))
                    Minimap.instance.RemovePin(kv.Value);

                removeIds.Add(kv.Key);
            }

            foreach (var id in removeIds)
            {
                _portalPins.Remove(id);
                _portalData.Remove(id);
            }
        }

        /// <summary>
        /// Takes this code's pins off the old minimap when one exists, then clears both
        /// dictionaries, the flags, the last-teleport values and the maintenance timer.
        /// </summary>
        internal static void ResetForNewSession()
        {
            if (Minimap.instance != null)
            {
                foreach (var kv in _portalPins)
                {
                    if (kv.Value != null && IsPinStillRegistered(kv.Value))
                        Minimap.instance.RemovePin(kv.Value);
                }
            }

            _portalPins.Clear();
            _portalData.Clear();
            ReceivedServerSync = false;
            SelectingDestination = false;
            PendingCloseAfterTeleport = false;
            LastWaypointTeleportTime = 0f;
            LastWaypointTeleportDest = Vector3.zero;
            _lastMaintenance = 0f;
        }

        /// <summary>
        /// Keeps _portalData while forgetting pin objects and the cached field, so the next
        /// Maintenance pass adds every pin again from stored data.
        /// </summary>
        internal static void ResetPinsForNewMinimap()
        {
            _portalPins.Clear();
            _minimapPinsField = null;
            _lastMaintenance = 0f;
        }

        internal static void RemovePortalPin(ZDOID id)
        {
            if (Minimap.instance == null)
                return;

            if (_portalPins.TryGetValue(id, out Minimap.PinData existing) && existing != null)
            {
                Minimap.instance.RemovePin(existing);
            }

            _portalPins.Remove(id);
            _portalData.Remove(id);
        }

        private static bool IsPortalZDO(ZDO zdo)
        {
            if (zdo == null || ZNetScene.instance == null)
                return false;

            try
            {
                var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                return prefab != null && prefab.GetComponent<TeleportWorld>() != null;
            }
            catch
            {
                return false;
            }
        }

        internal static void RebuildPinsFromZDOs()
        {
            if (Minimap.instance == null)
                return;

            foreach (ZDO zdo in EnumerateAllZDOs())
            {
                try
                {
                    if (IsPortalZDO(zdo))
                    {
                        AddOrUpdatePortalPinFromZDO(zdo);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes tracked pins whose ZDO ZDOMan no longer holds, and on the server also broadcasts
        /// a destroy for each. A client that already applied a server sync skips the check.
        /// </summary>
        internal static void RemoveMissingPins()
        {
            if (Minimap.instance == null)
                return;

            if (ZNet.instance != null && !ZNet.instance.IsServer() && ReceivedServerSync)
                return;

            var zdoman = ZDOMan.instance;
            if (zdoman == null)
                return;

            List<ZDOID> removeIds = new List<ZDOID>();

            foreach (var kv in _portalPins)
            {
                ZDOID id = kv.Key;
                Minimap.PinData pin = kv.Value;

                ZDO zdo = zdoman.GetZDO(id);
                if (zdo == null)
                {
                    if (pin != null)
                        Minimap.instance.RemovePin(pin);

                    removeIds.Add(id);

                    if (ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        WaypointPortalsServer.NotifyPortalDestroyedById(id);
                    }
                }
            }

            for (int i = 0; i < removeIds.Count; i++)
            {
                _portalPins.Remove(removeIds[i]);
                _portalData.Remove(removeIds[i]);
            }
        }

        /// <summary>
        /// At most once per MaintenanceInterval of unscaled time, replays every stored entry
        /// through AddOrUpdatePortalPinFromData, recreating pins the minimap lost and refreshing
        /// the rest. Entries are copied to a list first because that method writes back into
        /// _portalData.
        /// </summary>
        internal static void Maintenance()
        {
            if (Time.unscaledTime - _lastMaintenance < MaintenanceInterval)
                return;
            _lastMaintenance = Time.unscaledTime;

            if (Minimap.instance == null)
                return;

            var entries = new List<KeyValuePair<ZDOID, PortalData>>(_portalData);

            foreach (var kv in entries)
                AddOrUpdatePortalPinFromData(kv.Key, kv.Value.Position, kv.Value.Name);
        }

        internal static bool IsLocal(Player p) => p != null && p == Player.m_localPlayer;

        /// <summary>
        /// Compares squared distances against maxRange squared: maxRange 10 gives a limit of 100,
        /// so a pin 6 away (36) qualifies and one 11 away (121) does not. The &lt;= test lets a
        /// later equal candidate win; null means nothing in range.
        /// </summary>
        internal static Minimap.PinData FindNearestPortalPin(Vector3 world, float maxRange)
        {
            Minimap.PinData best = null;
            float bestScore = maxRange * maxRange;

            foreach (var kv in _portalPins)
            {
                Minimap.PinData pin = kv.Value;
                if (pin == null)
                    continue;

                float score = (pin.m_pos - world).sqrMagnitude;
                if (score <= bestScore)
                {
                    bestScore = score;
                    best = pin;
                }
            }

            return best;
        }

        /// <summary>
        /// Same squared-distance search over the TeleportWorld objects in the scene, by transform
        /// position.
        /// </summary>
        internal static TeleportWorld FindNearestPortal(Vector3 worldPos, float maxRange)
        {
            TeleportWorld best = null;
            float bestScore = maxRange * maxRange;

            var all = Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; i++)
            {
                Vector3 p = all[i].transform.position;
                float score = (p - worldPos).sqrMagnitude;
                if (score <= bestScore)
                {
                    bestScore = score;
                    best = all[i];
                }
            }

            return best;
        }
    }
}
