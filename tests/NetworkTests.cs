/*
 * Runs the built host program as separate dotnet processes, a server or host and a client, and
 * checks what the client shows of the other side's portals. Each HostProcess writes commands to
 * standard input and collects standard output on a background callback, and Until waits for a
 * given line so the test moves in step with the process. The server is started with port 0, and
 * the client gets the port that the server prints.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace WaypointPortals.Tests
{
    // Server and client as two runs of stubs/Host, talking over 127.0.0.1.
    public class NetworkTests
    {
        private sealed class HostProcess : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();
            private int _read;

            public HostProcess(string mode, string port)
            {
                // The first argument is the path of the assembly holding Game, so dotnet runs that
                // program with the mode and port after it.
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
                foreach (var arg in new[] { typeof(Game).Assembly.Location, mode, port })
                    start.ArgumentList.Add(arg);
                _process = Process.Start(start);
                // Lines arrive on another thread, so every use of the buffer takes the same lock.
                _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
                _process.BeginOutputReadLine();
            }

            public void Send(params string[] commands)
            {
                foreach (var command in commands)
                    _process.StandardInput.WriteLine(command);
            }

            // What was printed since the last call, up to and with the first line holding text.
            public string Until(string text)
            {
                // Polls every 50 ms for up to 30 seconds; continue still runs the sleep, and it
                // leaves the lock first, so the output thread can append meanwhile.
                for (var deadline = DateTime.Now.AddSeconds(30); DateTime.Now < deadline; Thread.Sleep(50))
                {
                    lock (_output)
                    {
                        string all = _output.ToString();
                        int at = all.IndexOf(text, _read, StringComparison.Ordinal);
                        // A match counts only once its line has ended, so a half-written line is
                        // never returned; the next search starts at that line's end, so text
                        // already consumed is not found again.
                        int end = at < 0 ? -1 : all.IndexOf('\n', at);
                        if (end < 0)
                            continue;
                        string part = all.Substring(_read, end - _read);
                        _read = end;
                        return part;
                    }
                }
                lock (_output)
                    throw new TimeoutException($"no '{text}' in:\n{_output}");
            }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }

        private static string Port(HostProcess server) => Regex.Match(server.Until("listening on"), @"127\.0\.0\.1:(\d+)").Groups[1].Value;

        [Fact]
        public void AClientGetsEveryPortalOfTheServerAndTeleportsToAFarOne()
        {
            using var server = new HostProcess("server", "0");
            string port = Port(server);
            server.Send("portal Far 1000 1000", "portal Near 10 0", "portals");
            // Waits for the portals listing, so both portals exist before the client connects.
            server.Until("portal Near");

            using var client = new HostProcess("client", port);
            client.Send("wait 1", "pins", "where");
            string pins = client.Until("player at");
            Assert.Contains("2 pin(s)", pins);
            Assert.Contains("pin <color=#8EE7FF>Far</color> at (1000.00, 0.00, 1000.00) Icon3 icon portal_wood_icon", pins);
            Assert.Contains("pin <color=#8EE7FF>Near</color> at (10.00, 0.00, 0.00)", pins);

            // The expected spot is Far's own position, (1000, 1000), raised by 0.5, reached from
            // the client's own portal at the origin.
            client.Send("portal Home 0 0", "use Home", "click 990 1010", "where");
            Assert.Contains("player at (1000.00, 0.50, 1000.00)", client.Until("player at"));
        }

        [Fact]
        public void PortalsBuiltRenamedOrDestroyedOnTheHostShowOnTheClient()
        {
            using var host = new HostProcess("host", "0");
            string port = Port(host);
            host.Send("portal Stay 0 0", "portal Gone 20 0", "portals");
            host.Until("portal Gone");

            using var client = new HostProcess("client", port);
            client.Send("wait 1", "pins", "where");
            Assert.Contains("pin <color=#8EE7FF>Gone</color>", client.Until("player at"));

            // After a portal is built, renamed and destroyed on the host, the client waits 6
            // seconds and must show exactly New and Kept, with no Gone and no Stay.
            host.Send("portal New 50 50", "rename Stay Kept", "destroy Gone", "portals");
            host.Until("portal New");
            client.Send("wait 6", "pins", "where");
            string pins = client.Until("player at");
            Assert.Contains("2 pin(s)", pins);
            Assert.Contains("pin <color=#8EE7FF>New</color> at (50.00, 0.00, 50.00)", pins);
            Assert.Contains("pin <color=#8EE7FF>Kept</color> at (0.00, 0.00, 0.00)", pins);
        }
    }
}
