/*
 * Describes a customer's plan as read from JSON and the result of an account sign-in. Entitlement
 * maps each JSON field to a property, then derives from Status whether billing may go ahead and a
 * one-line summary for display. SignInResult carries an optional Entitlement next to the session.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CymeNia.Api;

/// <summary>
/// What the signed-in customer's plan allows.
/// </summary>
public sealed record Entitlement(
    [property: JsonPropertyName("allowed")] bool Allowed,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("endsAt")] DateTime? EndsAt,
    [property: JsonPropertyName("daysLeft")] int? DaysLeft,
    [property: JsonPropertyName("message")] string? Message)
{
    /// <summary>
    /// Read from "storeLimit" like the positional fields, but settable only in an initializer; it
    /// stays null when the JSON lacks it.
    /// </summary>
    [JsonPropertyName("storeLimit")]
    public int? StoreLimit { get; init; }

    /// <summary>
    /// Each read builds a new instance; its status "Unknown" keeps CanBill true and gives the
    /// summary "Signed in".
    /// </summary>
    public static Entitlement Unknown => new(true, "Unknown", null, null, null);

    /// Expired, Cancelled and signed-out plans cannot be used for billing.
    public bool CanBill => Status is not ("Expired" or "Cancelled" or "SignedOut");

    /// <summary>
    /// Checks Status first, then DaysLeft: a trial with DaysLeft 0, negative or null reads "ends
    /// today", and any status not listed reads "Signed in".
    /// </summary>
    public string Summary => Status switch
    {
        "Trialing" when DaysLeft is > 0 => $"Free trial - {Days(DaysLeft.Value)} left",
        "Trialing" => "Free trial - ends today",
        "Active" when DaysLeft is not null => $"Active - renews in {Days(DaysLeft.Value)}",
        "Active" => "Active",
        "GracePeriod" when DaysLeft is { } d => $"Plan ended - billing stops in {Days(d)}",
        "GracePeriod" => "Plan ended - please settle the payment",
        "Expired" => "Plan ended - renew on pharmacy-plans.example to bill again",
        "Cancelled" => "Plan stopped - please contact us",
        "SignedOut" => "This computer is signed out of the plan",
        _ => "Signed in",
    };

    /// <summary>
    /// Only 1 takes the singular, so 1 gives "1 day" while 0 and 3 give "0 days" and "3 days".
    /// </summary>
    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";
}

/// <summary>
/// Account sign-in result: the entitlement for display plus an optional session.
/// </summary>
public sealed record SignInResult(
    bool Ok,
    string? Message,
    Session? Session,
    Entitlement? Entitlement = null);
