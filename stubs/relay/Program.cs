// Stand-in for the game's online relay server, for local runs and tests. It listens on
// 127.0.0.1 only (default port 8790, "-- --port N" to change it) and covers just what
// src/Online/WsLink.cs and OnlineWorld.cs use: a WebSocket at <any base>/relay/ws/world?map=ID,
// one room of up to 8 players per map id, and these text lines:
//   to the joiner:       J,pid,map,players,capacity
//   to the whole room:   N,players,capacity            (on every join and leave)
//   to the others:       P,pid,<message>               (each message a player sends)
//   to the others:       L,pid                         (when a player leaves)
// A joiner of a full room is closed with 1008 (policy violation). Nothing is stored.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Relay
{
    /// <summary>The relay stand-in: rooms keyed by map id, each relaying text lines between its players.</summary>
    public static class Program
    {
        /// <summary>Players per room.</summary>
        public const int Capacity = 8;

        private static readonly Dictionary<string, List<Player>> _rooms = new Dictionary<string, List<Player>>();
        private static int _nextPid;
        private static CancellationToken _stopping;

        /// <summary>Starts the server on 127.0.0.1 at the port from --port (default 8790).</summary>
        public static void Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            int port = builder.Configuration.GetValue("port", 8790);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
            WebApplication app = builder.Build();
            _stopping = app.Lifetime.ApplicationStopping;
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
            app.Run(Handle);
            Console.WriteLine($"relay stand-in on ws://127.0.0.1:{port}/relay/ws/world?map=ID");
            app.Run();
        }

        private static async Task Handle(HttpContext ctx)
        {
            // Any base path is accepted, as long as it ends in /relay/ws/world.
            string map = ctx.Request.Query["map"].ToString();
            bool found = ctx.Request.Path.Value.EndsWith("/relay/ws/world", StringComparison.Ordinal);
            if (!found || !ctx.WebSockets.IsWebSocketRequest || map.Length == 0)
            {
                ctx.Response.StatusCode = found ? StatusCodes.Status400BadRequest : StatusCodes.Status404NotFound;
                return;
            }
            WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var me = new Player(Interlocked.Increment(ref _nextPid).ToString(), ws);
            List<Player> room;
            lock (_rooms)
            {
                if (!_rooms.TryGetValue(map, out room)) _rooms[map] = room = new List<Player>();
                if (room.Count >= Capacity) room = null;
                else
                {
                    room.Add(me);
                    me.Post($"J,{me.Id},{map},{room.Count},{Capacity}");
                    foreach (Player p in room) p.Post($"N,{room.Count},{Capacity}");
                }
            }
            if (room == null)
            {
                using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                try { await ws.CloseAsync(WebSocketCloseStatus.PolicyViolation, "room full", wait.Token); }
                catch { }
                return;
            }

            Task writer = me.WriteLoop();
            try
            {
                // Stopping the relay drops its players at once, as a server going down would,
                // rather than waiting for them to leave.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, _stopping);
                await ReadLoop(me, room, stop.Token);
            }
            catch { /* aborted or broken socket: treated as a leave */ }
            lock (_rooms)
            {
                room.Remove(me);
                if (room.Count == 0) _rooms.Remove(map);
                foreach (Player p in room)
                {
                    p.Post("L," + me.Id);
                    p.Post($"N,{room.Count},{Capacity}");
                }
            }
            // The writer gets a moment to flush; a socket that will not take it is dropped.
            me.Outbox.Writer.TryComplete();
            await Task.WhenAny(writer, Task.Delay(TimeSpan.FromSeconds(5)));
            try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
            catch { }
        }

        private static async Task ReadLoop(Player me, List<Player> room, CancellationToken ct)
        {
            var chunk = new byte[4096];
            var message = new List<byte>();
            while (me.Socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult r = await me.Socket.ReceiveAsync(new ArraySegment<byte>(chunk), ct);
                if (r.MessageType == WebSocketMessageType.Close) return;
                message.AddRange(new ArraySegment<byte>(chunk, 0, r.Count));
                if (!r.EndOfMessage) continue;
                string text = r.MessageType == WebSocketMessageType.Text ? Encoding.UTF8.GetString(message.ToArray()) : "";
                message.Clear();
                string relayed = $"P,{me.Id},{text}";
                lock (_rooms)
                    foreach (Player p in room)
                        if (p != me) p.Post(relayed);
            }
        }

        private sealed class Player(string id, WebSocket socket)
        {
            public readonly string Id = id;
            public readonly WebSocket Socket = socket;
            // A slow reader loses its oldest lines instead of holding up the room.
            public readonly Channel<string> Outbox = Channel.CreateBounded<string>(
                new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

            public void Post(string line) => Outbox.Writer.TryWrite(line);

            // The only sender on this socket, since a WebSocket allows one send at a time.
            public async Task WriteLoop()
            {
                try
                {
                    await foreach (string line in Outbox.Reader.ReadAllAsync())
                        await Socket.SendAsync(Encoding.UTF8.GetBytes(line), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch { /* socket gone; the read loop handles the leave */ }
            }
        }
    }
}
