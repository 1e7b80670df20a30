/*
 * Holds one received notification plus three derived read-only views that JavaScriptSerializer
 * skips because of ScriptIgnore: Kind classifies it from Type, then from the message's emoji or
 * the word Bill; Elapsed formats the time since ReceivedAt; Display rewrites call and bill
 * messages into the localized Strings text.
 */
using System;
using System.Web.Script.Serialization;

namespace Ralverio.Core
{
    public class Notification
    {
        public long Seq { get; set; }
        public string Message { get; set; }   // e.g. "Call 🛎 - Table 3" or "Bill 💰 - Table 1"
        public string Type { get; set; }      // "waiter" | "bill" | "order"
        public DateTime ReceivedAt { get; set; }
        public bool IsReplay { get; set; }
        [ScriptIgnore]
        public NotifyKind Kind
        {
            get
            {
                // Type matches case-insensitively and null counts as empty; "waiter" has no branch
                // of its own, so it is decided by the message checks below.
                string t = (Type ?? "").ToLowerInvariant();
                if (t == "order") return NotifyKind.Order;
                if (t == "bill") return NotifyKind.Bill;
                // Fallback when Type is missing/unexpected: match the emoji first,
                // then fall back to keywords.
                string m = Message ?? "";
                if (m.IndexOf("🛒", StringComparison.Ordinal) >= 0) return NotifyKind.Order;
                if (m.IndexOf("💰", StringComparison.Ordinal) >= 0 || m.IndexOf("Bill", StringComparison.OrdinalIgnoreCase) >= 0)
                    return NotifyKind.Bill;
                return NotifyKind.Waiter;
            }
        }
        [ScriptIgnore]
        public string Elapsed
        {
            get
            {
                TimeSpan span = DateTime.Now - ReceivedAt;
                // A ReceivedAt later than now is clamped to zero, so the text never shows a
                // negative time.
                if (span.TotalSeconds < 0) span = TimeSpan.Zero;
                // Example: 1h 5m 9s gives "1:05:09", while 3m 7s gives "03:07".
                if (span.TotalHours >= 1)
                    return ((int)span.TotalHours) + ":" + span.Minutes.ToString("00") + ":" + span.Seconds.ToString("00");
                int m = (int)span.TotalMinutes;
                return m.ToString("00") + ":" + span.Seconds.ToString("00");
            }
        }
        [ScriptIgnore]
        public string Display
        {
            get
            {
                string m = (Message ?? "").Trim();
                // Example: "Call 🛎 - Table 3" captures "3" and becomes 🛎, CallWaiter, a dash, the
                // Table word and 3; a message matching neither pattern is returned trimmed.
                System.Text.RegularExpressions.Match call = System.Text.RegularExpressions.Regex.Match(
                    m, @"^Call\s*🛎?\s*-\s*(?:Table\s+)?(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (call.Success) return "🛎 " + Strings.CallWaiter + " - " + Strings.Table + " " + call.Groups[1].Value.Trim();
                System.Text.RegularExpressions.Match bill = System.Text.RegularExpressions.Regex.Match(
                    m, @"^Bill\s*💰?\s*-\s*(?:Table\s+)?(.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (bill.Success) return "💰 " + Strings.RequestBill + " - " + Strings.Table + " " + bill.Groups[1].Value.Trim();
                return m;
            }
        }
    }
}
