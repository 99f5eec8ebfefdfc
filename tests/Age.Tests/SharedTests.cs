/*
 * Tests shared helpers: account matching in CabinetIdentity, the public-origin parser in
 * Constants, and an admin check that needs both the role and a future expiry.
 */
using System.Text.Json.Nodes;
using Age.Shared;

namespace Age.Tests;

public class SharedTests
{
    /// <summary>
    /// Builds a new object on each call, so a test can change one copy without touching the other.
    /// </summary>
    static JsonObject Account(string role) => new() { ["id"] = 7, ["username"] = "ivan", ["auth_method"] = "password", ["role"] = role };

    [Fact]
    public void CabinetIdentityMatchesSameAccountAndRole()
    {
        Assert.True(CabinetIdentity.Matches(Account("user"), Account("user"), false));
        // Identical accounts are still refused when the third argument is true.
        Assert.False(CabinetIdentity.Matches(Account("user"), Account("user"), true));
        var other = Account("user");
        // The id changes from the number 7 to the string "8".
        other["id"] = "8";
        Assert.False(CabinetIdentity.Matches(other, Account("user"), false));
        // Missing fields on either side give no match, and so does a JSON array in place of an
        // object.
        Assert.False(CabinetIdentity.Matches(new JsonObject { ["id"] = 7, ["role"] = "user" }, new JsonObject { ["id"] = 7 }, false));
        Assert.False(CabinetIdentity.Matches(new JsonArray(), Account("user"), false));
    }

    [Theory]
    [InlineData("http://service.example")]
    [InlineData("https://user@service.example")]
    [InlineData("https://service.example/path")]
    [InlineData("https://localhost:8443")]
    [InlineData("https://127.0.0.1")]
    [InlineData("https://192.168.1.10")]
    [InlineData("not a url")]
    public void PublicOriginRefusesAnythingButAPublicHttpsOrigin(string origin) => Assert.Throws<InvalidDataException>(() => Constants.PublicOrigin(origin));

    [Fact]
    public void PublicOriginKeepsTheOriginOnly() => Assert.Equal("https://service.example:8443/", Constants.PublicOrigin("https://service.example:8443").ToString());

    [Fact]
    public void IsAdminNeedsRoleAndFutureExpiry()
    {
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Assert.True(Constants.IsAdmin("admin", now + 60));
        // An expiry one second in the past is enough to deny admin.
        Assert.False(Constants.IsAdmin("admin", now - 1));
        Assert.False(Constants.IsAdmin("user", now + 60));
    }
}
