using System.Globalization;
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>
/// Item Master: this store's Items list, paged 50 at a time so a store with 3,000 Items doesn't hang
/// the screen. Search is matched against the WHOLE list, not just the rows on the page.
/// </summary>
public sealed partial class ItemMasterVm : PageVm
{
    public const int PageSize = 50;

    private readonly System.Windows.Threading.DispatcherTimer _typing =
        new() { Interval = TimeSpan.FromMilliseconds(350) };

    [ObservableProperty] private string search = "";
    [ObservableProperty] private int page = 1;
    [ObservableProperty] private long total;
    [ObservableProperty] private List<MasterRow> rows = new();
    [ObservableProperty] private bool loading;
    [ObservableProperty] private string error = "";

    // A composition filter from the item page: the medicines that share this medicine's molecule. Kept
    // apart from the search text, so Catalog.Matches never sees it, and it narrows what search finds
    // too — it's applied to the whole match set before paging.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCompositionFilter))] private string compositionFilter = "";

    public ItemMasterVm(Shell shell) : base(shell)
    {
        _typing.Tick += async (_, _) =>
        {
            // Stop first so a burst of typing triggers a single reload.
            _typing.Stop();
            Page = 1;
            await Load();
        };
        _ = Load();
    }

    public bool HasCompositionFilter => CompositionFilter.Length > 0;

    public string StoreCount => $"{Books.Items.Count:N0} medicines in this store";

    /// <summary>
    /// For page 2 with Total 120 this shows "51–100 of 120". The last page is clamped by Math.Min,
    /// so page 3 shows "101–120".
    /// </summary>
    public string Range => Total == 0
        ? Loading ? "Loading..." : "Nothing found"
        : string.Create(new CultureInfo("en-IN"),
            $"{(Page - 1) * PageSize + 1:#,##0}–{Math.Min(Total, Page * (long)PageSize):#,##0} of {Total:#,##0}");
    public bool CanPrev => Page > 1;
    /// <summary>
    /// True only while rows remain past this page. With page 2 and Total 100, 100 &lt; 100 is
    /// false, so Next stops there.
    /// </summary>
    public bool CanNext => Page * (long)PageSize < Total;

    private Task Load()
    {
        Error = "";
        var q = Search.Trim();
        // Both sides go through CompositionKey, so the tidied display text from a row still
        // matches the stored composition. An empty key means no filter.
        var key = Catalog.CompositionKey(CompositionFilter);

        var mine = Books.Items.Values
            .Where(i => Catalog.Matches(i, q))
            .Where(i => key.Length == 0 || Catalog.CompositionKey(i.Composition) == key)
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        Total = mine.Count;
        // If the list shrank under the current page, go back to page 1 instead of showing an empty
        // page. For example, with page 4 and Total 120, the page starts at 150, which is past the
        // end.
        if (Page > 1 && (Page - 1) * (long)PageSize >= Total) Page = 1;

        Rows = mine.Skip((Page - 1) * PageSize).Take(PageSize).Select(RowOf).ToList();
        // Range, CanPrev, CanNext and StoreCount are computed, so they need change notifications
        // raised explicitly.
        Changed();
        return Task.CompletedTask;
    }

    private void Changed()
    {
        OnPropertyChanged(nameof(Range));
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(StoreCount));
    }

    private MasterRow RowOf(Item mine)
    {
        var sched = Catalog.ScheduleLabel(mine.Schedule);
        var otc = sched == "OTC";
        var qty = Books.StockOf(mine.Id);
        var packing = Packing.Of(mine);

        return new MasterRow(
            null,
            mine,
            Catalog.Tidy(mine.Name),
            mine.Composition is { Length: > 0 } c ? Catalog.Tidy(c) : "No composition set",
            mine.Manufacturer is { Length: > 0 } m ? Catalog.Tidy(m) : "—",
            mine.Form,
            sched,
            otc ? "#1F7A4D" : "#B4551F",
            otc ? "#E8F3EC" : "#FBF0E4",
            mine.Hsn is { Length: > 0 } h ? h : "3004",
            mine.Mrp > 0 ? Money.Fmt(mine.Mrp) : "—",
            packing.Format(qty),
            qty > 0 ? "#1C1B1A" : "#B3261E",
            qty <= 0,
            true,
            packing.Text);
    }

    /// Narrows the list to every medicine in this store with the same composition as the row.
    [RelayCommand]
    private async Task ShowComposition(MasterRow row)
    {
        if (!row.HasComposition) return;

        _typing.Stop();                          // a keystroke still settling in mustn't reload over the top
        CompositionFilter = row.Composition;
        Search = "";
        // Clearing Search fires OnSearchChanged, which restarts the typing timer. This second Stop
        // keeps that from reloading again 350 ms later and resetting to page 1.
        _typing.Stop();
        Page = 1;
        await Load();
    }

    [RelayCommand]
    private async Task ClearComposition()
    {
        CompositionFilter = "";
        Page = 1;
        await Load();
    }

    [RelayCommand]
    private async Task Prev()
    {
        if (CanPrev) { Page--; await Load(); }
    }

    [RelayCommand]
    private async Task Next()
    {
        if (CanNext) { Page++; await Load(); }
    }

    [RelayCommand]
    private void AddStock(MasterRow row) =>
        Shell.ShowModal(MedicineStockVm.ForItem(Shell, row.Mine, false, null));

    [RelayCommand] private void Edit(MasterRow row) => Shell.Open("editItem", row.Mine);
    [RelayCommand]
    private void AddNew() =>
        Shell.ShowModal(MedicineStockVm.ForNew(Shell, Search.Trim(), false, null));

    partial void OnSearchChanged(string value)
    {
        // Restarting on every keystroke delays the reload until typing has paused for 350 ms.
        _typing.Stop();
        _typing.Start();
    }

    public override void Refresh() => _ = Load();
    /// <summary>
    /// Stop a pending search reload so it can't run after the page is left.
    /// </summary>
    public override void Leave() => _typing.Stop();
}
