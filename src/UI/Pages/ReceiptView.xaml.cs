/*
 * Builds the printable receipt for one sale invoice and offers actions on it. ReceiptVm keeps the
 * invoice id it was built with. Refresh looks that id up again in Books.Invoices, then Build turns
 * the invoice lines into display rows and raises change notifications for the computed texts.
 * Those texts read the current Invoice and the print settings each time they are read. Commands
 * print the bill, open a payment modal for the amount due, start a new bill, or open a sale-return
 * modal whose completion calls Refresh.
 */
using System.Windows.Controls;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

public partial class ReceiptView : UserControl { public ReceiptView() => InitializeComponent(); }

/// <summary>
/// One display row of the receipt table; every column is preformatted text.
/// </summary>
public sealed record ReceiptLine(string Name, string Composition, string Batch, string Qty, string Rate, string Amount);

public sealed partial class ReceiptVm : PageVm
{
    private readonly string _id;
    [ObservableProperty] private Invoice invoice;
    [ObservableProperty] private List<ReceiptLine> lines = new();

    public ReceiptVm(Shell shell, Invoice? invoice) : base(shell)
    {
        // A null invoice gives an empty id, so Refresh never finds a stored invoice and keeps the
        // blank one.
        _id = invoice?.Id ?? "";
        Invoice = invoice ?? new Invoice();
        Build();
    }

    public override void Refresh()
    {
        // If the id is no longer found, the invoice already shown stays in place and is rebuilt as
        // is.
        if (Books.Invoices.TryGetValue(_id, out var inv)) Invoice = inv;
        Build();
    }

    private void Build()
    {
        // Batch and expiry share one column, for example "Batch B12 · Exp " followed by the text
        // from Dates.Month.
        Lines = Invoice.Lines.Select(l => new ReceiptLine(l.Name, l.Composition,
            "Batch " + l.BatchNo + " · Exp " + Dates.Month(l.Expiry),
            l.QtyText, Money.Fmt(l.Rate), Money.Fmt(l.Amount))).ToList();
        // The computed properties have no backing fields, so bindings see new values only through
        // these notifications.
        foreach (var p in Members) OnPropertyChanged(p);
    }

    private static readonly string[] Members =
        { nameof(Heading), nameof(When), nameof(Customer), nameof(Subtotal), nameof(Gst), nameof(Discount), nameof(Total), nameof(Words), nameof(PayMode), nameof(HasDue), nameof(HasReturns), nameof(ReturnedLine), nameof(Due), nameof(Doctor), nameof(HasDoctor), nameof(GstLine) };

    public string ShopName => Shell.ShopName;
    public string Address => Books.Settings.Print.ShowAddress ? Books.Company.Address : "";
    public string GstLine
    {
        get
        {
            var p = Books.Settings.Print;
            var parts = new List<string>();
            if (p.ShowGstin && Books.Company.Gstin.Length > 0) parts.Add("GSTIN " + Books.Company.Gstin);
            if (p.ShowDl && Books.Company.Dl20.Length > 0) parts.Add("DL No. " + Books.Company.Dl20);
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// One line gives "1 item"; any other count, including zero, takes the plural, as in "3 items".
    /// </summary>
    public string Heading => $"Invoice #{Invoice.No} · {Invoice.Lines.Count} item{(Invoice.Lines.Count == 1 ? "" : "s")}";
    public string No => "Invoice #" + Invoice.No;
    /// <summary>
    /// When Dates.Instant returns null, the current local time is shown instead of the stored time.
    /// </summary>
    public string When => (Dates.Instant(Invoice.Time) ?? DateTime.Now).ToString("d MMM yyyy, h:mm tt");
    public string Customer => Invoice.PartyName.Length > 0 ? Invoice.PartyName : "Walk-in Customer";
    public string Subtotal => Money.Fmt(Invoice.Subtotal);
    public string Gst => Money.Fmt(Invoice.Tax);
    public string Discount => Money.Fmt(Invoice.Discount);
    public string Total => Money.Fmt(Invoice.Total);
    public string Words => Money.Words(Invoice.Total);
    /// <summary>
    /// Any mode other than the three named ones, including an empty one, is shown as Cash.
    /// </summary>
    public string PayMode => Invoice.PayMode switch { "upi" => "UPI", "card" => "Card", "credit" => "Credit", _ => "Cash" };
    public bool HasDue => Invoice.Due > 0;
    public string Due => Money.Fmt(Invoice.Due);
    public bool HasDoctor => Invoice.DoctorName.Length > 0;
    /// <summary>
    /// Avoids doubling the title when the stored name already starts with "Dr." or "Dr " in any
    /// case; for example "dr Rao" stays as is, and "Rao" and "Drake" become "Dr. Rao" and "Dr. Drake".
    /// </summary>
    public string Doctor => (Invoice.DoctorName.StartsWith("Dr.", StringComparison.OrdinalIgnoreCase) || Invoice.DoctorName.StartsWith("Dr ", StringComparison.OrdinalIgnoreCase) ? "" : "Dr. ")
                            + Invoice.DoctorName + (Invoice.DoctorRegNo.Length > 0 ? " (" + Invoice.DoctorRegNo + ")" : "")
                            + " · Patient " + Invoice.PatientName
                            + (Invoice.PatientAge.Length > 0 ? ", " + Invoice.PatientAge : "");
    // Tax-invoice heading follows the per-bill GST choice: when tax isn't
    // charged, it's a Bill of Supply.
    public string DocTitle => Invoice.GstCharged ? "TAX INVOICE" : "BILL OF SUPPLY";
    public string TaxLabel => Invoice.GstCharged
        ? (Books.Settings.Tax.ShowTaxSplit ? "GST (CGST + SGST)" : "GST")
        : "GST (not charged)";
    public string Footer => Books.Settings.Print.Footer.Length > 0 ? Books.Settings.Print.Footer : "Thank you, get well soon!";

    [RelayCommand] private void PrintBill() => Print.Receipt(Books, Invoice, Shell);

    [RelayCommand] private void ReceivePayment()
    {
        var party = Books.Parties.GetValueOrDefault(Invoice.PartyId);
        // The modal is prefilled with the outstanding due, and the unused third callback argument
        // is ignored.
        Shell.ShowModal(new PaymentVm(Shell, "in", party, Invoice.Due, "Money received against bill " + Invoice.No,
            async (amount, mode, _) =>
            {
                var ch = Selling.Receive(Books, Invoice, amount, mode, Shell.UserName);
                // The callback reports success only when SaveAsync returns a non-null result.
                return await Shell.SaveAsync(ch, "₹" + Money.Fmt(amount) + " received against " + Invoice.No) != null;
            }));
    }

    [RelayCommand] private void NewBill() => Shell.Go("billing");

    [RelayCommand]
    private void ReturnItems() => Shell.ShowModal(new SaleReturnVm(Shell, Invoice, _ => Refresh()));

    public bool HasReturns => Invoice.Returned > 0;

    public string ReturnedLine
    {
        get
        {
            // Lists the numbers of every stored return for this invoice in the dictionary's order,
            // separated by commas.
            var nos = Books.SaleReturns.Values.Where(r => r.InvoiceId == Invoice.Id).Select(r => r.No);
            return $"Returned ₹{Money.Fmt(Invoice.Returned)} ({string.Join(", ", nos)})";
        }
    }
}
