/*
 * Tests Selling. Build makes a bill from a cart and takes stock from the batch that expires first,
 * or refuses with an InvalidOperationException. Receive caps a payment at what is due. Return puts
 * stock back, settles the due before refunding, and limits returns to what is left. Reports.Csv
 * writes the Excel export.
 */
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.Tests;

public class SellingTests
{
    [Fact]
    public async Task A_bill_gets_the_next_number_and_takes_stock_first_expiry_first()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL", mrp: 112);
        // SOON (2 strips, 60 days) expires before LATE (5 strips, 365 days).
        await TestShop.StockAsync(cloud, para, ("LATE", 365, 5), ("SOON", 60, 2));

        var bill = await TestShop.SellAsync(cloud, para, 3, buyer: new Buyer("Asha", "9876543210", null));

        Assert.Equal("INV-0001", bill.No);
        // 3 strips × MRP 112 = 336.
        Assert.Equal(336, bill.Total);
        // The 30 units sold take all 20 of SOON first, then 10 of LATE's 50, leaving 40.
        Assert.Equal(0, TestShop.BatchOf(cloud, para, "SOON").Qty);
        Assert.Equal(40, TestShop.BatchOf(cloud, para, "LATE").Qty);
        Assert.Equal(["SOON", "LATE"], bill.Lines.Select(l => l.BatchNo));
        // A buyer with a name and mobile becomes a single customer, and the bill points to that
        // customer.
        var asha = Assert.Single(cloud.Books.Customers);
        Assert.Equal(("Asha", "9876543210", asha.Id), (asha.Name, asha.Mobile, bill.PartyId));
        Assert.Contains(cloud.Books.AccountMoves.Values, m => m.DocId == "INV-0001" && m.AccountId == "A1" && m.Delta == 336);

