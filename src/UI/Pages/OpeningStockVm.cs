/*
 * Lets a user look up a medicine by typing, enter one batch at a time, and collect the checked
 * batches into a list that is saved as a single change. Each query change restarts a 300 ms timer.
 * When it fires, Find shows local matches at once and then adds cloud results that the books do
 * not already hold. Choosing a hit sets the unit choices and MRP. Add checks the form and the
 * item's pending batches before appending an entry. SaveAll turns all entries into one
 * opening-stock change, clears the list and moves to the item master page.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.UI.Pages;

/// <summary>First-time stock for medicines already on the shelf — one batch at a time, saved as a group.</summary>
public sealed partial class OpeningStockVm : PageVm
{
    /// <summary>
    /// Debounce timer: every query change stops and restarts it, so Find runs only once typing
    /// pauses for 300 ms.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(300) };

    public OpeningStockVm(Shell shell) : base(shell)
    {
        // Stopping first makes each start fire once; without it Find would repeat every 300 ms.
        _typing.Tick += async (_, _) => { _typing.Stop(); await Find(); };
    }

    [ObservableProperty] private string query = "";
    [ObservableProperty] private List<MedicineHit> hits = [];
    [ObservableProperty] private bool open;

    [ObservableProperty] private MedicineHit? chosen;
    [ObservableProperty] private string qty = "", batch = "", mrp = "", rate = "", error = "";
    [ObservableProperty] private DateTime? expiry;
    [ObservableProperty] private string unit = Packing.PackUnit;
    [ObservableProperty] private List<UnitChoice> unitChoices = [new(Packing.PackUnit, "Pack")];

    [ObservableProperty] private List<OpeningEntry> entries = [];

    public string ChosenName => Chosen is null ? "" : Chosen.Name + " · " + Chosen.Composition;
    public bool HasChosen => Chosen is not null;
    public string Count => $"{Entries.Count} batches";
    public bool Empty => Entries.Count == 0;

    partial void OnQueryChanged(string value)
    {
        _typing.Stop();
        // Fewer than two non-space characters closes the list without searching, and the timer was
        // already stopped, so a pending search is dropped too.
        if (value.Trim().Length < 2) { Open = false; return; }
        _typing.Start();
    }

    partial void OnChosenChanged(MedicineHit? value)
    {
        OnPropertyChanged(nameof(ChosenName)); OnPropertyChanged(nameof(HasChosen));
        // A new medicine has no saved packing, so it is shaped from its own pack-size text —
        // and offered as many levels as that text names, never more.
        var packed = value?.Item is { } item ? Packing.Of(item)
                   : value?.Master is { } m ? Packing.FromText(m.Pack, m.Form) : null;
        // Unit goes back to the pack level so a level picked for the previous medicine is not
        // carried over.
        UnitChoices = packed?.Choices ?? [new(Packing.PackUnit, "Pack")];
        Unit = Packing.PackUnit;
        // An existing medicine brings its own MRP; a new one starts from the catalogue.
        if (value?.Item is { Mrp: > 0 } i) Mrp = i.Mrp.ToString("0.##");
        else if (value?.Master is { Mrp: > 0 } m2) Mrp = m2.Mrp.Value.ToString("0.##");
    }

    partial void OnEntriesChanged(List<OpeningEntry> value)
    {
        OnPropertyChanged(nameof(Count)); OnPropertyChanged(nameof(Empty));
    }

    private async Task Find()
    {
        var q = Query.Trim();
        // Local matches are capped at six and shown before the network call, so the list answers
        // without waiting for the cloud.
        var mine = Books.Items.Values.Where(i => Catalog.Matches(i, q)).Take(6)
            .Select(i => new MedicineHit(i, null, i.Name, i.Composition, i.Manufacturer, "Stock " + Books.StockText(i), false)).ToList();
        Hits = mine;
        Open = true;
        try
        {
            // Master ids and name keys of held items filter out cloud hits that duplicate a
            // medicine already in the books.
            var held = Books.Items.Values.Select(i => i.MasterId).ToHashSet();
            var names = Books.Items.Values.Select(i => Catalog.Key(i.Name)).ToHashSet();
            var cloud = await Shell.Cloud.Client.SearchMedicinesAsync(q, 15);
            if (Query.Trim() != q) return; // a newer keystroke owns the list now
            Hits = [..mine, ..cloud.Where(m => !held.Contains(m.Id.ToString()) && !names.Contains(Catalog.Key(m.Name)))
                .Select(m => new MedicineHit(null, m, m.Name, m.Composition, m.Manufacturer, m.Pack, true))];
        }
        catch (ApiException) { /* local alone still answers; the cloud list returns on connection */ }
    }

    /// <summary>
    /// Setting Query to empty also closes the list and stops the timer through OnQueryChanged.
    /// </summary>
    [RelayCommand]
    private void Choose(MedicineHit hit) { Chosen = hit; Open = false; Query = ""; }

    [RelayCommand]
    private void Add()
    {
        Error = "";
        if (Chosen is null) { Error = "Please select a medicine."; return; }
        // Falls through in order: the hit's own item, a books item found by master id or by name,
        // then an item an earlier entry already built for the same master. This lets several
        // batches of a new medicine share one item. Only then is a fresh item made from the
        // catalogue.
        var item = Chosen.Item
                   ?? Books.ItemByMaster(Chosen.Master.Id.ToString())
                   ?? Books.ItemByName(Chosen.Master.Name)
                   ?? Entries.FirstOrDefault(e => e.Item.MasterId == Chosen.Master.Id.ToString())?.Item
                   ?? Catalog.FromMaster(Chosen.Master);
        var row = new BatchInput { BatchNo = Batch, Expiry = Expiry is { } d ? Dates.Iso(DateOnly.FromDateTime(d)) : "", Qty = Qty, Mrp = Mrp, Rate = Rate, Unit = Unit };
        // Example: a quantity of 2 in a level whose factor is 10 gives 20 pieces, and the summary
        // then reads "2 … = 20 …".
        var pk = Packing.Of(item);
        // The batch is handled in the smallest level — pieces — and the level it was received in is kept with it.
        var pieces = Money.Num(Qty) * pk.Factor(Unit);

        // Checks run in order and only the first failure is shown; nothing is stored until all
        // pass.
        if (Batch.Trim().Length == 0) { Error = "Batch number is required — opening stock cannot be tracked without it."; return; }
        if (Expiry is null) { Error = "Expiry date is required."; return; }
        // An expiry of today counts as not in the future.
        if (DateOnly.FromDateTime(Expiry.Value) <= Dates.Today) { Error = "Expiry date must be a future date."; return; }
        if (Money.Num(Qty) <= 0) { Error = "Opening quantity must be greater than zero."; return; }
        if (Money.Num(Mrp) <= 0) { Error = "MRP is required — it is the price the batch is billed at."; return; }

        // The form's row joins this item's rows already in the list, so the check sees every batch
        // of the item that is about to be saved.
        var batches = Entries.Where(e => e.Item.Id == item.Id).Select(e => e.Row).Append(row).ToList();
        // CheckOpening judges all of this item's rows together, so only the fresh row's problem is reported.
        var caught = Buying.CheckOpening(Books, item, batches, Dates.Today).FirstOrDefault(p => ReferenceEquals(p.Row, row));
        if (caught is not null) { Error = caught.Text; return; }

        // IsNew is true for an item not yet in the books, such as one built from the catalogue.
        // Assigning a new list raises OnEntriesChanged, which refreshes Count and Empty.
        Entries = [..Entries, new OpeningEntry(item, !Books.Items.ContainsKey(item.Id), row, item.Name,
            $"Batch {row.BatchNo.Trim().ToUpperInvariant()} · Exp {Dates.Short(row.Expiry)} · {Money.Num(Qty):0.##} {pk.Name(Unit)}"
            + (pk.Factor(Unit) > 1 ? $" = {pieces:0.##} {pk.Base}" : "") + $" · MRP ₹{Money.Fmt(Money.Num(Mrp))}")];
        // Chosen medicine, MRP and unit are kept, so another batch of the same medicine needs only
        // batch, expiry and quantity.
        Qty = Rate = Batch = "";
        Expiry = null;
    }

    /// <summary>
    /// A new list is assigned rather than edited in place, so Count and Empty refresh.
    /// </summary>
    [RelayCommand]
    private void Remove(OpeningEntry entry) => Entries = [.. Entries.Where(e => e != entry)];

    [RelayCommand]
    private async Task SaveAll()
    {
        if (Entries.Count == 0) { Shell.Notify("Add at least one batch first."); return; }
        var change = Buying.Opening(Books, Entries.Select(e => (e.Item, e.IsNew, e.Row)), Shell.UserName);
        // A null result leaves the entries in place, so the user can try the save again.
        if (await Shell.SaveAsync(change, $"{Entries.Count} opening stock batch(es) saved") is null) return;
        Entries = [];
        Shell.Go("itemMaster");
    }

    public override void Leave() => _typing.Stop();

    /// <summary>
    /// One entry gives "1 opening stock batch", three give "3 opening stock batches", and an empty
    /// list gives null.
    /// </summary>
    public override string? Unsaved =>
        Entries.Count == 0 ? null : $"{Entries.Count} opening stock batch{(Entries.Count == 1 ? "" : "es")}";
}
