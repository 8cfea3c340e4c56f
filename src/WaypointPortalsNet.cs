/*
 * Keeps players' portal map pins in step with the server's portal ZDOs. The server recognizes
 * portals by prefab hash and sends the full list to a client that asks. It broadcasts an upsert
 * for new or changed portals and, in a periodic sweep, a destroy for each known portal whose ZDO
 * is gone. Clients keep requesting a full sync until one is applied and pass every message to
 * WPState's pin store. A ZNet.Awake postfix resets that store and registers the role's RPCs for
 * each session.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace WaypointPortals
{
    // =========================
    // SERVER (Dedicated or Host)
    // =========================
    internal static class WaypointPortalsServer
    {
        /// <summary>
        /// The routed-RPC instance the handlers were registered on; InitServer runs every server
        /// frame but registers only when this differs from the current instance.
        /// </summary>
        private static ZRoutedRpc _registeredRpc;
        /// <summary>
        /// Ids already sent or broadcast; Maintenance checks each against ZDOMan to detect
        /// destroyed portals.
        /// </summary>
        private static readonly HashSet<ZDOID> _knownPortalIds = new HashSet<ZDOID>();
        /// <summary>
        /// Stable hashes of the names of prefabs that carry a TeleportWorld, compared with ZDO
        /// prefab hashes.
        /// </summary>
        private static readonly HashSet<int> _portalPrefabHashes = new HashSet<int>();
        /// <summary>
        /// Portals caught at ZDO creation whose upsert waits for the next Maintenance flush.
        /// </summary>
        private static readonly HashSet<ZDOID> _pendingCreatedPortalIds = new HashSet<ZDOID>();
        private static bool _portalPrefabHashesBuilt = false;
        private static float _lastMaintenance = 0f;
        private const float MaintenanceInterval = 5f;

        // MP-safe: do NOT use Object.FindObjectsOfType (can corrupt ZDO enumerators).
        private static System.Reflection.FieldInfo _objectsByIDField;

        /// <summary>
        /// Yields the non-null ZDOs of ZDOMan's private m_objectsByID dictionary, read through a
        /// reflected field cached once found. Being an iterator, it does nothing until enumerated;
        /// a missing manager or field yields nothing.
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

        public static void InitServer()
        {
            if (ZRoutedRpc.instance == null)
                return;

            if (ReferenceEquals(_registeredRpc, ZRoutedRpc.instance))
                return;

            _registeredRpc = ZRoutedRpc.instance;

            ZRoutedRpc.instance.Register<ZPackage>("WP_RequestPortalSync", RPC_RequestPortalSync);

            ZRoutedRpc.instance.Register<ZPackage>("WP_PortalUpsert", (sender, pkg) =>
            {
                // Client-only RPCs; server implementations unused.
            });

            ZRoutedRpc.instance.Register<ZPackage>("WP_PortalDestroyed", (sender, pkg) =>
            {
                // Client-only RPCs; server implementations unused.
            });

            WaypointPortalsPlugin.Log.LogInfo("[WaypointPortals] Server RPCs registered");
        }

        /// <summary>
        /// Fills the set once, on the first call made while ZNetScene exists; after the flag is set
        /// the set is not rebuilt.
        /// </summary>
        private static void EnsurePortalPrefabHashes()
        {
            if (_portalPrefabHashesBuilt || ZNetScene.instance == null)
                return;

            _portalPrefabHashes.Clear();

            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab != null && prefab.GetComponent<TeleportWorld>() != null)
                    _portalPrefabHashes.Add(prefab.name.GetStableHashCode());
            }

            _portalPrefabHashesBuilt = true;
            WaypointPortalsPlugin.Log.LogInfo($"[WaypointPortals] Found {_portalPrefabHashes.Count} portal prefab type(s)");
        }

        private static bool IsPortalZDO(ZDO zdo)
        {
            if (zdo == null)
                return false;

            EnsurePortalPrefabHashes();
            return _portalPrefabHashes.Contains(zdo.GetPrefab());
        }

        /// <summary>
        /// Host path that pins portals straight from local ZDOs instead of over RPC, records them
        /// as known, drops pins for portals not found, and marks the sync as received.
        /// </summary>
        internal static void SyncPortalsToLocalPlayer()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            if (Minimap.instance == null || ZDOMan.instance == null)
                return;

            HashSet<ZDOID> seenIds = new HashSet<ZDOID>();
            int count = 0;

            // MP-safe: do NOT use Object.FindObjectsOfType (can corrupt ZDO enumerators).
            foreach (ZDO zdo in EnumerateAllZDOs())
            {
                // A ZDO that throws is skipped so the scan goes on.
                try
                {
                    if (!IsPortalZDO(zdo))
                        continue;

                    _knownPortalIds.Add(zdo.m_uid);
                    seenIds.Add(zdo.m_uid);
                    WPState.AddOrUpdatePortalPinFromData(
                        zdo.m_uid,
                        zdo.GetPosition(),
                        zdo.GetString("tag", "")
                    );
                    count++;
                }
                catch
                {
                }
            }

            WPState.RemovePinsNotIn(seenIds);
            WPState.ReceivedServerSync = true;
            WaypointPortalsPlugin.Log.LogInfo($"[WaypointPortals] Loaded {count} portals directly for local host");
        }

        /// <summary>
        /// Portals are gathered before writing because the package starts with their count,
        /// followed by id, position and tag per portal; two portals give 2, id1, pos1, tag1, id2,
        /// pos2, tag2, which RPC_SyncPortals reads back in that order.
        /// </summary>
        private static void SendAllPortalsToPeer(long peerID)
        {
            var zdoman = ZDOMan.instance;
            if (zdoman == null)
                return;

            List<ZDO> portals = new List<ZDO>();

            // MP-safe: do NOT use Object.FindObjectsOfType (can corrupt ZDO enumerators).
            foreach (ZDO zdo in EnumerateAllZDOs())
            {
                try
                {
                    if (IsPortalZDO(zdo))
                        portals.Add(zdo);
                }
                catch
                {
                }
            }

            // Known ids let Maintenance broadcast a destroy if one of these later disappears.
            foreach (ZDO zdo in portals)
                _knownPortalIds.Add(zdo.m_uid);

            ZPackage pkg = new ZPackage();
            pkg.Write(portals.Count);

            foreach (ZDO zdo in portals)
            {
                pkg.Write(zdo.m_uid);
                pkg.Write(zdo.GetPosition());
                pkg.Write(zdo.GetString("tag", ""));
            }

            WaypointPortalsPlugin.Log.LogInfo($"[WaypointPortals] Sending {portals.Count} portals to peer {peerID}");
            ZRoutedRpc.instance.InvokeRoutedRPC(peerID, "WP_SyncPortals", pkg);
        }

        private static void RPC_RequestPortalSync(long sender, ZPackage pkg)
        {
            WaypointPortalsPlugin.Log.LogInfo($"[WaypointPortals] Received portal sync request from {sender}");
            SendAllPortalsToPeer(sender);
        }

        /// <summary>
        /// Called from the CreateNewZDO postfix; non-portal prefabs and already known portals are
        /// ignored, and the rest are only queued, to be announced by FlushCreatedPortalQueue on the
        /// next Maintenance call.
        /// </summary>
        internal static void QueueCreatedZDO(ZDO zdo, int prefabHash)
        {
            if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            EnsurePortalPrefabHashes();
            if (!_portalPrefabHashes.Contains(prefabHash))
                return;

            if (_knownPortalIds.Contains(zdo.m_uid))
                return;

            _pendingCreatedPortalIds.Add(zdo.m_uid);
        }

        /// <summary>
        /// Broadcasts one portal's id, position and tag as an upsert to target 0L, in the order
        /// RPC_PortalUpsert reads them. The id leaves the queue and joins the known set only after
        /// the checks pass, so while ZRoutedRpc is missing it stays queued.
        /// </summary>
        private static void NotifyPortalChanged(ZDO zdo)
        {
            if (zdo == null || ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            if (ZRoutedRpc.instance == null || !IsPortalZDO(zdo))
                return;

            _pendingCreatedPortalIds.Remove(zdo.m_uid);
            _knownPortalIds.Add(zdo.m_uid);

            ZPackage pkg = new ZPackage();
            pkg.Write(zdo.m_uid);
            pkg.Write(zdo.GetPosition());
            pkg.Write(zdo.GetString("tag", ""));

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "WP_PortalUpsert", pkg);
        }

        internal static void NotifyPortalChanged(TeleportWorld tp)
        {
            if (tp == null)
                return;

            var zn = tp.GetComponent<ZNetView>();
            NotifyPortalChanged(zn != null ? zn.GetZDO() : null);
        }

        /// <summary>
        /// Iterates a copy because NotifyPortalChanged removes ids from the pending set, which a
        /// HashSet forbids during its own foreach. Ids whose ZDO no longer exists are dropped
        /// without a message.
        /// </summary>
        private static void FlushCreatedPortalQueue()
        {
            if (_pendingCreatedPortalIds.Count == 0 || ZDOMan.instance == null)
                return;

            var ids = new ZDOID[_pendingCreatedPortalIds.Count];
            _pendingCreatedPortalIds.CopyTo(ids);

            foreach (var id in ids)
            {
                var zdo = ZDOMan.instance.GetZDO(id);
                if (zdo == null)
                {
                    _pendingCreatedPortalIds.Remove(id);
                    continue;
                }

                NotifyPortalChanged(zdo);
            }
        }

        /// <summary>
        /// The creation queue is flushed on every call, but the stale sweep runs at most once per
        /// MaintenanceInterval of unscaled time; with the last sweep at 5.1 s, calls before 10.1 s
        /// stop after the flush.
        /// </summary>
        internal static void Maintenance()
        {
            FlushCreatedPortalQueue();

            if (Time.unscaledTime - _lastMaintenance < MaintenanceInterval)
                return;
            _lastMaintenance = Time.unscaledTime;

            var zdoman = ZDOMan.instance;
            if (zdoman == null)
                return;

            if (_knownPortalIds.Count == 0)
                return;

            // Stale ids are collected first and removed in a second loop, since the set cannot
            // change while enumerated; the list is allocated only when one is found.
            List<ZDOID> stale = null;
            foreach (var id in _knownPortalIds)
            {
                if (zdoman.GetZDO(id) != null)
                    continue;
                if (stale == null)
                    stale = new List<ZDOID>();
                stale.Add(id);
            }

            if (stale == null)
                return;

            foreach (var id in stale)
            {
                _knownPortalIds.Remove(id);
                NotifyPortalDestroyedById(id);
            }
        }

        internal static void NotifyPortalDestroyedById(ZDOID id)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            if (ZRoutedRpc.instance == null)
                return;

            ZPackage pkg = new ZPackage();
            pkg.Write(id);

            WaypointPortalsPlugin.Log.LogInfo($"[WaypointPortals] Broadcasting portal destroy for {id}");
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "WP_PortalDestroyed", pkg);
        }
    }

    // =========================
    // CLIENT (All clients incl Host)
    // =========================
    internal static class WaypointPortalsClient
    {
        private static ZRoutedRpc _registeredRpc;
        private static float _lastSyncRequest = -9999f;
        /// <summary>
        /// True from sending a request until a full sync arrives; together with _lastSyncRequest it
        /// limits repeats to one per SyncRetryInterval.
        /// </summary>
        private static bool _syncPending = false;
        private const float SyncRetryInterval = 5f;

        public static void InitClient()
        {
            if (ZRoutedRpc.instance == null)
                return;

            if (ReferenceEquals(_registeredRpc, ZRoutedRpc.instance))
                return;

            _registeredRpc = ZRoutedRpc.instance;
            _syncPending = false;
            _lastSyncRequest = -9999f;

            ZRoutedRpc.instance.Register<ZPackage>("WP_SyncPortals", RPC_SyncPortals);

            ZRoutedRpc.instance.Register<ZPackage>("WP_PortalUpsert", RPC_PortalUpsert);

            ZRoutedRpc.instance.Register<ZPackage>("WP_PortalDestroyed", RPC_PortalDestroyed);

            WaypointPortalsPlugin.Log.LogInfo("[WaypointPortals] Client RPCs registered");
        }

        /// <summary>
        /// Only clients send requests. Unless forced, a call is dropped while an earlier request is
        /// pending and under five seconds old; sent at 12 s, a call at 15 s is dropped and one at
        /// 17 s goes out.
        /// </summary>
        public static void RequestSync(bool force = false)
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
                return;
            if (ZNet.instance.IsServer())
                return;

            float now = Time.unscaledTime;
            if (!force && _syncPending && (now - _lastSyncRequest) < SyncRetryInterval)
                return;

            // Use server peer UID as explicit target (0 can resolve as local host in some cases).
            var serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer == null)
                return;

            // Pending state is set only once a server peer exists, so a missing peer leaves the
            // next call free to retry.
            _syncPending = true;
            _lastSyncRequest = now;

            long target = serverPeer.m_uid;
            ZPackage pkg = new ZPackage();
            WaypointPortalsPlugin.Log.LogInfo($"[WaypointPortals] Requesting portal sync from server {target}");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "WP_RequestPortalSync", pkg);
        }

        /// <summary>
        /// Runs each client frame: re-runs InitClient to catch a new ZRoutedRpc, then asks for a
        /// full sync until ReceivedServerSync is set, no more than once per SyncRetryInterval while
        /// a request is pending.
        /// </summary>
        internal static void Maintenance()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
                return;
            if (ZNet.instance.IsServer())
                return;

            InitClient();

            float now = Time.unscaledTime;
            if (!WPState.ReceivedServerSync)
            {
                if (!_syncPending || (now - _lastSyncRequest) >= SyncRetryInterval)
                    RequestSync(force: true);
            }
        }

        /// <summary>
        /// The pending flag is cleared first, so if the minimap is missing the early return leaves
        /// both flags false and the next Maintenance call asks again. Otherwise each entry is
        /// pinned and pins for portals absent from the list are removed, making the list
        /// authoritative.
        /// </summary>
        private static void RPC_SyncPortals(long sender, ZPackage pkg)
        {
            _syncPending = false;
            int count = pkg.ReadInt();
            WaypointPortalsPlugin.Log.LogInfo($"[WaypointPortals] Received portal sync: {count} entries from {sender}");

            if (Minimap.instance == null)
            {
                WPState.ReceivedServerSync = false;
                WaypointPortalsPlugin.Log.LogWarning("[WaypointPortals] Minimap not ready; portal sync will be retried");
                return;
            }

            HashSet<ZDOID> seenIds = new HashSet<ZDOID>();
            for (int i = 0; i < count; i++)
            {
                ZDOID id = pkg.ReadZDOID();
                Vector3 pos = pkg.ReadVector3();
                string name = pkg.ReadString();
                seenIds.Add(id);
                WPState.AddOrUpdatePortalPinFromData(id, pos, name);
            }

            WPState.RemovePinsNotIn(seenIds);
            WPState.ReceivedServerSync = true;
        }

        private static void RPC_PortalUpsert(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            Vector3 pos = pkg.ReadVector3();
            string name = pkg.ReadString();

            WPState.AddOrUpdatePortalPinFromData(id, pos, name);
        }

        private static void RPC_PortalDestroyed(long sender, ZPackage pkg)
        {
            ZDOID id = pkg.ReadZDOID();
            WaypointPortalsPlugin.Log.LogInfo($"[WaypointPortals] Portal destroyed, removing pin {id}");
            WPState.RemovePortalPin(id);
        }
    }

    // =========================
    // SESSION HOOKS
    // =========================

    // Register routed RPCs as early as possible (before ZDO sync can deliver portal pins).
    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class ZNet_Awake_WaypointPortalsNetInit
    {
        /// <summary>
        /// If routed RPCs are not up yet nothing happens here; the Update loop's InitServer or
        /// client Maintenance registers them later.
        /// </summary>
        private static void Postfix(ZNet __instance)
        {
            if (ZRoutedRpc.instance == null)
                return;

            // Clears pins and flags from any earlier session before this one's RPCs deliver
            // portals.
            WPState.ResetForNewSession();

            if (__instance.IsServer())
            {
                WaypointPortalsServer.InitServer();
            }
            else
            {
                WaypointPortalsClient.InitClient();
            }
        }
    }
}
