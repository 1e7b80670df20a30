// Stand-in for the company's servers, which can't be had here: the desktop API, the realtime
// WebSocket and the download site, all on 127.0.0.1:443 under the names the program uses
// (stubs/start maps them). State lives in memory, seeded from seed.json. The customer side
// (/api/customer/...) and /downloads/publish let a run give input.
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

var builder = WebApplication.CreateBuilder(args);
var cert = X509Certificate2.CreateFromPemFile(builder.Configuration["cert"], builder.Configuration["key"]);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert)));
var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, IncludeFields = true };
builder.Services.ConfigureHttpJsonOptions(j =>
{
    j.SerializerOptions.PropertyNamingPolicy = options.PropertyNamingPolicy;
    j.SerializerOptions.IncludeFields = true;
});
var app = builder.Build();
app.UseWebSockets();

var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")), options);
var installer = File.ReadAllBytes(builder.Configuration["installer"]);
var installerSha = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
var state = new State(seed);

// -- Sign-in and session ------------------------------------------------------------------

app.MapPost("/api/desktop/login", async (HttpRequest r) =>
{
    var form = await r.ReadFormAsync();
    string phone = form["phone"], password = form["password"];
    lock (state)
    {
        var failures = state.Failures.TryGetValue(phone ?? "", out var f) ? f : state.Failures[phone ?? ""] = new List<DateTime>();
        failures.RemoveAll(t => t < DateTime.UtcNow.AddMinutes(-1));
        if (failures.Count >= 5) return Error(429, "throttled", "Too many attempts, wait a minute");
        var account = seed.Accounts.FirstOrDefault(a => a.Phone == phone);
        if (account == null || account.Password != password)
        {
            failures.Add(DateTime.UtcNow);
            return Error(401, "invalid_credentials", "بيانات الدخول غير صحيحة");
        }
        failures.Clear();
        if (account.Banned) return Error(403, "banned", "Account suspended");
        if (!account.HasCompany) return Error(403, "no_company", "Account has no company");
        if (account.Role != "cashier") return Error(403, "not_cashier", "Cashier accounts only");
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        state.Tokens[token] = account;
        var body = Session(account);
        body["token"] = token;
        return Results.Json(body);
    }
});

app.MapGet("/api/desktop/session", (HttpRequest r) => Authed(r, a => Results.Json(Session(a))));

app.MapPost("/api/desktop/logout", (HttpRequest r) => Authed(r, a =>
{
    state.Tokens.Remove(BearerOf(r));
    return Results.Json(new { ok = true });
}));

// -- Orders -------------------------------------------------------------------------------

app.MapGet("/api/desktop/orders/active", (HttpRequest r) => Authed(r, a =>
{
    var today = state.Orders.Where(o => o.CreatedAt.Date == DateTime.Today).ToList();
    return Results.Json(new
    {
        orders = new
        {
            pending = state.Orders.Where(o => o.Status == "pending").Select(ToJson),
            preparing = state.Orders.Where(o => o.Status == "preparing").Select(ToJson)
        },
        today_stats = new { count = today.Count, revenue = Revenue(today) }
    });
}));

app.MapGet("/api/desktop/orders/history", (HttpRequest r) => Authed(r, a =>
{
    string date = r.Query["date"];
    DateTime day = DateTime.Today;
    if (date != null && !DateTime.TryParseExact(date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out day))
        return Error(422, "invalid_date", "Date must be yyyy-MM-dd");
    var orders = state.Orders.Where(o => o.CreatedAt.Date == day).ToList();
    return Results.Json(new { date = day.ToString("yyyy-MM-dd"), orders = orders.Select(ToJson), total_count = orders.Count, total_revenue = Revenue(orders) });
}));

app.MapGet("/api/desktop/orders/{id:long}", (HttpRequest r, long id) => WithOrder(r, id, o =>
{
    o.IsRead = true;
    return Results.Json(new { order = ToJson(o) });
}));

app.MapPut("/api/desktop/orders/{id:long}/status", async (HttpRequest r, long id) =>
{
    var form = await r.ReadFormAsync();
    string action = form["action"];
    return WithOrder(r, id, o =>
    {
        string next = (action, o.Status) switch
        {
            ("accept" or "preparing", "pending") => "preparing",
            ("mark-ready", "preparing") => "ready",
            ("serve", "preparing" or "ready") => "served",
            ("cancel", "pending" or "preparing") => "cancelled",
            _ => null
        };
        if (next == null)
        {
            bool known = action is "accept" or "preparing" or "mark-ready" or "serve" or "cancel";
            return known ? Error(422, "invalid_transition", "Cannot " + action + " an order that is " + o.Status)
                         : Error(422, "invalid_action", "Unknown action: " + action);
        }
        o.Status = next;
        if (next == "cancelled") o.CancelReason = form["reason"];
        return Results.Json(new { order = ToJson(o) });
    });
});

