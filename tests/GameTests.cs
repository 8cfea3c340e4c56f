/*
 * Runs one hosted world inside the test process and checks the plug-in by what the game prints and
 * by the stubbed objects. The constructor captures console output and starts the game, Dispose
 * quits it, and Play runs the commands a frame apart and returns only their new text, while Portal
 * and Pins reach state that the commands don't.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plug-in's state and patches are static: one game at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WaypointPortals.Tests
{
    // A hosted world in this process, started and driven as stubs/Host does.
    public class GameTests : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();

        public GameTests()
        {
            Console.SetOut(_output);
            Game.Start("host", 0);
        }

        public void Dispose() => Game.Run("quit");

        // Runs the commands, a frame before each, and gives what they printed.
        private string Play(params string[] commands)
        {
            // Only text added after this length is returned, so start-up output and earlier calls
            // are left out.
            int from = _output.GetStringBuilder().Length;
            foreach (var command in commands)
            {
                Game.Frame();
                Game.Run(command);
            }
            return _output.ToString().Substring(from);
        }

        /// <summary>
        /// The scene order is unspecified, so callers either have one portal or assert only what
        /// holds whichever portal comes back.
        /// </summary>
        private static TeleportWorld Portal() => Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)[0];

        /// <summary>
        /// m_pins is private to Minimap, so it is read through reflection.
        /// </summary>
        private static List<Minimap.PinData> Pins() => (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(Minimap.instance);

        [Fact]
        public void PluginLoadsPatchesAndUnpatchesOnDestroy()
        {
            Assert.Contains("Waypoint Portals 1.3.0 loaded", _output.ToString());
            Play("portal Lone 0 0");
            // A lone portal has no partner with the same tag, so the stub alone answers false;
            // true here comes from the patches, and false returns once the plug-in's object is
            // destroyed.
            Assert.True(Portal().HaveTarget());
            Assert.True(Portal().TargetFound());

            Object.Destroy(Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsSortMode.None)[0].gameObject);
            Assert.False(Portal().HaveTarget());
            Assert.False(Portal().TargetFound());
        }

        [Fact]
        public void EachPortalHasOnePinNamedByItsTag()
        {
            string pins = Play("portal Home 0 0", "portal Mine 100 50", "rename Mine Ore", "pins");
            Assert.Contains("2 pin(s)", pins);
            Assert.Contains("pin <color=#8EE7FF>Home</color> at (0.00, 0.00, 0.00) Icon3 icon portal_wood_icon", pins);
            Assert.Contains("pin <color=#8EE7FF>Ore</color> at (100.00, 0.00, 50.00) Icon3 icon portal_wood_icon", pins);

            // After one portal's tag is cleared and a pin removed, a few seconds of frames bring
            // back one pin per portal, with the untagged one named Portal.
            Portal().RPC_SetTag(0, "");
            Minimap.instance.RemovePin(Pins()[1]);
            pins = Play("wait 5", "pins");
            Assert.Contains("2 pin(s)", pins);
            Assert.Contains("pin <color=#8EE7FF>Portal</color>", pins);
        }

        [Fact]
        public void EveryPortalIsConnected()
        {
            string portals = Play("portal Home 0 0", "portal Mine 100 50", "portals");
            Assert.Contains("portal Home at (0.00, 0.00, 0.00) connected", portals);
            Assert.Contains("portal Mine at (100.00, 0.00, 50.00) connected", portals);
        }

        [Fact]
        public void UsingAPortalOpensTheLargeMapInsteadOfTeleporting()
        {
            // The Twin pair would let the game teleport; instead the player stays at the origin
            // and the large map opens.
            string shown = Play("portal Twin 0 0", "portal Twin 100 0", "use Twin", "where");
            Assert.Contains("player at (0.00, 0.00, 0.00) facing 0 map Large", shown);
        }

        [Fact]
        public void ClickNearAPinTeleportsInFrontOfThatPortal()
        {
            // Mine is turned to face 90, so its forward is +x: (104, 0.5, 50) is 4 in front of it
            // and 0.5 up, and the map is small again after the jump.
            string shown = Play("portal Home 0 0", "portal Mine 100 50 90", "use Home", "click 250 50", "where");
            Assert.Contains("player at (104.00, 0.50, 50.00) facing 90 map Small", shown);

            shown = Play("map large", "where");
            Assert.Contains("Map: Large" + Environment.NewLine + "Map: Small", shown);
            Assert.Contains("map Small", shown);
        }

        [Fact]
        public void ClickFarFromPinsOrAfterTheMapClosesIsTheMapsOwn()
        {
            // A click far from every pin falls through to the map's own handler; once the map is
            // made small, even a click on Mine does too.
            string shown = Play("portal Home 0 0", "portal Mine 100 50", "use Home", "click 500 500", "where");
            Assert.Contains("Map: clicked at (500.00, 0.00, 500.00)", shown);
            Assert.Contains("player at (0.00, 0.00, 0.00) facing 0 map Large", shown);

            shown = Play("map small", "click 100 50", "where");
            Assert.Contains("Map: clicked at (100.00, 0.00, 50.00)", shown);
            Assert.Contains("player at (0.00, 0.00, 0.00)", shown);
        }

        [Fact]
        public void CarryingOreTheClickIsRefusedAndEndsTheChoice()
        {
            // The first click is refused with the game's message, and the second reaches the map,
            // so the refusal ended the choice.
            string shown = Play("portal Home 0 0", "portal Mine 100 50", "carry ore", "use Home", "click 100 50", "click 100 50", "where");
            Assert.Contains("Message (Center): $msg_noteleport_carry", shown);
            Assert.Contains("Map: clicked at (100.00, 0.00, 50.00)", shown);
            Assert.Contains("player at (0.00, 0.00, 0.00)", shown);
        }

        [Fact]
        public void TheHostsMapLoadsPortalsFromTheWorldsZDOs()
        {
            Play("portal Home 0 0", "portal Gone 10 0", "destroy Gone");
            // A portal of the world that is not loaded near the player.
            ZDOMan.instance.CreateNewZDO(new ZDOID(1, 1), new Vector3(900f, 0f, 900f), "portal_wood".GetStableHashCode());
            // Respawning loads portals from the host's ZDOs: Home and the bare one at (900, 0,
            // 900), which has no tag and so is named Portal; Gone's destroyed ZDO gives no pin.
            string pins = Play("respawn", "pins");
            Assert.Contains("Loaded 2 portals directly for local host", pins);
            Assert.Contains("2 pin(s)", pins);
            Assert.Contains("pin <color=#8EE7FF>Portal</color> at (900.00, 0.00, 900.00)", pins);
            Assert.DoesNotContain("Gone", pins);
        }

        [Fact]
        public void ANewSessionClearsPinsAndChoiceAndRegistersRpcs()
        {
            Play("portal Home 0 0", "use Home");
            Game.Run("quit");
            Game.Start("host", 0);
            string shown = Play("wait 5", "pins", "portal Mine 100 50", "click 100 50");
            // Splitting on the marker gives one more piece than there are matches, so 2 means one
            // registration per session; the old choice is gone, so the click goes to the map.
            Assert.Equal(2, _output.ToString().Split("Server RPCs registered").Length - 1);
            Assert.Contains("0 pin(s)", shown);
            Assert.Contains("Map: clicked at (100.00, 0.00, 50.00)", shown);
        }
    }
}
