using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Skate.Online;
using UnityEngine;
using Xunit;

namespace Skate.Tests
{
    /// <summary>The game in a relay room with a second player.</summary>
    public class OnlineTests : World
    {
        Process _relay;

        /// <summary>One frame, about as long as a real one, so the game's clock keeps pace with the network.</summary>
        static void Frame()
        {
            Engine.Step();
            Thread.Sleep(16);
        }

        /// <summary>Runs frames until the condition holds or the seconds are up.</summary>
        static bool Until(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                Frame();
            }
            return true;
        }

        [Fact]
        public async Task GhostBoardAndNametagOfASecondPlayer()
        {
            // The built relay beside this test's output, on a port nothing else holds.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string bin = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Skate.Tests"), Path.Combine("stubs", "relay"));
            _relay = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(bin, "relay.dll")}\" --port {port}")
            { RedirectStandardOutput = true, RedirectStandardError = true });
            string relay = $"ws://127.0.0.1:{port}/online_games/skate/play";
            Environment.SetEnvironmentVariable("SKATE_RELAY", relay);
            Assert.True(Until(() => { try { new TcpClient("127.0.0.1", port).Dispose(); return true; } catch (SocketException) { return false; } }, 20));

            StartGame();
            Send("tap enter");
            Assert.True(Until(() => Screen().Contains("ONLINE  1/8"), 10));

            // The other player: a plain socket in the same room, speaking WorldState lines.
            var peer = new ClientWebSocket();
            await peer.ConnectAsync(new Uri($"{relay}/relay/ws/world?map={OnlineWorld.Instance.MapId}"), new CancellationTokenSource(5000).Token);
            var heard = new ConcurrentQueue<string>();
            var reader = new Thread(() =>
            {
                var buf = new byte[16384];
                try
                {
                    while (peer.State == WebSocketState.Open)
                    {
                        var r = peer.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                        heard.Enqueue(Encoding.UTF8.GetString(buf, 0, r.Count));
                    }
                }
                catch (AggregateException) { }
            }) { IsBackground = true };
            reader.Start();

            var state = new WorldState { name = "Rival", rot = Quaternion.identity, hiScore = 4200, score = 310 };
            async Task Ride(float seconds)
            {
                for (int i = 0; i < seconds * 60f; i++)
                {
                    if (i % 4 == 0)
                    {
                        state.time = Time.unscaledTime;
                        state.pos = new Vector3(0f, 0f, 3f * Time.unscaledTime);
                        await peer.SendAsync(Encoding.UTF8.GetBytes(state.Encode()), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    Frame();
                }
            }
            await Ride(2f);

            Assert.True(Until(() => Screen().Contains("  Rival"), 5));
            string screen = Screen();
            Assert.Contains("ONLINE  2/8", screen);
            Assert.Contains("  Rival", screen);
            Assert.Contains("  4,200", screen);
            Assert.Contains("  310", screen);
            // The ghost rides a fraction of a second behind the peer (whose clock is the game's here).
            float now = Time.unscaledTime;
            var m = Regex.Match(Send("where Ghost Rival"), @"position \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
            float z = float.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            Assert.InRange(now - z / 3f, 0.2f, 1.5f);
            // Its tag is drawn on screen over it, and the peer hears the game's own skater.
            m = Regex.Match(screen, @"(\d+) (\d+) 200 20  Rival\n");
            Assert.InRange(int.Parse(m.Groups[1].Value) + 100, 0, 1280);
            Assert.InRange(int.Parse(m.Groups[2].Value), 0, 720);
            Assert.Contains(heard, l => l.StartsWith("P,") && l.Contains("," + OnlineWorld.Instance.PlayerName + ","));

            state.paused = true;
            await Ride(0.5f);
            Assert.True(Until(() => Screen().Contains("200 16  paused"), 5));

            // Leaving removes the row and the ghost.
            await peer.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            Assert.True(Until(() => Screen().Contains("ONLINE  1/8"), 10));
            Assert.Contains("no object named Ghost Rival", Send("where Ghost Rival"));

            // The relay going away leaves the game offline.
            _relay.Kill();
            Assert.True(Until(() => Screen().Contains("Offline"), 10));
        }

        public override void Dispose()
        {
            base.Dispose();
            if (_relay != null && !_relay.HasExited) _relay.Kill();
            _relay?.Dispose();
        }
    }
}
