/*
 * Wraps the subscription web service around one HttpClient and one shared cookie container. The
 * constructor rebuilds the container from the stored cookie list, and each successful RequestAsync
 * writes the session cookies back. MigrateAsync switches Origin only after the new server reports
 * the same account, then persists the origin and the cookies. EventsAsync returns a stream that
 * owns its HTTP response.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Age.Shared;

/// <summary>
/// Carries the HTTP status with the message, including when the reply body could not be parsed.
/// </summary>
public sealed class ApiException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed class ApiClient : IDisposable
{
    private readonly HttpClient http;
    private readonly ProtectedStore store;
    public Uri Origin { get; private set; }
    public CookieContainer Cookies { get; } = new();
    public ApiClient(ProtectedStore storage, string? origin = null)
    {
        store = storage;
        // An explicit origin wins, then the stored settings value, then the built-in default, each
        // passed through Constants.PublicOrigin.
        Origin = Constants.PublicOrigin(origin ?? JsonExtensions.GetString(store.Read("settings"), "origin", "https://sub.vpn-portal.example"));
        // With redirects off, a 3xx reply reaches RequestAsync as a non-success status and becomes
        // an ApiException instead of being followed.
        http = new(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false, UseDefaultCredentials = false }) { Timeout = TimeSpan.FromSeconds(65) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("AGE-Windows/1.1.6");
        foreach (var item in JsonExtensions.GetArray(store.Read("cookies"), "items"))
        {
            try
            {
                // Each stored entry is restored on its own, so one the Cookie constructor or the
                // container rejects is skipped and the rest still load. A stored expires of 0 maps
                // to DateTime.MinValue, which SaveCookies writes back as 0.
                Cookies.Add(new Cookie(JsonExtensions.GetString(item, "name"), JsonExtensions.GetString(item, "value"), JsonExtensions.GetString(item, "path", "/"), JsonExtensions.GetString(item, "domain"))
                {
                    Secure = JsonExtensions.GetBool(item, "secure"),
                    HttpOnly = JsonExtensions.GetBool(item, "httpOnly"),
                    Expires = JsonExtensions.GetLong(item, "expires") > 0 ? DateTimeOffset.FromUnixTimeSeconds(JsonExtensions.GetLong(item, "expires")).UtcDateTime : DateTime.MinValue
                });
            }
            catch { }
        }
    }
    public void SaveCookies()
    {
        var values = new JsonArray();
        // Only these three names are persisted; any other cookie lives in memory only.
        foreach (Cookie cookie in Cookies.GetAllCookies())
            if (cookie.Name is "age_mobile" or "age_session" or "age_checkout")
                values.Add(new JsonObject { ["name"] = cookie.Name, ["value"] = cookie.Value, ["domain"] = cookie.Domain, ["path"] = cookie.Path, ["secure"] = cookie.Secure, ["httpOnly"] = cookie.HttpOnly, ["expires"] = cookie.Expires == DateTime.MinValue ? 0L : new DateTimeOffset(cookie.Expires.ToUniversalTime()).ToUnixTimeSeconds() } );
        store.Save("cookies", new JsonObject { ["items"] = values });
    }
    public async Task<JsonObject> RequestAsync(string path, JsonObject? body = null, CancellationToken ct = default)
    {
        // Anything outside /api/, or containing '..' or a query string, throws before a request is
        // built.
        if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.Contains("..") || path.Contains('?')) throw new InvalidDataException();
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, new Uri(Origin, path));
        request.Headers.TryAddWithoutValidation("Origin", Origin.GetLeftPart(UriPartial.Authority));
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // The body is read whatever the status, because error replies also carry JSON with a
        // detail field.
        var content = await ReadBoundedAsync(response.Content, 8 * 1024 * 1024, ct);
        JsonObject value;
        try
        {
            value = JsonExtensions.Parse(Encoding.UTF8.GetString(content));
        }
        catch
        {
            throw new ApiException((int)response.StatusCode, "Сервис вернул неверный ответ");
        }
        if (!response.IsSuccessStatusCode)
            throw new ApiException((int)response.StatusCode, JsonExtensions.GetString(value, "detail", "Сервис временно недоступен"));
        // Cookies are saved only after a success status, so a failed call never writes the store.
        SaveCookies();
        return value;
    }
    public static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken ct)
    {
        // A missing Content-Length compares as false here, and the loop below enforces the limit.
        if (content.Headers.ContentLength > limit) throw new InvalidDataException("Ответ слишком большой");
        await using var input = await content.ReadAsStreamAsync(ct);
        using var result = new MemoryStream();
        var buffer = new byte[32 * 1024];
        int count;
        while ((count = await input.ReadAsync(buffer, ct)) > 0)
        {
            // Checked before each write, so the buffer never passes the limit. With a limit of
            // 8,388,608 and 8,380,000 bytes held, a 32,768-byte chunk makes 8,412,768 and throws.
            if (result.Length + count > limit) throw new InvalidDataException("Ответ слишком большой");
            await result.WriteAsync(buffer.AsMemory(0, count), ct);
        }
        return result.ToArray();
    }
    public async Task<Stream> EventsAsync(CancellationToken ct)
    {
        // On success neither request nor response is disposed here; ResponseStream releases both,
        // so the caller must dispose the returned stream.
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(Origin, "/api/windows/events"));
        var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) { response.Dispose(); throw new ApiException((int)response.StatusCode, "Канал обновлений недоступен"); }
        return new ResponseStream(await response.Content.ReadAsStreamAsync(ct), response, request);
    }
    public void Import(Cookie cookie)
    {
        // Other names are ignored, which keeps the container and store in step with what
        // SaveCookies persists.
        if (cookie.Name is not ("age_mobile" or "age_session" or "age_checkout")) return;
        Cookies.Add(cookie);
        SaveCookies();
    }
    public async Task MigrateAsync(string next, string ticket, string installation, JsonObject oldMe, CancellationToken ct)
    {
        var target = Constants.PublicOrigin(next);
        // Shares the CookieContainer, so cookies the target sets during migration land in the
        // container used afterwards.
        using var handler = new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = false };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        using var migrateResponse = await client.PostAsJsonAsync(new Uri(target, "/api/mobile/sync/migrate"), new { installation_id = installation, ticket }, ct);
        migrateResponse.EnsureSuccessStatusCode();
        using var meResponse = await client.GetAsync(new Uri(target, "/api/me"), ct);
        meResponse.EnsureSuccessStatusCode();
        var me = JsonExtensions.Parse(await meResponse.Content.ReadAsStringAsync(ct));
        // Missing fields read as 0 or empty on both sides and so still compare equal.
        if (JsonExtensions.GetLong(me, "id") != JsonExtensions.GetLong(oldMe, "id") || JsonExtensions.GetString(me, "auth_method") != JsonExtensions.GetString(oldMe, "auth_method") || JsonExtensions.GetString(me, "browser_login") != JsonExtensions.GetString(oldMe, "browser_login"))
            throw new InvalidDataException("Не совпал аккаунт после переноса");
        // If no settings are stored, a new object is created to hold the origin.
        Origin = target;
        var settings = store.Read("settings") ?? new();
        settings["origin"] = Origin.GetLeftPart(UriPartial.Authority);
        store.Save("settings", settings);
        SaveCookies();
    }
    public void ClearCookies()
    {
        // Expired cookies are no longer sent, and deleting the store keeps the constructor from
        // restoring them.
        foreach (Cookie c in Cookies.GetAllCookies()) c.Expired = true;
        store.Delete("cookies");
    }
    public void Dispose() => http.Dispose();

    /// <summary>
    /// Read-only and not seekable; disposing it releases body, response and request together.
    /// </summary>
    private sealed class ResponseStream(Stream inner, HttpResponseMessage response, HttpRequestMessage request) : Stream
    {
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] b, int o, int n) => inner.Read(b, o, n);
        public override ValueTask<int> ReadAsync(Memory<byte> b, CancellationToken c = default) => inner.ReadAsync(b, c);
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long n) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int n) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing) { inner.Dispose(); response.Dispose(); request.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
