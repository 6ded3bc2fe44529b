/*
 * Tests Buying. Check lists every problem with a purchase, each with its row and field. Build
 * turns a supplier, bill number, date, pay mode and groups of batch rows into a document and a
 * Change, which SaveAsync commits. Pay records money paid out. Supplier dues combine the opening
 * balance, unpaid bills and payments.
 */
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.Tests;

public class PurchaseTests
{
    /// <summary>
    /// The supplier opens at 1000 Cr. An empty dlExpiry gives no licence date; today's date makes
    /// the licence count as lapsed (see the second assert below).
    /// </summary>
    private static Party Supplier(string dlExpiry = "") => new()
    {
        Id = Catalog.NewId("S"), Type = "supplier", Name = "Kolkata Pharma", Dl20 = "DL-20", DlExpiry = dlExpiry,
        Opening = 1000, OpeningType = "Cr",
    };

    private static PurchaseGroup Group(Item item, params BatchInput[] rows)
    {
        var group = new PurchaseGroup { Item = item, IsNew = true };
        group.Batches.AddRange(rows);
        return group;
    }

    /// <summary>
    /// Default row: 10 strips plus 2 free at rate 50, 10% discount, 12% GST, MRP 80, expiring in
    /// 700 days.
    /// </summary>
    private static BatchInput Row(string batch = "b1", int expiryDays = 700) => new()
    {
        BatchNo = batch, Expiry = TestShop.Day(expiryDays), Qty = "10", Free = "2", Rate = "50", Disc = "10", Gst = "12", Mrp = "80",
    };

    [Fact]
    public async Task A_purchase_is_refused_without_a_supplier_with_a_lapsed_licence_without_a_bill_number_or_twice()
    {
        var cloud = await TestShop.OpenAsync();
        var supplier = Supplier();
        var para = TestShop.Tablet("PARACETAMOL");
        await cloud.SaveAsync(new Change("Supplier").Upsert("parties", supplier, supplier.Id));
        // The first purchase, K-101, is saved so a later check can find it as a duplicate.
        var (_, first) = Buying.Build(cloud.Books, supplier, "K-101", TestShop.Day(0), "credit", [Group(para, Row())], "Tester");
        await cloud.SaveAsync(first);

        List<string> Problems(Party? who, string billNo, params PurchaseGroup[] groups) =>
            Buying.Check(cloud.Books, who, billNo, groups, Dates.Today).Select(p => p.Text).ToList();

        // No supplier, a blank bill number and no groups give three problems, in this order.
        Assert.Equal(["Select or create a supplier.", "Enter the supplier invoice number.", "Add at least one medicine."], Problems(null, " "));
        Assert.Contains("drug licence expired", Assert.Single(Problems(Supplier(TestShop.Day(0)), "K-9", Group(para, Row()))));
        // The duplicate check ignores case and the trailing space, so "k-101 " matches the saved
        // K-101; the message shows the number trimmed.
        Assert.Equal(["Invoice k-101 from Kolkata Pharma is already in the Purchase Book."], Problems(supplier, "k-101 ", Group(para, Row())));
        Assert.Equal(["PARACETAMOL - add at least one batch row."], Problems(supplier, "K-9", Group(para)));
    }

    [Fact]
    public void A_purchase_row_is_refused_for_each_field_that_is_missing_or_wrong()
    {
        var para = TestShop.Tablet("PARACETAMOL");
        var rows = new[]
        {
            Row(batch: ""),
            Row("B2"),
            Row("b2"),
            Row("B3", expiryDays: -5),
            new BatchInput { BatchNo = "B4", Expiry = "13/2030", Qty = "1", Rate = "5", Mrp = "80", Gst = "12" },
            new BatchInput { BatchNo = "B5", Expiry = TestShop.Day(400), Mfg = TestShop.Day(500), Qty = "0", Rate = "90", Mrp = "80", Sell = "85", Gst = "7" },
        };

        var problems = Buying.Check(new ShopBooks(), Supplier(), "K-1", [Group(para, rows)], Dates.Today);

        // Expected problems: row 0 has no batch; row 2 repeats row 1's batch in another case; row
        // 3 has expired; row 4's expiry "13/2030" is refused. Row 5 fails on mfg (after its
        // expiry), qty 0, rate 90 and sell 85 against MRP 80, and GST 7.
        Assert.Equal(
            [(0, "batch"), (2, "batch"), (3, "expiry"), (4, "expiry"), (5, "mfg"), (5, "qty"), (5, "rate"), (5, "sell"), (5, "gst")],
            problems.Select(p => (Array.IndexOf(rows, p.Row), p.Field)));
        Assert.Contains("duplicate batch number \"b2\"", problems[1].Text);
    }

    [Fact]
    public async Task A_paid_purchase_adds_stock_with_its_free_goods_at_landed_cost_and_books_its_cash()
    {
        var cloud = await TestShop.OpenAsync();
        var supplier = Supplier();
        var para = TestShop.Tablet("PARACETAMOL");
        await cloud.SaveAsync(new Change("Supplier").Upsert("parties", supplier, supplier.Id));

        var (doc, change) = Buying.Build(cloud.Books, supplier, "K-101", TestShop.Day(0), "paid", [Group(para, Row())], "Tester");
        var numbers = await cloud.SaveAsync(change);

        var purchase = cloud.Books.Purchases[numbers[doc.Id]];
        // Total 504: 10 strips × 50 = 500, less 10% = 450, plus 12% GST = 504. It is fully paid
        // because the mode is "paid".
        Assert.Equal(("PR-0001", 504, 504), (purchase.No, purchase.Total, purchase.Paid));
        var batch = TestShop.BatchOf(cloud, para, "B1");
        // 12 strips (10 + 2 free) at 10 units each gives 120 units; landed cost 450 / 120 = 3.75 a
        // unit.
        Assert.Equal((120, 3.75), (batch.Qty, batch.Cost));
        Assert.Equal((80, 50), (cloud.Books.Items[para.Id].Mrp, cloud.Books.Items[para.Id].Cost));
        // The paid purchase books -504 on account A1 under its number PR-0001.
        Assert.Contains(cloud.Books.AccountMoves.Values, m => m.DocId == "PR-0001" && m.AccountId == "A1" && m.Delta == -504);
    }

    [Fact]
    public async Task A_suppliers_due_is_the_opening_and_unpaid_bills_less_what_was_paid_to_them()
    {
        var cloud = await TestShop.OpenAsync();
        var supplier = Supplier();
        await cloud.SaveAsync(new Change("Supplier").Upsert("parties", supplier, supplier.Id));
        var (_, change) = Buying.Build(cloud.Books, supplier, "K-101", TestShop.Day(0), "credit", [Group(TestShop.Tablet("PARACETAMOL"), Row())], "Tester");
        await cloud.SaveAsync(change);
        // Due 1504 = opening 1000 Cr + the unpaid credit bill of 504.
        Assert.Equal(1504, cloud.Books.SupplierDue(supplier.Id));

        await cloud.SaveAsync(Buying.Pay(cloud.Books, supplier, "out", 600, "bank", "Part payment", "Tester"));

        // 1504 - 600 paid = 904; the "bank" payment moves -600 on account A2.
        Assert.Equal(904, cloud.Books.SupplierDue(supplier.Id));
        Assert.Contains(cloud.Books.AccountMoves.Values, m => m.AccountId == "A2" && m.Delta == -600);
    }
}
