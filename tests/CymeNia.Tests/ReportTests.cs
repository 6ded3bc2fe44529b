/*
 * Tests Reports figures computed from books filled through TestShop, Selling and Buying. The
 * figures are GST by slab, stock value, purchases, expiry and low stock, and profit. Every report
 * covers only today.
 */
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.Tests;

public class ReportTests
{
    [Fact]
    public async Task Gst_is_owed_by_slab_and_a_return_takes_its_tax_back()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL", mrp: 112);
        // Each tuple is (batch, expiry in days, strips); at 10 units a strip this stocks 50 units.
        await TestShop.StockAsync(cloud, para, ("P1", 365, 5));
        var bill = await TestShop.SellAsync(cloud, para, 2);
        // Returns one of the two strips sold, so its tax comes off the GST owed.
        await cloud.SaveAsync(Selling.Return(cloud.Books, bill, [(bill.Lines[0], 1)], "cash", "", "Tester").Change);

        var gst = Reports.GstOn(cloud.Books, Dates.Today, Dates.Today);

        // MRP 112 includes 12% GST, so each strip is 100 taxable and 12 tax. Two sold less one
        // returned leaves 100 taxable and 12 tax in the 12% slab.
        Assert.Equal(new Reports.Slab(12, 100, 12), Assert.Single(gst.Slabs));
        // 12 tax splits into CGST 6 and SGST 6 over the one bill.
        Assert.Equal((12, 6, 6, 1), (gst.Total, gst.Cgst, gst.Sgst, gst.Bills));
    }

    [Fact]
    public async Task Stock_purchases_expiry_and_low_stock_are_read_off_the_books()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL");
        var cetirizine = TestShop.Tablet("CETIRIZINE");
        await TestShop.StockAsync(cloud, para, ("P1", 20, 20));
        await TestShop.StockAsync(cloud, cetirizine, ("C1", 365, 3));
        var supplier = new Party { Id = Catalog.NewId("S"), Type = "supplier", Name = "Kolkata Pharma" };
        var group = new PurchaseGroup { Item = cloud.Books.Items[para.Id] };
        group.Batches.Add(new BatchInput { BatchNo = "P2", Expiry = TestShop.Day(400), Qty = "10", Rate = "50", Gst = "12", Mrp = "112" });
        await cloud.SaveAsync(new Change("Supplier").Upsert("parties", supplier, supplier.Id));
        await cloud.SaveAsync(Buying.Build(cloud.Books, supplier, "K-1", TestShop.Day(0), "credit", [group], "Tester").Change);

        var stock = Reports.Stock(cloud.Books, Dates.Today, Dates.Today);
        // P1's 200 units and C1's 30 units at 6 each, plus P2's 100 units at 5 (rate 50 over a
        // 10-unit strip). The two lines are the two items.
        Assert.Equal((200 * 6 + 30 * 6 + 100 * 5, 2), (stock.Value, stock.Lines));
        Assert.Equal("PARACETAMOL", stock.Top[0].Item.Name);
        Assert.Equal(stock.Value, stock.Bought);

        var bought = Reports.Purchases(cloud.Books, Dates.Today, Dates.Today);
        // Spend 560 = 10 strips × 50 + 12% GST. It was bought on credit, so all 560 is still due
        // to the one supplier.
        Assert.Equal((560, 1, 560), (bought.Spend, bought.Bills, bought.Due));
        Assert.Equal(("Kolkata Pharma", 560), (bought.Suppliers[0].Name, bought.Suppliers[0].Due));

        // Only P1, expiring in 20 days, falls within 30 days; C1 and P2 expire much later.
        Assert.Equal("P1", Assert.Single(Reports.ExpiringWithin(cloud.Books, 30, Dates.Today)).Batch.BatchNo);
        Assert.Equal("CETIRIZINE", Assert.Single(Reports.LowStock(cloud.Books)).Name);
    }

    [Fact]
    public async Task Profit_is_sales_less_their_cost_less_the_expenses()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL", mrp: 112);
        await TestShop.StockAsync(cloud, para, ("P1", 365, 5));
        await TestShop.SellAsync(cloud, para, 2);
        await cloud.SaveAsync(Buying.Pay(cloud.Books, null, "expense", 50, "cash", "Electricity", "Tester"));

        var pl = Reports.Profit(cloud.Books, Dates.Today, Dates.Today);

        // Sales 200 are two strips at 100 after tax; their cost 120 is 20 units at 6; gross 80;
        // less the 50 electricity expense gives 30.
        Assert.Equal(new Reports.ProfitLoss(200, 120, 80, 50, 30, 15), pl);
    }
}
