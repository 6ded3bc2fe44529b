/*
 * Lists every invoice in the books for the Sale Book page, with a summary of today's bills, a due
 * filter, a search box and a CSV export. Build reads all invoices into the _all cache, newest
 * CreatedAt first, and sets Summary. Apply then derives the visible Bills from that cache. Changes
 * to Search or DueOnly rerun only Apply, so the cache is rebuilt just on construction and Refresh.
 * AllBills and DueBills are two views of the single DueOnly flag. Export writes whatever Bills
 * currently holds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.UI.Pages;

/// <summary>
/// Sale Book — every bill, newest first, with a straight, row-by-row CSV export. Open a bill to view it;
/// the Due filter narrows the list to the unpaid ones.
/// </summary>
public sealed partial class SaleBookVm : PageVm
{
    private List<BillRow> _all = new();

    [ObservableProperty] private string search = "";
    [ObservableProperty] private List<BillRow> bills = new();
    [ObservableProperty] private string summary = "";
    [ObservableProperty] private bool dueOnly;

    public SaleBookVm(Shell shell) : base(shell) => Build();

    /// <summary>
    /// Only a true value changes DueOnly and writing false is ignored, so the pair acts as two
    /// exclusive choices.
    /// </summary>
    public bool AllBills { get => !DueOnly; set { if (value) DueOnly = false; } }
    public bool DueBills { get => DueOnly; set { if (value) DueOnly = true; } }

    /// <summary>Money still due across every bill.</summary>
    public string DueTotal => $"₹{Money.Whole(Books.Invoices.Values.Sum(i => i.Due))} due in all";

    public override void Refresh() => Build();

    private void Build()
    {
        _all = Books.Invoices.Values.OrderByDescending(i => i.CreatedAt, StringComparer.Ordinal)
            .Select(BillRow.Of).ToList();
        // Today's bills are found by matching each invoice's Date string against the ISO form of
        // today.
        string today = Dates.Iso(Dates.Today);
        var t = Books.Invoices.Values.Where(i => i.Date == today).ToList();
        Summary = $"{t.Count} bills today · ₹{Money.Whole(t.Sum(i => i.Total))} · {_all.Count} in all";
        Apply();
    }

    partial void OnSearchChanged(string value) => Apply();

    partial void OnDueOnlyChanged(bool value)
    {
        // AllBills and DueBills are computed from DueOnly and raise no change of their own, so
        // bindings must be told here.
        OnPropertyChanged(nameof(AllBills));
        OnPropertyChanged(nameof(DueBills));
        Apply();
    }

    private void Apply()
    {
        string q = Search.Trim();
        // A bill stays when DueOnly is off or it still has money due. It must also match the
        // trimmed query: an empty query keeps every bill, and otherwise the query must appear in
        // the number or customer (any case) or in the mobile (exact case).
        Bills = _all
            .Where(b => !DueOnly || b.Invoice.Due > 0)
            .Where(b => q.Length == 0
                || b.No.Contains(q, StringComparison.OrdinalIgnoreCase)
                || b.Customer.Contains(q, StringComparison.OrdinalIgnoreCase)
                || b.Invoice.PartyMobile.Contains(q, StringComparison.Ordinal))
            .ToList();
        // DueTotal sums every invoice, not just the filtered ones.
        OnPropertyChanged(nameof(DueTotal));
        OnPropertyChanged(nameof(IsEmpty));
    }

    public bool IsEmpty => Bills.Count == 0;

    [RelayCommand]
    private void Open(BillRow row) => Shell.Open("receipt", row.Invoice);

    [RelayCommand]
    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"sale-book-{DateTime.Now:yyyy-MM-dd}.csv",
            Filter = "CSV (Excel)|*.csv",
        };
        // ShowDialog returns false or null when cancelled, and then nothing is written.
        if (dialog.ShowDialog() != true) return;

        var rows = new List<object[]>
        {
            new object[] { "Bill No", "Date", "Customer", "Mobile", "Taxable", "GST", "Discount", "Total", "Mode", "Paid", "Due", "Doctor", "Patient" },
        };
        // Only the currently filtered bills are exported, in their displayed order.
        rows.AddRange(Bills.Select(b => b.Invoice).Select(i => new object[]
        {
            i.No, i.Date, i.PartyName, i.PartyMobile,
            i.Subtotal, i.Tax, i.Discount, i.Total, i.PayMode, i.Paid, i.Due,
            i.DoctorName, i.PatientName,
        }));
        File.WriteAllText(dialog.FileName, Reports.Csv(rows));
        Shell.Notify("Sale Book saved for Excel");
    }
}
