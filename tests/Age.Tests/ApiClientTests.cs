using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Age.Shared;

namespace Age.Tests;

/// <summary>
/// ApiClient takes only public https origins, so the test points HttpClient's default proxy at a
/// loopback listener that accepts the CONNECT tunnel and answers over TLS with a certificate it
/// makes and trusts for the current user.
/// </summary>
[Collection("UserRoot")]
public sealed class ApiClientTests : IDisposable
{
    const string Host = "api.age-test.example";
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly X509Certificate2 certificate;
    static readonly string data = Path.Combine(Path.GetTempPath(), "age-tests-" + Guid.NewGuid().ToString("N"));
    readonly List<string> requests = [];

    public ApiClientTests()
    {
        // Constants.UserRoot follows XDG_DATA_HOME on Linux; each test starts from an empty store.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        if (Directory.Exists(data)) Directory.Delete(data, true);
        Directory.CreateDirectory(data);
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + Host, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Host);
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Add(new X509Certificate2(made.RawData)); }
        listener.Start();
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    public void Dispose()
    {
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Remove(new X509Certificate2(certificate.RawData)); }
        listener.Stop();
        certificate.Dispose();
        if (Directory.Exists(data)) Directory.Delete(data, true);
    }

    /// <summary>
    /// Serves one tunnelled request with the given status and body.
    /// </summary>
    async Task ServeAsync(int status, string body, string headers = "")
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        await ReadHeadAsync(stream);
        await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(certificate);
        var head = await ReadHeadAsync(tls);
        requests.Add(head);
        var length = head.Split("\r\n").Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(l => int.Parse(l[15..].Trim())).FirstOrDefault();
        await tls.ReadExactlyAsync(new byte[length]);
        var content = Encoding.UTF8.GetBytes(body);
        await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} X\r\nContent-Type: application/json\r\nContent-Length: {content.Length}\r\n{headers}Connection: close\r\n\r\n"));
        await tls.WriteAsync(content);
    }

    static async Task<string> ReadHeadAsync(Stream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1) head.Append((char)one[0]);
        return head.ToString();
    }

    [Fact]
    public async Task RequestAsyncPostsAndSavesSessionCookies()
    {
        var served = ServeAsync(200, "{\"ok\":true}", "Set-Cookie: age_session=abc; Path=/; Secure\r\nSet-Cookie: other=1; Path=/\r\n");
        using var api = new ApiClient(new ProtectedStore(), "https://" + Host);
        var reply = await api.RequestAsync("/api/auth/login", new JsonObject { ["username"] = "ivan" });
        await served;
        Assert.True(reply.GetBool("ok"));
        Assert.StartsWith("POST /api/auth/login ", requests[0]);
        Assert.Contains("Origin: https://" + Host, requests[0]);
        var saved = new ProtectedStore().Read("cookies").GetArray("items");
        Assert.Equal("age_session", Assert.Single(saved)!.GetString("name"));
    }

    [Fact]
    public async Task RequestAsyncTurnsErrorStatusIntoApiException()
    {
        var served = ServeAsync(403, "{\"detail\":\"Нет доступа\"}");
        using var api = new ApiClient(new ProtectedStore(), "https://" + Host);
        var error = await Assert.ThrowsAsync<ApiException>(() => api.RequestAsync("/api/me"));
        await served;
        Assert.Equal(403, error.Status);
        Assert.Equal("Нет доступа", error.Message);
        Assert.Null(new ProtectedStore().Read("cookies"));
        var broken = ServeAsync(502, "<html>");
        error = await Assert.ThrowsAsync<ApiException>(() => api.RequestAsync("/api/me"));
        await broken;
        Assert.Equal(502, error.Status);
    }

    [Fact]
    public async Task RequestAsyncRefusesPathsOutsideTheApi()
    {
        using var api = new ApiClient(new ProtectedStore(), "https://" + Host);
        foreach (var path in new[] { "/login", "/api/../admin", "/api/me?x=1" })
            await Assert.ThrowsAsync<InvalidDataException>(() => api.RequestAsync(path));
    }
}
