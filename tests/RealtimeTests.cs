/*
 * Exercises RealtimeService end to end. Each test signs in through StandIn, raises customer calls,
 * and reads the Notified events that the service raises. The events are queued in a blocking
 * collection, so the test thread can wait for each one in order. The first test checks three
 * things: live delivery, that the last seen Seq is saved to disk, and that a restart replays only
 * the call made while stopped. The second checks that a stored realtime URL on a different host is
 * cleared in memory and on disk.
 */
using System;
using System.Collections.Concurrent;
using Ralverio.Core;
using Xunit;

namespace Ralverio.Tests
{
    public class RealtimeTests : ProfileTest
    {
        /// <summary>
        /// Notified may be raised off the test thread, so handlers push here and Next blocks to
        /// take them in arrival order.
        /// </summary>
        readonly BlockingCollection<Notification> _got = new BlockingCollection<Notification>();

        Notification Next()
        {
            Notification n;
            // Waits up to 20000 ms, the same 20 seconds as StandIn.WaitFor, so a missing event
            // fails with this message instead of hanging.
            Assert.True(_got.TryTake(out n, 20000), "no notification arrived");
            return n;
        }

        RealtimeService Started(Settings s)
        {
            var rt = new RealtimeService(s);
            // Subscribing before Start means nothing raised while connecting or replaying is lost.
            rt.Notified += _got.Add;
            rt.Start();
            return rt;
        }

        [Fact]
        public void AlertsLiveThenReplaysOnlyWhatWasMissed()
        {
            var s = StandIn.SignIn();
            // This call happens before Start, and the next event taken must be seq, so this call
            // may only advance LastSeq and must not be raised.
            long head = StandIn.Call("3", "waiter");
            var rt = Started(s);
            StandIn.WaitFor(() => s.LastSeq == head);
            Assert.Equal(ConnState.Connected, rt.State);

            long seq = StandIn.Call("4", "waiter");
            var n = Next();
            Assert.Equal(seq, n.Seq);
            Assert.Equal(NotifyKind.Waiter, n.Kind);
            Assert.Equal("🛎 " + Strings.CallWaiter + " - " + Strings.Table + " 4", n.Display);
            Assert.False(n.IsReplay);
            // Reloading from disk proves LastSeq was saved, which is what limits the replay after
            // the restart below to later calls.
            StandIn.WaitFor(() => Settings.Load().LastSeq == seq);
            rt.Stop();

            long missed = StandIn.Call("5", "bill");
            var again = Started(s);
            n = Next();
            Assert.Equal(missed, n.Seq);
            Assert.True(n.IsReplay);
            Assert.Equal(NotifyKind.Bill, n.Kind);
            Assert.True(Math.Abs((DateTime.Now - n.ReceivedAt).TotalMinutes) < 1);

            long live = StandIn.Call("6", "waiter");
            Assert.Equal(live, Next().Seq);
            again.Stop();
        }

        [Fact]
        public void RefusesAndForgetsAnUntrustedAddress()
        {
            var s = StandIn.SignIn();
            // The host begins with the usual realtime host but continues into another domain, so a
            // prefix check alone would accept it.
            s.RealtimeUrl = "wss://rt.ralverio.com.evil.example";
            s.Save();
            var rt = Started(s);
            StandIn.WaitFor(() => Settings.Load().RealtimeUrl == null);
            Assert.Null(s.RealtimeUrl);
            Assert.NotEqual(ConnState.Connected, rt.State);
            rt.Stop();
        }
    }
}
