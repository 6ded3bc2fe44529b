/*
 * Backs the add-or-edit medicine page. The constructor picks a working item from its argument,
 * copies the item's fields into text properties for binding, and splits its packing into five
 * packing fields. Save checks that text in a fixed order and stops at the first failure, putting a
 * message in Error. When every check passes, it writes tidied values back onto the working item,
 * stamps the packing on it, and passes it to the shell to save before going to the item master.
 */
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>
/// Add or edit one medicine. Opened with an existing item (edited on a copy), a master
/// medicine (turned into a new item), or nothing (a blank manual item).
/// </summary>
public sealed partial class EditItemVm : PageVm
{
    /// <summary>
    /// Working item. The constructor fills it and Save overwrites it field by field before handing
    /// it to Shell.SaveAsync.
    /// </summary>
    private readonly Item _item;

    // ── Packing ────────────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStrip), nameof(PerBoxLabel), nameof(PackPreview))]
    private string packType = "Strip";

    /// <summary>
    /// Packing fields are held as text so the form accepts anything typed. Each change re-raises
    /// PackPreview, so the preview follows the typing.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackPreview))]
    private string baseUnit = "Tab";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackPreview))]
    private string perPack = "10";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackPreview))]
    private string perBox = "10";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PackPreview))]
    private string looseSale = "Allowed";

    // ── The medicine ───────────────────────────────────────────────────
    [ObservableProperty] private string name = "";
    [ObservableProperty] private string composition = "";
    [ObservableProperty] private string manufacturer = "";
    [ObservableProperty] private string pack = "";
    [ObservableProperty] private string form = "Tablet";
    [ObservableProperty] private string schedule = "OTC";
    [ObservableProperty] private string hsn = "";
    [ObservableProperty] private string gst = Catalog.DefaultGstText;
    [ObservableProperty] private string cost = "";
    [ObservableProperty] private string mrp = "";
    [ObservableProperty] private string rack = "";
    [ObservableProperty] private string barcode = "";
    [ObservableProperty] private string error = "";

    public EditItemVm(Shell shell, object arg) : base(shell)
    {
        _item = arg switch
        {
            Item existing => ShopBooks.Clone(existing),
            Medicine master => Catalog.FromMaster(master),
            _ => new Item { Id = Catalog.NewId("M") },
        };
        // True when the id is not yet in Books.Items, so a master-based or blank item counts as
        // new until it is saved.
        IsNewHere = !Books.Items.ContainsKey(_item.Id);

        Name = _item.Name;
        Composition = _item.Composition;
        Manufacturer = _item.Manufacturer;
        Pack = _item.Pack;
        // Any form outside Catalog.Forms is shown as "Other". Saving then stores "Other" instead
        // of the original text.
        Form = Catalog.Forms.Contains(_item.Form) ? _item.Form : "Other";
        Schedule = Catalog.ScheduleLabel(_item.Schedule);
        Hsn = _item.Hsn;
        Gst = _item.TaxRate.ToString("0.##");
        // A cost of 0 or less shows an empty box instead of "0". A cost of 12.50 shows as "12.5".
        Cost = _item.Cost > 0 ? _item.Cost.ToString("0.##") : "";
        Mrp = _item.Mrp > 0 ? _item.Mrp.ToString("0.##") : "";
        Rack = _item.Rack;
        Barcode = _item.Barcode;

        var packing = Packing.Of(_item);
        PackType = packing.Pack;
        // With one or fewer per pack, the base unit falls back to "Tab".
        BaseUnit = packing.PerPack > 1 ? packing.Base : "Tab";
        PerPack = packing.PerPack.ToString();
        PerBox = packing.PerBox.ToString();
        // Loose sale shows "Allowed" whenever PerPack is 1 or less, whatever packing.Loose says.
        LooseSale = packing.PerPack <= 1 || packing.Loose ? "Allowed" : "Not allowed";
    }

    public string[] PackTypes => Packing.PackTypes;
    public string[] LooseUnits => Packing.LooseUnits;
    public string[] LooseChoices => ["Allowed", "Not allowed"];
    public bool IsStrip => PackType == "Strip";
    public string PerBoxLabel => PackType + " per Box";

    /// <summary>
    /// Rebuilt from the current text on every read. The int casts drop any fraction that Money.Num
    /// returns.
    /// </summary>
    private Packing TypedPacking => Packing.Make(PackType, BaseUnit,
        (int)Money.Num(PerPack), (int)Money.Num(PerBox), LooseSale != "Not allowed");

    public string PackPreview => TypedPacking.Preview;

    public bool IsNewHere { get; }
    public string[] Forms => Catalog.Forms;
    public string[] Schedules => Catalog.ScheduleLabels;

    [RelayCommand]
    private async Task Save()
    {
        // Checks run in this order. The first one that fails sets Error and returns, and nothing
        // is written to the item.
        if (Catalog.Key(Name).Length == 0)
        {
            Error = "The medicine needs a name.";
            return;
        }

        // The lookup is given the item's own id along with the typed name.
        var twin = Books.ItemByName(Name, _item.Id);
        if (twin != null)
        {
            Error = "This item already exists: " + twin.Name + ". Please select it directly instead of making a second one.";
            return;
        }

        // GST must equal one of Catalog.GstSlabs after parsing.
        if (!Catalog.GstSlabs.Contains(Money.Num(Gst)))
        {
            Error = "GST must be 0, 5, 12, 18 or 28.";
            return;
        }

        // The per-strip count is required only for strips. Other pack types skip this check.
        if (IsStrip && Money.Num(PerPack) < 1)
        {
            Error = "Enter how many " + BaseUnit + " are in one strip.";
            return;
        }

        if (Money.Num(PerBox) < 1)
        {
            Error = "Enter how many " + PackType + " are in one box.";
            return;
        }

        // Barcodes are compared trimmed. A blank barcode never conflicts, and the item's own
        // record is skipped.
        if (Barcode.Trim().Length > 0 && Books.Items.Values.Any(i => i.Id != _item.Id && i.Barcode == Barcode.Trim()))
        {
            Error = "Another medicine already has that barcode.";
            return;
        }

        _item.Name = Catalog.Tidy(Name);
        _item.Composition = Catalog.Tidy(Composition);
        _item.Manufacturer = Catalog.Tidy(Manufacturer);
        _item.Pack = Catalog.Tidy(Pack);
        _item.Form = Form;
        _item.Schedule = Catalog.ScheduleCode(Schedule);
        _item.Hsn = Hsn.Trim();
        _item.TaxRate = Money.Num(Gst);
        _item.Cost = Money.Num(Cost);
        _item.Mrp = Money.Num(Mrp);
        // The rack is stored trimmed and upper-case, so " a3 " becomes "A3".
        _item.Rack = Rack.Trim().ToUpperInvariant();
        _item.Barcode = Barcode.Trim();
        TypedPacking.Stamp(_item);
        // CreatedAt is set only when empty, so later edits keep the first value.
        if (_item.CreatedAt.Length == 0) _item.CreatedAt = Dates.Now;

        // A null result from SaveAsync leaves the page open. Otherwise it navigates to the item
        // master.
        if (await Shell.SaveAsync(new Change("Item").Upsert("items", _item, _item.Id), "Item saved") == null) return;
        Shell.Go("itemMaster");
    }
}
