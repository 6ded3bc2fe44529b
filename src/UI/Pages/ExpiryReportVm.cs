/*
 * Builds the near-expiry stock report, exports it to CSV and records expiry returns of single
 * batches to their supplier. Build pulls the expiring batches from Reports, sets the three bucket
 * counts and turns each entry into a display-ready ExpiryRow. The constructor and Refresh both
 * rebuild it. Export and ReturnBatch both read the current Rows, so they reflect the last Build.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.UI.Modals;

namespace CymeNia.UI.Pages;

/// <summary>
/// Keeps the source Item and Batch beside the formatted strings so that export and return can use
/// raw quantities, costs and dates instead of parsing display text.
/// </summary>
public sealed record ExpiryRow(Item Item, Batch Batch, string Name, string BatchNo, string Rack, string Qty, string Expiry, string Days, string Color, string Bg);

public sealed partial class ExpiryReportVm : PageVm
{
    [ObservableProperty] private string under30 = "";
    [ObservableProperty] private string under90 = "";
    [ObservableProperty] private string expired = "";
    [ObservableProperty] private List<ExpiryRow> rows = [];

    public ExpiryReportVm(Shell shell) : base(shell) => Build();
    public override void Refresh() => Build();

    private void Build()
    {
        // Each entry's Days can be negative for already expired batches, and the counts below
        // split on that sign.
        var all = Reports.ExpiringWithin(Books, 90, Dates.Today);
        Expired = $"{all.Count(e => e.Days < 0)} batches";
        // The buckets do not overlap: a batch 29 days out counts under 30, one 30 days out counts
        // under 90, and expired batches count in neither.
        Under30 = $"{all.Count(e => e.Days is >= 0 and < 30)} batches";
        Under90 = $"{all.Count(e => e.Days is >= 30 and <= 90)} batches";
        Rows = all.Select(e => new ExpiryRow(
            e.Item, e.Batch, e.Item.Name, e.Batch.BatchNo,
            e.Batch.Rack.Length > 0 ? e.Batch.Rack : e.Item.Rack.Length > 0 ? e.Item.Rack : "—",
            Packing.Of(e.Item).Format(e.Batch.Qty), Dates.Month(e.Batch.Expiry),
            e.Days < 0 ? $"Expired {-e.Days} days ago" : $"{e.Days} days",
            e.Days < 30 ? "#B3261E" : "#B4551F", e.Days < 30 ? "#FBE9E7" : "#FBF0E4")).ToList();
        // Empty is computed from Rows, so it gets no change notice of its own and is raised here
        // after Rows is replaced.
        OnPropertyChanged(nameof(Empty));
    }

    public bool Empty => Rows.Count == 0;

    [RelayCommand]
    private void Export()
    {
        var dialog = new SaveFileDialog { FileName = $"expiry-report-{DateTime.Now:yyyy-MM-dd}.csv", Filter = "CSV (Excel)|*.csv" };
        if (dialog.ShowDialog() != true) return;
        var grid = new List<object?[]> { new object?[] { "Medicine", "Batch", "Rack", "Qty", "Expiry", "Days left", "MRP", "Cost", "Supplier" } };
        // The CSV takes raw quantities, dates and prices instead of the formatted row text, and it
        // works out Days left again from the batch expiry.
        grid.AddRange(Rows.Select(r => new object?[] { r.Name, r.BatchNo, r.Rack, r.Batch.Qty, r.Batch.Expiry, Dates.DaysLeft(r.Batch.Expiry, Dates.Today), r.Batch.Mrp, r.Batch.Cost, r.Batch.PartyName }));
        File.WriteAllText(dialog.FileName, Reports.Csv(grid));
        Shell.Notify("Expiry report saved for Excel");
    }

    [RelayCommand]
    private void ReturnBatch(ExpiryRow row)
    {
        // The supplier is matched by exact name; when nothing matches, supplier stays null and the
        // return is still recorded under the batch's party name.
        var supplier = Books.Suppliers.FirstOrDefault(s => s.Name == row.Batch.PartyName);
        var packing = Packing.Of(row.Item);
        Shell.ShowModal(new PaymentVm(Shell, "return", supplier, row.Batch.Qty, $"Return {row.Name} batch {row.BatchNo} (qty in {packing.Base})", async (qty, _, note) =>
        {
            // Returning false rejects a quantity above what the batch holds; for example, asking
            // for 12 when the batch holds 10 saves nothing.
            if (qty > row.Batch.Qty) { Shell.Notify("Only " + packing.Format(row.Batch.Qty) + " of that batch are on the shelf."); return false; }
            var c = new Change("Expiry return");
            var date = Dates.Iso(Dates.Today);
            // The document number comes from the clock down to the second; it keys the purchase
            // return and links the stock move to it.
            var number = "ER-" + DateTime.Now.ToString("yyMMddHHmmss");
            // Delta is negative so the batch's shelf stock goes down by the returned quantity,
            // valued at the batch cost.
            c.Append("stockMoves", new StockMove { Date = date, ItemId = row.Item.Id, GodownId = Books.Store, BatchNo = row.BatchNo, Expiry = row.Batch.Expiry, Delta = -qty, Cost = row.Batch.Cost, Mrp = row.Batch.Mrp, Reason = "expiry-return", DocId = number, UserName = Shell.UserName });
            c.Upsert("purchaseReturns", new { No = number, Date = date, Reason = "Expiry return", PartyId = supplier?.Id ?? "", PartyName = supplier?.Name ?? row.Batch.PartyName, GodownId = Books.Store, Note = note,
                Lines = new[] { new { ItemId = row.Item.Id, row.Name, row.BatchNo, row.Batch.Expiry, Qty = qty, Unit = packing.Base, Amount = Money.Round(qty * row.Batch.Cost) } } }, number);
            // The modal's callback reports success only when SaveAsync gives back a non-null
            // result.
            return await Shell.SaveAsync(c, $"{packing.Format(qty)} of {row.Name} ({row.BatchNo}) taken off the shelf as expiry return") is not null;
        }));
    }
}
