/*
 * View models for four report pages: stock valuation, purchases, GST and the prescription
 * register. Each extends PeriodReportVm, and its overridden Build reads the selected period from
 * Span, asks Reports for totals over Books, and stores the results as formatted strings and row
 * lists in observable properties. Each constructor calls Build, so the page has data as soon as it
 * exists. The Pdf and Export commands reuse those stored properties rather than querying again, so
 * they reflect the last Build.
 */
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>A report row as the table and the PDF both see it — pre-formatted strings.</summary>
public sealed record ValueRow(string Name, string Qty, string Value);

/// <summary>Stock valuation: the headline, then the shelf.</summary>
public sealed partial class StockReportVm : PeriodReportVm
{
    [ObservableProperty] private string value = "";
    [ObservableProperty] private string skus = "";
    [ObservableProperty] private string received = "";
    [ObservableProperty] private List<ValueRow> top = [];

    public StockReportVm(Shell shell) : base(shell) => Build();

    /// <summary>
    /// Read from the clock each time, so the PDF shows the print date, not the end of the selected
    /// period.
    /// </summary>
    public string AsOf => "as of " + DateTime.Now.ToString("d MMM yyyy");

    protected override void Build()
    {
        var (from, to) = Span;
        // Top keeps the row order that Reports.Stock returns.
        var (total, sku, lines, recv) = Reports.Stock(Books, from, to);
        Value = Money.Whole(total);
        Skus = sku.ToString();
        Received = Money.Whole(recv);
        Top = lines.Select(l =>
        {
            var item = l.Item;
            // The quantity is formatted by the item's own packing, so the same number can print
            // differently for different medicines.
            var pk = Packing.Of(item);
            return new ValueRow(item.Name, pk.Format(l.Qty), Money.Whole(l.Value));
        }).ToList();
    }

    /// <summary>
    /// The rupee sign is added only here, and the stored strings go into the PDF unchanged.
    /// </summary>
    [RelayCommand]
    private void Pdf() => Print.WithDialog(Print.Report(
        Books, "Stock Report", AsOf,
        [
            ("Stock value (at cost)", "₹" + Value),
            ("Medicines in stock", Skus),
            ("Stock received " + PeriodLabel, "₹" + Received),
        ],
        ["Medicine", "Qty", "Value"], Top.Select(t => new[] { t.Name, t.Qty, "₹" + t.Value })), "Stock Report");
}

public sealed record SpendRow(Party? Party, string Name, string Items, string Due, bool HasDue, string Spend);

/// <summary>Purchases for a window: the headline, then your suppliers.</summary>
public sealed partial class PurchaseReportVm : PeriodReportVm
{
    [ObservableProperty] private string total = "";
    [ObservableProperty] private string count = "";
    [ObservableProperty] private string payable = "";
    [ObservableProperty] private List<SpendRow> top = [];

    public PurchaseReportVm(Shell shell) : base(shell) => Build();

    protected override void Build()
    {
        var (from, to) = Span;
        var (spend, bills, due, suppliers) = Reports.Purchases(Books, from, to);
        Total = Money.Whole(spend);
        Count = bills.ToString();
        Payable = Money.Whole(due);
        // A supplier whose Due is zero or negative gets an empty Due text and HasDue false. With
        // Due 1500 the text is "Due ₹" followed by Money.Whole(1500), and HasDue is true.
        Top = suppliers.Select(s => new SpendRow(s.Party, s.Name, s.Items + " items",
            s.Due > 0 ? "Due ₹" + Money.Whole(s.Due) : "", s.Due > 0, Money.Whole(s.Spend))).ToList();
    }

    /// <summary>
    /// Rows with no Party do nothing when opened.
    /// </summary>
    [RelayCommand]
    private void Open(SpendRow row) { if (row.Party != null) Shell.Open("supplier", row.Party); }

    [RelayCommand]
    private void Export()
    {
        var (from, to) = Span;
        // The CSV lists each purchase in the window, not the per-supplier rows in Top. The header
        // comes first, then purchases in date order.
        var rows = new List<object[]> { new object[] { "PO", "Supplier invoice", "Date", "Supplier", "GSTIN", "Taxable", "GST", "Total", "Paid" } };
        foreach (var p in Books.Purchases.Values.Where(x => Reports.In(x.Date, from, to)).OrderBy(x => x.Date))
            rows.Add(new object[] { p.No, p.BillNo, p.Date, p.PartyName, Books.Parties.GetValueOrDefault(p.PartyId)?.Gstin, p.Gross - p.Discount, p.Tax, p.Total, p.Paid });
        SaveCsv("purchase-report", rows);
    }

