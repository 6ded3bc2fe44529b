using CommunityToolkit.Mvvm.ComponentModel;

namespace CymeNia.UI.Pages;

/// <summary>One customer-search hit (readable from XAML).</summary>
public sealed record CustomerHit(CymeNia.Books.Party Party, string Name, string Mobile);

/// <summary>One medicine found by the bill's search: a stocked item, or a master entry from the catalogue.</summary>
public sealed record SearchHit(CymeNia.Books.Item? Item, CymeNia.Api.Medicine? Master, string Name, string Composition,
    string Price, string Stock, string StockColor, bool Substitute);

/// <summary>One quick-add tile under the bill's search.</summary>
public sealed record QuickTile(CymeNia.Books.Item Item, string Name, string Composition, string Pack, string Price,
    string Stock, string StockColor);

/// <summary>A row of the bill's cart, ready for the grid. Each row carries
/// its OWN schedule state — no alerts.</summary>
public sealed partial class CartRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public required CymeNia.Domain.CartLine Line { get; init; }

    public string Name => Line.Item.Name;
    public string Composition => Line.Item.Composition;

    public double Qty
    {
        get => Line.Qty;
        // Qty writes through to the shared line; Total, StockLeft and OverText are stored strings
        // and do not follow until the owner resets them.
        set { Line.Qty = value; OnPropertyChanged(); }
    }

    /// <summary>The medicine's own packing map (item-level pack/loose rule).</summary>
    public CymeNia.Domain.Packing Packing => Line.Packing;

    /// <summary>The pack/loose toggle appears only when the medicine
    /// actually sells loose cells.</summary>
    public bool ShowUnitToggle => Packing.SellsLoose;

    public string PackLabel => Packing.Pack;
    public string PcsLabel => Packing.Base;

    // Raised when the cashier switches unit — re-reads this row from the line.
    public bool IsPack => Line.SoldUnit == CymeNia.Domain.Packing.PackUnit;
    /// <summary>
    /// SoldUnit values other than "pack" or "pcs" leave both flags false.
    /// </summary>
    public bool IsPcs => Line.SoldUnit == CymeNia.Domain.Packing.Pcs;
    public string UnitLabel => Packing.Name(Line.SoldUnit);

    /// <summary>Qty exceeds the sellable stock.</summary>
    public bool Over => OverText.Length > 0;
    [ObservableProperty] string batchInfo = "";
    [ObservableProperty] string total = "";
    [ObservableProperty] string rate = "";
    [ObservableProperty] string rateLabel = "";
    [ObservableProperty] string convText = "";
    [ObservableProperty] string stockLeft = "";
    [ObservableProperty] string overText = "";
    /// <summary>
    /// Over is computed from OverText and has no backing field, so the toolkit raises no change for
    /// it; this hook raises it whenever OverText changes, or the warning binding would go stale.
    /// </summary>
    partial void OnOverTextChanged(string value) => OnPropertyChanged(nameof(Over));

    /// <summary>Re-raise the unit-dependent bindings after the cashier flips
    /// pack/loose; the owner refreshes the row-derived fields separately.</summary>
    public void UnitChanged()
    {
        // These three read Line.SoldUnit, which the row never observes, so only this call makes
        // the grid see a pack/loose flip.
        foreach (var p in new[] { nameof(IsPack), nameof(IsPcs), nameof(UnitLabel) })
            OnPropertyChanged(p);
    }

    /// <summary>Needs a prescription (Rx or OTC-with-Rx).</summary>
    public bool Scheduled => CymeNia.Domain.Catalog.NeedsPrescription(Line.Item.Schedule);

    /// <summary>Schedule badge text ("" when not scheduled / plain OTC).</summary>
    public string ScheduleTag
    {
        get
        {
            string c = CymeNia.Domain.Catalog.ScheduleCode(Line.Item.Schedule);
            // Only the exact code "OTC" is blanked; any other code, including an OTC-with-Rx one,
            // keeps its badge.
            return c == "OTC" ? "" : c;
        }
    }
}
