using System.Collections.Generic;
using System.Text.Json;

namespace CymeNia.Api;

/// <summary>Result of POST /v1/sync/push: per-row versions plus the doc's
/// counter snapshot — the client advances its lastVersion past its OWN
/// writes (its COUNTER guard then skips re-merging them as pulled), and
/// adopts the Numbers map like any pulled counter row.</summary>
public sealed record PushResult(List<long> Applied, long Version, int Epoch,
    Dictionary<string, string>? Numbers = null);

/// <summary>One pulled row. Same table+key: higher Version wins; a row has
/// no losing branches — every write is version-stamped.</summary>
public sealed record PullRow(string Table, string Key, string GodownId, JsonElement Data,
    bool Deleted, long Version);

/// <summary>Result of GET /v1/sync/pull for the caller's doc.</summary>
public sealed record PullResult(List<PullRow> Rows, long Version, bool More, int Epoch);

/// <summary>Result of POST /v1/auth/pair: the env's sync prefix (godown slug)
/// and the total live pairing count (for the login list's device tally).</summary>
public sealed record DeviceResult(string Prefix, string GodownId, int LiveDevices);

/// <summary>One staff member for the env's manager-login screen — deliberately NO owner
/// identity (Firebase uid) rides along: callers need only these fields for
/// the PIN roster. LastSeenAt = latest pairing seen (drives the login list's
/// offline-devices sort); null when never seen.</summary>
public sealed record StaffLogin(System.Guid Id, string Name, string Email, string Role,
    string Status, bool IsOwner, System.DateTime? LastSeenAt = null);

/// <summary>Result of GET /v1/staff?env=slug — the env's activated staff logins.</summary>
public sealed record StaffList(List<StaffLogin> Staff);
