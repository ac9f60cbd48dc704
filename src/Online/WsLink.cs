/*
 * Wraps a ClientWebSocket so the main thread never waits on the network. OpenTo starts a
 * background task that connects and queues each complete text message, Poll drains that queue from
 * the main thread, and Send hands one message at a time to the thread pool. Close detaches the
 * current socket before cancelling it, and the task marks the link Closed only while its socket is
 * still current, so an old connection cannot close a newer one.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Skate.Online
{
    /// <summary>
    /// Text-framed WebSocket transport to the relay. Messages are received on a
    /// background task and polled from the main thread.
    /// </summary>
    public sealed class WsLink
    {
        /// <summary>
        /// Plain int states let _state be volatile and read across threads without locks.
        /// </summary>
        public const int Connecting = 0, Open = 1, Closed = 2;

        public const string DefaultBase = "wss://relay.example/online_games/skate/play";

        /// <summary>
        /// 1 while a send is in flight; claimed with Interlocked and cleared by the send task.
        /// </summary>
        private volatile int _sending;
        private ClientWebSocket _ws;
        private CancellationTokenSource _cts;
        private readonly ConcurrentQueue<string> _in = new ConcurrentQueue<string>();
        private volatile int _state = Closed;

        public WsLink(int slot) { }

        /// <returns>The relay base address.</returns>
        public static string Base() => Environment.GetEnvironmentVariable("SKATE_RELAY") ?? DefaultBase;

        public int State => _state;

        public void OpenTo(string url)
        {
            Close();
            _state = Connecting;
            // Messages left from an earlier connection are discarded so they are not read as
            // coming from the new room.
            while (_in.TryDequeue(out _)) { }

            _cts = new CancellationTokenSource();
            var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
            _ws = ws;
            var ct = _cts.Token;

            // The socket and token are passed in so Run keeps working on this connection after the
            // fields are replaced.
            _ = Task.Run(() => Run(ws, url, ct));
        }

        private async Task Run(ClientWebSocket ws, string url, CancellationToken ct)
        {
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Connecting is cancelled after 10 s, or earlier if Close cancels the outer
                    // token.
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    await ws.ConnectAsync(new Uri(url), timeout.Token).ConfigureAwait(false);
                }
                // Close may have run during the connect; the state then stays Closed.
                if (ct.IsCancellationRequested) return;
                _state = Open;

                var chunk = new byte[16 * 1024];
                var sb = new StringBuilder();
                while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
                {
                    WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(chunk), ct).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    if (r.MessageType != WebSocketMessageType.Text) continue;
                    // A message may arrive in several frames, so text is gathered until
                    // EndOfMessage; binary frames are skipped.
                    sb.Append(Encoding.UTF8.GetString(chunk, 0, r.Count));
                    if (r.EndOfMessage)
                    {
                        // If the main thread stops polling, the queue keeps at most 400 messages,
                        // dropping the oldest.
                        _in.Enqueue(sb.ToString());
                        sb.Length = 0;
                        while (_in.Count > 400) _in.TryDequeue(out _);   // safety bound
                    }
                }
            }
            catch { /* connection lost; the world logic notices via State */ }
            finally
            {
                if (_ws == ws) _state = Closed;
                try { ws.Dispose(); } catch { }
            }
        }

        public void Close()
        {
            CancellationTokenSource cts = _cts;
            ClientWebSocket ws = _ws;
            // Fields are cleared before cancelling, so the running task's finally sees a different
            // socket and Send stops using this one at once.
            _cts = null;
            _ws = null;
            _state = Closed;
            try { cts?.Cancel(); } catch { }
            try { ws?.Abort(); } catch { }
        }

        /// <summary>Returns a batch of received lines joined by newline, or null.</summary>
        public string Poll()
        {
            if (_in.IsEmpty) return null;
            var sb = new StringBuilder();
            // Every queued message goes into one string, so a single call returns all pending
            // messages.
            while (_in.TryDequeue(out string t))
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(t);
            }
            return sb.ToString();
        }

        public void Send(string text)
        {
            ClientWebSocket ws = _ws;
            if (ws == null || _state != Open || ws.State != WebSocketState.Open) return;
            // ClientWebSocket allows only one outstanding send, so a message arriving while
            // another is in flight is dropped rather than queued.
            if (Interlocked.CompareExchange(ref _sending, 1, 0) != 0) return;   // one in flight
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            _ = Task.Run(async () =>
            {
                try { await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
                catch { }
                finally { _sending = 0; }
            });
        }
    }
}
