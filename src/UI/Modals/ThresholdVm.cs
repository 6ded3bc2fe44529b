/*
 * Lets the user pick a stocked item and a quantity, then saves a per-item alert threshold into a
 * cloned copy of the settings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.Books;

namespace CymeNia.UI.Modals;

/// <summary>A custom alert threshold for one stocked medicine.</summary>
public sealed partial class ThresholdVm : ModalVm
{
    /// <summary>
    /// Items are sorted by name, and the quantity starts at the shop-wide low-stock level.
    /// </summary>
    public ThresholdVm(Shell shell) : base(shell) { Items = [.. shell.Books.StockedItems.OrderBy(i => i.Name)]; Qty = shell.Books.Settings.Alerts.LowStock.ToString(); }
    public List<Item> Items { get; }
    [ObservableProperty] private Item? item;
    [ObservableProperty] private string qty = "";
    [ObservableProperty] private string error = "";

    public override void Submit() => Save();

    [RelayCommand]
    async Task Save()
    {
        if (Item is null) { Error = "Choose a medicine."; return; }
        // The cast drops any fraction, so 2.9 becomes 2 and 0.5 becomes 0, which is refused.
        int q = (int)Money.Num(Qty);
        if (q <= 0) { Error = "Type the quantity to alert below."; return; }
        Settings a = ShopBooks.Clone(Books.Settings);
        // Removing the old entry first keeps one threshold per item, so saving again replaces it.
        a.Alerts.Thresholds.RemoveAll(t => t.ItemId == Item.Id);
        a.Alerts.Thresholds.Add(new Threshold { ItemId = Item.Id, Name = Item.Name, Qty = q });
        // A null result leaves the form open.
        if (await Shell.SaveAsync(new Change("Alerts").Whole("settings", a), "Custom threshold added") is null) return;
        Close();
    }
}
