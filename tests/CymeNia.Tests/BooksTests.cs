/*
 * Tests the shared books through TestShop. Saves made at one counter reach another counter when it
 * opens or refreshes. A Change drops an earlier delete of a key it then upserts. A stopped server
 * leaves the loaded books untouched but blocks saves, and whole saves of company and settings come
 * back and set Catalog.DefaultGst.
 */
using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;

namespace CymeNia.Tests;

public class BooksTests
{
    [Fact]
    public async Task What_one_counter_saves_another_loads_and_a_refresh_picks_up_later_saves()
    {
        // Both counters below open with this one random key, so they read and write the same shop.
        var key = Guid.NewGuid().ToString("N");
        var first = await TestShop.OpenAsync(key);
        var para = TestShop.Tablet("PARACETAMOL");
        await first.SaveAsync(new Change("Item").Upsert("items", para, para.Id));

        var second = await TestShop.OpenAsync(key);
        Assert.Equal("PARACETAMOL", second.Books.Items[para.Id].Name);

        var cetirizine = TestShop.Tablet("CETIRIZINE");
        await first.SaveAsync(new Change("Item").Upsert("items", cetirizine, cetirizine.Id));
        // The first refresh pulls the new item and returns true; the next, with nothing new,
        // returns false.
        Assert.True(await second.RefreshAsync());
        Assert.True(second.Books.Items.ContainsKey(cetirizine.Id));
        Assert.False(await second.RefreshAsync());
    }

    [Fact]
    public void A_row_deleted_then_saved_again_is_only_saved_and_a_pulled_deleted_list_is_dropped()
    {
        var para = TestShop.Tablet("PARACETAMOL");
        // Deleting and then upserting the same key leaves only the upsert: an empty delete array
        // and one upsert row.
        var change = new Change("Item").Delete("items", para.Id).Upsert("items", para, para.Id);
        Assert.Empty(change.Payload()["items"]!["delete"]!.AsArray());
        Assert.Single(change.Payload()["items"]!["upsert"]!.AsArray());

        var books = new ShopBooks();
        books.Lists["racks"] = ["A1"];
        // A pulled row with Deleted true removes the whole "racks" list; its Data is default,
        // which is null here.
        books.Apply(new PullRow("racks", "racks", "", default, true, 2));
        Assert.False(books.Lists.ContainsKey("racks"));
    }

    [Fact]
    public async Task An_unreachable_server_leaves_the_books_as_they_were_and_marks_the_cloud_offline()
    {
        var server = await TestShop.StartAsync();
        var cloud = await TestShop.OpenAsync(server: server);
        var para = TestShop.Tablet("PARACETAMOL");
        await cloud.SaveAsync(new Change("Item").Upsert("items", para, para.Id));
        var version = cloud.Books.Version;
        await server.StopAsync();

        // With the server stopped, the refresh is expected to return true, Online turns false, and
        // the version and items stay as they were.
        Assert.True(await cloud.RefreshAsync());
        Assert.False(cloud.Online);
        Assert.Equal(version, cloud.Books.Version);
        Assert.True(cloud.Books.Items.ContainsKey(para.Id));
        // A save while offline throws an ApiException whose Offline flag is set.
        var refused = await Assert.ThrowsAsync<ApiException>(() => cloud.SaveAsync(new Change("Item").Upsert("items", TestShop.Tablet("X"), "X")));
        Assert.True(refused.Offline);
    }

    [Fact]
    public async Task The_shop_profile_and_settings_saved_whole_come_back_and_set_the_default_gst()
    {
        var key = Guid.NewGuid().ToString("N");
        var cloud = await TestShop.OpenAsync(key);
        var company = new Company { Name = "Shanti Medicals", Gstin = "19AABCM1234F1Z2", OwnerName = "Asha" };
        var settings = new Settings { Onboarded = true };
        settings.Tax.DefaultRate = 12;
        // Catalog.DefaultGst is static, so the finally block puts it back to 5 and other tests are
        // not affected.
        try
        {
            await cloud.SaveAsync(new Change("Onboarding").Whole("company", company).Whole("settings", settings));

            var other = await TestShop.OpenAsync(key);
            Assert.Equal("Shanti Medicals", other.Books.Company.Name);
            Assert.True(other.Books.Settings.Onboarded);
            // 12 is a GST slab, so saving the settings also sets the shared default rate.
            Assert.Equal(12, Catalog.DefaultGst);

            // A rate that is no GST slab is kept in the settings but leaves the default alone.
            settings.Tax.DefaultRate = 7;
            await cloud.SaveAsync(new Change("GST").Whole("settings", settings));
            Assert.Equal(7, cloud.Books.Settings.Tax.DefaultRate);
            Assert.Equal(12, Catalog.DefaultGst);
        }
        finally { Catalog.DefaultGst = 5; }
    }
}
