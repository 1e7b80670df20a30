using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Ralverio.Core
{
    public class NotificationStore
    {
        private readonly List<Notification> _items = new List<Notification>();
        private readonly object _gate = new object();
        /// <summary>
        /// Items older than this are dropped when the list is loaded and when PruneExpired runs.
        /// </summary>
        private static readonly TimeSpan Ttl = TimeSpan.FromHours(24);
        private static string FilePath { get { return Path.Combine(Settings.Dir, "notifications.json"); } }

        /// <summary>
        /// Returns a copy so callers can enumerate it while other threads add or dismiss items.
        /// </summary>
        public List<Notification> Snapshot() { lock (_gate) return new List<Notification>(_items); }
        public int Count { get { lock (_gate) return _items.Count; } }

        /// <summary>Adds a notification at the top of the list unless one with the
        /// same Seq is already stored, then persists the list.</summary>
        public void Add(Notification n)
        {
            lock (_gate)
            {
                // A notification that is delivered again with the same Seq is ignored, and the
                // file is not rewritten.
                foreach (Notification existing in _items) if (existing.Seq == n.Seq) return;
                // Newest first.
                _items.Insert(0, n);
            }
            // Called outside the lock; Save takes it again to serialize and write the file.
            Save();
        }
        public void Dismiss(long seq)
        {
            // Only the first match is removed; Add keeps Seq values unique.
            lock (_gate) { for (int i = 0; i < _items.Count; i++) if (_items[i].Seq == seq) { _items.RemoveAt(i); break; } }
            Save();
        }
        public void Clear() { lock (_gate) _items.Clear(); Save(); }

        /// <summary>Restore persisted items from disk, keeping only those within the
        /// 24h Ttl.</summary>
        public void Load()
        {
            try
            {
                // A missing file leaves the in-memory list untouched, as does a read or parse
                // failure, which is only logged.
                if (!File.Exists(FilePath)) return;
                string json = File.ReadAllText(FilePath, Encoding.UTF8);
                List<Notification> saved = new JavaScriptSerializer().Deserialize<List<Notification>>(json);
                if (saved == null) return;
                lock (_gate)
                {
                    // A successful load replaces the in-memory list rather than merging into it.
                    _items.Clear();
                    foreach (Notification n in saved)
                    {
                        // The Ttl comparison below uses local time, so dates read back as UTC are
                        // converted before the age is checked.
                        if (n.ReceivedAt.Kind == DateTimeKind.Utc) n.ReceivedAt = n.ReceivedAt.ToLocalTime();
                        if (DateTime.Now - n.ReceivedAt < Ttl) _items.Add(n);
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Could not restore notifications: " + ex.Message); }
        }

        /// <summary>Persist the current list (called after every mutation); failures
        /// are logged, not thrown.</summary>
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                lock (_gate)
                {
                    string json = new JavaScriptSerializer().Serialize(_items);
                    File.WriteAllText(FilePath, json, Encoding.UTF8);
                }
            }
            catch (Exception ex) { Log.Warn("Could not persist notifications: " + ex.Message); }
        }

        /// <summary>Drop any item whose 24h Ttl has elapsed. Returns true when
        /// something was removed.</summary>
        public bool PruneExpired()
        {
            bool changed = false;
            lock (_gate)
            {
                // Iterating backwards keeps the indices valid while items are removed.
                for (int i = _items.Count - 1; i >= 0; i--)
                    if (DateTime.Now - _items[i].ReceivedAt >= Ttl) { _items.RemoveAt(i); changed = true; }
            }
            // The file is rewritten only when something was actually dropped.
            if (changed) Save();
            return changed;
        }
    }
}
