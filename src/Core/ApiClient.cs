/*
 * Wraps the server's desktop JSON endpoints. Each public method builds a path and, where needed, a
 * form-encoded body, then sends it through Request with an optional bearer token. The parsed
 * response dictionary is mapped into a Settings instance (through Apply) or into order objects
 * built by Order.From. Any HTTP or network failure becomes an ApiException chosen by
 * TranslateError, so callers handle a single exception type for server-side problems.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Ralverio.Core
{
    /// <summary>
    /// Thin HTTP client for the desktop endpoints. Uses HttpWebRequest rather than HttpClient so
    /// the app runs on the .NET Framework 4.x that ships with Windows without any NuGet packages.
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Stored without a trailing slash so that appending paths that begin with "/" yields
        /// exactly one separator; a base ending in "/" loses it here.
        /// </summary>
        private readonly string _baseUrl;

        public ApiClient(string baseUrl)
        {
            // A null base URL is treated as empty, leaving requests to be built from the path
            // alone.
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
        }

        // -- Auth ------------------------------------------------------------------------

        /// <summary>Throws <see cref="ApiException"/> with a user-presentable message on failure.</summary>
        public void Login(string phone, string password, string deviceName, Settings into)
        {
            // Uri.EscapeDataString throws on null, so phone and password must be non-null; only
            // the device name has a fallback.
            string body = "phone=" + Uri.EscapeDataString(phone)
                        + "&password=" + Uri.EscapeDataString(password)
                        + "&device_name=" + Uri.EscapeDataString(deviceName ?? "Desktop");

            // No token is passed because the caller is not yet authenticated.
            var result = Request("POST", "/api/desktop/login", body, null);
            Apply(result, into);
            // The token is read from the top level of the response; if the key is absent, Token
            // becomes null.
            into.Token = Str(result, "token");
        }

        /// <summary>Refreshes CompanyName / ClientToken / RealtimeUrl from the server.</summary>
        public void RefreshSession(Settings into)
        {
            // Requires into.Token from an earlier Login. Apply only overwrites sections the server
            // returns, so a missing "company" keeps the old values.
            var result = Request("GET", "/api/desktop/session", null, into.Token);
            Apply(result, into);
        }

        public void Logout(string token)
        {
            // An empty string rather than null still sends a form content type with a zero-length
            // body. Every failure, including network errors, is swallowed.
            try { Request("POST", "/api/desktop/logout", "", token); } catch { /* best effort */ }
        }

        // -- Orders ----------------------------------------------------------------------

        public ActiveOrders GetActiveOrders(string token)
        {
            var result = Request("GET", "/api/desktop/orders/active", null, token);
            var res = new ActiveOrders();

            // The "orders" object holds separate "pending" and "preparing" arrays. J.List turns a
            // missing key into an empty sequence, and entries that are not objects give null from
            // Order.From and are skipped.
            var orders = Obj(result, "orders");
            if (orders != null)
            {
                foreach (var o in J.List(orders, "pending"))
                {
                    var order = Order.From(o as Dictionary<string, object>);
                    if (order != null) res.Pending.Add(order);
                }
                foreach (var o in J.List(orders, "preparing"))
                {
                    var order = Order.From(o as Dictionary<string, object>);
                    if (order != null) res.Preparing.Add(order);
                }
            }

            var stats = Obj(result, "today_stats");
            if (stats != null)
            {
                // Without a "today_stats" object, both totals stay at 0.
                res.TodayCount   = (int)J.Long(stats, "count");
                res.TodayRevenue = J.Num(stats, "revenue");
            }
            return res;
        }

        public Order GetOrder(string token, long orderId)
        {
            var result = Request("GET", "/api/desktop/orders/" + orderId, null, token);
            // Returns null when the response has no "order" object.
            return Order.From(Obj(result, "order"));
        }

        public OrderHistory GetHistory(string token, string date)
        {
            string path = "/api/desktop/orders/history";
            // The date string is passed through escaped but not checked. A null or empty date
            // omits the query, so the server's default applies.
            if (!string.IsNullOrEmpty(date)) path += "?date=" + Uri.EscapeDataString(date);

            var result = Request("GET", path, null, token);
            var hist = new OrderHistory
            {
                TotalCount   = (int)J.Long(result, "total_count"),
                TotalRevenue = J.Num(result, "total_revenue")
            };
            foreach (var o in J.List(result, "orders"))
            {
                var order = Order.From(o as Dictionary<string, object>);
                if (order != null) hist.Orders.Add(order);
            }
            return hist;
        }

        /// <summary>action must be one of accept|preparing|mark-ready|serve|cancel.</summary>
        public void UpdateOrderStatus(string token, long orderId, string action, string reason = null)
        {
            // The action is not checked against the allowed set on this side; the server decides.
            // A reason is sent only when non-null, and an empty reason is sent as "reason=".
            string body = "action=" + Uri.EscapeDataString(action);
            if (reason != null) body += "&reason=" + Uri.EscapeDataString(reason);
            Request("PUT", "/api/desktop/orders/" + orderId + "/status", body, token);
        }

        public Dictionary<string, object> UpdateItemQuantity(string token, long orderId, long itemId, int quantity)
        {
            string body = "quantity=" + quantity;
            // Returns the raw parsed response instead of a typed result.
            return Request("PUT", "/api/desktop/orders/" + orderId + "/items/" + itemId, body, token);
        }

        public Dictionary<string, object> DeleteItem(string token, long orderId, long itemId)
        {
            // A null body means no content type or length is set for the DELETE.
            return Request("DELETE", "/api/desktop/orders/" + orderId + "/items/" + itemId, null, token);
        }

        // -- Plumbing --------------------------------------------------------------------

        private void Apply(Dictionary<string, object> result, Settings s)
        {
            // Each of the three sections is optional, and a missing one leaves the matching
            // Settings fields untouched.
            var user    = Obj(result, "user");
            var company = Obj(result, "company");
            var rt      = Obj(result, "realtime");

            if (company != null)
            {
                s.CompanyId       = Str(company, "id");
                s.CompanyName     = Str(company, "name");
                s.CompanyCategory = Str(company, "category");
            }
            if (user != null)
                s.UserName = Str(user, "name");

            if (rt != null)
            {
                string url = Str(rt, "url");
                // Only accept realtime endpoints that pass the allow-list; anything else is
                // logged and dropped.
                if (Endpoints.IsAllowedRealtimeUrl(url))
                    s.RealtimeUrl = url;
                else
                    Log.Error("API returned an untrusted realtime address: " + url);

                // ClientToken is assigned even when the URL was rejected above, and becomes null
                // if the key is absent.
                s.ClientToken = Str(rt, "client_token");
            }
        }

        /// <summary>
        /// Returns the parsed JSON object of a successful response. Only WebException is translated
        /// into ApiException; other exceptions, such as a success body that fails to parse,
        /// propagate unchanged.
        /// </summary>
        private Dictionary<string, object> Request(string method, string path, string body, string token)
        {
            // .NET Framework negotiates TLS 1.0 by default on old builds. Pin to TLS 1.2 explicitly
            // so the app behaves the same on every Windows install.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var req = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
            req.Method    = method;
            req.Accept    = "application/json";
            req.UserAgent = "RalverioDesktop/1.0";
            // 20000 ms is a 20-second limit on getting the response, and the same limit applies to
            // each stream read or write.
            req.Timeout   = 20000;
            req.ReadWriteTimeout = 20000;

            // A null or empty token sends no Authorization header, as Login does.
            if (!string.IsNullOrEmpty(token))
                req.Headers["Authorization"] = "Bearer " + token;

            try
            {
                if (body != null)
                {
                    req.ContentType = "application/x-www-form-urlencoded";
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentLength = data.Length;
                    // Writing the body opens the connection, so network errors can surface here
                    // too; the catch below reports them like any other.
                    using (var stream = req.GetRequestStream())
                        stream.Write(data, 0, data.Length);
                }

                // HttpWebRequest throws WebException for non-success status codes, so error
                // statuses reach the catch block rather than this parse.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return Parse(reader.ReadToEnd());
                }
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                // No response object means the request never got an HTTP reply, for example a
                // refused connection or a timeout.
                if (resp == null)
                    throw new ApiException("network", Strings.NoConnection);

                string payload = "";
                try
                {
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        payload = reader.ReadToEnd();
                }
                catch { /* unreadable body — fall through with an empty payload */ }

                // For example, a 404 becomes status 404 passed to TranslateError with whatever
                // body could be read.
                throw TranslateError((int)resp.StatusCode, payload);
            }
        }

        /// <summary>
        /// Server error codes take precedence over the status: a 401 whose body carries "banned"
        /// yields the banned message. Otherwise the checks run 401, then 429, then 500 and above,
        /// then a generic fallback.
        /// </summary>
        private ApiException TranslateError(int status, string payload)
        {
            string code = null;
            string message = null;
            try
            {
                // If the payload does not parse, or parses to null, code and message both stay
                // null.
                var obj = Parse(payload);
                code    = Str(obj, "error");
                message = Str(obj, "message");
            }
            catch { /* non-JSON error body */ }

            if (code == "banned")     return new ApiException(code, Strings.AccountBanned);
            if (code == "no_company") return new ApiException(code, Strings.NoCompany);
            if (code == "not_cashier")
                return new ApiException(code, Strings.CashierOnly);

            // The server's own message is preferred, with the generic login-failed text as the
            // fallback.
            if (status == 401) return new ApiException("unauthorized", message ?? Strings.LoginFailed);
            if (status == 429) return new ApiException("throttled", "محاولات كثيرة — انتظر دقيقة ثم أعد المحاولة");
            if (status >= 500) return new ApiException("server", "الخادم لا يستجيب حاليًا — حاول بعد قليل");

            // Example: status 404 with a non-JSON body gives the code "http_404" and a fixed
            // message that includes 404.
            return new ApiException(code ?? ("http_" + status), message ?? ("تعذّر إتمام العملية (" + status + ")"));
        }

        private static Dictionary<string, object> Parse(string json)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
        }

        private static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
        {
            object v;
            // Returns null when the key is missing or its value is not a JSON object; arrays and
            // scalars also give null.
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            // Unlike J.Str, this uses the current culture and keeps an empty string instead of
            // mapping it to null.
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : null;
        }

        // -- DTOs ------------------------------------------------------------------------

        public class ActiveOrders
        {
            /// <summary>
            /// The lists start empty so callers can iterate without null checks, even when the
            /// server sends nothing.
            /// </summary>
            public List<Order> Pending   = new List<Order>();
            public List<Order> Preparing = new List<Order>();
            public int    TodayCount;
            public double TodayRevenue;
        }

        public class OrderHistory
        {
            public List<Order> Orders = new List<Order>();
            public int    TotalCount;
            public double TotalRevenue;
        }
    }
}