app.MapPut("/api/desktop/orders/{id:long}/items/{itemId:long}", async (HttpRequest r, long id, long itemId) =>
{
    var form = await r.ReadFormAsync();
    return WithItem(r, id, itemId, (o, line) =>
    {
        if (!int.TryParse(form["quantity"], out int quantity) || quantity < 1)
            return Error(422, "invalid_quantity", "Quantity must be at least 1");
        line.Quantity = quantity;
        return Results.Json(new { order = ToJson(o) });
    });
});

app.MapDelete("/api/desktop/orders/{id:long}/items/{itemId:long}", (HttpRequest r, long id, long itemId) =>
    WithItem(r, id, itemId, (o, line) =>
    {
        o.Lines.Remove(line);
        return Results.Json(new { order = ToJson(o) });
    }));

// -- Customer side ------------------------------------------------------------------------

app.MapPost("/api/customer/orders", (OrderInput input) =>
{
    lock (state)
    {
        string problem = state.Check(input);
        if (problem != null) return Error(422, "invalid_order", problem);
        var order = state.Place(input, DateTime.Now, "pending");
        long seq = state.Notify("order", "Order 🛒 - Table " + order.Table);
        return Results.Json(new { order = ToJson(order), seq });
    }
});

app.MapPost("/api/customer/calls", (CallInput input) =>
{
    if (string.IsNullOrWhiteSpace(input.Table) || input.Kind is not ("waiter" or "bill"))
        return Error(422, "invalid_call", "A table and a kind (waiter or bill) are required");
    lock (state)
    {
        string message = input.Kind == "bill" ? "Bill 💰 - Table " + input.Table : "Call 🛎 - Table " + input.Table;
        return Results.Json(new { seq = state.Notify(input.Kind, message) });
    }
});

// -- Realtime -----------------------------------------------------------------------------

app.Map("/ws", async (HttpContext c) =>
{
    var q = c.Request.Query;
    if (!c.WebSockets.IsWebSocketRequest) { c.Response.StatusCode = 400; return; }
    if (q["companyId"] != seed.Company.Id.ToString() || q["token"] != seed.Company.ClientToken) { c.Response.StatusCode = 403; return; }
    string device = q["deviceId"];
    bool resume = long.TryParse(q["lastSeq"], out long lastSeq);

    using var ws = await c.WebSockets.AcceptWebSocketAsync();
    var outbox = Channel.CreateUnbounded<string>();
    lock (state)
    {
        // Queued under the lock, so nothing published meanwhile is missed or sent twice.
        if (resume)
            foreach (var n in state.Notes.Where(n => n.Seq > lastSeq)) outbox.Writer.TryWrite(n.ToJson(true));
        else
            outbox.Writer.TryWrite(JsonSerializer.Serialize(new { kind = "ready", lastSeq = state.Head }));
        state.Sockets.Add(outbox);
    }
    var sending = Task.Run(async () =>
    {
        await foreach (var m in outbox.Reader.ReadAllAsync())
            await ws.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, CancellationToken.None);
    });
    try
    {
        var buffer = new byte[4096];
        while (true)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult r;
            do
            {
                r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, r.Count);
            } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
            if (r.MessageType == WebSocketMessageType.Close) break;
            using var doc = JsonDocument.Parse(message.ToArray());
            var root = doc.RootElement;
            if (root.TryGetProperty("kind", out var kind) && kind.GetString() == "ack")
                lock (state) state.Acks[device ?? ""] = root.GetProperty("seq").GetInt64();
        }
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
    }
    catch (Exception ex) { app.Logger.LogInformation("Socket of {Device} ended: {Message}", device, ex.Message); }
    finally
    {
        lock (state) state.Sockets.Remove(outbox);
        outbox.Writer.TryComplete();
    }
    try { await sending; } catch { }
});

// -- Download site ------------------------------------------------------------------------

app.MapGet("/downloads/latest.json", () => Latest());

app.MapPost("/downloads/publish", (Release release) =>
{
    lock (state) state.Release = release;
    return Latest();
});

