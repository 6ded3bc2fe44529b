/*
 * Maps staff role ids to labels, display names and permission checks; an id outside the four known
 * roles gets the cashier label and name and fails both permission checks.
 */
namespace CymeNia.Domain;

using CymeNia.Books;

/// <summary>Staff roles and what each may do.</summary>
public static class Staff
{
    public static readonly (string Id, string Label)[] Roles =
    [
        ("owner", "Owner · everything"),
        ("manager", "Manager · everything except staff and backup"),
        ("pharmacist", "Pharmacist · billing, stock and purchases"),
        ("cashier", "Cashier · billing only"),
    ];

    /// <summary>Roles that may be given, from inside the app.</summary>
    public static (string Id, string Label)[] Givable => [.. Roles.Where(r => r.Id != "owner")];

    /// <summary>
    /// An unknown role finds no match, so FirstOrDefault returns a default tuple whose Label is
    /// null and the last entry, the cashier label, is used.
    /// </summary>
    public static string RoleLabel(string role) => Roles.FirstOrDefault(r => r.Id == role).Label ?? Roles[^1].Label;
    public static string RoleName(string role) => role switch { "owner" => "Owner", "manager" => "Manager", "pharmacist" => "Pharmacist", _ => "Cashier" };
    public static bool FullAccess(string role) => role == "owner" || role == "manager";
    public static bool CanStock(string role) => role == "owner" || role == "manager" || role == "pharmacist";

    public static string Initials(string name)
    {
        // Takes the upper-cased first letter of at most the first two words: "north store" gives
        // "NS", and an empty or all-space name gives "?".
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
        return initials.Length > 0 ? initials : "?";
    }
}
