/*
 * Tests sign-in without an app key, and how Entitlement decides whether billing is allowed and
 * words its Summary from the status and days left.
 */
using CymeNia.Api;

namespace CymeNia.Tests;

public class SignInTests
{
    [Fact]
    public async Task Signing_in_is_refused_while_the_build_has_no_app_key()
    {
        // In a build without an app key, sign-in fails with no session and says why.
        var result = await Account.SignInAsync("owner@example.com", "Secret123");

        Assert.False(result.Ok);
        Assert.Null(result.Session);
        Assert.Contains("made without its app key", result.Message);
    }
}

public class PlanTests
{
    [Fact]
    public void The_plan_allows_billing_until_it_ends_and_says_where_it_stands()
    {
        // Unknown and GracePeriod still allow billing; Expired, Cancelled and SignedOut do not.
        Assert.True(Entitlement.Unknown.CanBill);
        Assert.True(new Entitlement(true, "GracePeriod", null, 3, null).CanBill);
        Assert.All(new[] { "Expired", "Cancelled", "SignedOut" },
            status => Assert.False(new Entitlement(false, status, null, null, null).CanBill));

        // Days left: 5 shows as "5 days left", 0 as "ends today", and 1 uses the singular "day".
        Assert.Equal("Free trial - 5 days left", new Entitlement(true, "Trialing", null, 5, null).Summary);
        Assert.Equal("Free trial - ends today", new Entitlement(true, "Trialing", null, 0, null).Summary);
        Assert.Equal("Active - renews in 1 day", new Entitlement(true, "Active", null, 1, null).Summary);
        // GracePeriod with no days left asks for payment; Unknown reads "Signed in".
        Assert.Equal("Plan ended - please settle the payment", new Entitlement(true, "GracePeriod", null, null, null).Summary);
        Assert.Equal("Signed in", Entitlement.Unknown.Summary);
    }
}
