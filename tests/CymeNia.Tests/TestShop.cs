using CymeNia.Api;
using CymeNia.Books;
using CymeNia.Domain;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CymeNia.Tests;

/// <summary>
/// The stand-in shop server, started once in-process on 127.0.0.1, and a fresh shop on it for each
/// test: a Cloud over the program's own PharmClient, as App.Open joins them.
/// </summary>
internal static class TestShop
{
    static TestShop() => Session.FolderOverride = Directory.CreateTempSubdirectory("cymenia-tests").FullName;

    private static readonly Lazy<Task<WebApplication>> Server = new(() => StartAsync());

    public static async Task<WebApplication> StartAsync()
    {
        var app = PharmServer.Stub.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return app;
    }

    public static async Task<PharmServer.Shops> StateAsync() => (await Server.Value).Services.GetRequiredService<PharmServer.Shops>();

    /// <summary>A cloud on a new shop, or on the shop of <paramref name="shopKey"/>, loaded.</summary>
    public static async Task<Cloud> OpenAsync(string? shopKey = null, WebApplication? server = null)
    {
        var root = (server ?? await Server.Value).Urls.First();
        var cloud = new Cloud(new PharmClient(root, shopKey ?? Guid.NewGuid().ToString("N")), new ShopBooks(), "pc-test");
        await cloud.LoadAsync();
        return cloud;
    }

    /// <summary>A strip medicine of ten tablets, 12% GST, priced per strip.</summary>
    public static Item Tablet(string name, double mrp = 112, string schedule = "OTC") => new()
    {
        Id = Catalog.NewId("M"), Name = name, Composition = name + " 500mg", Pack = "Strip of 10",
        Schedule = schedule, TaxRate = 12, Mrp = mrp,
    };

    /// <summary>An ISO date this many days from today.</summary>
    public static string Day(int days) => Dates.Iso(Dates.Today.AddDays(days));

    /// <summary>Opening stock of whole strips, batch by batch, saved as the opening-stock screen saves it.</summary>
    public static async Task StockAsync(Cloud cloud, Item item, params (string Batch, int Days, int Strips)[] batches)
    {
        var rows = batches.Select(b => (item, true, new BatchInput
        {
            BatchNo = b.Batch, Expiry = Day(b.Days), Qty = b.Strips.ToString(), Mrp = item.Mrp.ToString(), Rate = "60",
        }));
        await cloud.SaveAsync(Buying.Opening(cloud.Books, rows, "Tester"));
    }

    /// <summary>A bill built and saved as the billing desk does; the number the server gave it.</summary>
    public static async Task<Invoice> SellAsync(Cloud cloud, Item item, double strips, string payMode = "cash",
        Buyer? buyer = null, Prescription? rx = null)
    {
        var sale = Selling.Build(cloud.Books, [new CartLine { Item = cloud.Books.Items[item.Id], Qty = strips }],
            buyer ?? new Buyer("", "", null), 0, payMode, rx!, "Tester", DateTime.Now);
        var numbers = await cloud.SaveAsync(sale.Change);
        return cloud.Books.Invoices[numbers[sale.Token]];
    }

    public static Batch BatchOf(Cloud cloud, Item item, string batch) => cloud.Books.Batches[$"{item.Id}|MAIN|{batch}"];
}
