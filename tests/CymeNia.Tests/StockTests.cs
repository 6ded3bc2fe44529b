/*
 * Tests for stock and catalogue work against a shop opened by TestShop.OpenAsync. They cover
 * saving opening stock batch by batch, refusing bad opening batches, adding and finding medicines
 * in the catalogue, and turning spreadsheet rows into items with opening stock. Each test reads
 * its results back from cloud.Books or the client, and catalogue names get a random suffix so each
 * run adds a new medicine.
 */
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.Tests;

public class StockTests
{
    [Fact]
    public async Task Opening_stock_is_held_batch_by_batch_from_its_stock_moves_and_costs_the_item_per_pack()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL");

        await TestShop.StockAsync(cloud, para, ("P1", 365, 5));

        var batch = TestShop.BatchOf(cloud, para, "P1");
        // Five packs held as 50 pieces means 10 pieces per pack, so a per-piece cost of 6 gives
        // the item cost of 60 checked next.
        Assert.Equal((50, 6), (batch.Qty, batch.Cost));
        Assert.Equal(60, cloud.Books.Items[para.Id].Cost);
        Assert.Equal("5 Strip", cloud.Books.StockText(cloud.Books.Items[para.Id]));
    }

    [Fact]
    public async Task Opening_stock_is_refused_for_a_batch_already_held_expired_stock_or_a_rate_above_mrp()
    {
        var cloud = await TestShop.OpenAsync();
        var para = TestShop.Tablet("PARACETAMOL", mrp: 50);
        await TestShop.StockAsync(cloud, para, ("P1", 365, 5));
        var item = cloud.Books.Items[para.Id];

        // Each row breaks one rule. "p1" clashes with the held P1 despite its case, P2 expired a
        // day ago, and P3's rate of 55 is above the MRP of 50.
        var problems = Buying.CheckOpening(cloud.Books, item, [
            new BatchInput { BatchNo = "p1", Expiry = TestShop.Day(90), Qty = "1", Mrp = "50" },
            new BatchInput { BatchNo = "P2", Expiry = TestShop.Day(-1), Qty = "1", Mrp = "50" },
            new BatchInput { BatchNo = "P3", Expiry = TestShop.Day(90), Qty = "1", Mrp = "50", Rate = "55" },
        ], Dates.Today);

        // One problem per row, in row order, named by the field at fault.
        Assert.Equal(["batch", "expiry", "rate"], problems.Select(p => p.Field));
        Assert.Contains("already exists in this store", problems[0].Text);
    }

    [Fact]
    public async Task A_medicine_added_to_the_catalogue_is_found_and_the_same_name_answers_already_there()
    {
        var cloud = await TestShop.OpenAsync();
        var name = "Ferrovit " + Guid.NewGuid().ToString("N")[..6];

        var added = await cloud.Client.AddMedicineAsync(Catalog.ToMaster(TestShop.Tablet(name)));
        // The upper-cased name with a trailing space must still match the first add, so the
        // catalogue compares names without regard to case or trailing spaces.
        var again = await cloud.Client.AddMedicineAsync(Catalog.ToMaster(TestShop.Tablet(name.ToUpperInvariant() + " ")));

        Assert.False(added.AlreadyThere);
        Assert.True(again.AlreadyThere);
        Assert.Equal(added.Medicine.Id, again.Medicine.Id);
        // Ten characters is "Ferrovit " plus one suffix character, so the search works on a
        // partial name.
        Assert.Contains(await cloud.Client.SearchMedicinesAsync(name[..10]), m => m.Id == added.Medicine.Id);
        Assert.Equal(added.Medicine.Id, Assert.Single(await cloud.Client.SameNameAsync(name)).Id);
    }

    /// <summary>
    /// Rows below must give their values in this column order, fifteen to a row.
    /// </summary>
    private const string Sheet =
        "Medicine Name,Composition,Manufacturer,Drug Form,Schedule Group,Default Pack/Unit,Pcs per Pack,Packs per Box,HSN Code,GST %,Reference Purchase Price,Reference MRP,Opening Stock Qty,Batch Number,Expiry Date\n";

    [Fact]
    public void An_imported_row_is_marked_with_the_first_thing_it_lacks()
    {
        var later = DateTime.Today.AddYears(1).ToString("MM/yy");
        // Each row mends the problem of the row before, so the rows show the checks in the order
        // they are made. Only the last row has no problem.
        var rows = ItemImport.Parse(Sheet +
            ",Paracetamol,,,,,,,,5,,,,,\n" +
            "Crocin,Paracetamol,,,,,,,,7,,,,,\n" +
            "Crocin,Paracetamol,,,,Strip of 10,10,,,5,20,30,4,,\n" +
            "Crocin,Paracetamol,,,,Strip of 10,10,,,5,20,30,4,C1,soon\n" +
            "Crocin,Paracetamol,,,,Strip of 10,10,,,5,20,30,4,C1,01/20\n" +
            $"Crocin,Paracetamol,,,,Strip of 10,10,,,5,20,,4,C1,{later}\n" +
            $"Crocin,Paracetamol,,,,Strip of 10,10,,,5,20,30,4,C1,{later}\n", Dates.Today);

        Assert.Equal(["No medicine name", "GST must be 0, 5, 12, 18 or 28", "Stock without a batch number",
            "Stock without a readable expiry", "Expired stock", "Stock without an MRP", ""], rows.Select(r => r.Problem));
        Assert.True(rows[^1].Valid);
    }

    [Fact]
    public async Task A_bulk_import_saves_its_rows_as_catalogue_items_with_opening_batches()
    {
        var cloud = await TestShop.OpenAsync();
        var name = "Dolo " + Guid.NewGuid().ToString("N")[..6];
        var rows = ItemImport.Parse(Sheet +
            $"{name},Paracetamol 650mg,Micro Labs,Tablet,OTC,Strip of 15,15,10,3004,12,25,34,3,D1,{DateTime.Today.AddYears(1):MM/yy}\n", Dates.Today);

        // As the bulk import screen joins them: the catalogue gives the item, the opening batch brings its stock.
        var row = Assert.Single(rows);
        // GST and MRP arrive as text and go through Money.Num. Packing comes from the row's
        // packing columns.
        var typed = new Item { Name = row.Name, Composition = row.Composition, Manufacturer = row.Manufacturer, Form = row.Form,
            Schedule = row.Schedule, Pack = row.Pack, Hsn = row.Hsn, TaxRate = Money.Num(row.Gst), Mrp = Money.Num(row.Mrp) };
        row.Packing().Stamp(typed);
        var item = Catalog.FromMaster((await cloud.Client.AddMedicineAsync(Catalog.ToMaster(typed))).Medicine);
        // The item rebuilt from the catalogue reply is stamped again, so it carries the row's
        // packing into the opening batch.
        row.Packing().Stamp(item);
        await cloud.SaveAsync(Buying.Opening(cloud.Books,
            [(item, true, new BatchInput { BatchNo = row.Batch, Expiry = row.Expiry, Qty = row.Qty, Mrp = row.Mrp, Rate = row.Cost })], "Tester"));

        var saved = Assert.Single(cloud.Books.Items.Values);
        // The saved name comes back upper-cased, with 15 pieces per pack from the sheet.
        Assert.Equal((name.ToUpperInvariant(), 15, 12.0), (saved.Name, saved.PerPack, saved.TaxRate));
        // Three packs of 15 give 45 pieces in stock.
        Assert.Equal(45, cloud.Books.StockOf(saved.Id));

        // A blister of several pieces with no pieces-per-pack column still sells loose.
        var blister = Assert.Single(ItemImport.Parse(Sheet + "Zincovit,Zinc,,Tablet,,Blister of 15,,,,12,,,,,\n", Dates.Today)).Packing();
        Assert.Equal((15, true), (blister.PerPack, blister.SellsLoose));
    }
}
