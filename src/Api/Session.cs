using System.IO;
using System.Text.Json;

namespace CymeNia.Api;

/// <summary>What POST /pharm/medicines returns.</summary>
public sealed record MedicineAdded(Medicine Medicine, bool AlreadyThere);

/// <summary>
/// Who is signed in, and to which branch. Kept between runs in session.bin,
/// DPAPI-encrypted to this machine and user.
/// </summary>
public sealed record Session(string Email, string Token, string ShopKey, string ShopId, string ShopName,
    string Role, string MemberName, string BranchId, IReadOnlyList<string>? Permissions = null)
{
    /// <summary>When set, used in place of the default <see cref="Folder"/>.</summary>
    internal static string? FolderOverride { get; set; }

    /// <summary>%LocalAppData%\SolleTro — session.bin and local.json.</summary>
    public static string Folder => FolderOverride
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SolleTro");

    private static string FilePath => Path.Combine(Folder, "session.bin");
    private static readonly byte[] Scope = System.Text.Encoding.UTF8.GetBytes("SolleTro.Session.v1");

    /// <summary>True when <c>Role</c> is Owner.</summary>
    public bool IsOwner => string.Equals(Role, "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The role the till works with: owner, manager, pharmacist (a member with
    /// purchase.manage) or cashier.
    /// </summary>
    public string PharmRole
    {
        get
        {
            // Owner and Manager are checked before permissions, so they win whatever permissions
            // are listed.
            if (IsOwner) return "owner";
            if (string.Equals(Role, "Manager", StringComparison.OrdinalIgnoreCase)) return "manager";
            var perms = Permissions;
            // Only an exact, case-sensitive "purchase.manage" grants pharmacist; null or empty
            // permissions mean cashier.
            return perms is not null && perms.Contains("purchase.manage") ? "pharmacist" : "cashier";
        }
    }

    public static Session? Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // The Scope entropy must match the one used in Write, or Unprotect fails and the
            // session reads as signed out.
            var raw = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Scope,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<Session>(raw);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
                                || e is IOException || e is JsonException)
        {
            // An unreadable, foreign-user or corrupt file counts as no session; other exceptions
            // still propagate.
            return null;
        }
    }

    public void Write()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(FilePath, System.Security.Cryptography.ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(this), Scope,
            System.Security.Cryptography.DataProtectionScope.CurrentUser));
    }

    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (IOException) { /* a stale file is just one null login later */ }
    }
}

// ---- Local storage --------------------------------------------

/// <summary>
/// Operator preferences and the cloud state worth keeping across restarts,
/// among them <see cref="LastChangeId"/>. Stored in local.json.
/// </summary>
public sealed class Local
{
    public long LastChangeId { get; set; }
    public bool SidebarCollapsed { get; set; }
    public bool DarkMode { get; set; }

    /// <summary>This installation's id, created once and then remembered.</summary>
    public string InstallId { get; set; } = "";

    public string PrinterName { get; set; } = "";

    public string LastStaffLogin { get; set; } = "";

    static string FilePath => Path.Combine(Session.Folder, "local.json");

    static Local? _current;
    static readonly object Gate = new();

    public static Local Current
    {
        get
        {
            lock (Gate)
            {
                if (_current is not null) return _current;
                try
                {
                    // A file holding JSON null deserializes to null, which falls back to defaults
                    // like a missing file.
                    _current = File.Exists(FilePath)
                        ? JsonSerializer.Deserialize<Local>(File.ReadAllText(FilePath)) ?? new Local()
                        : new Local();
                }
                catch (Exception e) when (e is IOException || e is JsonException)
                {
                    _current = new Local();
                }
                // Runs after a missing or unreadable file too, so every install ends up with a
                // remembered id. Saving under the lock keeps two threads from creating two ids.
                if (_current.InstallId.Length == 0)
                {
                    _current.InstallId = "pc-" + Guid.NewGuid().ToString("N")[..16];
                    _current.SaveUnlocked();
                }
                return _current;
            }
        }
    }

    /// <summary>Forget the cached <see cref="Current"/> instance.</summary>
    internal static void Reset()
    {
        lock (Gate) _current = null;
    }

    /// <summary>
    /// Public entry that takes the lock; code already inside it must call SaveUnlocked to avoid
    /// taking it again.
    /// </summary>
    public void Save() { lock (Gate) SaveUnlocked(); }

    /// <summary>Callers already hold <see cref="Gate"/>.</summary>
    void SaveUnlocked()
    {
        Directory.CreateDirectory(Session.Folder);
        // The file is written beside the real one and then moved over it, so a crash mid-write
        // leaves the old local.json whole.
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        File.Move(tmp, FilePath, true);
    }

    /// <summary>
    /// The next id for a change of the till's own. It never goes backwards and
    /// is at least the current Unix time in milliseconds.
    /// </summary>
    public long NextChangeId()
    {
        lock (Gate)
        {
            // Taking the larger of the last id plus one and the clock keeps ids rising when the
            // clock steps back. If LastChangeId is 1700000000500 and the clock reads
            // 1700000000400, the result is 1700000000501.
            var next = Math.Max(LastChangeId + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            LastChangeId = next;
            // Saved before returning, so an id handed out is never issued again after a restart.
            SaveUnlocked();
            return next;
        }
    }
}

public sealed class ApiException(string message, bool offline = false, bool refused = false)
    : Exception(message)
{
    public const string NoInternet = "Internet not connected - nothing was saved. Billing works only while this computer is online.";

    /// <summary>Could not reach or speak to the server.</summary>
    public bool Offline { get; } = offline;

    /// <summary>The request was refused.</summary>
    public bool Refused { get; } = refused;
}
