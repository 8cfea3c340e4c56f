/*
 * BepInEx entry point that applies every Harmony patch in the assembly when loaded and removes
 * them when destroyed. Each frame, once ZNet and routed RPCs exist, it runs the upkeep for the
 * local role.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace WaypointPortals
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class WaypointPortalsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "dev.example.waypoint-portals";
        public const string PluginName = "Waypoint Portals";
        public const string PluginVersion = "1.3.0";

        internal static ManualLogSource Log;
        internal static Harmony Harmony;

        private void Awake()
        {
            Log = Logger;
            Harmony = new Harmony(PluginGuid);
            Harmony.PatchAll();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        private void Update()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null)
                return;

            // On the server the registration check runs before server upkeep and the pin refresh;
            // on a client the pin refresh comes first and client Maintenance calls InitClient
            // itself.
            if (ZNet.instance.IsServer())
            {
                WaypointPortalsServer.InitServer();
                WaypointPortalsServer.Maintenance();
                WPState.Maintenance();
            }
            else
            {
                WPState.Maintenance();
                WaypointPortalsClient.Maintenance();
            }
        }

        private void OnDestroy()
        {
            Harmony?.UnpatchSelf();
        }
    }
}
