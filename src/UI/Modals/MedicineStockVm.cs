using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.UI.Modals;

/// <summary>One medicine + its opening stock as a set of (batch, expiry, qty, unit, rate, MRP) rows.
/// Used for a brand-new item, to add opening stock to an existing one, or to create a medicine in the
/// master from a purchase — so opening and purchase alike go batch by batch, never one lump.</summary>
public sealed partial class MedicineStockVm : ModalVm
{
    private readonly Action<Item>? _then;
    private readonly Medicine? _master;
    private readonly DispatcherTimer _similar = new() { Interval = TimeSpan.FromMilliseconds(400) };

    /// <summary>True when this modal was opened from the purchase screen (only create + pick).</summary>
    public bool ForPurchaseEntry { get; private init; }

    /// <summary>The opening-stock panel exists only on the screen that stocks a medicine.</summary>
    public bool ShowsStock => !ForPurchaseEntry;

    private MedicineStockVm(Shell shell, bool isNew, Item? item, Medicine? master, string name, bool fromBill, Action<Item>? then)
        : base(shell)
    {
        IsNew = isNew;
        Item = item;
        _master = master;
        FromBill = fromBill;
        _then = then;
        Name = name;
        // The timer is a debounce: each keystroke stops and restarts it, so only a pause of 400 ms
        // sends a search, and Stop inside Tick keeps it from repeating.
        _similar.Tick += async (_, _) => { _similar.Stop(); await FindSimilar(); };
        // Any add or remove renumbers the rows and recomputes the total, so indexes and CanRemove
        // always follow the row count.
        Rows.CollectionChanged += (_, _) => Renumber();
        // A modal always opens with one row, and RemoveRow never takes away the last one.
        AddRow();
        // Runs last, after the row exists, so that row gets the unit list and the preview text of
        // the packing.
        PackingChanged();
    }

    /// <summary>New medicine typed in the field — fill the item, then the opening stock.</summary>
    public static MedicineStockVm ForNew(Shell shell, string name, bool fromBill, Action<Item>? then)
    {
        var existing = shell.Books.ItemByName(name);
        // A name already in the store is never created again; the modal switches to adding stock
        // for that item.
        if (existing != null)
        {
            shell.Notify($"\"{existing.Name}\" is already in the Item Master — add stock for this store");
            return ForItem(shell, existing, fromBill, then);
        }
        return new MedicineStockVm(shell, true, null, null, Catalog.Tidy(name), fromBill, then);
    }

    /// <summary>A purchase that is not stocked here yet: create the medicine (pack, form, prices,
    /// GST) in the master and hand it straight back with its rate and MRP, so the bill holds the
    /// real item and its batches go to the medicine — not to an invented copy of it.</summary>
    public static MedicineStockVm ForPurchase(Shell shell, string name, Action<Item> then) =>
        new(shell, true, null, null, Catalog.Tidy(name), false, then) { ForPurchaseEntry = true };

    /// <summary>Existing item — add opening stock (batch by batch) for it.</summary>
    public static MedicineStockVm ForItem(Shell shell, Item item, bool fromBill, Action<Item>? then) =>
        new(shell, false, item, null, item.Name, fromBill, then);

    /// <summary>A medicine that is in the master but not stocked in this store — opening stock against
    /// it creates the item. If it has come into the store since, open that item instead.</summary>
    public static MedicineStockVm ForMaster(Shell shell, Medicine master, bool fromBill, Action<Item>? then)
    {
        var existing = shell.Books.ItemByMaster(master.Id.ToString());
        // Not in the store yet: the item is built from the master and the master is kept, so
        // saving its opening stock adds it to this store.
        if (existing == null) return new(shell, false, Catalog.FromMaster(master), master, master.Name, fromBill, then);
        return ForItem(shell, existing, fromBill, then);
    }

