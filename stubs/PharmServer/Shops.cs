namespace PharmServer;

/// <summary>
/// Every shop the stub knows, one per x-shop-key value, made on its first call; and the shared
/// medicine catalogue. One lock guards all the shops, so concurrent requests take turns.
/// </summary>
public sealed class Shops(Catalogue catalogue)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Shop> _shops = new(StringComparer.Ordinal);

    public Catalogue Catalogue { get; } = catalogue;

    /// <summary>The code last "mailed" to a staff login, or null when none was.</summary>
    public string? LastCode(Guid loginId)
    {
        lock (_gate) return _shops.Values.Select(s => s.Staff.LastCode(loginId)).FirstOrDefault(c => c is not null);
    }

    /// <summary>Runs <paramref name="work"/> on the shop of this key, under the lock.</summary>
    internal T With<T>(string shopKey, Func<Shop, T> work)
    {
        lock (_gate)
        {
            if (!_shops.TryGetValue(shopKey, out var shop)) _shops[shopKey] = shop = new Shop();
            return work(shop);
        }
    }
}
