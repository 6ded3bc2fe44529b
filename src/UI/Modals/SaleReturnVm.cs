using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Modals;

/// <summary>
/// One line on a sale return — what is coming back, and the invoice line it was sold on.
/// The quantity is what the cashier edits; the rest is the invoice line as it was sold.
/// Qty is a <c>string</c> not a number — a half-typed "1." must be keepable while it's typed.
/// </summary>
public sealed partial class ReturnRowVm : ObservableObject
{
    public required Line Line { get; init; }
    /// <summary>
    /// Sold quantity less what earlier returns already took back. Rows are only built when this is
    /// above zero.
    /// </summary>
    public required double Left { get; init; }

    [ObservableProperty]
    private string qty = "";

    public string Name => Line.Name;
    public string Batch => "Batch " + Line.BatchNo + " · Exp " + Dates.Month(Line.Expiry);
    public string Sold => $"{Line.QtyText} sold · {Left:0.##} can come back";

    /// <summary>One unit of what this line cost — for working out what the typed quantity is worth.</summary>
    public string Rate => Money.Fmt(Line.Amount / Line.Qty);
}

/// <summary>
/// Takes goods sold on a bill back to the shelf. The screen shows the lines that can come back,
/// what the return is worth, and how that stands against what the bill still owes. The return itself
/// is built by <see cref="Domain.Selling.Return"/>.
/// </summary>
public sealed partial class SaleReturnVm : ModalVm
{
    private readonly Invoice _invoice;
    private readonly Action<SaleReturn>? _done;

    /// <summary>The bill's lines that still have something left to come back.</summary>
    public List<ReturnRowVm> Rows { get; }

    public SaleReturnVm(Shell shell, Invoice invoice, Action<SaleReturn>? done) : base(shell)
    {
        _invoice = invoice;
        _done = done;

        // Only the lines with something left to come back — a fully returned bill has no rows at all.
        Rows = [.. invoice.Lines.Select(l => new ReturnRowVm { Line = l,
                Left = l.Qty - Selling.ReturnedOf(shell.Books, invoice, l) })
            .Where(r => r.Left > 0)];

        // Any edit on any row reworks the total and outcome straight away.
        foreach (var r in Rows) r.PropertyChanged += (_, _) => Recalc();
    }

    public string Title => "Sale Return — Bill " + _invoice.No;
    public string Who => $"{(_invoice.PartyName.Length > 0 ? _invoice.PartyName : "Walk-in")} · {Dates.Short(_invoice.Date)} · ₹{Money.Fmt(_invoice.Total)}";

    /// <summary>True when the bill has nothing left to give back — the screen says so instead of
    /// offering an empty list and a Save that can never do anything.</summary>
    public bool Nothing => Rows.Count == 0;

    public string[] Modes => ["cash", "upi", "card", "bank"];

    [ObservableProperty]
    private string mode = "cash";

    [ObservableProperty]
    private string reason = "";

    [ObservableProperty]
    private string total = "0.00";

    /// <summary>What the money does — on the bill and in the till — so nothing moves before it's saved.</summary>
    [ObservableProperty]
    private string outcome = "";

    [ObservableProperty]
    private string error = "";

    /// <summary>Worked out here only for the screen — the saved return is built by Domain.</summary>
    private void Recalc()
    {
        // Each row is worth its share of the line amount. For example, 10 sold for 500 with 2
        // typed gives 100.
        var total = Rows.Sum(r => Money.Num(r.Qty) / r.Line.Qty * r.Line.Amount);
        Total = Money.Fmt(total);

        // The return clears the bill's due first, and only the excess is handed back. With 300
        // returned and 200 due, 200 comes off and 100 goes back. With nothing due, all 300 goes
        // back.
        var off = Math.Min(total, _invoice.Due);
        var back = Math.Max(0, total - _invoice.Due);
        Outcome = total <= 0 ? ""
            : off > 0 && back > 0 ? $"₹{Money.Fmt(off)} comes off the bill's due, ₹{Money.Fmt(back)} is handed back."
            : off > 0 ? "₹" + Money.Fmt(off) + " comes off the bill's due - no money is handed back."
            : "₹" + Money.Fmt(back) + " is handed back to the customer.";
    }

    public override void Submit() => Save();

    [RelayCommand]
    private async Task Save()
    {
        Error = "";

        SaleReturn ret;
        Change change;
        try
        {
            // Every row is passed, blank ones included. Checking the quantities is left to
            // Selling.Return, whose InvalidOperationException shows as Error.
            var qty = Rows.Select(r => (r.Line, Money.Num(r.Qty))).ToList();
            (ret, change) = Selling.Return(Books, _invoice, qty, Mode, Reason, Shell.UserName);
        }
        catch (InvalidOperationException ex) { Error = ex.Message; return; }

        var result = await Shell.SaveAsync(change);
        // Null means the save didn't go through, so the dialog stays open with the cashier's
        // entries.
        if (result is null) return;

        // Saving may hand out a different number than the draft had; use it when given.
        var no = result.GetValueOrDefault(ret.No) ?? ret.No;
        Close();
        Shell.Notify($"Return {no} saved — {ret.Lines.Sum(l => l.Qty):0.##} units back on the shelf"
            + (ret.Refunded > 0 ? ", ₹" + Money.Fmt(ret.Refunded) + " to hand back" : ""));

        // The stored copy is preferred so the caller sees the return as saved.
        _done?.Invoke(Books.SaleReturns.GetValueOrDefault(no) ?? ret);
    }
}
