/*
 * Edits the counter's printer choice and the shop's print settings, and prints a sample receipt.
 * The printer name lives in Local and is written there on each change. Paper size, auto-print and
 * logo live in Books.Settings and are saved through Shell.SaveAsync. The P flags are option-button
 * views of Paper.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Threading.Tasks;
using CymeNia.Api;
using CymeNia.Books;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

public sealed partial class PrinterVm : PageVm
{
    public PrinterVm(Shell shell) : base(shell)
    {
        Printers = Print.Printers();
        PrinterName = Local.Current.PrinterName;
        var print = Books.Settings.Print;
        // The backing fields are set directly, so loading the stored values does not run the
        // change hooks and start a save.
        _paper = print.Paper;
        _autoPrint = print.AutoPrint;
        _printLogo = print.PrintLogo;
    }

    /// <summary>The printers Windows already knows about.</summary>
    public List<string> Printers { get; }

    /// <summary>What is wired to the counter, as the label by the combo box.</summary>
    public string PrinterLine => PrinterName is { Length: > 0 } ? PrinterName : "Windows default printer";

    public bool P58
    {
        get => Paper == "58";
        set { if (value) { Paper = "58"; _ = SaveSettings(); } }
    }

    public bool P80
    {
        get => Paper == "80";
        set { if (value) { Paper = "80"; _ = SaveSettings(); } }
    }

    public bool PA4
    {
        get => Paper == "A4";
        set { if (value) { Paper = "A4"; _ = SaveSettings(); } }
    }

    [ObservableProperty]
    private string _printerName = "";

    [ObservableProperty] private string _paper = "80";

    [ObservableProperty] private bool _autoPrint;

    [ObservableProperty] private bool _printLogo;

    partial void OnPrinterNameChanged(string value)
    {
        // A null value is stored as an empty string, which PrinterLine shows as the Windows
        // default printer.
        Local.Current.PrinterName = value ?? "";
        Local.Current.Save();
        OnPropertyChanged(nameof(PrinterLine));
    }

    partial void OnAutoPrintChanged(bool value) => _ = SaveSettings();

    partial void OnPrintLogoChanged(bool value) => _ = SaveSettings();

    private async Task SaveSettings()
    {
        var next = ShopBooks.Clone(Books.Settings);
        // When the cloned settings already match all three values, nothing is saved, so a hook
        // that fires without a real change writes nothing.
        if (next.Print.Paper == Paper && next.Print.AutoPrint == AutoPrint && next.Print.PrintLogo == PrintLogo) return;
        next.Print.Paper = Paper;
        next.Print.AutoPrint = AutoPrint;
        next.Print.PrintLogo = PrintLogo;
        await Shell.SaveAsync(new Change("Print").Whole("settings", next), "Printer settings saved");
    }

    [RelayCommand]
    private void TestPrint()
    {
        // The sample line adds up: 2 × 28 gives an Amount of 56, which is Taxable 50 plus Tax 6 at
        // 12%, and the totals repeat those figures.
        var receipt = new Invoice
        {
            No = "TEST-0001",
            Time = DateTime.UtcNow.ToString("o"),
            PartyName = "Test receipt",
            Lines = [new Line { Name = "Paracetamol 500mg", BatchNo = "PC1001", Expiry = "2027-12-31", Qty = 2, Rate = 28, Amount = 56, TaxRate = 12, Taxable = 50, Tax = 6 }],
            Subtotal = 50,
            Tax = 6,
            Total = 56,
            Paid = 56,
            PayMode = "cash"
        };
        Print.Receipt(Books, receipt, Shell);
    }
}
