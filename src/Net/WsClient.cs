/*
 * Turns ClientWebSocket into blocking calls for text messages. Connect waits for the handshake or
 * the timeout, then starts a background thread that joins frame fragments and raises
 * MessageReceived once per whole text message, while SendText serializes sends from any thread
 * behind a lock. Close and End share _ended, which is swapped atomically, so Disconnected fires at
 * most once and not after Close. Close disposes the readonly socket, so an instance connects only
 * once.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Ralverio.Net
{
    /// <summary>
    /// Blocking WebSocket client over ClientWebSocket: text messages in on a receive thread,
    /// text out from any thread.
    /// </summary>
    public class WsClient
    {
        /// <summary>Raised on the receive thread once per whole text message.</summary>
        public event Action<string> MessageReceived;
        /// <summary>Raised once, with a reason, when the server closes or the connection fails.</summary>
        public event Action<string> Disconnected;

        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly object _sendGate = new object();
        private int _ended;

        public bool IsConnected { get { return _ended == 0 && _socket.State == WebSocketState.Open; } }

        public void Connect(Uri uri, int timeoutMs)
        {
            using (var cts = new CancellationTokenSource(timeoutMs))
            {
                // Wait unwraps the AggregateException, so the timeout's cancellation reaches this
                // catch; other connect errors pass through, and no receive thread starts.
                try { Wait(_socket.ConnectAsync(uri, cts.Token)); }
                catch (OperationCanceledException) { throw new TimeoutException("Connection timed out: " + uri.Host); }
            }
            new Thread(ReceiveLoop) { IsBackground = true, Name = "ws-receive" }.Start();
        }

        public void SendText(string text)
        {
            if (!IsConnected) throw new InvalidOperationException("Not connected");
            var data = new ArraySegment<byte>(Encoding.UTF8.GetBytes(text));
            // ClientWebSocket allows one send at a time.
            lock (_sendGate) Wait(_socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None));
        }

        public void Close()
        {
            // Marked first, so closing on purpose does not raise Disconnected.
            Interlocked.Exchange(ref _ended, 1);
            try
            {
                // Sends the close frame without waiting for the server's reply, capped at two
                // seconds; any failure is ignored because Abort follows.
                if (_socket.State == WebSocketState.Open)
                {
                    using (var cts = new CancellationTokenSource(2000))
                        _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token).Wait();
                }
            }
            catch { }
            // Abort ends the pending receive, and End then finds _ended already set and raises
            // nothing.
            _socket.Abort();
            _socket.Dispose();
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            string reason = "closed";
            try
            {
                while (true)
                {
                    WebSocketReceiveResult r = Wait(_socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None));
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        reason = r.CloseStatusDescription;
                        // With no description, the reason names the status, such as "closed by
                        // server (NormalClosure)".
                        if (string.IsNullOrEmpty(reason)) reason = "closed by server (" + r.CloseStatus + ")";
                        break;
                    }
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    // Decoding waits for the last fragment, so a multi-byte character split across
                    // frames still decodes correctly.
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    // Binary frames are not part of the protocol and are dropped.
                    if (r.MessageType != WebSocketMessageType.Text) continue;
                    // Handlers run on the receive thread inside the try, so a handler that throws
                    // ends the connection with its message as the reason.
                    var handler = MessageReceived;
                    if (handler != null) handler(text);
                }
            }
            catch (Exception ex) { reason = ex.Message; }
            End(reason);
        }

        private void End(string reason)
        {
            // The first caller wins; calls after Close or after an earlier End return here.
            if (Interlocked.Exchange(ref _ended, 1) != 0) return;
            try { _socket.Abort(); } catch { }
            var handler = Disconnected;
            if (handler != null) handler(reason);
        }

        private static void Wait(Task task)
        {
            // GetBaseException unwraps the AggregateException from Task.Wait so callers catch the
            // real type, as Connect does with OperationCanceledException.
            try { task.Wait(); }
            catch (AggregateException ex) { throw ex.GetBaseException(); }
        }

        private static T Wait<T>(Task<T> task)
        {
            Wait((Task)task);
            return task.Result;
        }
    }
}
