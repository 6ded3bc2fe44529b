/*
 * Runs a two-step first-run form for the shop. The constructor prefills the fields from the stored
 * company record, and Continue validates and saves them, moving Step from 1 to 2 only when the
 * save succeeds. On step two, Import, Manual and Skip each save settings marked as onboarded and
 * then open a different page. Edits are made on clones of the stored records, which are then
 * passed to Shell.SaveAsync.
 */
using CymeNia.Books;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

/// <summary>
/// The first run: the shop says who it is, then chooses day one - bring its items in
/// by bulk import, enter them by hand, or start clean.
/// </summary>
public sealed partial class OnboardingVm : PageVm
{
    /// <summary>
    /// Step1 and Step2 are recomputed whenever this changes, so the view shows one step at a time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Step1), nameof(Step2))]
    private int step = 1;

    [ObservableProperty] private string name = "";
    [ObservableProperty] private string gstin = "";
    [ObservableProperty] private string dl = "";
    [ObservableProperty] private string address = "";
    [ObservableProperty] private string error = "";

    public OnboardingVm(Shell shell)
        : base(shell)
    {
        var company = Books.Company;
        // An empty stored name falls back to the session's shop name.
        Name    = company.Name.Length > 0 ? company.Name : shell.Session.ShopName;
        Gstin   = company.Gstin;
        Dl      = company.Dl20;
        Address = company.Address;
    }

    public bool Step1 => Step == 1;
    public bool Step2 => Step == 2;

    [RelayCommand]
    private async Task Continue()
    {
        if (Name.Trim().Length == 0)
        {
            Error = "Type the shop's name - it heads every bill.";
            return;
        }

        var company = ShopBooks.Clone(Books.Company);
        company.Name    = Name.Trim();
        company.Gstin   = Gstin.Trim().ToUpperInvariant();
        // The first two GSTIN characters become the state code: a GSTIN starting "29" sets
        // StateCode to "29". Shorter input keeps the cloned StateCode.
        if (company.Gstin.Length >= 2)
            company.StateCode = company.Gstin[..2];
        company.Dl20    = Dl.Trim().ToUpperInvariant();
        company.Address = Address.Trim();

        var saved = await Shell.SaveAsync(new Change("Shop details").Whole("company", company));
        // A null result means the save did not go through, so the form stays on step one.
        if (saved == null)
            return;

        Step = 2;
    }

    private async Task Finish(string then)
    {
        var settings = ShopBooks.Clone(Books.Settings);
        settings.Onboarded = true;
        await Shell.SaveAsync(new Change("Onboarded").Whole("settings", settings));
        // Navigation happens after the onboarded flag's save is awaited.
        Shell.Go(then);
    }

    [RelayCommand] private Task Import() => Finish("bulkImport");
    [RelayCommand] private Task Manual() => Finish("itemMaster");
    [RelayCommand] private Task Skip()   => Finish("dashboard");
}
