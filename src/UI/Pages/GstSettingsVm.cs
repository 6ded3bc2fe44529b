using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CymeNia.Books;

namespace CymeNia.UI.Pages;

/// <summary>
/// how this store's GST is set up, and what its bills print because of it
///
/// the dealer is one of three things. a regular dealer charges GST on every sale
/// and must print a GST number, so regular may only be chosen with one. a composition
/// dealer pays tax on turnover, so nothing on its bills may call itself a tax; an
/// unregistered one has no GSTIN to print, only a bill of supply
///
/// every medicine has its own rate. a common rate can also be put on every medicine
/// of the store
///
/// a bill is always printed with the rate of when it was sold: changing a rate never
/// changes a tax figure printed on a bill made earlier
/// </summary>
public sealed partial class GstSettingsVm : PageVm
{
	/// <summary>
	/// the fields start from the saved settings, not from the defaults written below
	/// </summary>
	public GstSettingsVm(Shell shell) : base(shell) => Load();

	private void Load()
	{
		var t = Books.Settings.Tax;
		Registration = t.Registration; DefaultRate = t.DefaultRate; PriceIncludesGst = t.PriceIncludesGst;
		ShowHsnOnBill = t.ShowHsnOnBill; ShowTaxSplit = t.ShowTaxSplit;
	}

	public override string? Unsaved
	{
		get
		{
			var t = Books.Settings.Tax;
			// any field that differs from the saved settings counts as unsaved; a new setting must
			// be added here and in Load
			return t.Registration != Registration || t.DefaultRate != DefaultRate || t.PriceIncludesGst != PriceIncludesGst
			       || t.ShowHsnOnBill != ShowHsnOnBill || t.ShowTaxSplit != ShowTaxSplit ? "a GST setting" : null;
		}
	}

	/// <summary>
	/// the radio buttons and the explanation read Registration, so each must be told when it
	/// changes
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(IsRegular), nameof(IsComposition), nameof(IsUnregistered), nameof(ChargesGst), nameof(Explain))]
	string registration = "Regular";

	/// <summary>
	/// each rate button is true only for an exact match, so a saved rate outside 0, 5, 12, 18 and
	/// 28 lights none
	/// </summary>
	[ObservableProperty, NotifyPropertyChangedFor(nameof(R0), nameof(R5), nameof(R12), nameof(R18), nameof(R28), nameof(ApplyAllLabel))]
	double defaultRate = 5;

	[ObservableProperty, NotifyPropertyChangedFor(nameof(Explain))]
	bool priceIncludesGst = true;
	[ObservableProperty] bool showHsnOnBill = true;
	[ObservableProperty] bool showTaxSplit = true;

	[ObservableProperty] string error = "";

	/// <summary>
	/// setting false is ignored, so a radio button being cleared never changes the registration
	/// </summary>
	public bool IsRegular { get => Registration == "Regular"; set { if (value) Registration = "Regular"; } }
	public bool IsComposition { get => Registration == "Composition"; set { if (value) Registration = "Composition"; } }
	public bool IsUnregistered { get => Registration == "Unregistered"; set { if (value) Registration = "Unregistered"; } }

	/// <summary>whether to offer a rate to put on every medicine: composition and unregistered dealers do not charge GST at all</summary>
	public bool ChargesGst => Registration == "Regular";

	public bool R0 { get => DefaultRate == 0; set { if (value) DefaultRate = 0; } }
	public bool R5 { get => DefaultRate == 5; set { if (value) DefaultRate = 5; } }
	public bool R12 { get => DefaultRate == 12; set { if (value) DefaultRate = 12; } }
	public bool R18 { get => DefaultRate == 18; set { if (value) DefaultRate = 18; } }
	public bool R28 { get => DefaultRate == 28; set { if (value) DefaultRate = 28; } }

	/// <summary>
	/// what a bill comes out as, in honest words rather than the file's code, on the
	/// page where the registration is chosen
	/// </summary>
	public string Explain => (Registration, PriceIncludesGst) switch
	{
		("Composition", _) => "Bills are printed as BILL OF SUPPLY with no GST on them. A composition dealer pays tax on turnover and may not collect GST from the customer.",
		("Unregistered", _) => "Bills are printed as BILL OF SUPPLY with no GST on them, and no GSTIN is needed.",
		(_, true) => "Bills are TAX INVOICES. A ₹100 sale at 5% is ₹95.24 taxable + ₹4.76 GST = ₹100: the customer pays the MRP.",
		_ => "Bills are TAX INVOICES. A ₹100 sale at 5% is ₹100 taxable + ₹5 GST = ₹105: GST is added on top of the price.",
	};

	public int StoreCount => Books.Items.Count;

	/// <summary>what the apply-to-all button will say, so the named count and rate are what will happen</summary>
	public string ApplyAllLabel => $"Set all {StoreCount} medicines of this store to {DefaultRate:0.##}%";

	[RelayCommand]
	async Task Save()
	{
		Error = "";

		// only a regular dealer needs the GSTIN, so composition and unregistered can be saved
		// without it
		if (IsRegular && Books.Company.Gstin.Length == 0)
		{
			Error = "A regular GST dealer's bill must carry the GSTIN. Enter it in Shop Profile first, or choose Unregistered.";
			return;
		}

		// edits go on a copy, so the shared settings stay as saved if the save fails
		var s = ShopBooks.Clone(Books.Settings);
		s.Tax.Registration = Registration; s.Tax.DefaultRate = DefaultRate; s.Tax.PriceIncludesGst = PriceIncludesGst;
		s.Tax.ShowHsnOnBill = ShowHsnOnBill; s.Tax.ShowTaxSplit = ShowTaxSplit;

		// the page is reloaded only when the save succeeds, so a failed save keeps what was typed
		if (await Shell.SaveAsync(new Books.Change("GST settings").Whole("settings", s), "GST settings saved") is not null)
			Load();
	}

	/// <summary>
	/// set every medicine of the store to the chosen rate. it confirms first, and the
	/// rates of bills already made are untouched
	/// </summary>
	[RelayCommand]
	async Task ApplyToAll()
	{
		// medicines already at the rate are left out, so the confirmed count is the number
		// actually changed
		var items = Books.Items.Values.Where(i => i.TaxRate != DefaultRate).ToList();

		// nothing to change, so no confirmation and no empty save
		if (items.Count == 0) { Shell.Notify($"Every medicine here is already at {DefaultRate:0.##}%", null); return; }

		// cancelling leaves every rate as it was
		if (!Shell.Confirm($"Change GST to {DefaultRate:0.##}% on {items.Count} medicines of this store?\nBills already made keep the GST they were made with."))
			return;

		var change = new Books.Change("GST rate on all medicines");

		foreach (var i in items)
		{
			// each medicine is changed on a copy, and all go into one change, saved together
			var copy = ShopBooks.Clone(i);
			copy.TaxRate = DefaultRate;
			change.Upsert("items", copy, copy.Id);
		}

		await Shell.SaveAsync(change, $"{items.Count} medicines set to {DefaultRate:0.##}% GST");
	}

	[RelayCommand]
	void OpenProfile() => Shell.Go("drugLicense");
}
