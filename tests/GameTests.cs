using System;
using System.IO;
using BepInEx;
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
            int from = _output.GetStringBuilder().Length;
            foreach (var command in commands)
            {
                Game.Frame();
                Game.Run(command);
            }
            return _output.ToString().Substring(from);
        }

        private static TeleportWorld Portal() => Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None)[0];

        [Fact]
        public void J1_PluginLoadsPatchesAndUnpatchesOnDestroy()
        {
            Assert.Contains("Waypoint Portals 1.3.0 loaded", _output.ToString());
            Play("portal Lone 0 0");
            Assert.True(Portal().HaveTarget());
            Assert.True(Portal().TargetFound());

            Object.Destroy(Object.FindObjectsByType<BaseUnityPlugin>(FindObjectsSortMode.None)[0].gameObject);
            Assert.False(Portal().HaveTarget());
            Assert.False(Portal().TargetFound());
        }
    }
}
