using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CymeNia.Domain;

namespace CymeNia.Books;

/// <summary>One shop's cloud books, held in memory by table.</summary>
public sealed class ShopBooks
{
    // Every synced table, typed. Unknown tables are ignored — a newer cloud
    // schema cannot crash an older app.

    /// <summary>Drops everything so the books refetch from zero.</summary>
    public void Clear()
    {
        // Version falls back to zero so the next pull starts from the beginning instead of
        // resuming after rows that have just been dropped.
        Version = 0;
        Company = new();
        Settings = new();
        // Store is not reset here, so the active store still holds after the refetch.
        foreach (var d in (System.Collections.IDictionary[])
                 [Items, Batches, Parties, Invoices, Purchases, Payments, SaleReturns,
                  Users, Doctors, Godowns,
                  Accounts, Moves, Register, AccountMoves, Lists]) d.Clear();
    }

    /// <summary>Applies one pulled row: replaces or removes the local copy.</summary>
    public void Apply(Api.PullRow row)
    {
        switch (row.Table)
        {
            case "company":
                // A deleted company or settings row resets to defaults rather than to null, so
                // readers never need a null check.
                Company = row.Deleted ? new() : Read<Company>(row.Data);
                break;

            case "settings":
                Settings = row.Deleted ? new() : Read<Settings>(row.Data);
                // DefaultRate is copied to Catalog only when it is one of the known slabs. Any
                // other rate leaves the previous catalogue default in place.
                if (Catalog.GstSlabs.Contains(Settings.Tax.DefaultRate))
                    Catalog.DefaultGst = Settings.Tax.DefaultRate;
                break;

            case "manufacturers" or "categories" or "units" or "racks":
                // The setup lists: one object per table, the whole list in
                // `values`. A deleted list is dropped.
                if (row.Deleted) { Lists.Remove(row.Table); break; }
                Lists[row.Table] = row.Data.ValueKind == JsonValueKind.Object && row.Data.TryGetProperty("values", out var v)
                                   && v.ValueKind == JsonValueKind.Array
                    ? [.. v.EnumerateArray()
                         .Where(e => e.ValueKind == JsonValueKind.String)
                         .Select(e => e.GetString()!)]
                    : [];
                break;

            case "items": Put(Items, row); break;
            case "batches": Put(Batches, row); break;
            case "parties": Put(Parties, row); break;
            case "invoices": Put(Invoices, row); break;
            case "purchases": Put(Purchases, row); break;
            case "payments": Put(Payments, row); break;
            case "saleReturns": Put(SaleReturns, row); break;
            case "users": Put(Users, row); break;
            case "doctors": Put(Doctors, row); break;
            case "godowns": Put(Godowns, row); break;
            case "stockMoves": Put(Moves, row); break;
            case "rxEntries": Put(Register, row); break;
            case "accountMoves": Put(AccountMoves, row); break;

            // Tables not named above fall through the switch untouched.
            case "accounts":
                // Accounts stay as raw JSON objects.
                if (row.Deleted) Accounts.Remove(row.Key);
                else if (JsonNode.Parse(row.Data.GetRawText()) is JsonObject o) Accounts[row.Key] = o;
                break;
        }
    }

    private static void Put<T>(Dictionary<string, T> table, Api.PullRow row) where T : Row, new()
    {
        // Removing an absent key does nothing, so a repeated delete is harmless.
        if (row.Deleted) table.Remove(row.Key);
        else table[row.Key] = Read<T>(row.Data);
    }