    /// <summary>A typed-out new medicine, carried into the master: one already in this store is
    /// returned as it is, anything else is added to the master.</summary>
    public static async Task<Item> PutInMaster(Shell shell, Item typed)
    {
        // A store item with the same name is returned unchanged, and nothing is sent to the
        // master.
        var inStore = shell.Books.ItemByName(typed.Name);
        if (inStore != null) return inStore;
        typed.Name = Catalog.Tidy(typed.Name);
        typed.Composition = Catalog.Tidy(typed.Composition);
        typed.Manufacturer = Catalog.Tidy(typed.Manufacturer);
        typed.Pack = Catalog.Tidy(typed.Pack);
        var result = await shell.Cloud.Client.AddMedicineAsync(Catalog.ToMaster(typed));
        // The master may already be linked to a store item; that store copy is preferred over a
        // fresh one built from the master.
        var added = shell.Books.ItemByMaster(result.Medicine.Id.ToString());
        if (added != null) return added;
        var item = Catalog.FromMaster(result.Medicine);
        // When the master already held this medicine, its own schedule, tax, HSN, form and pack
        // are kept and only the typed values below are applied.
        if (!result.AlreadyThere)
        {
            item.Schedule = typed.Schedule;
            item.TaxRate = typed.TaxRate;
            item.Hsn = typed.Hsn;
            item.Form = typed.Form;
            item.Pack = typed.Pack;
        }
        // A typed MRP of zero keeps the MRP of the master; the cost is always taken from what was
        // typed.
        item.Mrp = typed.Mrp > 0 ? typed.Mrp : item.Mrp;
        item.Cost = typed.Cost;
        // A typed pack type replaces the master's packing on the returned item.
        if (typed.PackType.Length > 0) Packing.Of(typed).Stamp(item);
        return item;
    }

    public bool IsNew { get; }
    public bool IsStock => !IsNew;

    /// <summary>Opened from the bill — "save & add to bill" appears and the medicine becomes the current line.</summary>
    public bool FromBill { get; }

    /// <summary>Opened from the Item master: only save and go back — no "save & add to bill" shortcut.</summary>
    public bool NotFromBill => !FromBill && !ForPurchaseEntry;

    public Item? Item { get; private set; }

    public string Title => ForPurchaseEntry ? "Create Medicine"
        : IsNew ? "Create Medicine + Opening Stock" : $"Add Opening Stock — {Item!.Name}";
    public string StoreName => Shell.ShopName;
    public string ItemName => Item?.Name ?? "";
    public string ItemComp => Item?.Composition ?? "";

    // "Omtachem · Cream · 10 Gm · Sch - OTC · HSN 3004 · GST 12%" — the spec line of the medicine,
    // so the user knows which medicine they are stocking.
    public string ItemMeta => Item == null ? "" : string.Join(" · ", new[]
    {
        Item.Manufacturer, Item.Form, Packing.Of(Item).Text, Catalog.ScheduleLabel(Item.Schedule),
        $"HSN {Item.Hsn}", $"GST {Item.TaxRate:0.##}%",
    }.Where(s => s.Length > 0));
    public string ItemStock => Item == null ? "0" : Books.StockText(Item);

    /// <summary>The batches already on the shelf for this item, so nobody opens a duplicate batch.</summary>
    public List<string> ItemBatches => Item == null ? [] :
        Books.BatchesOf(Item.Id).Where(b => b.Qty > 0)
            .Select(b => $"{b.BatchNo} · Exp {Dates.Month(b.Expiry)} · {Packing.Of(Item).Format(b.Qty)}").ToList();

    public string[] PackTypes => Packing.PackTypes;
    public string[] LooseUnits => Packing.LooseUnits;
    public string[] LooseChoices => ["Allowed", "Not allowed"];

