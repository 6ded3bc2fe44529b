namespace CymeNia.Books;

using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// One shop save, gathered in memory: every row this save changes (or
/// removes), and the number tokens it asked for through <see cref="NumberToken"/>.
/// The service receives the bundle as one payload and stamps the numbers.
/// </summary>
public sealed class Change(string description)
{
    public string Description { get; } = description;
    /// <summary>
    /// True when no whole document, list, keyed table or appended table has been touched.
    /// </summary>
    public bool IsEmpty => _whole.Count == 0 && _lists.Count == 0 && _keyed.Count == 0 && _appended.Count == 0;

    /// <summary>Replace a whole document (settings, staff).</summary>
    public Change Whole(string name, object value) { _whole[name] = Node(value); return this; }
    /// <summary>Replace the whole of a small list.</summary>
    public Change List(string name, IEnumerable<string> values) { _lists[name] = new JsonArray([.. values.Select(v => JsonValue.Create(v)!)]); return this; }
    /// <summary>Insert or replace a row in a keyed table.</summary>
    public Change Upsert(string table, object row, string key) { var t = Table(table); t.Removes.Remove(key); t.Sets[key] = Node(row); return this; }
    /// <summary>Remove a row from a keyed table.</summary>
    public Change Delete(string table, string key) { var t = Table(table); t.Sets.Remove(key); t.Removes.Add(key); return this; }
    /// <summary>Add one row to an append-only table.</summary>
    public Change Append(string table, object row)
    {
        // Append-only tables never take upserts or deletes; rows are only added.
        if (!Appended.Contains(table)) throw new ArgumentException(table + " is not an append-only table.");
        if (!_appended.TryGetValue(table, out var list)) _appended[table] = list = new JsonArray();
        list.Add(Node(row));
        return this;
    }

    /// <summary>
    /// A placeholder for the next number in a series, which the service replaces with the number
    /// it assigns. The token carries the UTC time of day and a tag counted per save, the series name
    /// and the number of digits (between 1 and 9).
    /// </summary>
    public string NumberToken(string series, int digits = 4)
    {
        // Removes '#', quote and backslash so the series name cannot break the token's # fields or
        // its JSON string.
        var name = new string(series.Where(c => c != '#' && c != '"' && c != '\\').ToArray());
        var at = DateTime.UtcNow;
        // The tag goes up once per token within this save, so two tokens taken in the same
        // millisecond still differ: "#BILL101502123x1#INV#4#".
        return $"#BILL{at:HHmmssfff}x{++_tags}#{name}#{Math.Clamp(digits, 1, 9)}#";
    }

    /// <summary>The whole bundle as one JSON object, for the wire.</summary>
    public JsonObject Payload()
    {
        var o = new JsonObject();
        // Tables are written in the fixed Order, so in the payload masters such as items come
        // before the rows that refer to them.
        foreach (var name in Order)
        {
            // Each value is deep-cloned, so Payload can be built again and later edits to the
            // Change do not alter a payload already built.
            if (_whole.TryGetValue(name, out var whole)) { o[name] = whole.DeepClone(); continue; }
            if (_lists.TryGetValue(name, out var list)) { o[name] = list.DeepClone(); continue; }
            if (_keyed.TryGetValue(name, out var t))
                o[name] = new JsonObject { ["upsert"] = new JsonArray([.. t.Sets.Values.Select(v => v.DeepClone())]), ["delete"] = new JsonArray([.. t.Removes.Select(k => JsonValue.Create(k)!)]) };
            else if (_appended.TryGetValue(name, out var rows))
                o[name] = rows.DeepClone();
        }
        return o;
    }

    private (Dictionary<string, JsonObject> Sets, List<string> Removes) Table(string name)
    {
        // Only names in Order that are not append-only count as keyed tables, so a misspelt table
        // name throws here.
        if (!Order.Contains(name) || Appended.Contains(name)) throw new ArgumentException(name + " is not a keyed table.");
        // A keyed table's entry is created on first use; a Delete after an Upsert of the same key
        // drops the upsert and keeps only the delete, and an Upsert after a Delete drops the delete.
        return _keyed.TryGetValue(name, out var t) ? t : _keyed[name] = (new(), []);
    }

    /// <summary>Accepts stored rows and in-memory models alike.</summary>
    private static JsonObject Node(object value) => value as JsonObject ?? (JsonSerializer.SerializeToNode(value, value.GetType(), ShopBooks.Json)!).AsObject();

    private int _tags;

    private readonly Dictionary<string, JsonObject> _whole = [];
    private readonly Dictionary<string, JsonArray> _lists = [];
    private readonly Dictionary<string, (Dictionary<string, JsonObject> Sets, List<string> Removes)> _keyed = [];
    private readonly Dictionary<string, JsonArray> _appended = [];

    /// <summary>
    /// Every table a save may carry must be listed here; a name that is missing is never written to
    /// the payload.
    /// </summary>
    private static readonly string[] Order =
        ["company", "settings", "manufacturers", "categories", "units", "racks", "users", "godowns", "accounts", "items",
         "parties", "doctors", "batches", "payments", "saleReturns", "purchaseReturns", "purchases", "invoices", "transfers",
         "adjustments", "audit", "stockMoves", "accountMoves", "rxEntries"];

    private static readonly HashSet<string> Appended = ["adjustments", "audit", "stockMoves", "accountMoves", "rxEntries"];
}
