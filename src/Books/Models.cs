/*
 * Plain row classes for the shop's books, whose public properties are the stored JSON shape of
 * each row. Item, Batch, Line, Party, Company, Doctor and Godown derive from the empty Row base;
 * Threshold does not. The [JsonIgnore] members on Batch and Line are computed from other
 * properties on each access and are left out of the serialized row.
 */
namespace CymeNia.Books;

using System.Text.Json.Serialization;
using CymeNia.Domain;

/// <summary>
/// Unset fields keep their initializers, so an item built without a form, schedule, HSN or tax rate
/// is stored as a Tablet, OTC, with the default HSN and Catalog.DefaultGst.
/// </summary>
public sealed class Item : Row
{
    public string Id { get; set; } = "";
    public string MasterId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Composition { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Form { get; set; } = "Tablet";
    public string Schedule { get; set; } = "OTC";
    public string Pack { get; set; } = "";
    public string PackType { get; set; } = "";
    public int PerPack { get; set; }
    public int PerBox { get; set; }
    public string BaseUnit { get; set; } = "";
    public string Hsn { get; set; } = "3004";
    public double TaxRate { get; set; } = Catalog.DefaultGst;
    public bool Loose { get; set; }
    public double Mrp { get; set; }
    public double Cost { get; set; }
    public string Rack { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}

public sealed class Batch : Row
{
    public string ItemId { get; set; } = "";
    /// <summary>
    /// A new batch starts in ShopBooks.DefaultStore, and Key also treats an empty GodownId as that
    /// store.
    /// </summary>
    public string GodownId { get; set; } = ShopBooks.DefaultStore;
    public string BatchNo { get; set; } = "";
    public string Expiry { get; set; } = "";
    public string Mfg { get; set; } = "";
    public double Qty { get; set; }
    public double Mrp { get; set; }
    public double Cost { get; set; }
    public double Sell { get; set; }
    public string Rack { get; set; } = "";
    public string Source { get; set; } = "purchase";
    public string PartyName { get; set; } = "";
    public string CreatedAt { get; set; } = "";

    /// <summary>
    /// Identifies a batch by item, store and batch number joined with '|'. An empty GodownId is
    /// replaced by ShopBooks.DefaultStore, so a batch with GodownId "" and one set to the default
    /// store give the same key: item i1, no store and batch B7 give "i1|" + DefaultStore + "|B7".
    /// </summary>
    [JsonIgnore]
    public string Key => ItemId + "|" + (GodownId.Length > 0 ? GodownId : ShopBooks.DefaultStore) + "|" + BatchNo;

    /// <summary>MRP for printing and value; effective selling rate for billing.</summary>
    [JsonIgnore]
    public double Price => Sell > 0 ? Sell : Mrp;
}

/// <summary>
/// Holds item, batch and pricing fields as flat values; nothing in this class derives Taxable, Tax
/// or Amount from Rate, Qty or Discount, so they only agree if the code that sets them makes them
/// agree.
/// </summary>
public sealed class Line : Row
{
    public string ItemId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Composition { get; set; } = "";
    public string Pack { get; set; } = "";
    public string Schedule { get; set; } = "OTC";
    public string Hsn { get; set; } = "";
    public string BatchNo { get; set; } = "";
    public string Expiry { get; set; } = "";
    public string Mfg { get; set; } = "";
    public double Qty { get; set; }
    public double Free { get; set; }

    /// <summary>The dispensed quantity as a bill prints it: the count and the unit it was counted in ("10 Tablet").</summary>
    [JsonIgnore]
    public string QtyText => $"{Qty:0.##} {Unit}".Trim();
    public double Rate { get; set; }
    public double Mrp { get; set; }
    public double Sell { get; set; }
    public double Discount { get; set; }
    public double DiscountPercent { get; set; }
    public double TaxRate { get; set; }
    public double Taxable { get; set; }
    public double Tax { get; set; }
    public double Amount { get; set; }
    public double Cost { get; set; }
    /// <summary>
    /// QtyText reads this: Qty 10 with Unit "Tablet" gives "10 Tablet", Qty 2.5 gives "2.5 Tablet",
    /// and an empty Unit leaves just "10" once Trim drops the trailing space.
    /// </summary>
    public string Unit { get; set; } = "";
    public double UnitBase { get; set; } = 1;
    public string Rack { get; set; } = "";
}

/// <summary>The base of every synced row.</summary>
public class Row
{
}

/// <summary>A customer or a supplier.</summary>
public sealed class Party : Row
{
    public string Id { get; set; } = "";
    /// <summary>"supplier" or "customer".</summary>
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public string Alias { get; set; } = "";
    public string Contact { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string AltPhone { get; set; } = "";
    public string Email { get; set; } = "";
    public bool WalkIn { get; set; }
    /// <summary>
    /// The amount of the opening balance; whether it is a debit or a credit is held apart in
    /// OpeningType.
    /// </summary>
    public double Opening { get; set; }
    /// <summary>"Dr" or "Cr".</summary>
    public string OpeningType { get; set; } = "";
    public string Address { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string City { get; set; } = "";
    public string Pin { get; set; } = "";
    public string State { get; set; } = "";
    public string StateCode { get; set; } = "";
    public string GstType { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string Pan { get; set; } = "";
    public string Dl20 { get; set; } = "";
    public string Dl21 { get; set; } = "";
    /// <summary>The drug licence's last day, as an ISO date.</summary>
    public string DlExpiry { get; set; } = "";
    public string Fssai { get; set; } = "";
    public int CreditDays { get; set; }
    public double CreditLimit { get; set; }
    public string BankName { get; set; } = "";
    public string AccountNo { get; set; } = "";
    public string Ifsc { get; set; } = "";
    public string Upi { get; set; } = "";
    public string Notes { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}

/// <summary>The shop itself, as its bills print it.</summary>
public sealed class Company : Row
{
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string Pan { get; set; } = "";
    public string Dl20 { get; set; } = "";
    public string Dl21 { get; set; } = "";
    public string DlValidTill { get; set; } = "";
    /// <summary>The logo as base64 PNG.</summary>
    public string Logo { get; set; } = "";
    public string StateCode { get; set; } = "";
    public string OwnerName { get; set; } = "";
}

/// <summary>A doctor who writes prescriptions.</summary>
public sealed class Doctor : Row
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string RegNo { get; set; } = "";
}

/// <summary>A store of the shop.</summary>
public sealed class Godown : Row
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>One item's own low-stock line, in packs.</summary>
public sealed class Threshold
{
    public string ItemId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A whole count of packs, unlike Batch.Qty, which is a double.
    /// </summary>
    public int Qty { get; set; }
}
