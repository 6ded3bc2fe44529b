using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace PharmServer;

/// <summary>
/// One shop's books, devices, staff logins and backup copies, in memory. Every method is called
/// under the lock of <see cref="Shops"/>. A stored row's data is never changed in place: a write
/// always stores a new object, so copies may share them.
/// </summary>
internal sealed partial class Shop
{
    private static readonly HashSet<string> Whole = ["company", "settings"];
    private static readonly HashSet<string> Lists = ["manufacturers", "categories", "units", "racks"];
    private static readonly HashSet<string> Appended = ["adjustments", "audit", "stockMoves", "accountMoves", "rxEntries"];
    private static readonly HashSet<string> Keyed =
        ["users", "godowns", "accounts", "items", "parties", "doctors", "batches", "payments", "saleReturns",
         "purchaseReturns", "purchases", "invoices", "transfers"];

    private sealed record Stored(string Table, string Key, string GodownId, JsonObject Data, bool Deleted, long Version);

    private sealed record Copy(CopyInfo Info, List<Stored> Rows, byte[] File);

    private readonly Dictionary<(string Table, string Key), Stored> _rows = [];
    private readonly Dictionary<string, long> _highest = [];       // series -> highest number issued
    private readonly Dictionary<string, string> _devices = [];     // install id -> godown id
    private readonly List<Copy> _copies = [];                      // oldest first
    private long _version;
    private int _epoch = 1;

    public StaffBook Staff { get; } = new();

    // ---- sync ---------------------------------------------------------------------------

    /// <summary>Checks every change first, so a malformed one stores nothing; then applies each.</summary>
    public PushResult Push(PushBody body)
    {
        if (body.Changes is not { Count: > 0 }) throw Bad("The sync carries no changes.");
        foreach (var change in body.Changes) Check(change.Payload);

        var numbers = new Dictionary<string, string>();
        var applied = new List<long>();
        foreach (var change in body.Changes)
        {
            Apply(change.Payload!, numbers);
            applied.Add(_version);
        }
        return new PushResult(applied, _version, _epoch, numbers);
    }

    /// <summary>The rows written after <paramref name="since"/>, oldest first.</summary>
    public PullResult Pull(long since, int limit)
    {
        var newer = _rows.Values.Where(r => r.Version > since).OrderBy(r => r.Version).ToList();
        var page = newer.Take(Math.Clamp(limit, 1, 10_000))
            .Select(r => new PullRow(r.Table, r.Key, r.GodownId, r.Data.DeepClone().AsObject(), r.Deleted, r.Version))
            .ToList();
        return new PullResult(page, page.Count > 0 ? page[^1].Version : _version, newer.Count > page.Count, _epoch);
    }

    private static void Check(JsonObject? payload)
    {
        if (payload is null) throw Bad("A change carries no payload.");
        foreach (var (table, node) in payload)
        {
            if (Whole.Contains(table))
            {
                if (node is not JsonObject) throw Bad($"{table} must be an object.");
            }
            else if (Lists.Contains(table))
            {
                if (node is not JsonArray list || list.Any(v => v?.GetValueKind() != JsonValueKind.String))
                    throw Bad($"{table} must be a list of text.");
            }
            else if (Appended.Contains(table))
            {
                if (node is not JsonArray rows || rows.Any(r => r is not JsonObject))
                    throw Bad($"{table} must be a list of rows.");
                if (table == "stockMoves" && rows.Any(r => Text(r!.AsObject(), "itemId").Length == 0 || !IsNumber(r!["delta"])))
                    throw Bad("Every stock move needs an itemId and a delta.");
            }
            else if (Keyed.Contains(table))
            {
                if (node is not JsonObject keyed
                    || keyed["upsert"] is not (null or JsonArray) || keyed["delete"] is not (null or JsonArray))
                    throw Bad($"{table} must be {{upsert: [...], delete: [...]}}.");
                var upsert = keyed["upsert"] as JsonArray ?? [];
                var delete = keyed["delete"] as JsonArray ?? [];
                if (upsert.Any(r => r is not JsonObject)) throw Bad($"{table}.upsert must be a list of rows.");
                if (delete.Any(k => k?.GetValueKind() != JsonValueKind.String)) throw Bad($"{table}.delete must be a list of keys.");
                if (table == "batches" && upsert.Any(r => Text(r!.AsObject(), "itemId").Length == 0))
                    throw Bad("Every batch needs an itemId.");
            }
            else
            {
                throw Bad($"There is no table called {table}.");
            }
        }
    }

