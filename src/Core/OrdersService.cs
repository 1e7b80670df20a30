using System;
using System.Collections.Generic;

namespace Ralverio.Core
{
    /// <summary>Polls active orders and lets the cashier load / update them.</summary>
    public class OrdersService : IDisposable
    {
        /// <summary>
        /// One poll every 15 seconds; the first poll runs immediately because Start passes a due
        /// time of zero.
        /// </summary>
        private const int PollIntervalMs = 15000;

        private readonly Settings _settings;
        private readonly ApiClient _api;
        private System.Threading.Timer _timer;
        /// <summary>
        /// Set while a poll is running, so a timer tick or RefreshSoon that arrives meanwhile
        /// returns at once instead of sending a second request.
        /// </summary>
        private volatile bool _refreshing;
        private readonly object _gate = new object();

        /// <summary>Fires (background thread) with fresh grouped orders after each poll.</summary>
        public event Action<ApiClient.ActiveOrders> Updated;
        /// <summary>Fires when a poll fails with the API's error message.</summary>
        public event Action<string> LoadFailed;

        public OrdersService(Settings settings)
        {
            _settings = settings;
            _api = new ApiClient(Endpoints.ApiBaseUrl);
        }
        public void Start()
        {
            // Calling Start twice keeps the existing timer rather than creating a second one.
            if (_timer != null) return;
            _timer = new System.Threading.Timer(_ => Refresh(), null, 0, PollIntervalMs);
        }
        public void Stop()
        {
            if (_timer == null) return;
            // Clearing the field lets a later Start create a fresh timer.
            _timer.Dispose(); _timer = null;
        }
        /// <summary>
        /// Runs the poll on the caller's thread, so Updated or LoadFailed fire there; it is skipped
        /// if a poll is already in progress.
        /// </summary>
        public void RefreshSoon() { Refresh(); }

        private void Refresh()
        {
            // Signed out means no token, so nothing is requested.
            if (!_settings.IsLoggedIn) return;
            // The check and the set happen under the lock so two threads cannot both pass the
            // check.
            lock (_gate) { if (_refreshing) return; _refreshing = true; }
            // The handler is copied to a local first so an unsubscribe between the null check and
            // the call cannot cause a NullReferenceException.
            try { var o = _api.GetActiveOrders(_settings.Token); var ev = Updated; if (ev != null) ev(o); }
            catch (ApiException ex) { var ev = LoadFailed; if (ev != null) ev(ex.Message); }
            catch (Exception ex) { Log.Warn("Order refresh failed: " + ex.Message); }
            finally { lock (_gate) { _refreshing = false; } }
        }

        /// <summary>Loads one order.</summary>
        public Order Load(long orderId) { return _api.GetOrder(_settings.Token, orderId); }

        /// <summary>Order history for one date.</summary>
        public ApiClient.OrderHistory History(string date)
        {
            return _api.GetHistory(_settings.Token, date);
        }

        /// <summary>Advance the order's status on the server.</summary>
        public void Advance(long orderId)
        {
            // A pending order starts preparing; a preparing one is served.
            string action = Load(orderId).IsPending ? "preparing" : "serve";
            _api.UpdateOrderStatus(_settings.Token, orderId, action, null);
        }
        public void Cancel(long orderId, string reason)
        {
            _api.UpdateOrderStatus(_settings.Token, orderId, "cancel", reason);
        }
        /// <summary>Change an item's quantity.</summary>
        public Dictionary<string, object> ChangeQuantity(long orderId, long itemId, int quantity)
        {
            return _api.UpdateItemQuantity(_settings.Token, orderId, itemId, quantity);
        }
        /// <summary>Delete one line from an order.</summary>
        public Dictionary<string, object> DeleteItem(long orderId, long itemId)
        {
            return _api.DeleteItem(_settings.Token, orderId, itemId);
        }

        public void Dispose() { Stop(); }
    }
}
