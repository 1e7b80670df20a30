using System;
using System.Collections.Generic;
using System.Threading;
using System.Web.Script.Serialization;
using Ralverio.Net;

namespace Ralverio.Core
{
    /// <summary>
    /// Maintains the WebSocket to the realtime server for the signed-in company, raising
    /// <see cref="Notified"/> for every new event. Reconnects with backoff and resumes from the
    /// last acknowledged sequence number so orders placed during a drop are replayed.
    /// </summary>
    public class RealtimeService : IDisposable
    {
        public event Action<Notification> Notified;
        public event Action<ConnState, string> StateChanged;

        private readonly Settings _settings;
        private readonly ManualResetEvent _wake = new ManualResetEvent(false);

        private WsClient _ws;
        private Thread _worker;
        private volatile bool _stopped;
        private int _attempt;
        private DateTime _lastPing = DateTime.MinValue;
        private ConnState _state = ConnState.Disconnected;

        // A half-open NAT binding is indistinguishable from a live one until you try to send, so
        // we ping regularly and treat a failed send as a dead connection.
        private const int PingIntervalMs = 25000;
        private const int MaxBackoffMs = 30000;
        private const int ConnectTimeoutMs = 15000;

        public ConnState State => _state;

        public RealtimeService(Settings settings)
        {
            _settings = settings;
        }

        public void Start()
        {
            // Start is a no-op after the first call; _worker is never cleared, so the service
            // cannot be restarted once it has stopped.
            if (_worker != null) return;
            _stopped = false;
            _worker = new Thread(RunLoop) { IsBackground = true, Name = "realtime" };
            _worker.Start();
        }

        public void Stop()
        {
            _stopped = true;
            // Wakes the loop out of its backoff wait so it sees _stopped straight away.
            _wake.Set();
            // Closing the socket ends the inner ping loop through IsConnected.
            CloseSocket();
        }

        /// <summary>Cuts the current backoff wait short and retries right away.</summary>
        public void ReconnectNow()
        {
            if (_state == ConnState.Connected) return;
            // Resetting _attempt makes the next failure wait from the shortest delay again.
            _attempt = 0;
            _wake.Set();
        }

        // ---- Loop -------------------------------------------------------------------------