    /// <summary>Stores one checked change; the numbers it stamped are added to <paramref name="numbers"/>.</summary>
    private void Apply(JsonObject raw, Dictionary<string, string> numbers)
    {
        var payload = Stamp(raw, numbers);
        foreach (var (table, node) in payload)
        {
            if (Whole.Contains(table))
            {
                Put(table, table, node!.DeepClone().AsObject());
            }
            else if (Lists.Contains(table))
            {
                Put(table, table, new JsonObject { ["values"] = node!.DeepClone() });
            }
            else if (Appended.Contains(table))
            {
                foreach (var row in node!.AsArray())
                {
                    var data = row!.DeepClone().AsObject();
                    Put(table, NewKey(), data);
                    if (table == "stockMoves") Move(data);
                }
            }
            else
            {
                // Deletes go first: a row the client deleted and then saved again is in both lists.
                foreach (var key in node!["delete"] as JsonArray ?? []) Remove(table, key!.GetValue<string>());
                foreach (var row in node["upsert"] as JsonArray ?? []) Upsert(table, row!.DeepClone().AsObject());
            }
        }
    }

    private void Upsert(string table, JsonObject data)
    {
        if (table == "batches")
        {
            // The server's quantity stands: stock moves only through stock moves.
            var key = BatchKey(Text(data, "itemId"), Text(data, "godownId"), Text(data, "batchNo"));
            data["qty"] = Live("batches", key) is { } held ? Number(held.Data, "qty") : 0;
            Put(table, key, data);
            return;
        }
        var id = Text(data, "id");
        var no = Text(data, "no");
        Put(table, id.Length > 0 ? id : no.Length > 0 ? no : NewKey(), data);
    }

    /// <summary>Adds a stock move's delta to its batch, making the batch when there is none.</summary>
    private void Move(JsonObject move)
    {
        var godown = Text(move, "godownId") is { Length: > 0 } g ? g : "MAIN";
        var key = BatchKey(Text(move, "itemId"), godown, Text(move, "batchNo"));
        var delta = Number(move, "delta");
        if (Live("batches", key) is { } held)
        {
            var data = held.Data.DeepClone().AsObject();
            data["qty"] = Math.Round(Number(held.Data, "qty") + delta, 4);
            Put("batches", key, data);
            return;
        }
        Put("batches", key, new JsonObject
        {
            ["itemId"] = Text(move, "itemId"),
            ["godownId"] = godown,
            ["batchNo"] = Text(move, "batchNo"),
            ["expiry"] = Text(move, "expiry"),
            ["mrp"] = Number(move, "mrp"),
            ["cost"] = Number(move, "cost"),
            ["qty"] = delta,
        });
    }

    private void Put(string table, string key, JsonObject data) =>
        _rows[(table, key)] = new Stored(table, key, Text(data, "godownId"), data, false, ++_version);

    private void Remove(string table, string key)
    {
        if (Live(table, key) is { } row)
            _rows[(table, key)] = row with { Data = new JsonObject(), Deleted = true, Version = ++_version };
    }

    private Stored? Live(string table, string key) =>
        _rows.GetValueOrDefault((table, key)) is { Deleted: false } row ? row : null;

    // ---- number tokens ------------------------------------------------------------------

    [GeneratedRegex(@"#BILL\d+x\d+#[^#]*#\d#")]
    private static partial Regex Token();

    /// <summary>A copy of the payload with every number token replaced by its series' next number.</summary>
    private JsonObject Stamp(JsonObject raw, Dictionary<string, string> numbers)
    {
        var payload = raw.DeepClone().AsObject();
        // A change that sets the start numbers and bills at once numbers from the new settings.
        var settings = payload["settings"] as JsonObject ?? Live("settings", "settings")?.Data;
        var startAt = (settings?["invoice"] as JsonObject)?["startAt"] as JsonObject;
        Swap(payload, text => Token().Replace(text, m =>
            numbers.TryGetValue(m.Value, out var number) ? number : numbers[m.Value] = Next(m.Value, startAt)));
        return payload;
    }

