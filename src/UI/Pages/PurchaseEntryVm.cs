/*
 * Holds the state of one purchase entry form, which records a supplier's bill and adds the bought
 * batches to stock. The user picks a supplier from a filtered list of Books.Suppliers. Medicines
 * are found by showing local item matches at once and then appending cloud master results after a
 * short typing pause. Each chosen medicine becomes a GroupVm with one or more BatchRowVm rows, and
 * each BatchRowVm input is mirrored into the group's PurchaseGroup. Every relevant edit runs
 * Recalc, which renumbers rows and rebuilds the bill totals through Buying.Totals. Save syncs the
 * rows, validates them with Buying.Check, marks bad fields, then builds the change with
 * Buying.Build and persists it through Shell.SaveAsync.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.UI.Modals;

namespace CymeNia.UI.Pages;

/// <summary>Purchase Entry form — find supplier (or add), pick the medicines bought (each creates a profile if new), enter batches per packing, check the bill, record it and stock rises.</summary>
public sealed partial class PurchaseEntryVm : PageVm, IShortcuts
{
    public PurchaseEntryVm(Shell shell, Party supplier) : base(shell)
    {
        Supplier = supplier;
        // The handler stops the timer before searching, so each pause in typing runs a single
        // cloud search rather than one per interval.
        _medTimer.Tick += async (_, _) => { _medTimer.Stop(); await SearchMedicines(); };
        // Adding, removing or clearing medicines changes Groups, and this subscription keeps the
        // totals in step with those changes.
        Groups.CollectionChanged += (_, _) => Recalc();
        Recalc();
    }

    // ── supplier ────────────────────────────────────────────────────
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSupplier), nameof(SupplierName), nameof(SupplierLine1), nameof(SupplierLine2))]
    private Party? _supplier;
    [ObservableProperty] private string _supQuery = "";
    [ObservableProperty] private bool _supOpen;
    [ObservableProperty] private List<SupplierHit> _supMatches = [];

    /// <summary>
    /// The two flags act as a radio pair: setting either one to true sets Paid, while setting
    /// either to false leaves Paid unchanged. For example, IsPaid = true makes OnCredit report
    /// false.
    /// </summary>
    public bool OnCredit { get => !Paid; set { if (value) Paid = false; OnPropertyChanged(); } }
    public bool IsPaid { get => Paid; set { if (value) Paid = true; OnPropertyChanged(nameof(OnCredit)); OnPropertyChanged(); } }
    public bool HasSupplier => Supplier is not null;
    public string SupplierName => Supplier?.Name ?? "";
    /// <summary>
    /// Empty parts are dropped, so a supplier with a city and a mobile but no state shows "City ·
    /// Mobile" with no stray separator.
    /// </summary>
    public string SupplierLine1 => Supplier is null ? "" : string.Join(" · ", new[] { Supplier.City, Supplier.State, Supplier.Mobile }.Where(s => s.Length > 0));
    public string SupplierLine2 => Supplier is null ? "" : $"GSTIN {(Supplier.Gstin.Length > 0 ? Supplier.Gstin : "—")} · DL {(Supplier.Dl20.Length > 0 ? Supplier.Dl20 : "—")}";
    /// <summary>
    /// This blocks creation only on an exact case-insensitive name match. A query that is merely
    /// part of an existing name still allows a new supplier.
    /// </summary>
    public bool SupCanCreate => SupQuery.Trim().Length > 0 && !Books.Suppliers.Any(s => string.Equals(s.Name, SupQuery.Trim(), StringComparison.OrdinalIgnoreCase));

    partial void OnSupQueryChanged(string value)
    {
        // Every change reopens the list, including programmatic clears, which is why callers close
        // it again afterwards.
        SupOpen = true;
        FilterSuppliers();
    }

    private void FilterSuppliers()
    {
        var q = SupQuery.Trim();
        // An empty query lists the first 12 suppliers. Otherwise a supplier matches by name
        // ignoring case, or by a substring of its mobile.
        SupMatches = Books.Suppliers
            .Where(s => q.Length == 0 || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || s.Mobile.Contains(q))
            .Take(12)
            .Select(s => new SupplierHit(s, s.Name, $"{(s.Mobile.Length > 0 ? s.Mobile : "—")} · GSTIN {(s.Gstin.Length > 0 ? s.Gstin : "—")}"))
            .ToList();
        OnPropertyChanged(nameof(SupCanCreate));
    }

    [RelayCommand] private void SupFocus() { FilterSuppliers(); SupOpen = true; }

    [RelayCommand]
    private void ChooseSupplier(SupplierHit hit)
    {
        Supplier = hit.Party;
        SupOpen = false; SupQuery = "";
        SupOpen = false;                                           // SupQuery change re-opens; close again
    }

    [RelayCommand]
    private void ChangeSupplier()
    { Supplier = null; FilterSuppliers(); SupOpen = true; }

    [ObservableProperty] private string _billNo = "";
    [ObservableProperty] private DateTime? _billDate = DateTime.Today;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPaid), nameof(OnCredit))] private bool _paid;

    [RelayCommand]
    private void NewSupplier()
    {
        SupOpen = false;
        // The modal is seeded with the typed text, and its callback selects the new supplier and
        // clears the search.
        Shell.ShowModal(new SupplierFormVm(Shell, SupQuery.Trim(), created => { Supplier = created; SupQuery = ""; SupOpen = false; }));
    }

    // ── medicines (profiles) ────────────────────────────────────────
    [ObservableProperty] private string _medQuery = "";
    [ObservableProperty] private bool _medOpen;
    [ObservableProperty] private List<MedicineHit> _medMatches = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MedNoMatch))] private bool _medSearching;

    /// <summary>
    /// "No match" is shown only once searching has finished, so an empty list during the cloud
    /// lookup does not flash that message.
    /// </summary>
    public bool MedNoMatch => MedMatches.Count == 0 && !MedSearching;
    public bool MedCanCreate => MedQuery.Trim().Length > 0;

    private void LocalMatches()
    {
        var q = MedQuery.Trim();
        // Local hits carry the Item, have no Master and are not Global, and they are capped at 8,
        // sorted by name.
        MedMatches = Books.Items.Values
            .Where(i => Catalog.Matches(i, q))
            .OrderBy(i => i.Name)
            .Take(8)
            .Select(i => new MedicineHit(i, null, i.Name, i.Composition, i.Manufacturer, $"Stock {Books.StockText(i)}", false))
            .ToList();
    }

    partial void OnMedQueryChanged(string value)
    {
        OnPropertyChanged(nameof(MedCanCreate));
        _medTimer.Stop();
        // An empty query closes the list without searching. The timer was already stopped, so a
        // tick left over from earlier text cannot fire.
        if (value.Trim().Length == 0) { MedMatches = []; MedOpen = false; return; }
        LocalMatches();
        MedOpen = true;
        // Each keystroke restarts the 280 ms timer, so the cloud search runs only after typing
        // pauses.
        _medTimer.Start();                                         // debounced master search
    }

    partial void OnMedMatchesChanged(List<MedicineHit> value) => OnPropertyChanged(nameof(MedNoMatch));

    private async Task SearchMedicines()
    {
        var q = MedQuery.Trim();
        // Queries shorter than two characters never reach the cloud.
        if (q.Length < 2) return;
        MedSearching = true;
        try
        {
            List<Medicine> master;
            try { master = await Shell.Cloud.Client.SearchMedicinesAsync(q); }
            catch (ApiException) { return; }
            if (MedQuery.Trim() != q) return;                      // a newer search is running
            // Master results whose id or normalised name already exists locally are dropped, so
            // the list does not show a medicine twice.
            var held = Books.Items.Values.Select(i => i.MasterId).ToHashSet();
            var names = Books.Items.Values.Select(i => Catalog.Key(i.Name)).ToHashSet();
            // The local hits are rebuilt before appending, so the list holds at most 8 local plus
            // 14 global entries.
            LocalMatches();
            MedMatches = MedMatches.Concat(master.Where(m => !held.Contains(m.Id.ToString()) && !names.Contains(Catalog.Key(m.Name)))
                .Take(14).Select(m => new MedicineHit(null, m, m.Name, m.Composition, m.Manufacturer, m.Pack, Global: true))).ToList();
        }
        finally { MedSearching = false; OnPropertyChanged(nameof(MedNoMatch)); }
    }

    [RelayCommand]
    private void MedFocus()
    {
        if (MedQuery.Trim().Length > 0) MedOpen = true;
    }

    [RelayCommand] private void MedClose() => MedOpen = false;

    [RelayCommand]
    private void ChooseMedicine(MedicineHit hit)
    {
        if (hit.Item is { } local) AddProduct(local, isNew: false);
        else if (hit.Master is { } m)
        {
            // A master hit is resolved first by master id and then by name, so an earlier local
            // copy is reused instead of creating a second profile.
            var existing = Books.ItemByMaster(m.Id.ToString()) ?? Books.ItemByName(m.Name);
            if (existing is not null) AddProduct(existing, isNew: false);
            else AddProduct(Catalog.FromMaster(m), isNew: true);   // new profile on this machine, same id
        }
        MedQuery = ""; MedOpen = false;
    }

    /// <summary>Adds a medicine to the purchase with one empty batch row (taking everything from the medicine);
    /// a medicine already on the purchase gets a new batch row instead. New medicines keep the same id the cloud uses.</summary>
    public void AddProduct(Item item, bool isNew)
    {
        // A medicine counts as already on the purchase if its Id matches, or if both share a
        // non-empty MasterId. Empty master ids never match each other.
        var existingGroup = Groups.FirstOrDefault(g => g.Item.Id == item.Id || (item.MasterId.Length > 0 && g.Item.MasterId == item.MasterId));
        if (existingGroup is not null)
        {
            AddBatch(existingGroup);
            Shell.Notify($"{item.Name} already in this purchase — added a new batch row");
            return;
        }
        var group = new GroupVm { Group = new PurchaseGroup { Item = item, IsNew = isNew }, Rack = item.Rack };
        // Rack edits are copied into the PurchaseGroup as they happen, and Save copies the rack
        // again before checking.
        group.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(GroupVm.Rack)) group.Group.Rack = group.Rack; };
        Groups.Add(group);
        AddBatch(group);
    }

    [RelayCommand]
    private void OpenMedCreate()
    {
        MedOpen = false;
        Shell.ShowModal(MedicineStockVm.ForPurchase(Shell, MedQuery.Trim(),
            item => { AddProduct(Books.Items.GetValueOrDefault(item.Id) ?? item, !Books.Items.ContainsKey(item.Id)); MedQuery = ""; MedOpen = false; }));
    }

    // ── groups & batch rows ─────────────────────────────────────────
    public ObservableCollection<GroupVm> Groups { get; } = [];
    public bool NoGroups => Groups.Count == 0;

    private void AddBatch(GroupVm group)
    {
        var packing = group.Packing;
        var unit = packing.BuyingUnit;
        // Worked example: with Cost 50, PerPack 10 and a buying unit whose factor is 10, the rate
        // is 50; with a factor of 1 it is 5. Math.Max prevents division by a zero PerPack.
        var rate = group.Item.Cost * packing.Factor(unit) / Math.Max(1, packing.PerPack);
        var row = new BatchRowVm
        {
            Unit = unit, UnitChoices = packing.Choices,
            Rate = rate > 0 ? rate.ToString("0.##") : "",
            Gst = group.Item.TaxRate.ToString("0.##"),
            Mrp = group.Item.Mrp > 0 ? group.Item.Mrp.ToString("0.##") : "",
        };
        // Only fields that affect amounts or quantities trigger a recalculation, so other edits
        // such as the batch number do not.
        row.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(BatchRowVm.Qty) or nameof(BatchRowVm.Free) or nameof(BatchRowVm.Rate) or nameof(BatchRowVm.Disc) or nameof(BatchRowVm.Gst) or nameof(BatchRowVm.Unit)) Recalc(); };
        group.Batches.Add(row);
        // The view row and its Input are added to both lists together so the Buying functions see
        // every row, and RemoveBatch removes them as a pair.
        group.Group.Batches.Add(row.Input);
        Recalc();
    }

    [RelayCommand] private void AddBatchTo(GroupVm group) => AddBatch(group);

    [RelayCommand]
    private void RemoveBatch(BatchRowVm row)
    {
        var group = Groups.FirstOrDefault(g => g.Batches.Contains(row));
        if (group is null || group.Batches.Count <= 1) return;     // a medicine needs at least one batch
        group.Batches.Remove(row);
        group.Group.Batches.Remove(row.Input);
        Recalc();
    }

    /// <summary>
    /// Removal raises CollectionChanged, which runs Recalc through the constructor's subscription.
    /// </summary>
    [RelayCommand] private void RemoveProduct(GroupVm group) => Groups.Remove(group);

    // ── bill totals ─────────────────────────────────────────────────
    [ObservableProperty] private string _gross = "0.00";
    [ObservableProperty] private string _discount = "0.00";
    [ObservableProperty] private string _tax = "0.00";
    [ObservableProperty] private string _roundOff = "+ ₹0.00";
    [ObservableProperty] private string _grand = "0";
    [ObservableProperty] private string _grandWords = "";
    [ObservableProperty] private int _productCount;
    [ObservableProperty] private int _batchCount;
    [ObservableProperty] private string _totalQty = "0";
    [ObservableProperty] private string _totalFree = "0";

    private void Recalc()
    {
        var number = 0;
        foreach (var group in Groups)
        {
            group.Sno = ++number;
            var packing = group.Packing;
            var row = 0;
            foreach (var batch in group.Batches)
            {
                batch.Index = ++row;
                // Keeps the remove button hidden on a lone batch, matching the one-batch rule in
                // RemoveBatch.
                batch.CanRemove = group.Batches.Count > 1;
                // Sync is called before Amounts here, so the group total computed below reads
                // inputs that are already synced.
                batch.Amount = Money.Fmt(batch.Sync().Amounts().Total);
                batch.Conv = Conv(packing, batch.Input);
            }
            group.Total = Money.Fmt(group.Batches.Sum(b => b.Input.Amounts().Total));
            var baseQty = group.Batches.Sum(b => Buying.BaseQty(packing, b.Input));
            group.BatchLabel = $"{group.Batches.Count} batch{(group.Batches.Count == 1 ? "" : "es")} · {packing.Format(baseQty)}";
        }

        var totals = Buying.Totals(Groups.Select(g => g.Group));
        Gross = Money.Fmt(totals.Gross);
        Discount = Money.Fmt(totals.Discount);
        Tax = Money.Fmt(totals.Tax);
        // The sign is chosen from RoundOff and only its magnitude is formatted, so -0.3 shows the
        // minus prefix followed by the formatted 0.3.
        RoundOff = (totals.RoundOff < 0 ? "− ₹" : "+ ₹") + Money.Fmt(Math.Abs(totals.RoundOff));
        Grand = Money.Whole(totals.RoundedTotal);
        // A zero total leaves the amount in words blank.
        GrandWords = totals.RoundedTotal > 0 ? Money.Words(totals.RoundedTotal) : "";
        ProductCount = Groups.Count;
        BatchCount = Groups.Sum(g => g.Batches.Count);
        TotalQty = $"{totals.BaseQty:0.##} pcs";
        TotalFree = totals.Free.ToString("0.##");
        OnPropertyChanged(nameof(NoGroups));
    }

    /// <summary>What one batch row's numbers work out to — shown under the row.</summary>
    public static string Conv(Packing packing, BatchInput batch)
    {
        var factor = packing.Factor(batch.Unit);
        var qty = Buying.BaseQty(packing, batch);
        if (qty <= 0) return $"Rate is per {packing.Name(batch.Unit)} · MRP & Sell are per {packing.Pack}";
        // Net cost per base unit is the rate minus its discount, divided by the unit factor. Rate
        // 100, Disc 10 and factor 10 give ₹9.00 per base unit, and ₹90.00 per pack when PerPack is
        // 10.
        var net = Money.Num(batch.Rate) * (1 - Money.Num(batch.Disc) / 100) / factor;
        return $"= {packing.Format(qty)}"
               + (packing.PerPack > 1 ? $" ({qty:0.##} {packing.Base})" : "")
               + (net > 0 ? $" · cost ₹{net:0.00}/{packing.Base}" + (packing.PerPack > 1 ? $" · ₹{net * packing.PerPack:0.00}/{packing.Pack}" : "") : "");
    }

    // ── record ──────────────────────────────────────────────────────
    [ObservableProperty] private List<string> _errors = [];
    [ObservableProperty] private string _moreErrors = "";
    public bool HasErrors => Errors.Count > 0;

    partial void OnErrorsChanged(List<string> value) => OnPropertyChanged(nameof(HasErrors));

    [RelayCommand]
    private async Task Save()
    {
        // Racks and row inputs are refreshed and old field marks cleared first, so the check
        // judges the current screen values.
        foreach (var group in Groups)
        {
            group.Group.Rack = group.Rack;
            foreach (var batch in group.Batches) { batch.Sync(); batch.ClearErrors(); }
        }
        var groups = Groups.Select(g => g.Group).ToList();
        var problems = Buying.Check(Books, Supplier, BillNo, groups, Dates.Today);
        if (problems.Count > 0)
        {
            foreach (var p in problems)
                if (p.Row is not null) Groups.SelectMany(g => g.Batches).FirstOrDefault(b => ReferenceEquals(b.Input, p.Row))?.Mark(p.Field);
            Errors = problems.Take(6).Select(p => p.Text).ToList();
            // At most six messages are listed; nine problems, for example, add "+ 3 more issues".
            MoreErrors = problems.Count > 6 ? $"+ {problems.Count - 6} more issues" : "";
            return;
        }
        Errors = []; MoreErrors = "";

        // A cleared date picker falls back to today's date.
        var iso = Dates.Iso(DateOnly.FromDateTime(BillDate ?? DateTime.Today));
        var (purchase, change) = Buying.Build(Books, Supplier!, BillNo, iso, Paid ? "paid" : "credit", groups, Shell.UserName);
        var remap = await Shell.SaveAsync(change);
        if (remap is null) return;                                  // stays until saved
        // The save may return a new id for the purchase, and the local id is used when no remap is
        // given.
        var id = remap.GetValueOrDefault(purchase.Id) ?? purchase.Id;
        // Marking the form saved stops Unsaved from reporting it when the page is left.
        _saved = true;
        Shell.Open("purchase", "recent");
        Shell.Notify($"Purchase {id} saved — {purchase.Lines.Count} batch(es) added to stock");
    }

    [RelayCommand]
    private void Discard()
    {
        // Clearing the groups also resets the totals, because the Groups subscription runs Recalc.
        Groups.Clear();
        Supplier = null; BillNo = ""; BillDate = DateTime.Today; Paid = false;
        Errors = []; MoreErrors = "";
    }

    /// <summary>
    /// Stopping the timer prevents a pending cloud search from running after the page is left.
    /// </summary>
    public override void Leave() { _medTimer.Stop(); }
    private bool _saved;
    private readonly DispatcherTimer _medTimer = new() { Interval = TimeSpan.FromMilliseconds(280) };

    /// <summary>
    /// Returns null when nothing is on the purchase or it has been saved, so leaving the page needs
    /// no warning then.
    /// </summary>
    public override string? Unsaved => Groups.Count > 0 && !_saved ? $"a purchase with {Groups.Count} medicine{(Groups.Count == 1 ? "" : "s")} on it" : null;

    public bool Handle(Key key, bool ctrl, bool alt)
    {
        if (alt && key == Key.C) { NewSupplier(); return true; }
        if (alt && key == Key.M) { OpenMedCreate(); return true; }
        // Save is started without awaiting, so the key is reported as handled immediately.
        if (ctrl && key == Key.Enter) { _ = Save(); return true; }
        return false;
    }
}
