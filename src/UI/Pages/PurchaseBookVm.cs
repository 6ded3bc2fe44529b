/*
 * Builds the purchase book page: a recent-bills list and a supplier ledger, switched by the Tab
 * string that two bool properties mirror for tab bindings. Build recomputes both lists from Books
 * when constructed, on Refresh and after a new supplier is saved. Commands open a bill modal, the
 * supplier page or the supplier form.
 */
using System.Windows;
using System.Windows.Controls;
using CymeNia.Books;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>One row of the supplier ledger tab — contact, business done and
/// the amount still due.</summary>
public sealed record SupplierRow(
    Party Party, string Name, string Phone, string Gstin,
    string Business, string Due, string DueColor);

/// <summary>Purchase book — recent bills plus the supplier ledger, as two
/// tabs.</summary>
public sealed partial class PurchaseBookVm : PageVm
{
    [ObservableProperty]
    private string tab = "recent";

    /// <summary>
    /// Setting false does nothing, so only the tab being selected changes Tab, not the one being
    /// cleared.
    /// </summary>
    public bool Recent
    {
        get => Tab == "recent";
        set { if (value) Tab = "recent"; }
    }

    public bool SuppliersTab
    {
        get => Tab == "suppliers";
        set { if (value) Tab = "suppliers"; }
    }

    /// <summary>
    /// Recent and SuppliersTab are derived from Tab, so bindings learn of their change only through
    /// these notifications.
    /// </summary>
    partial void OnTabChanged(string value)
    {
        OnPropertyChanged(nameof(Recent));
        OnPropertyChanged(nameof(SuppliersTab));
    }

    [ObservableProperty]
    private List<PurchaseRow> purchases = [];
    [ObservableProperty]
    private List<SupplierRow> suppliers = [];

    /// <summary>
    /// Derived from Purchases, so Build raises its change itself after replacing the list.
    /// </summary>
    public bool NoPurchases => Purchases.Count == 0;

    public PurchaseBookVm(Shell shell, string tab)
        : base(shell)
    {
        // Any value other than "suppliers", including null, falls back to "recent".
        Tab = tab == "suppliers" ? "suppliers" : "recent";
        Build();
    }

    public override void Refresh() => Build();

    /// <summary>Row view-model for one purchase bill — item/batch chips, the
    /// Paid/Due flag and a fresh-session highlight.</summary>
    public static PurchaseRow RowOf(Purchase p, bool fresh)
    {
        // Outstanding amount, rounded before the check so that a tiny remainder left after
        // rounding counts as Paid.
        var due = Money.Round(p.Total - p.Paid);
        return new(
            p,
            p.PartyName,
            p.No,
            p.BillNo,
            Dates.Short(p.Date),
            $"{p.Lines.Select(l => l.ItemId).Distinct().Count()} items · {p.Lines.Count} batches",
            Money.Whole(p.Total),
            due > 0 ? "Due ₹" + Money.Whole(due) : "Paid",
            due > 0 ? "#B3261E" : "#1F7A4D",
            due > 0 ? "#FBE9E7" : "#E8F3EC",
            fresh);
    }

    private void Build()
    {
        // Bills are sorted by ordinal comparison of their CreatedAt text, descending.
        var list = Books.Purchases.Values.OrderByDescending(p => p.CreatedAt, StringComparer.Ordinal).ToList();
        // A bill is fresh if created within the last 30 minutes: one created 10 minutes ago is
        // highlighted, one 45 minutes ago is not. An unparsable CreatedAt gives null, and the
        // lifted comparison with null is false.
        var fresh = DateTime.UtcNow.AddMinutes(-30);
        Purchases = list
            .Select(p => RowOf(p, Dates.Instant(p.CreatedAt)?.ToUniversalTime() > fresh))
            .ToList();

        Suppliers = Books.Suppliers.Select(s =>
        {
            var due = Books.SupplierDue(s.Id);
            var business = Books.Purchases.Values.Where(p => p.PartyId == s.Id).Sum(p => p.Total);
            // Due shown is clamped at zero, but the colour uses the raw value, so an overpaid
            // supplier shows 0 with the paid colour.
            return new SupplierRow(
                s, s.Name, s.Mobile.Length > 0 ? s.Mobile : "—", s.Gstin.Length > 0 ? s.Gstin : "—",
                Money.Whole(business), Money.Whole(Math.Max(0, due)),
                due > 0 ? "#B3261E" : "#1F7A4D");
        }).ToList();

        OnPropertyChanged(nameof(NoPurchases));
    }

    [RelayCommand]
    private void OpenPurchase(PurchaseRow row) =>
        Shell.ShowModal(new PurchaseViewVm(Shell, row.Purchase));

    [RelayCommand]
    private void OpenSupplier(SupplierRow row) => Shell.Open("supplier", row.Party);

    /// <summary>
    /// The callback rebuilds the page, so the newly saved supplier appears in the ledger.
    /// </summary>
    [RelayCommand]
    private void NewSupplier() => Shell.ShowModal(
        new SupplierFormVm(Shell, "", _ => Build()));
}
