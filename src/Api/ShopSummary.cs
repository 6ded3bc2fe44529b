namespace CymeNia.Api;

/// <summary>What the server knows about this shop.</summary>
public sealed record ShopSummary(
    Guid ShopId,
    string Name,
    bool HasBooks,
    long Version,
    int Epoch,
    long Rows,
    DateTime? LastChangeAt,
    bool StarterOnly = false);