    [RelayCommand]
    private void Pdf() => Print.WithDialog(Print.Report(
        Books, "Purchase Report", PeriodLabel,
        [("Total purchases", "₹" + Total), ("Purchase orders", Count), ("Outstanding payable", "₹" + Payable)],
        ["Supplier", "Items", "Spend"], Top.Select(t => new[] { t.Name, t.Items, "₹" + t.Spend })), "Purchase Report");
}

/// <summary>GST for a window: what is owed, split CGST / SGST / IGST, and the slabs it falls in.</summary>
public sealed partial class GstReportVm : PeriodReportVm
{
    [ObservableProperty] private string total = "";
    [ObservableProperty] private string cgst = "";
    [ObservableProperty] private string sgst = "";
    [ObservableProperty] private string igst = "";
    [ObservableProperty] private string bills = "";
    [ObservableProperty] private IReadOnlyList<Reports.Slab> slabs = [];

    public GstReportVm(Shell shell) : base(shell) => Build();

    protected override void Build()
    {
        var (from, to) = Span;
        var gst = Reports.GstOn(Books, from, to);
        Total = Money.Fmt(gst.Total);
        Cgst = Money.Fmt(gst.Cgst);
        Sgst = Money.Fmt(gst.Sgst);
        Igst = Money.Fmt(gst.Igst);
        Bills = gst.Bills.ToString();
        Slabs = gst.Slabs;
    }

    /// <summary>
    /// The CSV holds the raw slab numbers, while the PDF formats them.
    /// </summary>
    [RelayCommand]
    private void Export() => SaveCsv("gst-report",
        new[] { new object?[] { "GST %", "Taxable", "GST" } }
            .Concat(Slabs.Select(s => new object?[] { s.Rate, s.Taxable, s.Tax })));

    [RelayCommand]
    private void Pdf() => Print.WithDialog(Print.Report(
        Books, "GST Report", PeriodLabel,
        [("Total GST", "₹" + Total), ("CGST", "₹" + Cgst), ("SGST", "₹" + Sgst), ("IGST", "₹" + Igst), ("Bills", Bills)],
        ["GST %", "Taxable", "GST"], Slabs.Select(s => new[] { s.Rate.ToString("0.##"), "₹" + Money.Fmt(s.Taxable), "₹" + Money.Fmt(s.Tax) })), "GST Report");
}

/// <summary>The prescription register for a window: every scheduled line sold, with its doctor and patient.</summary>
public sealed partial class RegisterVm : PeriodReportVm
{
    [ObservableProperty] private List<RegisterRow> rows = [];

    public RegisterVm(Shell shell) : base(shell) => Build();

    protected override void Build()
    {
        var (from, to) = Span;
        // Dates are compared as strings with ordinal comparison, so the order follows character
        // codes and does not depend on the culture.
        Rows = Books.Register.Values.Where(e => Reports.In(e.Date, from, to)).OrderBy(e => e.Date, StringComparer.Ordinal)
            .Select(e => new RegisterRow(Dates.Short(e.Date), e.InvoiceNo, e.ItemName, e.BatchNo, e.Schedule,
                $"{e.Qty:0.##} {e.Unit}".Trim(), e.DoctorName + (e.DoctorRegNo.Length > 0 ? $" ({e.DoctorRegNo})" : ""),
                e.PatientName + (e.PatientAge.Length > 0 ? $", {e.PatientAge}" : ""), e.RxNo)).ToList();
    }

    /// <summary>
    /// The export is built from the already formatted Rows, so the CSV matches the on-screen table
    /// text.
    /// </summary>
    [RelayCommand]
    private void Export() => SaveCsv("prescription-register",
        new[] { new object?[] { "Date", "Bill", "Medicine", "Batch", "Schedule", "Qty", "Doctor", "Patient", "Rx No" } }
            .Concat(Rows.Select(r => new object?[] { r.Date, r.Bill, r.Medicine, r.Batch, r.Schedule, r.Qty, r.Doctor, r.Patient, r.RxNo })));
}

/// <summary>The Reports &amp; GST page: its view opens each report through the shell.</summary>
public sealed class ReportsVm(Shell shell) : PageVm(shell);
