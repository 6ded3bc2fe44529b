using System.Collections.Generic;
using System.Text.Json;

namespace CymeNia.Api;

/// <summary>Result of POST /pharm/sync: the version each change was applied at, and
/// the Numbers the server stamped for the save's number tokens.</summary>
public sealed record PushResult(List<long> Applied, long Version, int Epoch,
    Dictionary<string, string>? Numbers = null);

/// <summary>One pulled row. Same table+key: higher Version wins; a row has
/// no losing branches — every write is version-stamped.</summary>
public sealed record PullRow(string Table, string Key, string GodownId, JsonElement Data,
    bool Deleted, long Version);

/// <summary>Result of GET /pharm/sync for the caller's shop.</summary>
public sealed record PullResult(List<PullRow> Rows, long Version, bool More, int Epoch);

/// <summary>Result of POST /pharm/device: the godown's sync prefix and id, and the
/// number of live devices.</summary>
public sealed record DeviceResult(string Prefix, string GodownId, int LiveDevices);

/// <summary>One staff login of this shop, as the Staff &amp; Login page lists it.
/// LastSeenAt is when the login was last seen; null when never seen.</summary>
public sealed record StaffLogin(System.Guid Id, string Name, string Email, string Role,
    string Status, bool IsOwner, System.DateTime? LastSeenAt = null);

/// <summary>Result of GET /pharm/staff: the shop's staff logins.</summary>
public sealed record StaffList(List<StaffLogin> Staff);
