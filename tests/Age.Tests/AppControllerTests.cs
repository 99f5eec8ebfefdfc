using System.IO.Pipes;
using System.Text.Json.Nodes;
using Age.Client;
using Age.Shared;

namespace Age.Tests;

/// <summary>
/// Shares the XDG_DATA_HOME store with ApiClientTests, so the two classes do not run at once.
/// </summary>
[Collection("UserRoot")]
public sealed class AppControllerTests : IDisposable
{
    readonly string data = Path.Combine(Path.GetTempPath(), "age-tests-" + Guid.NewGuid().ToString("N"));

    public AppControllerTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

    public void Dispose() { if (Directory.Exists(data)) Directory.Delete(data, true); }

    [Fact]
    public async Task LogoutClearsTheAccountWhenTheServiceStopFails()
    {
        var store = new ProtectedStore();
        store.Save("snapshot", new JsonObject { ["origin"] = "https://sub.vpn-portal.example", ["me"] = new JsonObject { ["id"] = 7, ["username"] = "ivan" } });
        store.Save("cookies", new JsonObject { ["items"] = new JsonArray(new JsonObject { ["name"] = "age_session", ["value"] = "abc", ["domain"] = "sub.vpn-portal.example" }) });
        // A pipe under the service's name that is not the service makes the stop request throw.
        await using var pipe = new NamedPipeServerStream("AGE.Windows.Vpn.v1", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var accepted = pipe.WaitForConnectionAsync();
        using var app = new AppController();
        Assert.NotNull(app.Me);
        await Assert.ThrowsAnyAsync<Exception>(app.LogoutAsync);
        await accepted;
        Assert.Null(app.Me);
        Assert.Null(store.Read("snapshot"));
        Assert.Null(store.Read("cookies"));
    }
}
