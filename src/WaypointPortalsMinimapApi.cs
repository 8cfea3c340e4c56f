/*
 * Drives the minimap through reflection by resolving the SetMapMode and ScreenToWorldPoint methods
 * and the MapMode enum once. With these it switches the map between its Large and Small modes and
 * turns the mouse position into a world point. Every entry point returns quietly, or reports
 * false, when a member cannot be found or the call throws.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WaypointPortals
{
    internal static class MapApi
    {
        private static MethodInfo _setMapMode;
        private static MethodInfo _screenToWorld;
        private static Type _mapModeEnum;

        /// <summary>
        /// Each member is looked up only while its cache is null, so a failed lookup is retried on
        /// the next call.
        /// </summary>
        private static void Ensure()
        {
            if (_setMapMode == null)
                _setMapMode = AccessTools.Method(typeof(Minimap), "SetMapMode");

            if (_mapModeEnum == null)
                _mapModeEnum = AccessTools.TypeByName("Minimap+MapMode") ?? typeof(Minimap).GetNestedType("MapMode", BindingFlags.Public | BindingFlags.NonPublic);

            if (_screenToWorld == null)
                _screenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new Type[] { typeof(Vector3) });
        }

        internal static void OpenLarge()
        {
            Ensure();
            var m = Minimap.instance;
            if (m == null || _setMapMode == null || _mapModeEnum == null) return;
            try
            {
                var large = Enum.Parse(_mapModeEnum, "Large", true);
                _setMapMode.Invoke(m, new object[] { large });
            }
            catch { }
        }

        internal static void CloseLarge()
        {
            Ensure();
            var m = Minimap.instance;
            if (m == null || _setMapMode == null || _mapModeEnum == null) return;
            try
            {
                var small = Enum.Parse(_mapModeEnum, "Small", true);
                _setMapMode.Invoke(m, new object[] { small });
            }
            catch { }
        }

        internal static bool TryClickWorld(out Vector3 world)
        {
            Ensure();
            world = Vector3.zero;
            var m = Minimap.instance;
            if (m == null || _screenToWorld == null) return false;
            try
            {
                var obj = _screenToWorld.Invoke(m, new object[] { Input.mousePosition });
                if (obj is Vector3 v) { world = v; return true; }
            }
            catch { }
            return false;
        }
    }
}
