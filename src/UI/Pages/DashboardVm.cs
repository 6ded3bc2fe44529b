/*
 * Fills the dashboard's bound text from the books: today's invoice total and count, this month's
 * purchases and unpaid amount, expiring-batch and low-stock counts, and the six newest bills. The
 * constructor runs Refresh once, and each Refresh call replaces every one of these values.
 * Commands dismiss the tip, or open a receipt or the low-stock inventory list through the shell.
 */
using System.Collections.Generic;
using System.Linq;
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>
/// Dashboard: today's takings, this month's purchases, what's expiring, what's low, the newest bills.
/// Opening a bill takes you to its receipt directly.
/// </summary>
public sealed partial class DashboardVm : PageVm
{
    public DashboardVm(Shell shell) : base(shell) => Refresh();

    /// <summary>
    /// Takes the first space-separated word of the user name.
    /// </summary>
    public string Welcome => "Welcome back, " + Shell.UserName.Split(' ').FirstOrDefault() + "!";
    public string Overview => "Here is the daily operational overview for " + Shell.ShopName + ".";

    [ObservableProperty] private bool showTip;
    [ObservableProperty] private string todaySales = "", todayCount = "", monthPurchases = "", payable = "";
    [ObservableProperty] private string expiring = "", expiringLine = "", lowStock = "";
    [ObservableProperty] private List<BillRow> recent = new();

    public override void Refresh()
    {
        var today = Dates.Iso(Dates.Today);
        // Matches invoices whose date string equals today's ISO date exactly.
        var bills = Books.Invoices.Values.Where(i => i.Date == today).ToList();
        TodaySales = "₹" + Money.Whole(bills.Sum(b => b.Total));
        TodayCount = bills.Count == 1 ? "1 invoice generated" : $"{bills.Count} invoices generated";

        var (from, to) = Reports.Range(Reports.Period.Month, Dates.Today);
        var (purchtotal, _, payabledue, _) = Reports.Purchases(Books, from, to);
        MonthPurchases = "₹" + Money.Whole(purchtotal);
        Payable = "₹" + Money.Whole(payabledue) + " due payable";

        var days = Books.Settings.Alerts.ExpiryDays;
        var soon = Reports.ExpiringWithin(Books, days, Dates.Today).Count;
        Expiring = soon == 1 ? "1 Batch" : $"{soon} Batches";
        ExpiringLine = $"Expiring within {days} days";

        var low = Reports.LowStock(Books).Count;
        LowStock = low == 1 ? "1 Item" : $"{low} Items";

        // Sorts by the CreatedAt string with ordinal comparison, so newest-first holds only while
        // those strings sort chronologically.
        Recent = Books.Invoices.Values.OrderByDescending(i => i.CreatedAt, System.StringComparer.Ordinal).Take(6).Select(BillRow.Of).ToList();
        // Shown while fewer than five invoices exist; each refresh sets it again, undoing a
        // dismissal.
        ShowTip = Books.Invoices.Count < 5;

        // ExpiryAlert and LowAlert are computed on read, so they need an explicit change notice to
        // rebind.
        OnPropertyChanged(nameof(ExpiryAlert)); OnPropertyChanged(nameof(LowAlert));
    }

    public string ExpiryAlert => $"{Reports.ExpiringWithin(Books, Books.Settings.Alerts.ExpiryDays, Dates.Today).Count} batches expiring within {Books.Settings.Alerts.ExpiryDays} days";
    public string LowAlert => $"{Reports.LowStock(Books).Count} medicines running low on stock";

    [RelayCommand] private void DismissTip() => ShowTip = false;
    [RelayCommand] private void OpenBill(BillRow row) => Shell.Open("receipt", row.Invoice);
    [RelayCommand] private void LowStockList() => Shell.Open("inventory", "low");
}
