/*
 * Builds the Inventory page's table of current stock. Build turns every stocked item into rows,
 * one per batch with quantity above zero or one "Out of Stock" row if it has none, and keeps them
 * in _all. Apply narrows that list by the search text and the current filter into Rows, so typing
 * or switching filters never re-reads the books; only Refresh rebuilds. A filter change also
 * notifies the four radio flags, and AddStock opens the stock modal for a row's item.
 */
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.UI.Modals;

namespace CymeNia.UI.Pages;

/// <summary>One row of the Inventory table — an expanded batch, or "unstocked".
/// <paramref name="Search"/> is the pre-lowercased matching haystack.</summary>
public sealed record StockRow(
    Item Item, string Name, string Composition, string Source, string Batch,
    string Rack, string Expiry, string ExpiryColor, string Qty,
    string Status, string StatusColor, string StatusBg,
    bool Expiring, bool Low, bool Out, string Search);

/// <summary>Current stock, batch by batch, narrowed by a filter
/// (<c>all</c>, <c>expiring</c>, <c>low</c> or <c>out</c>) and a search.</summary>
public sealed partial class InventoryVm : PageVm
{
    /// <summary>
    /// Unfiltered rows from the last Build; Apply only reads this list, so new stock appears only
    /// after a rebuild.
    /// </summary>
    private List<StockRow> _all = [];

    public InventoryVm(Shell shell, string filter) : base(shell)
    {
        // A null filter falls back to "all"; setting it here runs Apply on the still-empty list
        // before Build fills it.
        Filter = filter ?? "all";
        Build();
    }

    // ---- bindings --------------------------------------------------------

    [ObservableProperty] private string search = "";
    [ObservableProperty] private string filter = "all";

    partial void OnSearchChanged(string value) => Apply();

    partial void OnFilterChanged(string value)
    {
        // Every flag is raised, not just the new one, so the radio that was checked before also
        // unchecks.
        foreach (var name in new[] { "All", "Expiring", "Low", "Out" })
            OnPropertyChanged(name);
        Apply();
    }

    /// <summary>The tray's radio run, spelled as the four flags it is bound by —
    /// WPF's <c>RadioButton</c> wants a flag each, not one value.</summary>
    public bool All { get => Filter == "all"; set { if (value) Filter = "all"; } }
    /// <summary>
    /// Setters ignore false, so unchecking one radio never clears the filter; only the radio being
    /// checked sets it.
    /// </summary>
    public bool Expiring { get => Filter == "expiring"; set { if (value) Filter = "expiring"; } }
    public bool Low { get => Filter == "low"; set { if (value) Filter = "low"; } }
    public bool Out { get => Filter == "out"; set { if (value) Filter = "out"; } }

    [ObservableProperty] private List<StockRow> rows = [];
    public string Summary { get; private set; } = "";

    public override void Refresh() => Build();

    /// <summary>The whole shelf, projected into table rows.
    /// Window = today; alert threshold = the expiry days from the alert settings.</summary>
    private void Build()
    {
        var today = Dates.Today;
        var within = Books.Settings.Alerts.ExpiryDays;

        var list = new List<StockRow>();
        foreach (var item in Books.StockedItems.OrderBy(i => i.Name))
        {
            // An item is marked low only while it has some stock, so an empty item reads as out
            // rather than low.
            var low = Books.StockOf(item.Id) > 0 && Books.IsLow(item);
            var packing = Packing.Of(item);

            // Batches at zero quantity are dropped; an item left with none gets one out-of-stock
            // row instead.
            var batches = Books.BatchesOf(item.Id).Where(b => b.Qty > 0).ToList();
            if (batches.Count == 0)
            {
                list.Add(new StockRow(
                    item, item.Name, item.Composition, "", "—",
                    item.Rack.Length > 0 ? item.Rack : "—", "—", "",
                    "0", "Out of Stock", "#B3261E", "#FBE9E7",
                    false, false, true,
                    $"{item.Name} {item.Composition} {item.Rack}".ToLowerInvariant()));
                continue;
            }

            foreach (var b in batches)
            {
                var daysLeft = Dates.DaysLeft(b.Expiry, today);

                var expired = daysLeft < 0;
                // Expired batches also count as expiring, since a negative day count is within any
                // non-negative window, so they pass the "expiring" filter too.
                var expiring = daysLeft <= within;

                (string status, string color, string bg) =
                    expired ? ("Expired", "#B3261E", "#FBE9E7")
                    : expiring ? ($"Expires in {daysLeft} day{(daysLeft == 1 ? "" : "s")}",
                                  "#B3261E", "#FBE9E7")
                    : !low ? ("In Stock", "#1F7A4D", "#E8F3EC")
                    : ("Low Stock", "#B4551F", "#FBF0E4");

                // The batch's own rack wins, then the item's rack, then a dash.
                var rack = b.Rack.Length > 0 ? b.Rack : item.Rack.Length > 0 ? item.Rack : "—";

                list.Add(new StockRow(
                    item, item.Name, item.Composition,
                    b.Source == "opening" ? "Opening" : "Purchase",
                    b.BatchNo, rack, Dates.Month(b.Expiry),
                    expiring ? "#B3261E" : "",
                    packing.Format(b.Qty),
                    status, color, bg,
                    expiring, low, false,
                    $"{item.Name} {item.Composition} {b.BatchNo} {rack}".ToLowerInvariant()));
            }
        }

        _all = list;
        // Out rows are excluded, so an item with three batches adds three and an empty item adds
        // none.
        Summary = $"{Books.StockedItems.Count()} medicines stocked · " +
                  $"{list.Count(r => !r.Out)} batches on the shelf";
        // Summary is a plain property, so its change has to be raised by hand.
        OnPropertyChanged(nameof(Summary));
        Apply();
    }

    /// <summary>Filter + search: a row is kept when the search matches
    /// <i>and</i> the selected filter allows it.</summary>
    private void Apply()
    {
        var q = Search.Trim().ToLowerInvariant();

        Rows = _all.Where(r =>
        {
            // An empty query matches every row; otherwise the lowercased query is a substring test
            // on the pre-lowercased Search text.
            var hit = q.Length == 0 || r.Search.Contains(q);
            // Any filter value other than the three named ones keeps every row.
            if (hit) hit = Filter switch
            {
                "expiring" => r.Expiring,
                "low" => r.Low,
                "out" => r.Out,
                _ => true,
            };

            return hit;
        }).ToList();

        // IsEmpty is computed from Rows, so it has to be raised here whenever Rows is replaced.
        OnPropertyChanged(nameof(IsEmpty));
    }
    public bool IsEmpty => Rows.Count == 0;
    /// <summary>
    /// Tells apart a shelf with nothing stocked from rows hidden by the search or filter.
    /// </summary>
    public string EmptyText => _all.Count == 0
        ? "Nothing is stocked yet. Stock appears here once a purchase or opening stock is entered."
        : "No items match this filter.";

    /// <summary>Jump straight to the stock modal for this row's medicine.</summary>
    [RelayCommand]
    private void AddStock(StockRow row)
    {
        Shell.ShowModal(MedicineStockVm.ForItem(Shell, row.Item, false, null));
    }
}
