/*
 * Immutable records for the bodies the server reads and the answers it sends, plus Refusal, an
 * exception that carries the HTTP status for a refused request.
 */
using System.Text.Json.Nodes;

namespace PharmServer;

// The JSON shapes the client reads and sends (web defaults: camelCase).

public sealed record PushChange(long Id, JsonObject? Payload);

public sealed record PushBody(string? InstallId, List<PushChange>? Changes);

public sealed record PushResult(List<long> Applied, long Version, int Epoch, Dictionary<string, string> Numbers);

public sealed record PullRow(string Table, string Key, string GodownId, JsonObject Data, bool Deleted, long Version);

public sealed record PullResult(List<PullRow> Rows, long Version, bool More, int Epoch);

public sealed record DeviceBody(string? InstallId, string? GodownId);

public sealed record DeviceResult(string Prefix, string GodownId, int LiveDevices);

public sealed record Medicine(Guid Id, string Name, string? Composition, string? Manufacturer, string? Pack,
    string? Form, string? Schedule, double? Mrp, string? Hsn, double? GstRate, bool Discontinued);

public sealed record NewMedicine(string? Name, string? Composition, string? Manufacturer, string? Pack,
    string? Form, string? Schedule, double? Mrp, string? Hsn, double? GstRate);

public sealed record MedicineAdded(Medicine Medicine, bool AlreadyThere);

public sealed record StaffLogin(Guid Id, string Name, string Email, string Role, string Status, bool IsOwner,
    DateTime? LastSeenAt = null);

public sealed record StaffList(List<StaffLogin> Staff);

public sealed record InviteBody(string? Name, string? Email, string? Password, string? Role);

public sealed record ConfirmBody(string? Code);

public sealed record UpdateBody(string? Name, string? Role);

public sealed record ActiveBody(bool Active);

public sealed record CopyInfo(Guid Id, DateTime TakenAt, string Kind, int Rows, long SizeBytes, long BooksVersion);

public sealed record RestoreResult(CopyInfo Restored, CopyInfo Before, int Epoch, long Version);

/// <summary>A request the server turns down: answered with the status and {"error": reason}.</summary>
public sealed class Refusal(int status, string reason) : Exception(reason)
{
    public int Status { get; } = status;
}