        Assert.Equal("INV-0002", (await TestShop.SellAsync(cloud, para, 1)).No);
    }

    [Fact]
    public async Task A_bill_is_refused_when_it_is_empty_unpaid_without_a_customer_missing_its_prescription_or_short()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL");
        var alprazolam = TestShop.Tablet("ALPRAZOLAM", schedule: "Schedule H1");
        await TestShop.StockAsync(cloud, para, ("P1", 365, 2));
        await TestShop.StockAsync(cloud, alprazolam, ("A1", 365, 2));

        // Strips of 0 give an empty cart. The buyer is blank with a discount of 0, and a null
        // prescription is passed unless one is given.
        string Refusal(Item item, double strips, string mode = "cash", Prescription? rx = null) =>
            Assert.Throws<InvalidOperationException>(() => Selling.Build(cloud.Books,
                strips > 0 ? [new CartLine { Item = cloud.Books.Items[item.Id], Qty = strips }] : [],
                new Buyer("", "", null), 0, mode, rx!, "Tester", DateTime.Now)).Message;

        Assert.StartsWith("Add a medicine", Refusal(para, 0));
        Assert.StartsWith("A credit bill needs the customer", Refusal(para, 1, "credit"));
        // A Schedule H1 medicine is refused with a prescription that has only its third field
        // filled.
        Assert.Contains("Schedule H1", Refusal(alprazolam, 1, rx: new Prescription("", "", "Ravi", "", "")));
        // Only 2 strips are stocked, so asking for 3 is refused.
        Assert.StartsWith("Only 2 Strip of PARACETAMOL may be sold", Refusal(para, 3));
        // Two lines of one medicine share its stock: the second finds nothing left.
        var line = new CartLine { Item = cloud.Books.Items[para.Id], Qty = 2 };
        Assert.StartsWith("PARACETAMOL has no stock", Assert.Throws<InvalidOperationException>(() =>
            Selling.Build(cloud.Books, [line, line], new Buyer("", "", null), 0, "cash", null!, "Tester", DateTime.Now)).Message);
    }

    [Fact]
    public async Task With_negative_stock_allowed_a_medicine_with_no_batch_sells_from_the_phantom_batch()
    {
        var cloud = await TestShop.OpenAsync();
        var settings = new Settings();
        // With AllowNegative set, a medicine with no batches sells from Selling.NoBatch.
        settings.Stock.AllowNegative = true;
        var para = TestShop.Tablet("PARACETAMOL");
        await cloud.SaveAsync(new Change("Setup").Whole("settings", settings).Upsert("items", para, para.Id));

        var bill = await TestShop.SellAsync(cloud, para, 1);

        Assert.Equal(Selling.NoBatch, Assert.Single(bill.Lines).BatchNo);
        // One strip of 10 units drives the phantom batch to -10.
        Assert.Equal(-10, TestShop.BatchOf(cloud, para, Selling.NoBatch).Qty);
    }

    [Fact]
    public async Task Money_received_against_a_credit_bill_is_capped_at_what_is_left()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL");
        await TestShop.StockAsync(cloud, para, ("P1", 365, 5));
        // 2 strips × 112 = 224, all of it due on credit.
        var bill = await TestShop.SellAsync(cloud, para, 2, "credit", new Buyer("Ravi", "", null));
        Assert.Equal(224, bill.Due);

        // Receiving 100 leaves 124 due on the bill and on the customer.
        await cloud.SaveAsync(Selling.Receive(cloud.Books, bill, 100, "upi", "Tester"));
        bill = cloud.Books.Invoices[bill.Id];
        Assert.Equal((100, 124), (bill.Paid, bill.Due));
        Assert.Equal(124, cloud.Books.CustomerDue(bill.PartyId));

        // 500 is offered but only the remaining 124 is taken, so Paid reaches the full 224.
        await cloud.SaveAsync(Selling.Receive(cloud.Books, bill, 500, "cash", "Tester"));
        Assert.Equal((224, 0), (cloud.Books.Invoices[bill.Id].Paid, cloud.Books.Invoices[bill.Id].Due));
    }

    [Fact]
    public async Task A_sale_return_puts_stock_back_clears_the_due_first_and_cannot_take_back_more_than_was_sold()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL");
        await TestShop.StockAsync(cloud, para, ("P1", 365, 5));
        var bill = await TestShop.SellAsync(cloud, para, 3, "credit", new Buyer("Ravi", "", null));
        // The bill is 3 × 112 = 336; receiving 136 leaves 200 due.
        await cloud.SaveAsync(Selling.Receive(cloud.Books, bill, 136, "cash", "Tester"));
        bill = cloud.Books.Invoices[bill.Id];

        var (note, change) = Selling.Return(cloud.Books, bill, [(bill.Lines[0], 2)], "cash", "Wrong strength", "Tester");
        var numbers = await cloud.SaveAsync(change);

        var saved = cloud.Books.SaleReturns[numbers[note.No]];
        Assert.Equal("SR-0001", saved.No);
        // Returning 2 strips is 224. The first 200 clears the due and only 24 is refunded, booked
        // as -24.
        Assert.Equal((224, 24), (saved.Total, saved.Refunded));
        Assert.Equal(0, cloud.Books.Invoices[bill.Id].Due);
        // Stock: 50 units - 30 sold + 20 returned = 40.
        Assert.Equal(40, TestShop.BatchOf(cloud, para, "P1").Qty);
        Assert.Contains(cloud.Books.AccountMoves.Values, m => m.DocId == saved.No && m.Delta == -24);

        // 3 strips sold less 2 returned leaves 1 strip to return, so asking for 2 again is
        // refused.
        var again = Assert.Throws<InvalidOperationException>(() =>
            Selling.Return(cloud.Books, cloud.Books.Invoices[bill.Id], [(bill.Lines[0], 2)], "cash", "", "Tester"));
        Assert.StartsWith("Only 1 Strip of PARACETAMOL (P1)", again.Message);
    }

    [Fact]
    public void The_sale_book_export_quotes_every_cell_for_excel()
    {
        var csv = Reports.Csv([new object?[] { "INV-0001", "Asha \"Ma\" Rao", null, 1234.5 }]);

        // Expected output: a UTF-8 BOM; every cell in quotes with inner quotes doubled; null as an
        // empty cell; the row ending in CRLF.
        Assert.Equal("\uFEFF\"INV-0001\",\"Asha \"\"Ma\"\" Rao\",\"\",\"1234.5\"\r\n", csv);
    }
}
