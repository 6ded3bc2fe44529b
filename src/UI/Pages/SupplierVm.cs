/*
 * Shows one supplier's ledger: contact header, total business, amount due, purchase history and
 * payments. All of it is recomputed from Books by Build, both when constructed and on Refresh.
 * Commands copy the mobile number, open a payment modal that saves through Buying.Pay, or open
 * stock entry for this supplier.
 */
using System.Windows;
using System.Windows.Controls;
using CymeNia.Books;
using CymeNia.Domain;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>A supplier's ledger — contact details, business + due, purchase
/// history, with record-payment and new-bill actions.</summary>
public sealed partial class SupplierVm : PageVm
{
    /// <summary>
    /// Fixed at construction; every lookup in Build filters on it.
    /// </summary>
    private readonly string _id;

    [ObservableProperty]
    private Party party = new();
    [ObservableProperty]
    private string business = "0";
    [ObservableProperty]
    private string due = "0";
    [ObservableProperty]
    private string dueColor = "#1F7A4D";
    [ObservableProperty]
    private List<PurchaseRow> history = [];
    [ObservableProperty]
    private List<Payment> payments = [];

    public SupplierVm(Shell shell, Party? party)
        : base(shell)
    {
        // A null party gives an empty id, so Build finds nothing and keeps the default empty
        // Party.
        _id = party?.Id ?? "";
        Build();
    }

    /// <summary>Mobile · City · GSTIN · DL joined for the header line.</summary>
    public string Phone => string.Join(" · ",
        new[]
        {
            Party.Mobile, Party.City,
            Party.Gstin.Length > 0 ? "GSTIN " + Party.Gstin : "",
            Party.Dl20.Length > 0 ? "DL " + Party.Dl20 : "",
        }.Where(s => s.Length > 0));

    public override void Refresh() => Build();

    private void Build()
    {
        // If the id is no longer in Parties, the previous Party object is kept.
        Party = Books.Parties.GetValueOrDefault(_id) ?? Party;
        // History is ordered by bill Date text, while payments below use CreatedAt.
        var all = Books.Purchases.Values.Where(p => p.PartyId == _id)
            .OrderByDescending(p => p.Date, StringComparer.Ordinal).ToList();
        Business = Money.Whole(all.Sum(p => p.Total));
        var due = Books.SupplierDue(_id);
        Due = Money.Whole(Math.Max(0, due));
        DueColor = due > 0 ? "#B3261E" : "#1F7A4D";
        History = all.Select(p => PurchaseBookVm.RowOf(p, false)).ToList();
        Payments = Books.Payments.Values.Where(p => p.PartyId == _id)
            .OrderByDescending(p => p.CreatedAt, StringComparer.Ordinal).ToList();
        // Phone is computed from Party and has no backing field, so it needs an explicit
        // notification.
        OnPropertyChanged(nameof(Phone));
    }

    [RelayCommand]
    private void Call()
    {
        // Copies the number to the clipboard instead of dialling it.
        if (Party.Mobile.Length == 0) { Shell.Notify("No mobile number saved for this supplier.", null); return; }
        System.Windows.Clipboard.SetText(Party.Mobile);
        Shell.Notify($"{Party.Mobile} copied — dial it from your phone", null);
    }

    [RelayCommand]
    private void RecordPayment()
    {
        // Due is read at the moment the command runs, not taken from the displayed Due string.
        var due = Books.SupplierDue(_id);
        Shell.ShowModal(new PaymentVm(
            Shell, "out", Party, due, "Record Payment",
            async (amount, mode, note) =>
            {
                var saved = await Shell.SaveAsync(
                    Buying.Pay(Books, Party, "out", amount, mode, note, Shell.UserName),
                    $"Payment of ₹{Money.Fmt(amount)} recorded for {Party.Name}");
                // Reports success to the modal as whether SaveAsync returned a non-null result.
                return saved != null;
            }));
    }

    [RelayCommand]
    private void NewOrder() => Shell.Open("addstock", Party);
}