    /// <summary>Deserializes a row. Garbage becomes an empty row rather than
    /// a crash.</summary>
    public static T Read<T>(JsonElement data) where T : new()
    {
        // A JSON null deserializes to null and becomes an empty row. Malformed JSON becomes an
        // empty row too. Other exception types still propagate.
        try { return JsonSerializer.Deserialize<T>(data, Json) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>An independent copy, to edit without changing the shop's.</summary>
    public static T Clone<T>(T row) where T : new() =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(row, Json), Json) ?? new();

    /// <summary>The active store's batches of an item, earliest expiry first,
    /// undated batches last, then by batch number.</summary>
    public IEnumerable<Batch> BatchesOf(string itemId) =>
        Batches.Values
            .Where(b => b.ItemId == itemId && StoreOf(b) == Store)
            .OrderBy(b => b.Expiry.Length == 0 ? "9999" : b.Expiry, StringComparer.Ordinal)
            .ThenBy(b => b.BatchNo, StringComparer.Ordinal);

    /// <summary>Total quantity across the active store's batches of an item.</summary>
    public double StockOf(string itemId) =>
        BatchesOf(itemId).Sum(b => b.Qty);

    /// <summary>The item's stock, formatted by its packing.</summary>
    public string StockText(Item item) => Packing.Of(item).Format(StockOf(item.Id));

    /// <summary>True when the stock, counted per pack, is below the item's
    /// low-stock line.</summary>
    public bool IsLow(Item item) =>
        StockOf(item.Id) / Math.Max(1, Packing.Of(item).PerPack) < LowStockLine(item.Id);

    /// <summary>What the till may take on the date given: non-expired,
    /// qty>0.</summary>
    public IEnumerable<Batch> SellableBatches(string itemId, DateOnly today) =>
        BatchesOf(itemId).Where(b => b.Qty > 0 && !Dates.HasExpired(b.Expiry, today));

    /// <summary>
    /// Same filter as SellableBatches: positive quantity and not expired on the given date.
    /// </summary>
    public double SellableStock(string itemId, DateOnly today) =>
        SellableBatches(itemId, today).Sum(b => b.Qty);

    /// <summary>Untagged rows are the base store.</summary>
    public static string StoreOf(Batch b) =>
        b.GodownId.Length > 0 ? b.GodownId : DefaultStore;

    /// <summary>Items with at least one batch in the active store.</summary>
    public IEnumerable<Item> StockedItems =>
        Items.Values.Where(i => Batches.Values.Any(b => b.ItemId == i.Id && StoreOf(b) == Store));

    /// <summary>The item whose catalogue key matches the name's, skipping
    /// `except`; none for an empty name.</summary>
    public Item? ItemByName(string name, string? except = null)
    {
        var key = Catalog.Key(name);
        return key.Length == 0 ? null
            : Items.Values.FirstOrDefault(i => i.Id != except && Catalog.Key(i.Name) == key);
    }

    /// <summary>The item with this master id; none for an empty id.</summary>
    public Item? ItemByMaster(string masterId) =>
        masterId.Length == 0 ? null
            : Items.Values.FirstOrDefault(i => i.MasterId == masterId);

    /// <summary>This item's own minimum, else the shop's default line.</summary>
    public int LowStockLine(string itemId) =>
        Settings.Alerts.Thresholds.FirstOrDefault(t => t.ItemId == itemId)?.Qty
        ?? Settings.Alerts.LowStock;

    /// <summary>Suppliers, by name.</summary>
    public IEnumerable<Party> Suppliers =>
        Parties.Values.Where(p => p.Type == "supplier").OrderBy(p => p.Name);

    /// <summary>
    /// Walk-in customers are left out, and unlike Suppliers this is not sorted.
    /// </summary>
    public IEnumerable<Party> Customers =>
        Parties.Values.Where(p => p.Type == "customer" && !p.WalkIn);

    /// <summary>Opening due + unpaid purchases − outgoing payments.</summary>
    public double SupplierDue(string partyId)
    {
        // A supplier's "Dr" opening reduces what is owed. Any other type, or an empty one, adds to
        // it. An unknown party opens at 0.
        var opening = Parties.GetValueOrDefault(partyId) is { } o
            ? o.OpeningType == "Dr" ? -o.Opening : o.Opening : 0.0;
        // Only the unpaid part of each purchase counts. Example: total 1000, paid 400, adds 600.
        var purchases = Purchases.Values.Where(p => p.PartyId == partyId).Sum(p => p.Total - p.Paid);
        var paid = Payments.Values.Where(p => p.PartyId == partyId && p.Direction == "out").Sum(p => p.Amount);
        // The result is rounded to 2 places to drop floating drift from the summed doubles.
        return Math.Round(opening + purchases - paid, 2);
    }

    /// <summary>Opening + invoice dues − incoming payments.</summary>
    public double CustomerDue(string partyId)
    {
        // This is the sign mirror of SupplierDue: "Dr" is money the customer owes, so it adds.
        var opening = Parties.GetValueOrDefault(partyId) is { } o
            ? o.OpeningType == "Dr" ? o.Opening : -o.Opening : 0.0;
        var invoices = Invoices.Values.Where(i => i.PartyId == partyId).Sum(i => i.Due);
        var paid = Payments.Values.Where(p => p.PartyId == partyId && p.Direction == "in").Sum(p => p.Amount);
        return Math.Round(opening + invoices - paid, 2);
    }

    /// <summary>The ledger account a mode posts to: the account BY TYPE,
    /// else the seeded id.</summary>
    public string AccountFor(string mode) => mode switch
    {
        "upi" => Pick("upi", "A3"),
        "card" => Pick("card", "A4"),
        "bank" => Pick("bank", "A2"),
        _ => Pick("cash", "A1"),
    };

    /// <summary>The first account of the type, else the seeded one.</summary>
    private string Pick(string type, string fallback)
    {
        foreach (var (id, a) in Accounts)
            if (a["type"] is JsonValue v && v.TryGetValue<string>(out var t) && t == type) return id;
        return fallback;
    }

    // ---------------------------------------------------------------------
    // state
    // ---------------------------------------------------------------------

    public long Version { get; set; }
    public int Epoch { get; set; }

    /// <summary>The store this install's screens act on.</summary>
    public string Store { get; set; } = DefaultStore;

    public Company Company { get; private set; } = new();
    public Settings Settings { get; private set; } = new();

    public Dictionary<string, Item> Items { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Batch> Batches { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Party> Parties { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Invoice> Invoices { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Purchase> Purchases { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Payment> Payments { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, SaleReturn> SaleReturns { get; } = new(StringComparer.Ordinal);
    /// <summary>The shop's users by table key.</summary>
    public Dictionary<string, User> Users { get; } = new(StringComparer.Ordinal);
    /// <summary>The doctor book by key.</summary>
    public Dictionary<string, Doctor> Doctors { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, Godown> Godowns { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, JsonObject> Accounts { get; } = new(StringComparer.Ordinal);

    /// <summary>The stock ledger, store-tagged.</summary>
    public Dictionary<string, StockMove> Moves { get; } = new(StringComparer.Ordinal);
    /// <summary>The sales register.</summary>
    public Dictionary<string, RxEntry> Register { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, AccountMove> AccountMoves { get; } = new(StringComparer.Ordinal);

    /// <summary>The setup lists: name → values, the whole list in one
    /// change.</summary>
    public Dictionary<string, List<string>> Lists { get; } = new(StringComparer.Ordinal);

    /// <summary>The base store; untagged rows are MAIN.</summary>
    public const string DefaultStore = "MAIN";

    /// <summary>Cached wire options: web defaults (camelCase properties,
    /// case-insensitive reads), string→number accepted, nulls written.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };
}
