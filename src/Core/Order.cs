/*
 * Converts JavaScriptSerializer dictionaries into Order, OrderItem and OrderExtra objects. Every
 * field is read through the J helpers, which return null, 0 or false for missing or unconvertible
 * values, so a partial payload gives an object filled with defaults rather than an exception.
 * Order.From builds its items through OrderItem.From, which in turn builds each item's extras.
 * Null or non-object entries are dropped at every level.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Ralverio.Core
{
    public class Order
    {
        public long   Id                  { get; set; }
        public string DisplayOrderNumber  { get; set; }
        public string TableNumber         { get; set; }
        public string Status              { get; set; }
        public string StatusLabel         { get; set; }
        public string StatusColor         { get; set; }
        public bool   IsRead              { get; set; }
        public string CustomerName        { get; set; }
        public string CustomerNotes       { get; set; }
        public double Total               { get; set; }
        public double Subtotal            { get; set; }
        public double ServicePercent      { get; set; }
        public double ServiceAmount       { get; set; }
        public double TaxPercent          { get; set; }
        public double TaxAmount           { get; set; }
        public string FormattedTotal      { get; set; }
        public int    MinutesElapsed      { get; set; }
        public string CreatedAtTime       { get; set; }
        public string CreatedAtDate       { get; set; }
        public string ItemsSummary        { get; set; }
        public int    ItemsCount          { get; set; }
        public List<OrderItem> Items      { get; set; }

        /// <summary>
        /// These are exact, case-sensitive comparisons, so a null or differently cased status makes
        /// both false.
        /// </summary>
        public bool IsPending => Status == "pending";
        public bool IsActive  => Status == "pending" || Status == "preparing";

        /// <summary>
        /// Returns null for a null dictionary, which is what lets callers skip non-object entries
        /// with an "as" cast.
        /// </summary>
        public static Order From(Dictionary<string, object> d)
        {
            if (d == null) return null;
            // Integer fields are read as long and cast to int, so a missing value becomes 0.
            var o = new Order
            {
                Id                  = J.Long(d, "id"),
                DisplayOrderNumber  = J.Str(d, "display_order_number"),
                TableNumber         = J.Str(d, "table_number"),
                Status              = J.Str(d, "status"),
                StatusLabel         = J.Str(d, "status_label"),
                StatusColor         = J.Str(d, "status_color"),
                IsRead              = J.Bool(d, "is_read"),
                CustomerName        = J.Str(d, "customer_name"),
                CustomerNotes       = J.Str(d, "customer_notes"),
                Total               = J.Num(d, "total"),
                Subtotal            = J.Num(d, "subtotal"),
                ServicePercent      = J.Num(d, "service_charge_percent"),
                ServiceAmount       = J.Num(d, "service_charge_amount"),
                TaxPercent          = J.Num(d, "tax_percent"),
                TaxAmount           = J.Num(d, "tax_amount"),
                FormattedTotal      = J.Str(d, "formatted_total"),
                MinutesElapsed      = (int)J.Long(d, "minutes_elapsed"),
                // key names differ slightly per endpoint
                CreatedAtTime       = J.Str(d, "created_at_time") ?? J.Str(d, "created_at"),
                CreatedAtDate       = J.Str(d, "created_at_date") ?? J.Str(d, "created_date"),
                ItemsSummary        = J.Str(d, "items_summary"),
                ItemsCount          = (int)J.Long(d, "items_count"),
                Items               = new List<OrderItem>()
            };

            // A missing or non-array "items" gives an empty list; entries that are not objects are
            // dropped.
            foreach (var raw in J.List(d, "items"))
            {
                var item = OrderItem.From(raw as Dictionary<string, object>);
                if (item != null) o.Items.Add(item);
            }
            return o;
        }
    }

    public class OrderItem
    {
        public long   Id          { get; set; }
        public string Name        { get; set; }
        public string VariantName { get; set; }
        public int    Quantity    { get; set; }
        public double UnitPrice   { get; set; }
        public double LineTotal   { get; set; }
        public string Notes       { get; set; }
        public List<OrderExtra> Extras { get; set; }

        public static OrderItem From(Dictionary<string, object> d)
        {
            if (d == null) return null;
            var i = new OrderItem
            {
                Id          = J.Long(d, "id"),
                Name        = J.Str(d, "item_name") ?? J.Str(d, "display_name"),
                VariantName = J.Str(d, "variant_name"),
                Quantity    = (int)J.Long(d, "quantity"),
                UnitPrice   = J.Num(d, "unit_price"),
                LineTotal   = J.Num(d, "line_total"),
                Notes       = J.Str(d, "notes"),
                Extras      = new List<OrderExtra>()
            };
            foreach (var raw in J.List(d, "extras"))
            {
                var e = raw as Dictionary<string, object>;
                // Extras that are not objects are skipped, and a missing price becomes 0.
                if (e != null) i.Extras.Add(new OrderExtra { Name = J.Str(e, "name"), Price = J.Num(e, "price") });
            }
            return i;
        }
    }

    public class OrderExtra
    {
        public string Name  { get; set; }
        public double Price { get; set; }
    }

    // -- Dictionary helpers for JavaScriptSerializer output -------------------------------

    internal static class J
    {
        /// <summary>
        /// Uses the invariant culture so numbers render the same on every machine, for example 12.5
        /// as "12.5". An empty result is returned as null so that "??" fallbacks apply.
        /// </summary>
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            string s = Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            return s == "" ? null : s;
        }

        public static double Num(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // Strings parse with the invariant culture, so "12.50" gives 12.5. Unparseable text
            // such as "abc" gives 0 instead of throwing.
            try { return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static long Long(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return 0;
            // Fractional numbers round to the nearest whole value, so 3.7 gives 4. A string like
            // "12.0" fails to convert and gives 0.
            try { return Convert.ToInt64(v); } catch { return 0; }
        }

        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return false;
            // Accepts a real bool, or any value whose text is "true" (in any case) or "1";
            // everything else, including 0 and "yes", is false.
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v).ToLowerInvariant();
            return s == "true" || s == "1";
        }

        public static IEnumerable<object> List(Dictionary<string, object> d, string k)
        {
            object v;
            // Strings are excluded because a string is itself an enumerable of characters. The
            // values are copied into a new list, and a missing key gives an empty array.
            if (d != null && d.TryGetValue(k, out v) && v is System.Collections.IEnumerable && !(v is string))
            {
                var list = new List<object>();
                foreach (var item in (System.Collections.IEnumerable)v) list.Add(item);
                return list;
            }
            return new object[0];
        }
    }
}