        private void RunLoop()
        {
            while (!_stopped)
            {
                try
                {
                    Connect();

                    // Connected: keep pinging until the socket dies or we're told to stop.
                    while (!_stopped && _ws != null && _ws.IsConnected)
                    {
                        if ((DateTime.UtcNow - _lastPing).TotalMilliseconds >= PingIntervalMs)
                        {
                            _lastPing = DateTime.UtcNow;
                            try { _ws.SendText("{\"kind\":\"ping\"}"); }
                            catch (Exception ex)
                            {
                                Log.Warn("Ping failed: " + ex.Message);
                                break;
                            }
                        }
                        // 500 ms polling bounds how long a stop or a dropped socket goes unnoticed
                        // in this loop.
                        Thread.Sleep(500);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Connection failed: " + ex.Message);
                    SetState(ConnState.Disconnected, ex.Message);
                }

                if (_stopped) break;

                // Exponential backoff with jitter so a server restart doesn't get every
                // desktop reconnecting in the same instant.
                _attempt++;
                // The delay doubles per attempt from 1 s and is capped at 2^5 seconds, then at 30
                // s: 1, 2, 4, 8, 16, 30, 30…
                int delay = (int)Math.Min(1000L * (long)Math.Pow(2, Math.Min(_attempt - 1, 5)), MaxBackoffMs);
                int jitter = new Random().Next(delay / 2 + 1);
                // The wait is spread over half to the full delay, e.g. with a 16 s delay it falls
                // between 8 s and 16 s.
                int wait = delay / 2 + jitter;

                SetState(ConnState.Disconnected, "retry in " + (wait / 1000) + "s");
                // The event is reset just before waiting, so a Set that arrived during the
                // connection attempt does not cut the wait short.
                _wake.Reset();
                // A Stop that came before the reset is seen here instead.
                if (!_stopped) _wake.WaitOne(wait);
            }
            // A socket that Connect opened after a Stop is closed here.
            CloseSocket();
            SetState(ConnState.Disconnected, "stopped");
        }

        private void Connect()
        {
            // Throwing here sends the loop into its normal backoff, so it keeps retrying until
            // sign-in supplies a URL.
            if (!_settings.IsLoggedIn || string.IsNullOrEmpty(_settings.RealtimeUrl))
                throw new InvalidOperationException("Not signed in");

            if (!Endpoints.IsAllowedRealtimeUrl(_settings.RealtimeUrl))
            {
                Log.Error("Refusing to connect to an untrusted realtime address: " + _settings.RealtimeUrl);
                // Forget the bad value so it isn't retried forever.
                _settings.RealtimeUrl = null;
                _settings.Save();
                throw new InvalidOperationException("Untrusted realtime address");
            }

            SetState(ConnState.Connecting, null);

            // Any previous socket is unhooked first so its late events cannot change state for the
            // new one.
            CloseSocket();

            string url = _settings.RealtimeUrl.TrimEnd('/');
            if (url.StartsWith("https://")) url = "wss://" + url.Substring(8);
            else if (url.StartsWith("http://")) url = "ws://" + url.Substring(7);

            string query = "?companyId=" + Uri.EscapeDataString(_settings.CompanyId)
                         + "&token=" + Uri.EscapeDataString(_settings.ClientToken ?? "")
                         + "&client=desktop"
                         + "&deviceId=" + Uri.EscapeDataString(_settings.DeviceId);
            // lastSeq is omitted on a first connection, which tells the server to send "ready"
            // with its head rather than replay.
            if (_settings.LastSeq > 0)
                query += "&lastSeq=" + _settings.LastSeq;

            _ws = new WsClient();
            _ws.MessageReceived += OnMessage;
            _ws.Disconnected    += OnDisconnected;
            _ws.Connect(new Uri(url + "/ws" + query), ConnectTimeoutMs);

            // _attempt resets only after Connect succeeds, so a stable connection starts its
            // backoff again from 1 s.
            _attempt = 0;
            _lastPing = DateTime.UtcNow;
            SetState(ConnState.Connected, null);
            Log.Info("Connected to realtime (lastSeq=" + _settings.LastSeq + ")");
        }

        private void OnDisconnected(string reason)
        {
            if (_state == ConnState.Connected)
                Log.Info("Connection lost: " + reason);
            SetState(ConnState.Disconnected, reason);
        }

        private void OnMessage(string json)
        {
            Dictionary<string, object> m;
            try
            {
                m = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            }
            catch { return; }
            if (m == null) return;

            object kind;
            string k = m.TryGetValue("kind", out kind) ? Convert.ToString(kind) : null;

            if (k == "ready")
            {
                // On a first connection start from the server's current head instead of
                // replaying its whole backlog.
                long headSeq = GetLong(m, "lastSeq");
                // Only adopts the head when nothing has been acknowledged yet; an existing
                // position is kept so missed orders are replayed.
                if (_settings.LastSeq == 0 && headSeq > 0)
                {
                    _settings.LastSeq = headSeq;
                    _settings.Save();
                }
                Log.Info("Ready (server head=" + headSeq + ")");
                return;
            }

            if (k != "notification") return;

            long seq = GetLong(m, "seq");
            // Anything at or below the last acknowledged sequence is dropped, so repeats never
            // raise a second alert.
            if (seq <= _settings.LastSeq) return; // duplicate or replayed after a restart

            object replayObj;
            bool replay = m.TryGetValue("replay", out replayObj) && replayObj != null
                          && Convert.ToString(replayObj).ToLowerInvariant() == "true";

            var n = new Notification
            {
                Seq        = seq,
                Message    = GetString(m, "message"),
                Type       = GetString(m, "type"),
                IsReplay   = replay,
                // for replays the server sends the original time in ms; otherwise "now"
                ReceivedAt = replay ? FromEpochMs(GetLong(m, "ts")) : DateTime.Now
            };

            // A failing handler is logged but the sequence still advances, so one bad notification
            // cannot block the ones after it.
            var handler = Notified;
            if (handler != null)
            {
                try { handler(n); }
                catch (Exception ex) { Log.Error("Notification handler failed", ex); }
            }

            // The sequence is saved before the ack is sent; if the ack is lost, the server's
            // replay is filtered out by the check above.
            _settings.LastSeq = seq;
            _settings.Save();

            try { _ws.SendText("{\"kind\":\"ack\",\"seq\":" + seq + "}"); }
            catch { /* connection will drop and we'll resume from what we acked */ }
        }

        /// <summary>Converts a millisecond-epoch value (as produced by the server) to local time.</summary>
        private static DateTime FromEpochMs(long ms)
        {
            // A missing or zero timestamp falls back to the current time.
            if (ms <= 0) return DateTime.Now;
            try
            {
                // Values beyond DateTime's range throw and also fall back to now.
                var utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(ms);
                return utc.ToLocalTime();
            }
            catch { return DateTime.Now; }
        }

        private static long GetLong(Dictionary<string, object> d, string key)
        {
            object v;
            if (d.TryGetValue(key, out v) && v != null)
            {
                try { return Convert.ToInt64(v); } catch { }
            }
            return 0;
        }

        private static string GetString(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        private void SetState(ConnState state, string detail)
        {
            // Only real transitions are raised, so repeated Disconnected reports from the loop and
            // the socket collapse into one event.
            if (_state == state) return;
            _state = state;
            var handler = StateChanged;
            if (handler != null)
            {
                // Handler exceptions are swallowed so they cannot break the loop or socket thread
                // that raised the event.
                try { handler(state, detail); } catch { }
            }
        }

        private void CloseSocket()
        {
            // Swapping _ws to null before closing makes the ping loop exit and stops a second
            // close of the same socket.
            var ws = _ws;
            _ws = null;
            if (ws == null) return;
            // Handlers are detached before Close so closing on purpose does not raise
            // OnDisconnected.
            ws.MessageReceived -= OnMessage;
            ws.Disconnected    -= OnDisconnected;
            try { ws.Close(); } catch { }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
