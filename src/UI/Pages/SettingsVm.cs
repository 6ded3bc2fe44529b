using CommunityToolkit.Mvvm.Input;
using CymeNia.Api;
using CymeNia.Books;

namespace CymeNia.UI.Pages;

public sealed partial class SettingsVm : PageVm
{
    public SettingsVm(Shell shell) : base(shell) { }

    public string Who => Shell.RoleLabel + " · " + Shell.UserName;
    public string Account => Shell.Session.Email + " · " + Shell.PlanLine;

    public string Version => "SolleTro " + ApiConfig.Version;

    /// <summary>
    /// Whether the till may bill a medicine the books show as out of stock. A setting, so it travels
    /// with the shop's books and stays as the owner left it.
    /// </summary>
    public bool AllowNegative
    {
        get => Books.Settings.Stock.AllowNegative;
        // A setter cannot await, so the save runs without being awaited.
        set => _ = SetAllowNegative(value);
    }

    private async Task SetAllowNegative(bool on)
    {
        // Raising the change even when nothing is saved puts the checkbox back to the stored
        // value, whether it was unchanged or the prompt was declined.
        if (on == Books.Settings.Stock.AllowNegative) { OnPropertyChanged(nameof(AllowNegative)); return; }
        if (on && !Shell.Confirm("Allow bills for medicines the books show as out of stock?\n\nThe stock goes below zero until the purchase is entered. Expired batches are still never sold."))
        { OnPropertyChanged(nameof(AllowNegative)); return; }

        // Edits a copy, so the live settings change only through the save.
        var s = ShopBooks.Clone(Books.Settings);
        s.Stock.AllowNegative = on;
        await Shell.SaveAsync(new Change("Stock setting").Whole("settings", s),
            on ? "Billing below zero stock is allowed" : "Bills now stop at the stock on hand");
        OnPropertyChanged(nameof(AllowNegative));
    }

    [RelayCommand]
    private void ChangeMobile() => Shell.ShowModal(new Modals.ChangeMobileVm(Shell));
}
