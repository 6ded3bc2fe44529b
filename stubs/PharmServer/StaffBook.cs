/*
 * Holds the logins in an in-memory list, so they last only while the process runs. Invite checks
 * the body, adds a PendingOtp login and stores a fresh six-digit code. Confirm compares the typed
 * code with the stored one and sets the login to Active. Each broken rule throws a Refusal with
 * status 400, and an unknown id gives 404.
 */
using System.Security.Cryptography;

namespace PharmServer;

/// <summary>
/// One shop's staff logins. A shop starts with its owner. An invited login waits for the 6-digit
/// code "mailed" to it, which here is written to the console.
/// </summary>
internal sealed class StaffBook
{
    /// <summary>The roles the app gives (Staff.Givable): every role but the owner's.</summary>
    private static readonly string[] Givable = ["manager", "pharmacist", "cashier"];

    private readonly List<StaffLogin> _logins = [new(Guid.NewGuid(), "Owner", "owner@example.com", "owner", "Active", true)];
    private readonly Dictionary<Guid, string> _codes = [];        // login id -> the last code mailed

    /// <summary>The owner first, then the others in the order they were invited.</summary>
    public List<StaffLogin> All() => [.. _logins.OrderBy(s => s.IsOwner ? 0 : 1)];

    public string? LastCode(Guid id) => _codes.GetValueOrDefault(id);

    public StaffLogin Invite(InviteBody body)
    {
        var name = (body.Name ?? "").Trim();
        var email = (body.Email ?? "").Trim();
        var password = body.Password ?? "";
        var role = (body.Role ?? "").Trim();
        if (name.Length == 0) throw Bad("Type the name.");
        if (!email.Contains('@')) throw Bad("Type their email address - it is their login.");
        if (_logins.Any(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase)))
            throw Bad(email + " is already a login at this shop.");
        if (password.Length < 8 || !password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit))
            throw Bad("The password is at least 8 characters, with a capital letter, a small letter and a digit.");
        if (!Givable.Contains(role)) throw Bad("The role is manager, pharmacist or cashier.");

        var login = new StaffLogin(Guid.NewGuid(), name, email, role, "PendingOtp", false);
        _logins.Add(login);
        Mail(login);
        return login;
    }

    public StaffLogin Confirm(Guid id, string? code)
    {
        var login = Pending(id);
        if ((code ?? "").Trim() != _codes[id]) throw Bad("That code is not right. Check the email, or send a new code.");
        return Replace(login with { Status = "Active" });
    }

    public StaffLogin Resend(Guid id)
    {
        var login = Pending(id);
        Mail(login);
        return login;
    }

    public StaffLogin Update(Guid id, UpdateBody body)
    {
        var login = Find(id);
        var name = (body.Name ?? "").Trim();
        var role = (body.Role ?? "").Trim();
        if (name.Length == 0) throw Bad("Type the name.");
        if (login.IsOwner ? role != "owner" : !Givable.Contains(role))
            throw Bad(login.IsOwner ? "The owner's role cannot be changed." : "The role is manager, pharmacist or cashier.");
        return Replace(login with { Name = name, Role = role });
    }

    public StaffLogin SetActive(Guid id, bool active)
    {
        var login = Find(id);
        if (login.IsOwner)
            return active ? login : throw Bad("The owner's login cannot be switched off.");
        if (login.Status == "PendingOtp") throw Bad("This login still waits for its code - confirm it first.");
        return Replace(login with { Status = active ? "Active" : "Disabled" });
    }

    private void Mail(StaffLogin login)
    {
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        _codes[login.Id] = code;
        Console.WriteLine($"[mail] To {login.Email}: your code is {code}");
    }

    private StaffLogin Pending(Guid id)
    {
        var login = Find(id);
        if (login.Status != "PendingOtp") throw Bad("This login is already confirmed.");
        return login;
    }

    private StaffLogin Find(Guid id) =>
        _logins.FirstOrDefault(s => s.Id == id) ?? throw new Refusal(404, "There is no such staff login.");

    private StaffLogin Replace(StaffLogin login)
    {
        _logins[_logins.FindIndex(s => s.Id == login.Id)] = login;
        return login;
    }

    private static Refusal Bad(string reason) => new(400, reason);
}
