using CymeNia.Books;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Modals;

/// <summary>One stock line on a purchase, laid out for the table. Pure data.</summary>
public sealed record PurchaseLineRow(
    string Name, string Batch, string Expiry, string Qty, string Rate, string Gst, string Mrp, string Amount);

/// <summary>
/// The bill behind a purchase — how much the supplier billed, what came off, and what it came to.
/// Read-only.
/// </summary>
public sealed partial class PurchaseViewVm(Shell shell, Purchase purchase) : ModalVm(shell)
{
    public Purchase Purchase { get; } = purchase;

    public string Title => $"Purchase {Purchase.No}";

    /// <summary>
    /// Free goods follow a plus, e.g. "10 + 2 strip"; the unit is added only when there is one.
    /// </summary>
    public List<PurchaseLineRow> Lines => [.. Purchase.Lines.Select(l => new PurchaseLineRow(
        l.Name, l.BatchNo, Dates.Month(l.Expiry),
        (l.Free > 0 ? $"{l.Qty:0.##} + {l.Free:0.##}" : $"{l.Qty:0.##}") + (l.Unit.Length > 0 ? " " + l.Unit : ""),
        Money.Fmt(l.Rate), $"{l.TaxRate:0.##}%", Money.Fmt(l.Mrp), Money.Fmt(l.Amount)))];

    public string Gross => Money.Fmt(Purchase.Gross);
    public string Discount => Money.Fmt(Purchase.Discount);
    public string Tax => Money.Fmt(Purchase.Tax);
    public string RoundOff => Money.Fmt(Purchase.RoundOff);
    public string Total => Money.Fmt(Purchase.Total);

    /// <summary>
    /// The due is rounded before comparing, so only a real leftover reads as credit; an overpaid
    /// bill also reads "Paid".
    /// </summary>
    public string Status => Money.Round(Purchase.Total - Purchase.Paid) is var due && due <= 0
        ? "Paid"
        : "On credit — ₹" + Money.Fmt(due) + " of this invoice unpaid";

    /// <summary>Who the purchase was bought from, opened where they are kept.</summary>
    [RelayCommand]
    private void OpenSupplier()
    {
        // Closes first so the supplier screen isn't left beneath this dialog. If the supplier
        // isn't in the books, nothing opens.
        Close();
        if (Books.Parties.GetValueOrDefault(Purchase.PartyId) is { } supplier)
            Shell.Open("supplier", supplier);
    }

    public string Sub =>
        $"{Purchase.PartyName} · Invoice {Purchase.BillNo} · {Dates.Short(Purchase.Date)} · entered by {(Purchase.UserName.Length > 0 ? Purchase.UserName : "—")}";
}