app.MapGet("/downloads/{file}", (string file) =>
{
    lock (state)
        return file == state.ReleaseFile ? Results.File(installer, "application/octet-stream") : Results.NotFound();
});

app.Run();

// -- Helpers ------------------------------------------------------------------------------

IResult Latest()
{
    lock (state)
        return Results.Json(new
        {
            version = state.Release.Version,
            url = "https://notifier.example/downloads/" + state.ReleaseFile,
            sha256 = installerSha,
            notes = state.Release.Notes,
            mandatory = state.Release.Mandatory
        });
}

static IResult Error(int status, string code, string message) =>
    Results.Json(new { error = code, message }, statusCode: status);

static string BearerOf(HttpRequest r)
{
    string h = r.Headers.Authorization;
    return h != null && h.StartsWith("Bearer ") ? h.Substring(7) : "";
}

IResult Authed(HttpRequest r, Func<Account, IResult> then)
{
    lock (state)
        return state.Tokens.TryGetValue(BearerOf(r), out var account)
            ? then(account)
            : Error(401, "unauthenticated", "Session ended, sign in again");
}

IResult WithOrder(HttpRequest r, long id, Func<OrderRecord, IResult> then) => Authed(r, a =>
{
    var order = state.Orders.FirstOrDefault(o => o.Id == id);
    return order == null ? Error(404, "not_found", "Order " + id + " not found") : then(order);
});

IResult WithItem(HttpRequest r, long id, long itemId, Func<OrderRecord, Line, IResult> then) => WithOrder(r, id, o =>
{
    var line = o.Lines.FirstOrDefault(l => l.Id == itemId);
    return line == null ? Error(404, "not_found", "Item " + itemId + " not found") : then(o, line);
});

Dictionary<string, object> Session(Account a) => new()
{
    ["user"] = new { name = a.Name, phone = a.Phone, role = a.Role },
    ["company"] = new { id = seed.Company.Id, name = seed.Company.Name, category = seed.Company.Category },
    ["realtime"] = new { url = seed.RealtimeUrl, client_token = seed.Company.ClientToken }
};

static double Money(double v) => Math.Round(v, 2);

double Revenue(List<OrderRecord> orders) => Money(orders.Where(o => o.Status != "cancelled").Sum(o => Totals(o).Total));

(double Subtotal, double Service, double Tax, double Total) Totals(OrderRecord o)
{
    double subtotal = Money(o.Lines.Sum(LineTotal));
    double service = Money(subtotal * seed.ServiceChargePercent / 100);
    double tax = Money((subtotal + service) * seed.TaxPercent / 100);
    return (subtotal, service, tax, Money(subtotal + service + tax));
}

static double LineTotal(Line l) => Money(l.Quantity * (l.UnitPrice + l.Extras.Sum(e => e.Price)));

object ToJson(OrderRecord o)
{
    var t = Totals(o);
    var labels = OrderRecord.Labels;
    return new
    {
        id = o.Id,
        display_order_number = "#" + o.Id,
        table_number = o.Table,
        status = o.Status,
        status_label = labels[o.Status].Item1,
        status_color = labels[o.Status].Item2,
        is_read = o.IsRead,
        customer_name = o.CustomerName,
        customer_notes = o.CustomerNotes,
        cancel_reason = o.CancelReason,
        subtotal = t.Subtotal,
        service_charge_percent = seed.ServiceChargePercent,
        service_charge_amount = t.Service,
        tax_percent = seed.TaxPercent,
        tax_amount = t.Tax,
        total = t.Total,
        formatted_total = t.Total.ToString("0.00") + " EGP",
        minutes_elapsed = (int)(DateTime.Now - o.CreatedAt).TotalMinutes,
        created_at_time = o.CreatedAt.ToString("HH:mm"),
        created_at_date = o.CreatedAt.ToString("yyyy-MM-dd"),
        items_summary = string.Join(", ", o.Lines.Select(l => l.Quantity + "× " + l.Name)),
        items_count = o.Lines.Count,
        items = o.Lines.Select(l => new
        {
            id = l.Id, item_name = l.Name, variant_name = l.Variant, quantity = l.Quantity, unit_price = l.UnitPrice,
            line_total = LineTotal(l), notes = l.Notes, extras = l.Extras.Select(e => new { name = e.Name, price = e.Price })
        })
    };
}

