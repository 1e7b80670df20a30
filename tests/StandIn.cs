/*
 * Helpers that drive the server the tests talk to: signing in the cashier, raising customer calls,
 * placing orders, publishing releases, and polling until a condition holds. Every request goes
 * through Send. A relative path is appended to Endpoints.ApiBaseUrl, while a path starting
 * "https:" is used as is. Send writes the body as JSON and parses the reply into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Ralverio.Core;
using Xunit;

namespace Ralverio.Tests
{
    /// <summary>
    /// The stand-in's customer side and release publishing (stubs/Server), so each test makes its
    /// own input; the program's own classes reach the stand-in under their usual names.
    /// </summary>
    public static class StandIn
    {
        public const string CashierPhone = "01000000001";
        public const string CashierPassword = "cash-1234";

        public static Settings SignIn()
        {
            var s = Settings.Load();
            new ApiClient(Endpoints.ApiBaseUrl).Login(CashierPhone, CashierPassword, "tests", s);
            // Saving lets code that reloads Settings from disk, such as RealtimeService tests, see
            // the session.
            s.Save();
            return s;
        }

        public static long Call(string table, string kind)
        {
            // JavaScriptSerializer may return the number as int, long or decimal, so
            // Convert.ToInt64 normalises the "seq" that notifications later carry as Seq.
            return Convert.ToInt64(Send("POST", "/api/customer/calls", new { table, kind }, null)["seq"]);
        }

        public static Order PlaceOrder(string table, params object[] items)
        {
            // No token is passed, so the order is placed from the customer side.
            return OrderOf(Send("POST", "/api/customer/orders", new { table, customer_name = "Test", items }, null));
        }

        /// <summary>The order in a reply of the stand-in's order endpoints.</summary>
        public static Order OrderOf(Dictionary<string, object> result)
        {
            return Order.From((Dictionary<string, object>)result["order"]);
        }

        public static object Item(int menuId, int quantity, params string[] extras)
        {
            // The anonymous type's property names become the JSON keys menu_id, quantity, extras,
            // variant and notes.
            return new { menu_id = menuId, quantity, extras, variant = "Large", notes = "Hot" };
        }

        public static void Publish(string version, bool mandatory)
        {
            // The absolute https URL makes Send skip the ApiBaseUrl prefix.
            Send("POST", "https://notifier.example/downloads/publish", new { version, notes = "Test release", mandatory }, null);
        }

        public static Dictionary<string, object> Send(string method, string path, object body, string token)
        {
            // Only an "https:" prefix counts as absolute, so an "http:" path would be appended to
            // the base URL.
            var req = (HttpWebRequest)WebRequest.Create(path.StartsWith("https:") ? path : Endpoints.ApiBaseUrl + path);
            req.Method = method;
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            if (body != null)
            {
                req.ContentType = "application/json";
                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                // The body must be written before GetResponse, and only when one is given, so
                // requests without a body send none.
                using (var stream = req.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            // GetResponse throws WebException on an error status, so a refused request fails the
            // calling test.
            using (var resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms for at most 20 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(100);
            // Checking once more after the loop lets a condition that turns true at the deadline
            // pass. A condition still false fails here.
            Assert.True(condition());
        }
    }
}
