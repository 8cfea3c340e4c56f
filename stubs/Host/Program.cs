// Stand-in for Valheim and BepInEx around the plug-in: loads it as BepInEx does, builds the
// world in the game's order, runs game frames and turns typed commands into what a player does.
// Start: host PORT (a player hosting), server PORT (dedicated: no player, no map), client PORT.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Game
{
    private const float FrameStep = 0.05f;
    private static uint s_lastId;

    public static void Main(string[] args)
    {
        Start(args[0], int.Parse(args[1]));
        var input = new BlockingCollection<string>();
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;)
                input.Add(line);
            input.Add("quit");
        }) { IsBackground = true }.Start();
        for (bool running = true; running;)
        {
            try
            {
                Frame();
                if (input.TryTake(out var line, (int)(FrameStep * 1000)))
                    running = Run(line);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[Error] {e.InnerException ?? e}");
            }
        }
    }

    public static void Start(string mode, int port)
    {
        // From launch through the menus, the game's clock stands here on entering a world.
        Time.unscaledTime = 60f;
        var manager = new GameObject("BepInEx_Manager");
        // Only WaypointPortals.dll beside the host is loaded; BepInEx's chainloader scans every
        // assembly in its plugins folder and orders plugins by their declared dependencies.
        foreach (var type in Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WaypointPortals.dll")).GetTypes())
        {
            if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                manager.AddComponent(type);
        }

        ZNet.m_isServer = mode != "client";
        ZNet.m_port = port;
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZNet>();
        if (mode == "server")
            return;
        main.AddComponent<Minimap>();
        new GameObject("Player").AddComponent<Player>().OnSpawned();
    }

    /// <summary>
    /// Only Update is sent, and the clock moves a fixed 0.05 seconds per frame; Unity also runs
    /// FixedUpdate and LateUpdate, and its frame times vary.
    /// </summary>
    public static void Frame()
    {
        Time.unscaledTime += FrameStep;
        foreach (var go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
            go.SendMessage("Update");
    }

    // Runs one command; false once the game is closed.
    public static bool Run(string line)
    {
        string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (a.Length == 0 ? "" : a[0])
        {
            case "portal":
                var zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(ZNet.instance.m_uid, ++s_lastId),
                    new Vector3(Number(a[2]), 0f, Number(a[3])), "portal_wood".GetStableHashCode());
                var go = ZNetScene.instance.CreateObject(zdo);
                float yaw = a.Length > 4 ? Number(a[4]) * MathF.PI / 180f : 0f;
                go.transform.rotation = Quaternion.LookRotation(new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw)));
                go.GetComponent<TeleportWorld>().RPC_SetTag(ZNet.instance.m_uid, a[1]);
                break;
            case "rename":
                FindPortal(a[1]).RPC_SetTag(ZNet.instance.m_uid, a[2]);
                break;
            case "destroy":
                var portal = FindPortal(a[1]);
                ZDOMan.instance.DestroyZDO(portal.GetComponent<ZNetView>().GetZDO());
                Object.Destroy(portal.gameObject);
                break;
            case "use":
                FindPortal(a[1]).Teleport(Player.m_localPlayer);
                break;
            case "click":
                Input.mousePosition = new Vector3(Number(a[1]), Number(a[2]), 0f);
                Minimap.instance.OnMapLeftClick();
                break;
            case "map":
                AccessTools.Method(typeof(Minimap), "SetMapMode").Invoke(Minimap.instance,
                    new object[] { a[1] == "large" ? Minimap.MapMode.Large : Minimap.MapMode.Small });
                break;
            case "carry":
                Player.m_localPlayer.m_carriesOre = a[1] == "ore";
                break;
            case "respawn":
                Player.m_localPlayer.OnSpawned();
                break;
            case "wait":
                for (float waited = 0f; waited < Number(a[1]); waited += FrameStep)
                {
                    Frame();
                    Thread.Sleep((int)(FrameStep * 1000));
                }
                break;
            case "pins":
                var pins = (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance);
                Console.WriteLine($"{pins.Count} pin(s)");
                foreach (var pin in pins)
                    Console.WriteLine($"pin {pin.m_name} at {pin.m_pos} {pin.m_type} icon {pin.m_icon?.name}");
                break;
            case "portals":
                foreach (var tw in Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                    Console.WriteLine($"portal {Tag(tw)} at {tw.transform.position} {(tw.m_connected ? "connected" : "not connected")}");
                break;
            case "where":
                var player = Player.m_localPlayer.transform;
                float facing = MathF.Atan2(player.forward.x, player.forward.z) * 180f / MathF.PI;
                Console.WriteLine(FormattableString.Invariant($"player at {player.position} facing {facing:F0} map {Minimap.instance.m_mode}"));
                break;
            case "quit":
                foreach (var o in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
                    Object.Destroy(o);
                return false;
            default:
                Console.WriteLine("commands: portal NAME X Z [YAW], rename NAME NEW, destroy NAME, use NAME, click X Z, " +
                    "map small|large, carry ore|nothing, respawn, wait SECONDS, pins, portals, where, quit");
                break;
        }
        return true;
    }

    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static string Tag(TeleportWorld tw) => tw.GetComponent<ZNetView>().GetZDO().GetString("tag", "");

    private static TeleportWorld FindPortal(string tag)
        => Array.Find(Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None), tw => Tag(tw) == tag)
           ?? throw new ArgumentException($"no portal named {tag}");
}