class State
{
    readonly Seed _seed;
    long _nextOrder = 100, _nextLine = 1000;
    public readonly List<OrderRecord> Orders = new();
    public readonly List<Note> Notes = new();
    public readonly List<Channel<string>> Sockets = new();
    public readonly Dictionary<string, Account> Tokens = new();
    public readonly Dictionary<string, List<DateTime>> Failures = new();
    public readonly Dictionary<string, long> Acks = new();
    public Release Release;
    public long Head => Notes.Count == 0 ? 0 : Notes[^1].Seq;
    public string ReleaseFile => "ralverio-setup-" + Release.Version + ".exe";

    public State(Seed seed)
    {
        _seed = seed;
        Release = seed.Release;
        foreach (var o in seed.Orders)
        {
            var order = Place(o, DateTime.Now.AddDays(-o.DaysAgo), o.Status);
            order.CancelReason = o.CancelReason;
        }
    }

    public string Check(OrderInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Table)) return "A table is required";
        if (input.Items == null || input.Items.Count == 0) return "An order needs items";
        foreach (var i in input.Items)
        {
            var item = _seed.Menu.FirstOrDefault(m => m.Id == i.MenuId);
            if (item == null) return "No menu item " + i.MenuId;
            if (i.Quantity < 1) return "Quantity must be at least 1";
            foreach (var e in i.Extras ?? new())
                if (item.Extras.All(x => x.Name != e)) return item.Name + " has no extra " + e;
        }
        return null;
    }

    public OrderRecord Place(OrderInput input, DateTime at, string status)
    {
        var order = new OrderRecord
        {
            Id = ++_nextOrder, Table = input.Table, Status = status, CreatedAt = at,
            CustomerName = input.CustomerName, CustomerNotes = input.CustomerNotes
        };
        foreach (var i in input.Items)
        {
            var item = _seed.Menu.First(m => m.Id == i.MenuId);
            order.Lines.Add(new Line
            {
                Id = ++_nextLine, Name = item.Name, Variant = i.Variant, Notes = i.Notes, Quantity = i.Quantity, UnitPrice = item.Price,
                Extras = (i.Extras ?? new()).Select(e => item.Extras.First(x => x.Name == e)).ToList()
            });
        }
        Orders.Add(order);
        return order;
    }

    public long Notify(string type, string message)
    {
        var note = new Note { Seq = Head + 1, Type = type, Message = message, Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        Notes.Add(note);
        foreach (var s in Sockets) s.Writer.TryWrite(note.ToJson(false));
        return note.Seq;
    }
}

class Seed
{
    public Company Company;
    public string RealtimeUrl;
    public double ServiceChargePercent, TaxPercent;
    public List<Account> Accounts;
    public List<MenuItem> Menu;
    public List<OrderInput> Orders;
    public Release Release;
}

class Company { public long Id; public string Name, Category, ClientToken; }
class Account { public string Phone, Password, Name, Role; public bool HasCompany, Banned; }
class MenuItem { public long Id; public string Name; public double Price; public List<Extra> Extras = new(); }
class Extra { public string Name; public double Price; }
class Release { public string Version, Notes; public bool Mandatory; }
class CallInput { public string Table, Kind; }

class OrderInput
{
    public string Table, CustomerName, CustomerNotes, Status, CancelReason;
    public int DaysAgo;
    public List<ItemInput> Items;
}

class ItemInput { public long MenuId; public int Quantity; public string Variant, Notes; public List<string> Extras; }

class OrderRecord
{
    public static readonly Dictionary<string, (string, string)> Labels = new()
    {
        ["pending"] = ("جديد", "#3B82F6"), ["preparing"] = ("قيد التحضير", "#F59E0B"), ["ready"] = ("جاهز", "#8B5CF6"),
        ["served"] = ("تم التسليم", "#22C55E"), ["cancelled"] = ("ملغي", "#DC2626")
    };
    public long Id;
    public string Table, Status, CustomerName, CustomerNotes, CancelReason;
    public DateTime CreatedAt;
    public bool IsRead;
    public List<Line> Lines = new();
}

class Line { public long Id; public string Name, Variant, Notes; public int Quantity; public double UnitPrice; public List<Extra> Extras; }

class Note
{
    public long Seq, Ts;
    public string Type, Message;

    public string ToJson(bool replay) => replay
        ? JsonSerializer.Serialize(new { kind = "notification", seq = Seq, message = Message, type = Type, replay = true, ts = Ts })
        : JsonSerializer.Serialize(new { kind = "notification", seq = Seq, message = Message, type = Type });
}
