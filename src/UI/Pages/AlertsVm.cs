/*
 * Shows and edits the shop's alert settings: the days before expiry to warn, the low-stock
 * quantity and the per-medicine thresholds. Refresh copies them from Books.Settings into
 * observable properties, and the E and L flags are option-button views of the two numbers. Each
 * change clones the settings, edits one part, saves the whole through Shell.SaveAsync and then
 * reads the stored values back.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CymeNia.Books;
using CymeNia.UI.Modals;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CymeNia.UI.Pages;

public sealed partial class AlertsVm : PageVm
{
    public AlertsVm(Shell shell) : base(shell)
    {
        Refresh();
    }

    [ObservableProperty] private int _expiryDays;
    [ObservableProperty] private int _lowStock;
    [ObservableProperty] private List<Threshold> _thresholds = [];

    public override void Refresh()
    {
        ExpiryDays = Books.Settings.Alerts.ExpiryDays;
        LowStock = Books.Settings.Alerts.LowStock;
        // A new list is made each time, so the bound list is never the one inside Books.Settings.
        Thresholds = [.. Books.Settings.Alerts.Thresholds];
        // These flags are computed from ExpiryDays and LowStock and raise no notices of their own;
        // with ExpiryDays 30, E30 now reads true and the other E flags read false.
        foreach (var p in new[] { "E7", "E15", "E30", "E60", "E90", "L5", "L10", "L15", "L25", "L50" })
            OnPropertyChanged(p);
    }

    public bool E7
    {
        get => ExpiryDays == 7;
        // A false value is ignored, since an option button sends it when it is cleared; the save
        // runs without being awaited.
        set { if (value) _ = SetExpiry(7); }
    }

    public bool E15
    {
        get => ExpiryDays == 15;
        set { if (value) _ = SetExpiry(15); }
    }

    public bool E30
    {
        get => ExpiryDays == 30;
        set { if (value) _ = SetExpiry(30); }
    }

    public bool E60
    {
        get => ExpiryDays == 60;
        set { if (value) _ = SetExpiry(60); }
    }

    public bool E90
    {
        get => ExpiryDays == 90;
        set { if (value) _ = SetExpiry(90); }
    }

    public bool L5
    {
        get => LowStock == 5;
        set { if (value) _ = SetLow(5); }
    }

    public bool L10
    {
        get => LowStock == 10;
        set { if (value) _ = SetLow(10); }
    }

    public bool L15
    {
        get => LowStock == 15;
        set { if (value) _ = SetLow(15); }
    }

    public bool L25
    {
        get => LowStock == 25;
        set { if (value) _ = SetLow(25); }
    }

    public bool L50
    {
        get => LowStock == 50;
        set { if (value) _ = SetLow(50); }
    }

    private async Task SetExpiry(int days)
    {
        // Picking the value already stored returns without saving anything.
        if (days == Books.Settings.Alerts.ExpiryDays) return;
        // Settings are saved whole, so a clone is edited rather than the live settings.
        var next = ShopBooks.Clone(Books.Settings);
        next.Alerts.ExpiryDays = days;
        await Shell.SaveAsync(new Change("Alerts").Whole("settings", next), $"Alerting {days} days before expiry");
        Refresh();
    }

    private async Task SetLow(int qty)
    {
        if (qty == Books.Settings.Alerts.LowStock) return;
        var next = ShopBooks.Clone(Books.Settings);
        next.Alerts.LowStock = qty;
        await Shell.SaveAsync(new Change("Alerts").Whole("settings", next), $"Low-stock line set to {qty} units");
        Refresh();
    }

    [RelayCommand]
    private void AddThreshold() => Shell.ShowModal(new ThresholdVm(Shell));

    [RelayCommand]
    private async Task RemoveThreshold(Threshold t)
    {
        var next = ShopBooks.Clone(Books.Settings);
        next.Alerts.Thresholds.RemoveAll(x => x.ItemId == t.ItemId);
        // If SaveAsync returns null, the method stops here without showing the removal notice or
        // its undo.
        if (await Shell.SaveAsync(new Change("Alerts").Whole("settings", next), null) == null) return;
        Shell.Notify($"Removed threshold for {t.Name}", async () =>
        {
            // Undo clones the settings as they are at that moment, so changes made since the
            // removal are kept and only this threshold is put back, in place of any set for the
            // same medicine since, keeping one threshold per medicine.
            var back = ShopBooks.Clone(Books.Settings);
            back.Alerts.Thresholds.RemoveAll(x => x.ItemId == t.ItemId);
            back.Alerts.Thresholds.Add(t);
            await Shell.SaveAsync(new Change("Alerts").Whole("settings", back), null);
        });
    }
}
