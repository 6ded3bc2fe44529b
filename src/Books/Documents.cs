/*
 * Defines the row types that a shop's synced books hold: stock and account movements, supplier
 * bills, party payments, users, nested settings, sale invoices, sale returns and
 * prescription-register lines. Each type derives from Row and gives every property a default, so a
 * JSON object that omits fields still deserializes into usable values. Store fields default to
 * ShopBooks.DefaultStore. Settings groups the per-area settings objects. The two computed
 * properties, ChargesGst and Due, carry JsonIgnore, so they are worked out from the stored fields
 * and never read from or written to the wire.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CymeNia.Books;

/// <summary>One stock movement of a batch.</summary>
public sealed class StockMove : Row
{
    public string Date { get; set; } = "";
    public string ItemId { get; set; } = "";
    /// <summary>
    /// The default applies only when the field is absent from the JSON. An explicit empty string
    /// stays empty and is not turned into MAIN here.
    /// </summary>
    public string GodownId { get; set; } = ShopBooks.DefaultStore;
    public string BatchNo { get; set; } = "";
    public string Expiry { get; set; } = "";
    public double Delta { get; set; }
    public double Cost { get; set; }
    public double Mrp { get; set; }
    public string Reason { get; set; } = "";
    public string DocId { get; set; } = "";
    public string UserName { get; set; } = "";
}

/// <summary>One non-stock account leg.</summary>
public sealed class AccountMove : Row
{
    public string Date { get; set; } = "";
    public string AccountId { get; set; } = "";
    public double Delta { get; set; }
    public string DocId { get; set; } = "";
    public string Note { get; set; } = "";
    public string GodownId { get; set; } = ShopBooks.DefaultStore;
}

/// <summary>A supplier's bill as received into stock.</summary>
public sealed class Purchase : Row
{
    public string Id { get; set; } = "";
    public string No { get; set; } = "";
    public string BillNo { get; set; } = "";
    public string Date { get; set; } = "";
    public string GodownId { get; set; } = ShopBooks.DefaultStore;
    public string PartyId { get; set; } = "";
    public string PartyName { get; set; } = "";
    /// <summary>
    /// Starts empty, so a bill pulled without a lines field still gives an empty list to enumerate.
    /// </summary>
    public List<Line> Lines { get; set; } = [];
    public double Gross { get; set; }
    public double Discount { get; set; }
    public double Tax { get; set; }
    public double RoundOff { get; set; }
    /// <summary>
    /// SupplierDue adds Total minus Paid for every bill of the party, whatever PayMode says. For
    /// example, Total 1000 and Paid 400 add 400 to the amount owed.
    /// </summary>
    public double Total { get; set; }
    public double Paid { get; set; }
    public string PayMode { get; set; } = "credit";
    public string UserName { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}

/// <summary>A payment to or from a party: "in" from customers, "out" to
/// suppliers.</summary>
public sealed class Payment : Row
{
    public string Id { get; set; } = "";
    public string Date { get; set; } = "";
    public string GodownId { get; set; } = ShopBooks.DefaultStore;
    public string PartyId { get; set; } = "";
    public string PartyName { get; set; } = "";
    /// <summary>
    /// SupplierDue subtracts only "out" payments and CustomerDue only "in" payments. A payment with
    /// any other direction lowers neither due.
    /// </summary>
    public string Direction { get; set; } = "out";
    public double Amount { get; set; }
    /// <summary>
    /// AccountFor maps "upi", "card" and "bank" to their own accounts. Any other mode, including an
    /// unknown one, posts to the cash account.
    /// </summary>
    public string Mode { get; set; } = "cash";
    public string Note { get; set; } = "";
    public string UserName { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}

/// <summary>A user of the shop.</summary>
public sealed class User : Row
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Code { get; set; } = "";
    public string Role { get; set; } = "cashier";
    public string PinHash { get; set; } = "";
    public string Status { get; set; } = "Invited";
    public string CreatedAt { get; set; } = "";
}


/// <summary>The shop's settings, synced as one row.</summary>
public sealed class Settings : Row
{
    public bool Onboarded { get; set; }
    /// <summary>
    /// Each nested settings object starts as a fresh instance, so Settings.Tax or Settings.Alerts
    /// can be read on a row that lacks those sections.
    /// </summary>
    public InvoiceSettings Invoice { get; set; } = new();
    public PrintSettings Print { get; set; } = new();
    public AlertSettings Alerts { get; set; } = new();

    public TaxSettings Tax { get; set; } = new();
    public StockSettings Stock { get; set; } = new();

    public string Language { get; set; } = "en";
}

/// <summary>The receipt printer's switches.</summary>
public sealed class PrintSettings : Row
{
    public bool ShowAddress { get; set; } = true;
    public bool ShowGstin { get; set; } = true;
    public bool ShowDl { get; set; } = true;
    public string Paper { get; set; } = "80";
    public bool PrintLogo { get; set; }
    public bool AutoPrint { get; set; } = true;
    public string Footer { get; set; } = "Thank you, get well soon!";
}

public sealed class InvoiceSettings : Row
{
    public string Prefix { get; set; } = "INV-";
    public Dictionary<string, int> StartAt { get; set; } = [];
}

public sealed class AlertSettings : Row
{
    /// <summary>
    /// Like LowStock below, this is a whole-number count that an item's own threshold does not
    /// change.
    /// </summary>
    public int ExpiryDays { get; set; } = 30;
    /// <summary>
    /// Measured in packs. IsLow divides unit stock by PerPack, treating a PerPack under 1 as 1. For
    /// example, 300 units at 10 per pack gives 30 packs, which is not below 15.
    /// </summary>
    public int LowStock { get; set; } = 15;
    /// <summary>
    /// LowStockLine takes the first threshold whose ItemId matches, so with duplicate entries for
    /// one item, any after the first are ignored.
    /// </summary>
    public List<Threshold> Thresholds { get; set; } = [];
}

/// <summary>The shop's tax settings.</summary>
public sealed class TaxSettings : Row
{
    /// <summary>Default Regular.</summary>
    public string Registration { get; set; } = "Regular";

    /// <summary>
    /// Applying a settings row copies this rate to Catalog.DefaultGst only when it is one of
    /// Catalog.GstSlabs. Any other rate leaves the catalogue default as it was.
    /// </summary>
    public double DefaultRate { get; set; } = 5;

    public bool PriceIncludesGst { get; set; } = true;

    public bool ShowHsnOnBill { get; set; } = true;
    public bool ShowTaxSplit { get; set; } = true;

    /// <summary>True when the shop is registered as Regular.</summary>
    [JsonIgnore]
    public bool ChargesGst => Registration == "Regular";
}

public sealed class StockSettings : Row
{
    public bool AllowNegative { get; set; }
}

/// <summary>A sale as billed.</summary>
public sealed class Invoice : Row
{
    public string Id { get; set; } = "";
    public string No { get; set; } = "";
    public string Date { get; set; } = "";
    public string Time { get; set; } = "";
    public string GodownId { get; set; } = ShopBooks.DefaultStore;
    public string PartyId { get; set; } = "";
    public string PartyName { get; set; } = "";
    public string PartyMobile { get; set; } = "";
    public List<Line> Lines { get; set; } = [];
    public double Subtotal { get; set; }
    public double Tax { get; set; }
    public double Discount { get; set; }
    public double DiscountPercent { get; set; }
    public double Total { get; set; }
    public string PayMode { get; set; } = "";
    /// <summary>
    /// Due works out to max(0, Total − Returned − Paid), rounded. For example, Total 500, Returned
    /// 120 and Paid 300 give 80, while Paid 450 gives −70, which clamps to 0. CustomerDue sums this
    /// value over the party's invoices.
    /// </summary>
    public double Paid { get; set; }
    /// <summary>What has come back on sale returns.</summary>
    public double Returned { get; set; }
    public bool GstCharged { get; set; }
    public string DoctorName { get; set; } = "";
    public string DoctorRegNo { get; set; } = "";
    public string PatientName { get; set; } = "";
    public string PatientAge { get; set; } = "";
    public string RxNo { get; set; } = "";
    public string UserName { get; set; } = "";
    public string CreatedAt { get; set; } = "";

    /// <summary>
    /// What the customer still owes; a return on a paid bill is handed back as money, so it
    /// leaves no negative due.
    /// </summary>
    [JsonIgnore]
    public double Due => Money.Round(Math.Max(0, Total - Returned - Paid));
}

/// <summary>Goods coming back on a bill.</summary>
public sealed class SaleReturn : Row
{
    public string No { get; set; } = "";
    public string Date { get; set; } = "";
    public string InvoiceId { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string GodownId { get; set; } = ShopBooks.DefaultStore;
    public string PartyId { get; set; } = "";
    public string PartyName { get; set; } = "";
    public List<Line> Lines { get; set; } = [];
    public double Taxable { get; set; }
    public double Tax { get; set; }
    /// <summary>
    /// Total and Refunded are separate fields. A return that is not refunded is recorded only in
    /// the matching invoice's Returned, which lowers that invoice's Due.
    /// </summary>
    public double Total { get; set; }
    public double Refunded { get; set; }
    public string RefundMode { get; set; } = "";
    public string Reason { get; set; } = "";
    public string UserName { get; set; } = "";
    public string CreatedAt { get; set; } = "";
}

/// <summary>One line of the prescription register.</summary>
public sealed class RxEntry : Row
{
    public string Date { get; set; } = "";
    public string InvoiceNo { get; set; } = "";
    public string ItemId { get; set; } = "";
    public string ItemName { get; set; } = "";
    public string BatchNo { get; set; } = "";
    public string Schedule { get; set; } = "";
    public double Qty { get; set; }
    public string Unit { get; set; } = "";
    public string DoctorName { get; set; } = "";
    public string DoctorRegNo { get; set; } = "";
    public string PatientName { get; set; } = "";
    public string PatientAge { get; set; } = "";
    public string RxNo { get; set; } = "";
    /// <summary>
    /// Register lines are store-tagged like moves and batches. A row whose JSON lacks this field
    /// counts as MAIN.
    /// </summary>
    public string GodownId { get; set; } = ShopBooks.DefaultStore;
}
