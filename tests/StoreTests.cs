/*
 * Tests NotificationStore: newest-first order, ignoring a repeated Seq, Dismiss and Clear, and
 * saving to notifications.json in Settings.Dir. It also covers the one-day age limit on reload and
 * in PruneExpired, and keeping the in-memory list when the file is corrupt. Reloaded builds a
 * fresh store from disk, which shows what each change actually saved.
 */
using System;
using System.IO;
using System.Linq;
using Ralverio.Core;
using Xunit;

namespace Ralverio.Tests
{
    public class StoreTests : ProfileTest
    {
        static Notification Aged(long seq, double hours)
        {
            // ReceivedAt is set back by the given hours so age limits can be tested without
            // waiting.
            return new Notification { Seq = seq, Message = "Call 🛎 - " + seq, Type = "waiter", ReceivedAt = DateTime.Now.AddHours(-hours) };
        }

        [Fact]
        public void KeepsNewestFirstIgnoresARepeatedSeqAndDismisses()
        {
            var store = new NotificationStore();
            store.Add(Aged(1, 0));
            store.Add(Aged(2, 0));
            // Adding Seq 1 again changes nothing, so the snapshot stays 2 then 1.
            store.Add(Aged(1, 0));
            Assert.Equal(new long[] { 2, 1 }, store.Snapshot().Select(n => n.Seq));

            store.Dismiss(2);
            Assert.Equal(1, store.Snapshot().Single().Seq);
            store.Clear();
            Assert.Equal(0, store.Count);
            // Clear also saves, so a store reloaded from disk is empty.
            Assert.Equal(0, Reloaded().Count);
        }

        [Fact]
        public void ReloadKeepsOnlyItemsYoungerThanADay()
        {
            var store = new NotificationStore();
            // Items 25 and 23 hours old. Only Seq 2 survives the reload, so the limit falls
            // between them.
            store.Add(Aged(1, 25));
            store.Add(Aged(2, 23));

            var kept = Reloaded().Snapshot().Single();
            Assert.Equal(2, kept.Seq);
            Assert.Equal("Call 🛎 - 2", kept.Message);
            // ReceivedAt survives the round trip within 5 seconds.
            Assert.True(Math.Abs((DateTime.Now.AddHours(-23) - kept.ReceivedAt).TotalSeconds) < 5);
        }

        [Fact]
        public void PruneExpiredDropsOnlyOldItemsAndSaves()
        {
            var store = new NotificationStore();
            store.Add(Aged(1, 1));
            // Returns false when nothing is old enough to drop. It returns true below once the
            // 24.5-hour item is removed.
            Assert.False(store.PruneExpired());
            store.Add(Aged(2, 24.5));

            Assert.True(store.PruneExpired());
            Assert.Equal(1, store.Snapshot().Single().Seq);
            // Pruning also saved the shortened list.
            Assert.Equal(1, Reloaded().Count);
        }

        [Fact]
        public void LoadOfACorruptFileKeepsTheList()
        {
            var store = new NotificationStore();
            store.Add(Aged(1, 0));
            File.WriteAllText(Path.Combine(Settings.Dir, "notifications.json"), "{not json");
            // Load on an unparsable file leaves the current entries in place instead of emptying
            // them.
            store.Load();
            Assert.Equal(1, store.Count);
        }

        static NotificationStore Reloaded()
        {
            var store = new NotificationStore();
            store.Load();
            return store;
        }
    }
}
