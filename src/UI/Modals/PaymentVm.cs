/*
 * Collects an amount, a payment mode and a note for a payment, an expense or a return, and passes
 * them to a save callback supplied by the caller. The Direction string sets the amount label and
 * whether a mode is shown. For an expense it also makes the note required. The modal closes only
 * when the callback reports success.
 */
using CymeNia.Books;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Modals;

public sealed partial class PaymentVm : ModalVm
{
    private readonly Func<double, string, string, Task<bool>> _save;

    public PaymentVm(
        Shell shell, string direction, Party? party, double suggested,
        string title, Func<double, string, string, Task<bool>> save) : base(shell)
    {
        _save = save;
        Direction = direction;
        Party = party;
        Title = title;
        // A suggestion of zero or less leaves the box empty; otherwise "0.##" keeps at most two
        // decimals, so 12.5 shows "12.5" and 100 shows "100".
        Amount = suggested > 0 ? suggested.ToString("0.##") : "";
    }

    public string Direction { get; }
    public Party? Party { get; }
    public string Title { get; }
    public bool IsExpense => Direction == "expense";
    public bool ShowMode => Direction != "return";
    public string AmountLabel => Direction == "return" ? "Quantity going back to the distributor" : "Amount (₹)";
    public string Who => Party?.Name ?? "";
    public string[] Modes => new[] { "cash", "upi", "bank", "card" };

    [ObservableProperty] private string amount = "";
    [ObservableProperty] private string mode = "cash";
    [ObservableProperty] private string note = "";
    [ObservableProperty] private string error = "";

    public override void Submit()
    {
        // Starts the same save as the command without waiting for it.
        _ = Save();
    }

    [RelayCommand]
    private async Task Save()
    {
        var paid = Money.Num(Amount);
        // Anything that Money.Num reads as zero or negative is rejected before the callback runs.
        if (paid <= 0) { Error = "Type the amount."; return; }
        if (IsExpense && Note.Trim().Length == 0) { Error = "Say what the money was spent on."; return; }
        // The callback gets the rounded amount, the mode and the trimmed note; a false result
        // leaves the modal open.
        if (await _save(Money.Round(paid), Mode, Note.Trim())) Close();
    }
}
