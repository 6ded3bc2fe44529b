/*
 * Shows profit and loss for the period chosen in the base page and lets the user record an
 * expense, export the figures to CSV or print them. Build asks Reports for one ProfitLoss record
 * and stores it in Pl. The string properties format Pl's parts for display.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.UI.Modals;

namespace CymeNia.UI.Pages;

public sealed partial class ProfitLossVm : PeriodReportVm
{
    /// <summary>
    /// Starts as all zeros so the formatted properties have a value to show before the first Build.
    /// </summary>
    [ObservableProperty] private Reports.ProfitLoss pl = new(0, 0, 0, 0, 0, 0);

    public ProfitLossVm(Shell shell) : base(shell) => Build();

    public string Net => Money.Whole(Pl.Net);
    /// <summary>
    /// The format keeps at most one decimal, so a margin of 12.34 shows as "12.3% margin" and 12
    /// shows as "12% margin".
    /// </summary>
    public string Margin => $"{Pl.Margin:0.#}% margin";
    public string Revenue => Money.Whole(Pl.Revenue);
    public string Cost => Money.Whole(Pl.Cost);
    public string Gross => Money.Whole(Pl.Gross);
    public string Expenses => Money.Whole(Pl.Expenses);

    protected override void Build()
    {
        var (from, to) = Span;
        Pl = Reports.Profit(Books, from, to);
        // These properties are computed from Pl, so each needs its own change notice after Pl is
        // replaced.
        foreach (var m in new[] { nameof(Net), nameof(Margin), nameof(Revenue), nameof(Cost), nameof(Gross), nameof(Expenses) }) OnPropertyChanged(m);
    }

    [RelayCommand]
    private void AddExpense() => Shell.ShowModal(new PaymentVm(Shell, "expense", null, 0, "Record an expense", async (amount, mode, note) =>
        await Shell.SaveAsync(Buying.Pay(Books, null, "expense", amount, mode, note, Shell.UserName), $"Expense of ₹{Money.Fmt(amount)} recorded") is not null));

    [RelayCommand]
    private void Export() => SaveCsv("profit-and-loss", [
        new object?[] { "Period", PeriodLabel }, new object?[] { "Revenue (taxable sales)", Pl.Revenue }, new object?[] { "Cost of goods sold", Pl.Cost },
        new object?[] { "Gross profit", Pl.Gross }, new object?[] { "Operating expenses", Pl.Expenses }, new object?[] { "Net profit", Pl.Net }, new object?[] { "Margin %", Pl.Margin }]);

    [RelayCommand]
    private void Pdf() => Print.WithDialog(Print.Report(Books, "Profit & Loss", PeriodLabel, [
        ("Revenue", $"₹{Revenue}"), ("Cost of goods sold", $"- ₹{Cost}"), ("Gross profit", $"₹{Gross}"), ("Operating expenses", $"- ₹{Expenses}"), ("Net profit", $"₹{Net}"), ("Margin", Margin)]), "Profit & Loss");
}