    // how the medicine is packed — typed once, it becomes the packing line, the unit list and the labels
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsStrip), nameof(PerBoxLabel), nameof(PerPackLabel))]
    private string packType = "Strip";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PerPackLabel))]
    private string baseUnit = "Tab";
    [ObservableProperty] private string perPack = "10";
    [ObservableProperty] private string perBox = "10";
    [ObservableProperty] private string looseSale = "Allowed";
    [ObservableProperty] private string packPreview = "";
    public bool IsStrip => PackType == "Strip";
    public string PerPackLabel => $"{BaseUnit} per Strip *";
    public string PerBoxLabel => $"{PackType} per Box *";

    /// <summary>The packing the typed medicine gets — read live, so the unit list and free/total follow what the user is typing.</summary>
    private Packing CurrentPacking => IsNew
        ? Packing.Make(PackType, BaseUnit, (int)Money.Num(PerPack), (int)Money.Num(PerBox), LooseSale != "Not allowed")
        : Packing.Of(Item);

    /// <summary>The packing changed: what "a pack" means, how it shows, which units exist. Qty+unit rows
    /// keep their typed numbers — only what each unit means changes, so expiry and MRP are untouched.</summary>
    private void PackingChanged()
    {
        var p = CurrentPacking;
        PackPreview = p.Preview;
        var choices = p.Choices;
        foreach (var r in Rows)
        {
            r.UnitChoices = choices;
            // A row whose unit the new packing no longer offers, such as the loose unit once loose
            // sale is not allowed, falls back to "pack", while its typed quantity stays as it is.
            if (!choices.Any(c => c.Id == r.Unit)) r.Unit = Packing.PackUnit; // a unit that no longer applies falls back to the pack
        }
        Renumber();
    }

    /// <summary>Form of use — tablet, capsule, syrup, cream…</summary>
    public string[] Forms => Catalog.Forms;

    /// <summary>National drug schedule — labels in the form layout, codes stored on the medicine.</summary>
    public string[] Schedules => Catalog.ScheduleLabels;

    [ObservableProperty] private string name = "";
    [ObservableProperty] private string comp = "";
    [ObservableProperty] private string mfr = "";
    [ObservableProperty] private string form = "Tablet";
    [ObservableProperty] private string schedule = "OTC";
    [ObservableProperty] private string hsn = "3004";
    [ObservableProperty] private string gst = Catalog.DefaultGstText;
    [ObservableProperty] private string refCost = "";
    [ObservableProperty] private string refMrp = "";

    public ObservableCollection<OpeningRowVm> Rows { get; } = new();

    [ObservableProperty] private string totalQty = "0";
    [ObservableProperty] private List<string> errors = [];
    [ObservableProperty] private bool errPerPack;
    [ObservableProperty] private bool errPerBox;
    [ObservableProperty] private bool errName;
    [ObservableProperty] private bool errComp;
    [ObservableProperty] private bool errGst;

    /// <summary>Items in the master that look like the one being typed — a duplicate medicine means
    /// two rows for the same stock, so these are offered before anything is created.</summary>
    [ObservableProperty] private List<Similar> similar = [];

    /// <summary>Set when the typed name is already in the Item Master — this store gets it by
    /// selecting, never by creating it again.</summary>
    [ObservableProperty] private string nameTaken = "";

    /// <summary>Heads the similar list: it names a duplicate that cannot be created at all, or offers
    /// an existing medicine as one worth using instead of a new one.</summary>
    [ObservableProperty] private string similarHeader = "";

    partial void OnPackTypeChanged(string value)
    {
        PackingChanged(); // what "a pack" means — strip, bottle, tube…
    }

    partial void OnBaseUnitChanged(string value) => PackingChanged();

    partial void OnPerPackChanged(string value)
    {
        ErrPerPack = false;
        PackingChanged();
    }

    partial void OnPerBoxChanged(string value)
    {
        ErrPerBox = false;
        PackingChanged();
    }

    partial void OnLooseSaleChanged(string value) => PackingChanged();

    partial void OnNameChanged(string value)
    {
        ErrName = false;
        NameTaken = "";
        _similar.Stop();
        // Three key characters are needed before a search starts, so the master is not queried on
        // every first letter.
        if (IsNew && Catalog.Key(value).Length >= 3) _similar.Start(); // catch what gets typed wrong too
    }

    partial void OnCompChanged(string value)
    {
        ErrComp = false;
        _similar.Stop();
        // A composition of four or more characters is enough on its own; otherwise the old
        // suggestions are cleared so they do not stay up for text that no longer matches.
        if (IsNew && (value.Trim().Length >= 4 || Catalog.Key(Name).Length >= 3))
            _similar.Start(); // when the two match, "Okacef 200" and "Candiwas 200" have the same composition
        else Similar = [];
    }

    partial void OnGstChanged(string value)
    {
        ErrGst = false;
    }

    partial void OnErrorsChanged(List<string> value) => OnPropertyChanged(nameof(HasErrors));

    /// <summary>Looks in the master: the same medicine (name) and the same medicine sold elsewhere
    /// under another name (composition). Stale answers are dropped — the user has typed on since.</summary>
    private async Task FindSimilar()
    {
        string name = Name, comp = Comp.Trim();
        string key = Catalog.Key(name);
        try
        {
            // already in this store — nothing to find, and nothing to create
            var mine = Books.ItemByName(name);
            if (mine != null)
            {
                NameTaken = $"This item already exists in this store: {mine.Name}. Please select it directly.";
                ErrName = true;
                SimilarHeader = "Already in this store — use it instead of creating it again";
                // The store item is wrapped in a Medicine with an empty id so the same Similar row
                // can show it; Mine carries the real item that UseSimilar opens.
                Similar = [new Similar(new Medicine(Guid.Empty, mine.Name, mine.Composition,
                    mine.Manufacturer, mine.Pack, mine.Form, mine.Schedule, mine.Mrp, mine.Hsn,
                    mine.TaxRate, false), mine, mine.Name, mine.Composition,
                    Books.StockText(mine))];
                return;
            }

            var byName = key.Length < 3 ? new List<Medicine>()
                : await Shell.Cloud.Client.SearchMedicinesAsync(name, 6);
            // Name and composition are copied before the first await; if the user has typed on
            // since, the answer is stale and is dropped so it cannot overwrite a newer list.
            if (Name != name || Comp.Trim() != comp) return;
            var same = byName.Where(m => Catalog.Key(m.Name) == key).ToList();
            if (same.Count > 0)
            {
                NameTaken = $"This item already exists: {same[0].Name}. Please select it directly.";
                ErrName = true;
            }

            // A composition search is skipped when the name already matches exactly, since the
            // duplicate is certain and nothing else needs offering.
            var byComp = comp.Length < 4 || same.Count > 0 ? new List<Medicine>()
                : await Shell.Cloud.Client.SearchMedicinesAsync(comp, 5);
            // Checked again after the second search, because the user may have kept typing while
            // the composition lookup was running.
            if (Name != name || Comp.Trim() != comp) return;
            // Exact name matches come first, then other name hits, then composition hits;
            // DistinctBy drops a medicine found by both searches, and at most six are shown.
            var other = same.Concat(byName.Except(same)).Concat(byComp)
                .DistinctBy(m => m.Id).Take(6).ToList();
            SimilarHeader = same.Count > 0 ? "This item already exists in the medicine list — select it directly"
                : byComp.Count > 0 ? "Already in the medicine list — use one instead of creating a duplicate?"
                : "In the medicine list — select one if it is the same medicine";
            Similar = other.Select(m =>
            {
                var mine = Books.ItemByMaster(m.Id.ToString());
                return new Similar(m, mine, m.Name, m.Composition,
                    mine == null ? "0" : Books.StockText(mine));
            }).ToList();
        }
        catch (ApiException) { /* it is only a suggestion */ }
    }

    [RelayCommand]
    private void UseSimilar(Similar s)
    {
        // Closed first, so the modal opened next takes its place instead of stacking on top of
        // this one.
        Close();
        if (ForPurchaseEntry)
        {
            // the purchase takes the existing item — a store copy is the same item pulled in under its master id
            _then?.Invoke(s.Mine ?? Books.ItemByName(s.Medicine.Name) ?? Catalog.FromMaster(s.Medicine));
            return;
        }
        Shell.ShowModal(s.Mine != null
            ? ForItem(Shell, s.Mine, FromBill, _then)
            : ForMaster(Shell, s.Medicine, FromBill, _then));
    }

    [RelayCommand]
    private void AddRow()
    {
        var row = new OpeningRowVm
        {
            UnitChoices = CurrentPacking.Choices, // tablet & combipack offer strip + box + the loose unit; a bottle just bottle
            Rate = Item is { Cost: > 0 } ? Item.Cost.ToString("0.##") : "",
            Mrp = Item is { Mrp: > 0 } ? Item.Mrp.ToString("0.##") : "",
            Rack = Item?.Rack ?? "", // most batches of a medicine sit on the same rack
        };
        row.PropertyChanged += (_, e) =>
        {
            // Only quantity, unit and rate change the converted text and the total; other fields
            // of the row do not renumber.
            if (e.PropertyName is nameof(OpeningRowVm.Qty) or nameof(OpeningRowVm.Unit) or nameof(OpeningRowVm.Rate)) Renumber();
        };
        Rows.Add(row);
    }

    [RelayCommand]
    private void RemoveRow(OpeningRowVm row)
    {
        if (Rows.Count > 1) Rows.Remove(row);
    }

    private void Renumber()
    {
        int n = 0;
        // Factor is multiplied by the typed quantity, so a unit that is not allowed adds nothing
        // to a row or to the total.
        var packing = CurrentPacking; // the loose unit may not be allowed — its factor is 0 then
        foreach (var r in Rows)
        {
            r.Index = ++n;
            r.CanRemove = Rows.Count > 1;
            // a table cell cannot carry two field numbers, so the receiving order and its total show here as text
            double f = Money.Num(r.Qty) * packing.Factor(r.Unit);
            r.Conv = f > 0 ? "= " + packing.Format(f) + (packing.PerPack > 1 ? $" ({f:0.##} {packing.Base})" : "")
                : "Qty & rate per selected unit · MRP per " + packing.Pack;
        }
        TotalQty = packing.Format(Rows.Sum(r => Money.Num(r.Qty) * packing.Factor(r.Unit)));
    }

    public bool HasErrors => Errors.Count > 0;

    public override void Submit() => Save(FromBill);

    [RelayCommand]
    private Task SaveOnly() => Save(false);

    [RelayCommand]
    private Task SaveAndAdd() => Save(true);

    // Opening stock lands batch by batch — never one lump of quantity on a named medicine.
    private async Task Save(bool addToBill)
    {
        var problems = new List<string>();
        if (IsNew)
        {
            if (Name.Trim().Length == 0) { ErrName = true; problems.Add("Medicine name is required"); }
            if (Comp.Trim().Length == 0) { ErrComp = true; problems.Add("Composition / salt is required"); }
            if (IsStrip && Money.Num(PerPack) < 1) { ErrPerPack = true; problems.Add($"Enter how many {BaseUnit.ToLowerInvariant()}s are in one strip"); }
            if (Money.Num(PerBox) < 1) { ErrPerBox = true; problems.Add("Enter how many packs are in one box"); }
            if (Gst.Trim().Length == 0) { ErrGst = true; problems.Add("GST % is required"); }
            else if (!Catalog.GstSlabs.Contains(Money.Num(Gst))) { ErrGst = true; problems.Add("GST must be 0, 5, 12, 18 or 28"); }
            var collide = Books.ItemByName(Name);
            if (collide != null)
            {
                ErrName = true;
                problems.Add($"This item already exists in this store: {collide.Name}. Please select it directly");
            }
        }

        // The "new" id is a placeholder used only for the opening checks; the saved item comes
        // from PutInMaster.
        var item = Item ?? new Item { Id = "new" };
        if (IsNew) CurrentPacking.Stamp(item);
        // Rows with no batch, expiry or quantity are treated as blank and ignored, so an untouched
        // spare row does not fail validation.
        var inputs = Rows.Select(r => r.Sync()).Where(r => r.BatchNo.Trim().Length > 0 || r.Expiry.Trim().Length > 0 || r.Qty.Trim().Length > 0).ToList();
        // Putting a new item on a bill with no stock is allowed only when negative stock is
        // switched on in Settings.
        if (!ForPurchaseEntry && inputs.Count == 0 && addToBill && !Books.Settings.Stock.AllowNegative)
            problems.Add("Enter the stock on the shelf to put it on the bill (or allow negative stock in Settings)");
        // A purchase entry skips the opening checks, since its batches are filled on the purchase,
        // not here.
        foreach (var p in ForPurchaseEntry ? new List<Problem>() : Buying.CheckOpening(Books, item, inputs, Dates.Today))
        {
            problems.Add(p.Text);
            // Each problem marks the field of the row it came from, matched through that row's
            // synced input.
            Rows.FirstOrDefault(r => r.Input == p.Row)?.Mark(p.Field);
        }
        // At most eight messages are shown; nothing is saved while any problem remains.
        if (problems.Count > 0) { Errors = problems.Take(8).ToList(); return; }
        Errors = [];

        Item saved;
        try
        {
            // A last check against the master just before creating, because the debounced search
            // may not have run or may have been dropped as stale.
            if (IsNew && (await Shell.Cloud.Client.SameNameAsync(Name)).FirstOrDefault() is { } taken)
            {
                ErrName = true;
                NameTaken = $"This item already exists: {taken.Name}. Please select it directly.";
                Errors = [$"This item already exists: {taken.Name}" + (taken.Manufacturer.Length > 0 ? $" ({taken.Manufacturer})" : "") + ". Please select it directly"];
                await FindSimilar();
                return;
            }
            saved = IsNew
                ? await PutInMaster(Shell, new Item
                {
                    Name = Name.Trim(), Composition = Comp.Trim(), Manufacturer = Mfr.Trim(),
                    Form = Form, Schedule = Catalog.ScheduleCode(Schedule),
                    Pack = CurrentPacking.PackText,
                    Hsn = Hsn.Trim(), TaxRate = Money.Num(Gst),
                    Cost = Money.Num(RefCost), Mrp = Money.Num(RefMrp),
                    PackType = CurrentPacking.Pack, BaseUnit = CurrentPacking.Base,
                    PerPack = CurrentPacking.PerPack, PerBox = CurrentPacking.PerBox, Loose = CurrentPacking.Loose,
                })
                : Item!;
        }
        catch (ApiException ex) { Errors = [ex.Message]; return; }

        if (ForPurchaseEntry)
        {
            Close();
            Shell.Notify($"\"{saved.Name}\" is in the medicine master — now fill its batches on the purchase");
            _then?.Invoke(saved);
            return;
        }

        Change change;
        if (inputs.Count > 0)
            change = Buying.Opening(Books, inputs.Select(r => (saved, !Books.Items.ContainsKey(saved.Id), r)), Shell.UserName);
        else
        {
            // With no batches, a copy of the item is still written so the medicine enters this
            // store with no stock; a blank creation time or pack type is filled in on that copy.
            var copy = ShopBooks.Clone(saved);
            if (copy.CreatedAt.Length == 0) copy.CreatedAt = Dates.Now;
            if (copy.PackType.Length == 0) Packing.Of(copy).Stamp(copy);
            change = new Change("Item").Upsert("items", copy, copy.Id);
        }
        // A null result means the save failed; the modal stays open so nothing typed is lost.
        if (await Shell.SaveAsync(change,
                $"{(IsNew || _master != null ? $"\"{saved.Name}\" added to this store · " : "")}{(inputs.Count > 0 ? TotalQty + " opening stock saved" : "no stock yet")}{(addToBill ? " · added to bill" : "")}") == null) return;
        Close();
        // hand back the store copy when there is one
        if (addToBill) _then?.Invoke(Books.Items.GetValueOrDefault(saved.Id) ?? saved);
    }
}
