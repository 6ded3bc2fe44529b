namespace CymeNia.Api;

public static class ApiConfig
{
    // The programme is built to talk to our live server, and nothing else.
    public const string LiveBaseUrl = "https://valvidor.example/api/v1";

    /// <summary>This product's own key on the server; it tells the server which product is asking.</summary>
    public const string LiveAppKey = "REPLACE_ME_APP_KEY";
    public const string AppKeyHeader = "X-App-Key";

    public const string ProductName = "SolleTro";

    private static string? FromDeveloperEnvironment(string variable)
        => null;

    /// <summary>
    /// This is true when either value comes from the developer environment.
    /// FromDeveloperEnvironment returns null, so both stay live.
    /// </summary>
    public static bool IsPointedAtADevServer => DevBaseUrl is not null || DevAppKey is not null;

    // The client never talks to any other host than our API.
    public static string BaseUrl { get; } = DevBaseUrl ?? LiveBaseUrl;

    public static string AppKey { get; } = DevAppKey ?? LiveAppKey;

    /// <summary>
    /// The check matches the placeholder text, so it counts as missing only while the key still
    /// contains it. Any other value passes.
    /// </summary>
    public static bool HasAppKey => !AppKey.Contains("REPLACE_ME", StringComparison.Ordinal);

    /// <summary>
    /// The address of the server without a trailing /v1 part. It is derived from <see cref="BaseUrl"/>
    /// rather than kept separate, so both always point at the same server.
    /// </summary>
    public static string PharmRoot
    {
        get
        {
            var root = BaseUrl.TrimEnd('/');
            return root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? root[..^3] : root;
        }
    }

    public static string Version => typeof(ApiConfig).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    private static readonly string? DevBaseUrl = FromDeveloperEnvironment("VALVIDOR_API_BASE");
    private static readonly string? DevAppKey = FromDeveloperEnvironment("VALVIDOR_APP_KEY");
}
