using System.IO;
using System.Windows.Controls;
using CymeNia.Books;
using CymeNia.Domain;
using static CymeNia.Domain.ItemImport;
using Row = CymeNia.Domain.ItemImport.Row;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace CymeNia.UI.Pages;

// Bulk import: a file the owner fills in Excel, matched against the catalogue the same
// way the import modal matches one row. Valid rows bring their pack, MRP,
// manufacturer, GST and cost with them; rows missing a name, a price or a pack
// are shown by row number and left out. One dialog, one remote write.
public sealed partial class BulkImportVm : PageVm
{
    public BulkImportVm(Shell shell) : base(shell) { }

    [ObservableProperty] private string fileName = "No file chosen";
    [ObservableProperty] private List<Row> rows = new();
    [ObservableProperty] private string progress = "";   // "14 of 68" while matching
    [ObservableProperty] private bool busy;

    public int ValidCount => Rows.Count(r => r.Valid);
    public int WarnCount => Rows.Count - ValidCount;
    public bool HasRows => Rows.Count > 0;

    /// <summary>
    /// The counts are computed from Rows and are not observable themselves, so they are raised here
    /// on every replacement.
    /// </summary>
    partial void OnRowsChanged(List<Row> value)
    {
        OnPropertyChanged(nameof(ValidCount));
        OnPropertyChanged(nameof(WarnCount));
        OnPropertyChanged(nameof(HasRows));
    }

    [RelayCommand]
    private void Template()
    {
        var dlg = new SaveFileDialog { FileName = "cymenia-item-template.csv", Filter = "CSV (Excel)|*.csv" };
        if (dlg.ShowDialog() != true) return;
        File.WriteAllText(dlg.FileName, ItemImport.Template());
        Shell.Notify("Template saved — fill it in Excel and upload it here");
    }

    [RelayCommand]
    private void Upload()
    {
        var dlg = new OpenFileDialog { Filter = "CSV files|*.csv|All files|*.*" };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Rows is replaced as a whole, which fires OnRowsChanged and refreshes the three
            // counts.
            Rows = ItemImport.Parse(File.ReadAllText(dlg.FileName), Dates.Today);
            FileName = Path.GetFileName(dlg.FileName);
            // An empty file still replaces the rows and file name, so a list shown earlier is
            // cleared.
            if (Rows.Count == 0) Shell.Notify("That file has no rows under its header.");
        }
        catch (IOException ex) { Shell.ShowMessage("Could not read the file", ex.Message + "\nClose it in Excel and try again."); }
    }

    // Stock comes along. Each valid row is put in the master
    // exactly as the import modal would, then its batch is bought: a new item's
    // stock is its opening batch; an existing one's lands in the invoice. One
    // change, one Shell.SaveAsync, so the whole import is one save on the server.
    [RelayCommand]
    private async Task Import()
    {
        var valid = Rows.Where(r => r.Valid).ToList();
        // When no row is valid, Busy is never set and no change is built.
        if (valid.Count == 0) return;             // nothing importable
        Busy = true;
        var change = new Change("Bulk import");
        // New items are bought together at the end so their opening stock stays
        // in the file's own order (a repeated batch against one item in one
        // Buying.Opening call would silently fold into one batch instead of two).
        var stock = new List<(Item item, bool isNew, BatchInput bi)>();
        var made = new Dictionary<string, Item>();  // this save's id → current row
        try
        {
            int i = 0;
            foreach (var r in valid)
            {
                Progress = $"Matching with the medicine master... {++i} of {valid.Count}";
                var item = new Item
                {
                    Name = r.Name, Composition = r.Composition, Manufacturer = r.Manufacturer,
                    Form = r.Form, Schedule = r.Schedule, Pack = r.Pack, Hsn = r.Hsn,
                    TaxRate = Money.Num(r.Gst), Cost = Money.Num(r.Cost), Mrp = Money.Num(r.Mrp),
                };
                r.Packing().Stamp(item);                // packing + factor exactly as a purchase would fabricate them
                var saved = await MedicineStockVm.PutInMaster(Shell, item);

                // One file row, one master row. When this save's
                // apply finished at the server first, the pull the change carried
                // replaced the local pending row under a fresh server id, so
                // `saved` is that row: re-key from the duplicate to it.
                var target = made.TryGetValue(saved.Id, out var known) ? known
                    : made.Values.FirstOrDefault(m => Catalog.Key(m.Name) == Catalog.Key(saved.Name)) is { } sameName ? sameName
                    : Books.ItemByMaster(saved.MasterId) is null
                        ? made.Values.FirstOrDefault(m => m.MasterId == saved.MasterId) is { } sameId ? sameId : saved
                        : saved;
                // Keyed by the chosen row's id, so a second row that resolves to the same item
                // overwrites its entry instead of adding a second master row.
                made[target.Id] = target;

                if (r.HasStock)
                    stock.Add((target, !Books.Items.ContainsKey(target.Id),
                        new BatchInput { BatchNo = r.Batch, Expiry = r.Expiry, Qty = r.Qty, Mrp = r.Mrp, Rate = r.Cost }));
            }
        }
        catch (Api.ApiException ex)
        {
            // The masters sent before the stop stay — a master is catalogue data
            // the owner keeps; the stock batch and the transfer did not happen.
            Busy = false; Progress = "";
            Shell.ShowMessage("Import stopped", ex.Message + "\nNothing was saved to this store yet - upload the file again.");
            return;
        }
        // Items with a batch are written by Buying.Opening below; only items without stock are
        // upserted here, so no item goes into the change twice.
        foreach (var m in made.Values.Where(m => !stock.Any(s => s.item.Id == m.Id)))
        {
            var copy = ShopBooks.Clone(m);
            // An empty CreatedAt is stamped with the current time; a non-empty one is kept as it
            // was.
            if (copy.CreatedAt.Length == 0) copy.CreatedAt = Dates.Now;
            change.Upsert("items", copy, copy.Id);
        }
        // Every row with stock goes in this one call at the end, after all masters are resolved,
        // so each batch points at its final item.
        if (stock.Count > 0) Buying.Opening(Books, stock, Shell.UserName, change);
        Progress = "Saving on the server...";
        // The change is sent only here, after the loop ends; a failure inside the loop returns
        // before this point, so no stock change is sent.
        var ids = await Shell.SaveAsync(change, $"{made.Count} items imported · {stock.Count} opening batches");
        Busy = false; Progress = "";
        // A null result leaves the rows and file name in place, so the owner can try the import
        // again without uploading again.
        if (ids is null) return;
        Rows = new();
        FileName = "No file chosen";
        Shell.Go("itemMaster");
    }
}
