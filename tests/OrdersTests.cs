/*
 * Integration tests that drive OrdersService against the server StandIn reaches: orders are placed
 * through StandIn, and then polling, loading, history and edits are checked. xUnit builds a new
 * instance per test, so each test signs in afresh, and revoking one token leaves the others alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Ralverio.Core;
using Xunit;

namespace Ralverio.Tests
{
    public class OrdersTests : ProfileTest
    {
        readonly Settings _settings;
        readonly OrdersService _orders;

        public OrdersTests()
        {
            _settings = StandIn.SignIn();
            _orders = new OrdersService(_settings);
        }

        [Fact]
        public void PollRaisesUpdatedWithTheNewOrderAndTodaysStats()
        {
            // Today's baseline, taken before placing, so the first poll should show one more order
            // and revenue up by that order's total.
            var before = _orders.History(null);
            var placed = StandIn.PlaceOrder("11", StandIn.Item(1, 1));
            var got = new BlockingCollection<ApiClient.ActiveOrders>();
            _orders.Updated += got.Add;
            _orders.Start();
            ApiClient.ActiveOrders active;
            Assert.True(got.TryTake(out active, 20000));
            _orders.Stop();

            Assert.Contains(active.Pending, o => o.Id == placed.Id && o.TableNumber == "11");
            Assert.DoesNotContain(active.Preparing, o => o.Id == placed.Id);
            Assert.Equal(before.TotalCount + 1, active.TodayCount);
            Assert.Equal(before.TotalRevenue + placed.Total, active.TodayRevenue, 2);
        }

        [Fact]
        public void LoadFailedCarriesTheMessageOnceTheTokenIsRevoked()
        {
            // Revokes this test's own token; the assert after RefreshSoon expects LoadFailed to
            // have fired, with the server's message, before RefreshSoon returns.
            new ApiClient(Endpoints.ApiBaseUrl).Logout(_settings.Token);
            string failure = null;
            _orders.LoadFailed += m => failure = m;
            _orders.RefreshSoon();
            Assert.Equal("Session ended, sign in again", failure);
        }

        [Fact]
        public void LoadReturnsOneOrderWithItemsAndExtras()
        {
            // 2 × (145 + extras) = 370, so Cheese and Bacon add 40 per unit, and the 395 subtotal
            // leaves 25 for item 3; IsRead is expected true right after placing, because loading
            // the order marks it read.
            var placed = StandIn.PlaceOrder("12", StandIn.Item(1, 2, "Cheese", "Bacon"), StandIn.Item(3, 1));
            var o = _orders.Load(placed.Id);

            Assert.Equal("12", o.TableNumber);
            Assert.True(o.IsPending);
            Assert.True(o.IsRead);
            Assert.Equal(2, o.Items.Count);
            var burger = o.Items[0];
            Assert.Equal("Beef Burger", burger.Name);
            Assert.Equal("Large", burger.VariantName);
            Assert.Equal("Hot", burger.Notes);
            Assert.Equal(145, burger.UnitPrice);
            Assert.Equal(370, burger.LineTotal);
            Assert.Equal(new[] { "Cheese", "Bacon" }, burger.Extras.Select(e => e.Name));
            Assert.Equal(395, o.Subtotal);
            Assert.Equal("not_found", Assert.Throws<ApiException>(() => _orders.Load(999999)).Code);
        }

        [Fact]
        public void HistoryListsTheOrdersOfADate()
        {
            // Needs orders dated yesterday to exist; revenue leaves out cancelled orders and is
            // compared to two decimals.
            string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
            var h = _orders.History(yesterday);
            Assert.NotEmpty(h.Orders);
            Assert.All(h.Orders, o => Assert.Equal(yesterday, o.CreatedAtDate));
            Assert.Equal(h.Orders.Count, h.TotalCount);
            Assert.Equal(h.Orders.Where(o => o.Status != "cancelled").Sum(o => o.Total), h.TotalRevenue, 2);
        }

        [Fact]
        public void AdvanceMovesPendingToPreparingThenServed()
        {
            var placed = StandIn.PlaceOrder("13", StandIn.Item(2, 1));
            _orders.Advance(placed.Id);
            Assert.Equal("preparing", _orders.Load(placed.Id).Status);
            // From preparing, Advance goes straight to served, and served cannot advance further.
            _orders.Advance(placed.Id);
            Assert.Equal("served", _orders.Load(placed.Id).Status);
            Assert.Equal("invalid_transition", Assert.Throws<ApiException>(() => _orders.Advance(placed.Id)).Code);
        }

        [Fact]
        public void CancelKeepsTheReasonAndASecondCancelIsRefused()
        {
            var placed = StandIn.PlaceOrder("14", StandIn.Item(3, 2));
            _orders.Cancel(placed.Id, "Out of mint");
            // Read as raw JSON through StandIn.Send to see status and cancel_reason as the server
            // sent them.
            var raw = (Dictionary<string, object>)StandIn.Send("GET", "/api/desktop/orders/" + placed.Id, null, _settings.Token)["order"];
            Assert.Equal("cancelled", raw["status"]);
            Assert.Equal("Out of mint", raw["cancel_reason"]);

            var ex = Assert.Throws<ApiException>(() => _orders.Cancel(placed.Id, "again"));
            // The message is the server's text, built from the action and the current status.
            Assert.Equal("Cannot cancel an order that is cancelled", ex.Message);
        }

        [Fact]
        public void ChangeQuantityRecomputesTheTotalsAndRefusesZero()
        {
            var placed = StandIn.PlaceOrder("15", StandIn.Item(2, 1, "Fried Onion"));
            long line = placed.Items[0].Id;
            // One unit with Fried Onion is 65, so 3 units give 195; the figures imply 12% service
            // and 14% tax on subtotal plus service, each rounded to cents: 23.40, then 218.40 ×
            // 0.14 = 30.576 → 30.58, for a total of 248.98.
            var o = StandIn.OrderOf(_orders.ChangeQuantity(placed.Id, line, 3));

            Assert.Equal(3, o.Items[0].Quantity);
            Assert.Equal(195, o.Items[0].LineTotal);
            Assert.Equal(195, o.Subtotal);
            Assert.Equal(23.4, o.ServiceAmount, 2);
            Assert.Equal(30.58, o.TaxAmount, 2);
            Assert.Equal(248.98, o.Total, 2);
            Assert.Equal("invalid_quantity", Assert.Throws<ApiException>(() => _orders.ChangeQuantity(placed.Id, line, 0)).Code);
            // The refused change leaves the quantity at 3.
            Assert.Equal(3, _orders.Load(placed.Id).Items[0].Quantity);
        }

        [Fact]
        public void DeleteItemRemovesTheLine()
        {
            var placed = StandIn.PlaceOrder("16", StandIn.Item(1, 1), StandIn.Item(4, 2));
            // Deleting by the line id from placed.Items, not the menu id, leaves Mango Juice,
            // whose 2 units total 80.
            var o = StandIn.OrderOf(_orders.DeleteItem(placed.Id, placed.Items[0].Id));

            Assert.Equal("Mango Juice", o.Items.Single().Name);
            Assert.Equal(80, o.Subtotal);
            Assert.Single(_orders.Load(placed.Id).Items);
        }
    }
}
