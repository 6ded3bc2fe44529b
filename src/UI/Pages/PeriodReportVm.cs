using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.UI.Pages;

/// <summary>
/// A report over a period - today, this week or this month, this month first. Build runs again
/// whenever the period changes and on Refresh.
/// </summary>
public abstract partial class PeriodReportVm : PageVm
{
    protected PeriodReportVm(Shell shell) : base(shell) { }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Today), nameof(Week), nameof(Month), nameof(PeriodLabel))]
    private Reports.Period period = Reports.Period.Month;

    /// <summary>
    /// Radio-button flags over Period: only a true value is applied, so clearing one button never
    /// changes the period.
    /// </summary>
    public bool Today { get => Period == Reports.Period.Today; set { if (value) Period = Reports.Period.Today; } }
    public bool Week { get => Period == Reports.Period.Week; set { if (value) Period = Reports.Period.Week; } }
    public bool Month { get => Period == Reports.Period.Month; set { if (value) Period = Reports.Period.Month; } }

    /// <summary>From and to of the chosen period, read against today's date.</summary>
    public (DateOnly From, DateOnly To) Span => Reports.Range(Period, Dates.Today);
    public string PeriodLabel => Reports.Label(Period, Dates.Today);

    protected abstract void Build();

    partial void OnPeriodChanged(Reports.Period value) => Build();

    public override void Refresh() => Build();

    /// <summary>Writes the rows as a CSV file the user names, as the Sale Book's export does.</summary>
    protected void SaveCsv(string stem, IEnumerable<IEnumerable<object?>> rows)
    {
        var dialog = new SaveFileDialog { FileName = $"{stem}-{DateTime.Now:yyyy-MM-dd}.csv", Filter = "CSV (Excel)|*.csv" };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, Reports.Csv(rows));
        Shell.Notify("Report saved for Excel");
    }
}
