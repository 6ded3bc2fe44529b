/*
 * View-models for the purchase entry grid: a GroupVm wraps one PurchaseGroup with display text and
 * an observable list of BatchRowVm rows, and each BatchRowVm holds the editable strings for one
 * batch plus per-field error flags. The row's text lives only in its own properties until Sync
 * copies it into the row's single BatchInput, so Input lags the text boxes between calls. A
 * checker can flag failing fields by name through Mark, and ClearErrors resets every flag before a
 * fresh check. The two records carry medicine and supplier search hits.
 */
namespace CymeNia.UI.Pages;

using System.Collections.ObjectModel;
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

// ── row view-model ─────────────────────
public sealed partial class GroupVm : ObservableObject
{
    [ObservableProperty] private int sno;
    [ObservableProperty] private string rack = "", total = "0.00", batchLabel = "";
    /// <summary>
    /// Observable so adding or removing batch rows updates the grid without a manual refresh.
    /// </summary>
    public ObservableCollection<BatchRowVm> Batches { get; } = [];
    public required PurchaseGroup Group { get; init; }
    public Item Item => Group.Item;
    public string Name => Item.Name;
    /// <summary>
    /// Recomputed on every read; Sub and MrpUnit each call it again.
    /// </summary>
    public Packing Packing => Packing.Of(Item);
    /// <summary>
    /// When the group is new, the subtitle gains a third segment after the packing text.
    /// </summary>
    public string Sub => Item.Composition + " · " + Packing.Text + (Group.IsNew ? " · new to this store" : "");
    public string MrpUnit => Packing.Pack;
}

/// <summary>One batch row of a medicine on the purchase: the text boxes, their error marks, and the
/// one BatchInput the purchase group holds for it.</summary>
public sealed partial class BatchRowVm : ObservableObject
{
    [ObservableProperty] private int index;
    [ObservableProperty] private bool canRemove;
    /// <summary>
    /// Each flag marks one field as failing the check; editing that field clears it.
    /// </summary>
    [ObservableProperty] private bool errBatch, errExpiry, errMfg, errQty, errFree, errRate, errMrp, errSell, errGst;

    /// <summary>
    /// Get-only, so the instance never changes for the row's lifetime; Sync updates its fields in
    /// place.
    /// </summary>
    public BatchInput Input { get; } = new();

    [ObservableProperty] private string batch = "";
    [ObservableProperty] private string expiry = "";
    [ObservableProperty] private string mfg = "";
    [ObservableProperty] private string qty = "";
    [ObservableProperty] private string free = "";
    [ObservableProperty] private string rate = "";
    /// <summary>
    /// Disc has no error flag, and Mark has no case for it.
    /// </summary>
    [ObservableProperty] private string disc = "";
    [ObservableProperty] private string gst = Catalog.DefaultGstText;
    [ObservableProperty] private string mrp = "";
    [ObservableProperty] private string sell = "";
    [ObservableProperty] private string unit = Packing.PackUnit;
    [ObservableProperty] private List<UnitChoice> unitChoices = [];
    /// <summary>
    /// Amount and Conv are display values; Sync does not copy them into Input.
    /// </summary>
    [ObservableProperty] private string amount = "0.00";
    [ObservableProperty] private string conv = "";

    /// <summary>Copies the row's text into its Input and returns it.</summary>
    public BatchInput Sync()
    {
        Input.BatchNo = Batch; Input.Expiry = Expiry; Input.Mfg = Mfg; Input.Qty = Qty; Input.Free = Free;
        Input.Rate = Rate; Input.Disc = Disc; Input.Gst = Gst; Input.Mrp = Mrp; Input.Sell = Sell; Input.Unit = Unit;
        return Input;
    }

    /// <summary>Flags the field a problem names; an unknown name marks nothing.</summary>
    public void Mark(string field)
    {
        // Names are matched exactly, so "Batch" or "Qty" with a capital marks nothing.
        switch (field)
        {
            case "batch": ErrBatch = true; break;
            case "expiry": ErrExpiry = true; break;
            case "mfg": ErrMfg = true; break;
            case "qty": ErrQty = true; break;
            case "free": ErrFree = true; break;
            case "rate": ErrRate = true; break;
            case "mrp": ErrMrp = true; break;
            case "sell": ErrSell = true; break;
            case "gst": ErrGst = true; break;
        }
    }

    /// <summary>
    /// The chained assignment sets all nine flags to false; a flag already false raises no change
    /// notice.
    /// </summary>
    public void ClearErrors() =>
        ErrBatch = ErrExpiry = ErrMfg = ErrQty = ErrFree = ErrRate = ErrMrp = ErrSell = ErrGst = false;

    // Editing a cell clears its error outline.
    partial void OnBatchChanged(string value) => ErrBatch = false;
    partial void OnExpiryChanged(string value) => ErrExpiry = false;
    partial void OnMfgChanged(string value) => ErrMfg = false;
    partial void OnQtyChanged(string value) => ErrQty = false;
    partial void OnFreeChanged(string value) => ErrFree = false;
    partial void OnRateChanged(string value) => ErrRate = false;
    partial void OnMrpChanged(string value) => ErrMrp = false;
    partial void OnSellChanged(string value) => ErrSell = false;
    partial void OnGstChanged(string value) => ErrGst = false;
}

/// <summary>
/// Item and Master are both nullable, so code reading a hit must handle either being absent.
/// </summary>
public sealed record MedicineHit(Item? Item, CymeNia.Api.Medicine? Master, string Name, string Composition, string Maker, string Stock, bool Global);
public sealed record SupplierHit(Party Party, string Name, string Line);
