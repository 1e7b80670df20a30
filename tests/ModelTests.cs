/*
 * xUnit checks of the Core model: how a Notification picks its kind, rewrites its display text and
 * formats elapsed time, which realtime URLs Endpoints accepts, and how Order.From coerces a
 * loosely typed dictionary.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using Ralverio.Core;
using Xunit;

namespace Ralverio.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// The type decides when it is order or bill, in any letter case; otherwise the message
        /// decides by 🛒, 💰 or the word Bill, so a waiter type with a Bill message is Bill, and
        /// anything else, null included, is Waiter.
        /// </summary>
        [Theory]
        [InlineData("order", "Call 🛎 - 3", NotifyKind.Order)]
        [InlineData("BILL", "", NotifyKind.Bill)]
        [InlineData(null, "🛒 - Table 2", NotifyKind.Order)]
        [InlineData("waiter", "Bill - 5", NotifyKind.Bill)]
        [InlineData(null, "x 💰", NotifyKind.Bill)]
        [InlineData("other", "Call 🛎 - 3", NotifyKind.Waiter)]
        [InlineData(null, null, NotifyKind.Waiter)]
        public void KindComesFromTypeThenFromTheMessage(string type, string message, NotifyKind kind)
        {
            Assert.Equal(kind, new Notification { Type = type, Message = message }.Kind);
        }

        /// <summary>
        /// Surrounding spaces are trimmed, and call and bill texts become icon, localized phrase
        /// and table label plus whatever followed the dash; other text is kept, and null becomes
        /// empty.
        /// </summary>
        [Theory]
        [InlineData(" Call 🛎 - 3 ", "🛎 " + Strings.CallWaiter + " - " + Strings.Table + " 3")]
        [InlineData("Bill 💰 - VIP 1", "💰 " + Strings.RequestBill + " - " + Strings.Table + " VIP 1")]
        [InlineData("New order", "New order")]
        [InlineData(null, "")]
        public void DisplayRewritesCallAndBillMessages(string message, string display)
        {
            Assert.Equal(display, new Notification { Message = message }.Display);
        }

        /// <summary>
        /// 247 s is 4 min 7 s, so "04:07"; 90189 s is 25 h 3 min 9 s, so hours show when present
        /// and do not wrap at 24; a time in the future gives "00:00".
        /// </summary>
        [Theory]
        [InlineData(247, "04:07")]
        [InlineData(90189, "25:03:09")]
        [InlineData(-60, "00:00")]
        public void ElapsedCountsFromReceivedAt(int secondsAgo, string text)
        {
            Assert.Equal(text, new Notification { ReceivedAt = DateTime.Now.AddSeconds(-secondsAgo) }.Elapsed);
        }

        /// <summary>
        /// Only wss or https on the domain or a subdomain pass, in any letter case; ws, a
        /// look-alike host ending in the same letters, the domain with another suffix, a bare host
        /// and null all fail.
        /// </summary>
        [Theory]
        [InlineData("wss://rt.ralverio.com", true)]
        [InlineData("https://ralverio.com/socket", true)]
        [InlineData("WSS://RT.RALVERIO.COM", true)]
        [InlineData("ws://rt.ralverio.com", false)]
        [InlineData("wss://evilralverio.com", false)]
        [InlineData("wss://ralverio.com.evil.net", false)]
        [InlineData("rt.ralverio.com", false)]
        [InlineData(null, false)]
        public void RealtimeUrlMustBeSecureOnTheCompanyDomain(string url, bool allowed)
        {
            Assert.Equal(allowed, Endpoints.IsAllowedRealtimeUrl(url));
        }

        [Fact]
        public void OrderFromReadsFallbackKeysExtrasAndBadValues()
        {
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(@"{
                ""id"": ""41"", ""table_number"": 7, ""status"": ""pending"", ""is_read"": ""1"",
                ""total"": ""12.5"", ""subtotal"": ""n/a"", ""minutes_elapsed"": ""soon"",
                ""created_at_time"": """", ""created_at"": ""10:05"", ""created_date"": ""2026-12-01"",
                ""items"": [
                    { ""id"": 3, ""display_name"": ""Tea"", ""quantity"": 2, ""unit_price"": 4.25,
                      ""extras"": [ { ""name"": ""Mint"" }, ""sugar"", { ""name"": ""Milk"", ""price"": ""1.5"" } ] },
                    ""not an item"",
                    { ""item_name"": ""Cake"", ""display_name"": ""Slice"", ""quantity"": ""x"" }
                ]
            }");
            var o = Order.From(d);

            // Numeric strings parse, a number becomes text, "1" reads as true, unparsable values
            // give 0, an empty created_at_time falls back to created_at, and non-object entries in
            // items are dropped.
            Assert.Equal(41, o.Id);
            Assert.Equal("7", o.TableNumber);
            Assert.True(o.IsPending && o.IsActive && o.IsRead);
            Assert.Equal(12.5, o.Total);
            Assert.Equal(0, o.Subtotal);
            Assert.Equal(0, o.MinutesElapsed);
            Assert.Equal("10:05", o.CreatedAtTime);
            Assert.Equal("2026-12-01", o.CreatedAtDate);
            Assert.Equal(2, o.Items.Count);

            var tea = o.Items[0];
            Assert.Equal("Tea", tea.Name);
            Assert.Equal(4.25, tea.UnitPrice);
            Assert.Equal(new[] { "Mint", "Milk" }, tea.Extras.ConvertAll(e => e.Name));
            Assert.Equal(new[] { 0, 1.5 }, tea.Extras.ConvertAll(e => e.Price));
            Assert.Equal("Cake", o.Items[1].Name);
            Assert.Equal(0, o.Items[1].Quantity);
            Assert.Empty(o.Items[1].Extras);
            Assert.Null(Order.From(null));
        }
    }
}
