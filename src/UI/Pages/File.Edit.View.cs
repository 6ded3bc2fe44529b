namespace CymeNia.UI.Pages;

using System.Collections.ObjectModel;
using CymeNia.Books;
using CymeNia.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

// ── row view-model ─────────────────────
public sealed partial class GroupVm : ObservableObject
{
    [ObservableProperty] private int sno;
	[ObservableProperty] private string rack = "", total = "0.00", batchLabel = "";
	/// <summary>
	/// Batches is get-only and set to an empty collection at construction, so bindings keep one
	/// instance; callers change its contents rather than replace it.
	/// </summary>
	public ObservableCollection<BatchRowVm> Batches { get; } = [];
    /// <summary>
    /// Group is required, so every row gets one at creation, and Item, Name and Packing read
    /// through it.
    /// </summary>
    public required PurchaseGroup Group { get; init; }
    public Item Item => Group.Item;
    public string Name => Item.Name;
    public Packing Packing => Packing.Of(Item);
    /// <summary>
    /// The " · new to this store" suffix appears only when Group.IsNew is true.
    /// </summary>
    public string Sub => Item.Composition + " · " + Packing.Text + (Group.IsNew ? " · new to this store" : "");
    public string MrpUnit => Packing.Pack;
}
public sealed record MedicineHit(Item Item, CymeNia.Api.Medicine? Master, string Name, string Composition, string Maker, string Stock, bool Global);
public sealed record SupplierHit(Party Party, string Name, string Line);