    /// <summary>The next number of a token's series: on from the highest so far, not below startAt.</summary>
    private string Next(string token, JsonObject? startAt)
    {
        var parts = token.Split('#');       // "", "BILL<time>x<tag>", series, digits, ""
        var series = parts[2];
        var first = startAt?[series] is JsonValue v && v.TryGetValue<long>(out var start) ? start : 1;
        var next = Math.Max(_highest.GetValueOrDefault(series) + 1, first);
        _highest[series] = next;
        return series + next.ToString("D" + parts[3]);
    }

    /// <summary>Replaces every string value in the tree by what <paramref name="swap"/> makes of it.</summary>
    private static void Swap(JsonNode? node, Func<string, string> swap)
    {
        if (node is JsonObject o)
        {
            foreach (var name in o.Select(p => p.Key).ToList())
            {
                if (o[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String) o[name] = swap(v.GetValue<string>());
                else Swap(o[name], swap);
            }
        }
        else if (node is JsonArray a)
        {
            for (var i = 0; i < a.Count; i++)
            {
                if (a[i] is JsonValue v && v.GetValueKind() == JsonValueKind.String) a[i] = swap(v.GetValue<string>());
                else Swap(a[i], swap);
            }
        }
    }

    // ---- devices ------------------------------------------------------------------------

    public DeviceResult Device(DeviceBody body)
    {
        var install = (body.InstallId ?? "").Trim();
        if (install.Length == 0) throw Bad("The device call needs an installId.");
        var godown = (body.GodownId ?? "").Trim() is { Length: > 0 } g ? g : "MAIN";
        _devices[install] = godown;
        return new DeviceResult(godown.ToLowerInvariant(), godown, _devices.Count);
    }

    // ---- backups ------------------------------------------------------------------------

    public List<CopyInfo> Copies() => _copies.Select(c => c.Info).Reverse().ToList();

    /// <summary>A copy of every live row as it is now.</summary>
    public CopyInfo TakeCopy(string kind)
    {
        var rows = _rows.Values.Where(r => !r.Deleted).OrderBy(r => r.Version).ToList();
        var file = JsonSerializer.SerializeToUtf8Bytes(
            rows.Select(r => new { r.Table, r.Key, r.GodownId, r.Data }), JsonSerializerOptions.Web);
        var info = new CopyInfo(Guid.NewGuid(), DateTime.UtcNow, kind, rows.Count, file.Length, _version);
        _copies.Add(new Copy(info, rows, file));
        return info;
    }

    /// <summary>Copies the books first, then puts the chosen copy back under a new epoch.</summary>
    public RestoreResult Restore(Guid id)
    {
        var chosen = _copies.FirstOrDefault(c => c.Info.Id == id) ?? throw new Refusal(404, "There is no such copy.");
        var before = TakeCopy("before-restore");
        _rows.Clear();
        foreach (var row in chosen.Rows) _rows[(row.Table, row.Key)] = row with { Version = ++_version };
        // Number counters are left as they are: a number already printed on a bill is never given twice.
        _epoch++;
        return new RestoreResult(chosen.Info, before, _epoch, _version);
    }

    /// <summary>The newest copy as the JSON file it was measured by.</summary>
    public byte[] BooksFile() =>
        _copies.Count > 0 ? _copies[^1].File : throw new Refusal(404, "No copy of the books has been taken yet.");

    // ---- helpers ------------------------------------------------------------------------

    /// <summary>An empty godown counts as MAIN, as the client's Batch.Key says.</summary>
    private static string BatchKey(string itemId, string godownId, string batchNo) =>
        itemId + "|" + (godownId.Length > 0 ? godownId : "MAIN") + "|" + batchNo;

    private static string NewKey() => "S" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();

    private static string Text(JsonObject row, string name) =>
        row[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : "";

    private static bool IsNumber(JsonNode? node) => node is JsonValue v && v.GetValueKind() == JsonValueKind.Number;

    private static double Number(JsonObject row, string name) => IsNumber(row[name]) ? row[name]!.GetValue<double>() : 0;

    private static Refusal Bad(string reason) => new(400, reason);
}
