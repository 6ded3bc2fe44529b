using CymeNia.Api;

namespace CymeNia.Tests;

public class SignInTests
{
    [Fact]
    public async Task Signing_in_is_refused_while_the_build_has_no_app_key()
    {
        var result = await Account.SignInAsync("owner@example.com", "Secret123");

        Assert.False(result.Ok);
        Assert.Null(result.Session);
        Assert.Contains("made without its app key", result.Message);
    }
}
