/*
 * Answer runs first on every call, including the catalogue calls, and refuses any call without a
 * non-blank shop key. It also turns a Refusal or a bad request into a JSON error body. The /pharm
 * routes pass each call to the single Shops instance through With(key, ...); a sync pull with no
 * query reads from 0 with a limit of 2000.
 */
using Microsoft.AspNetCore.Mvc;

namespace PharmServer;

/// <summary>
/// Builds the stand-in server: the in-memory <see cref="Shops"/> as a singleton and every endpoint
/// the till calls. Program.cs runs it; a test can start it in-process with
/// <c>Stub.Build(["--urls", "http://127.0.0.1:0"])</c> and <c>StartAsync</c>, then read the bound
/// address from <c>app.Urls</c>.
/// </summary>
public static class Stub
{
    public const string ShopKeyHeader = "x-shop-key";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(new Shops(new Catalogue(Path.Combine(AppContext.BaseDirectory, "medicines.json"))));
        // A body or query that cannot be read throws, so Answer turns it into {"error": ...}.
        builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);

        var app = builder.Build();
        app.Use(Answer);
        Map(app.MapGroup("/pharm"));
        return app;
    }

    /// <summary>Refuses a call without a shop key, and answers every refusal as {"error": reason}.</summary>
    private static async Task Answer(HttpContext context, Func<Task> next)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(context.Request.Headers[ShopKeyHeader]))
                throw new Refusal(401, "The call carries no shop key (" + ShopKeyHeader + " header).");
            await next();
        }
        catch (Refusal refusal)
        {
            context.Response.StatusCode = refusal.Status;
            await context.Response.WriteAsJsonAsync(new { error = refusal.Message });
        }
        catch (BadHttpRequestException bad)
        {
            context.Response.StatusCode = bad.StatusCode;
            await context.Response.WriteAsJsonAsync(new { error = bad.Message });
        }
    }

    private static void Map(RouteGroupBuilder pharm)
    {
        // Sync and devices.
        pharm.MapPost("/sync", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, PushBody body) =>
            shops.With(key, s => s.Push(body)));
        pharm.MapGet("/sync", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, long? since, int? limit) =>
            shops.With(key, s => s.Pull(since ?? 0, limit ?? 2000)));
        pharm.MapPost("/device", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, DeviceBody body) =>
            shops.With(key, s => s.Device(body)));

        // The medicine catalogue, shared by every shop.
        pharm.MapGet("/medicines", (Shops shops, string? q, int? limit) =>
            shops.Catalogue.Search(q, limit ?? 25));
        pharm.MapGet("/medicines/same-name", (Shops shops, string? name) =>
            shops.Catalogue.SameName(name));
        pharm.MapPost("/medicines", (Shops shops, NewMedicine body) =>
            shops.Catalogue.Add(body));

        // Staff logins.
        pharm.MapGet("/staff", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key) =>
            new StaffList(shops.With(key, s => s.Staff.All())));
        pharm.MapPost("/staff", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, InviteBody body) =>
            shops.With(key, s => s.Staff.Invite(body)));
        pharm.MapPost("/staff/{id:guid}/confirm", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, Guid id, ConfirmBody body) =>
            shops.With(key, s => s.Staff.Confirm(id, body.Code)));
        pharm.MapPost("/staff/{id:guid}/resend", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, Guid id) =>
        {
            shops.With(key, s => s.Staff.Resend(id));
            return Results.NoContent();
        });
        pharm.MapPut("/staff/{id:guid}", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, Guid id, UpdateBody body) =>
            shops.With(key, s => s.Staff.Update(id, body)));
        pharm.MapPost("/staff/{id:guid}/active", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, Guid id, ActiveBody body) =>
            shops.With(key, s => s.Staff.SetActive(id, body.Active)));

        // Backups.
        pharm.MapGet("/backups", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key) =>
            shops.With(key, s => s.Copies()));
        pharm.MapPost("/backups", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key) =>
            shops.With(key, s => s.TakeCopy("manual")));
        pharm.MapPost("/backups/{id:guid}/restore", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key, Guid id) =>
            shops.With(key, s => s.Restore(id)));
        pharm.MapGet("/backups/file", (Shops shops, [FromHeader(Name = ShopKeyHeader)] string key) =>
            Results.File(shops.With(key, s => s.BooksFile()), "application/octet-stream", "books.json"));
    }
}
