/*
 * Checks the service for a Windows x64 release, verifies its signed metadata and offers it to the
 * user. It then downloads, checks and launches the installer. CheckAsync stores a verified newer
 * release in a field that DownloadAsync requires, so a successful check must come first. Defer
 * writes a time one day ahead into settings, which silences automatic prompts but not manual
 * checks. DownloadAsync streams the installer under the user root, verifies it, and starts it
 * elevated with this process id and the user's SID, then disconnects and calls the quit callback.
 * Cancel stops a running download through the shared token source.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Security.Principal;
using Age.Shared;

namespace Age.Client;

internal sealed class UpdateManager
{
    private readonly AppController app;
    private WindowsRelease? release;
    private CancellationTokenSource? download;
    private readonly HttpClient http;

    public UpdateManager(AppController app)
    {
        this.app = app;
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false }) { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// A manual check reports every outcome. An automatic check only ever shows the update prompt
    /// and stays silent on errors and on "no update".
    /// </summary>
    public async Task CheckAsync(bool manual)
    {
        try
        {
            if (manual) app.Show("message", "Обновление AGE", "Проверяем версию…");
            using var response = await http.GetAsync(new Uri(app.Api.Origin, "/api/windows/releases/x64"), HttpCompletionOption.ResponseHeadersRead);
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                if (manual) app.Show("message", "Обновление AGE", "Сервер обновлений Windows пока не настроен.");
                return;
            }
            response.EnsureSuccessStatusCode();
            // The response body is capped at 24,000 bytes before it is parsed.
            byte[] payload = await ApiClient.ReadBoundedAsync(response.Content, 24_000, default);
            JsonObject payloadJson = JsonExtensions.Parse(Encoding.UTF8.GetString(payload));
            if (!JsonExtensions.GetBool(payloadJson, "available"))
            {
                if (manual) app.Show("message", "Обновление AGE", "Установлена версия 1.1.6. Обновлений пока нет.");
                return;
            }
            // The signature is checked against the embedded public key before any release field is
            // used. A verification failure lands in the catch, which shows only
            // InvalidDataException messages verbatim.
            WindowsRelease parsed = ReleaseVerifier.Verify(payloadJson, ReleaseKey.PublicKey);
            // A release code not above this build's 11 counts as no update.
            if (parsed.Code <= 11)
            {
                if (manual) app.Show("message", "Обновление AGE", "Установлена версия 1.1.6. Обновлений пока нет.");
                return;
            }
            release = parsed;
            // Deferral applies only to automatic checks. The release is still stored, so a
            // download stays possible.
            if (!manual && JsonExtensions.GetLong(app.Settings, "updateDeferred") > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) return;
            // The supported flag lets the dialog show when Windows is too old. DownloadAsync
            // enforces the same build check.
            app.Show("update", $"Доступна версия {release.Version}", release.Notes, new JsonObject { ["size"] = release.Size, ["supported"] = Environment.OSVersion.Version.Build >= release.MinBuild });
        }
        catch (Exception exception)
        {
            if (manual) app.Show("message", "Не удалось проверить обновление", exception is InvalidDataException ? exception.Message : "Проверьте подключение к сервису и повторите.");
        }
    }

    public void Defer()
    {
        // Adds 86,400 seconds, so automatic prompts stay quiet for 24 hours from now.
        app.Settings["updateDeferred"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86_400;
        app.Store.Save("settings", app.Settings);
        app.CloseDialog();
    }

    public void Cancel() => download?.Cancel();

    public async Task DownloadAsync(Action quit)
    {
        WindowsRelease value = release ?? throw new InvalidDataException("Сначала проверьте обновления");
        if (Environment.OSVersion.Version.Build < value.MinBuild) throw new InvalidDataException("Для этой версии нужен более новый Windows");
        // Any earlier download's token is cancelled before its source is replaced.
        download?.Cancel(); var source = download = new CancellationTokenSource();
        var ct = source.Token;
        string directory = Path.Combine(Constants.UserRoot, "Updates"); Directory.CreateDirectory(directory);
        // A random name opened with CreateNew always yields a fresh file and never reuses an
        // existing one.
        string file = Path.Combine(directory, "AGE-Update-" + Guid.NewGuid().ToString("N") + ".exe");
        bool completed = false;
        try
        {
            app.Show("download", "Загрузка обновления", "", new JsonObject { ["progress"] = 0 });
            using var response = await http.GetAsync(new Uri(app.Api.Origin, value.Path), HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A Content-Length, when present, must equal the signed size. The loop below still
            // counts bytes, since the header may be absent.
            if (response.Content.Headers.ContentLength is long length && length != value.Size) throw new InvalidDataException("Размер обновления не совпал");
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[128 * 1024]; long total = 0; var last = DateTime.MinValue;
                for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
                {
                    total += read;
                    // The download stops as soon as more bytes arrive than the signed size.
                    if (total > value.Size) throw new InvalidDataException("Размер обновления не совпал");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // Progress updates at most every 150 ms and only while the download dialog is
                    // open. For example, 3,000,000 of 12,000,000 bytes gives 300,000,000 /
                    // 12,000,000 = 25.
                    if (DateTime.UtcNow - last > TimeSpan.FromMilliseconds(150))
                    {
                        last = DateTime.UtcNow;
                        if (app.Dialog is JsonObject dialog && JsonExtensions.GetString(dialog, "type", "") == "download") { app.Dialog["progress"] = (int)(total * 100 / value.Size); app.ShowProgress(); }
                    }
                }
                await output.FlushAsync(ct);
            }
            await ReleaseVerifier.VerifyFileAsync(file, value, ct);
            // Checked after verification, so a cancel during verification never launches the
            // installer.
            ct.ThrowIfCancellationRequested();
            string sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException();
            // The runas verb requests elevation. The arguments pass this process id for the
            // installer to wait on and the owner's SID.
            _ = Process.Start(new ProcessStartInfo(file) { UseShellExecute = true, Verb = "runas", WorkingDirectory = Environment.SystemDirectory, ArgumentList = { "--update", "--wait-pid", Environment.ProcessId.ToString(), "--owner-sid", sid } });
            // Once the installer is launched, the finally block keeps the file instead of deleting
            // it.
            completed = true;
            // quit runs even if disconnecting throws.
            try { await app.DisconnectAsync(); } finally { quit(); }
        }
        // Only the latest download reports a cancel, so an earlier one does not overwrite its
        // dialog.
        catch (OperationCanceledException) when (ReferenceEquals(download, source)) { app.Show("message", "Обновление отменено", "Текущая версия продолжает работать."); }
        finally
        {
            // A non-cancellation exception, or the cancel of a replaced download, leaves this
            // method after the finally removes the partial file, and reaches the caller. The field
            // is cleared only if no newer download has replaced it.
            if (ReferenceEquals(download, source)) download = null;
            if (!completed && File.Exists(file)) File.Delete(file);
        }
    }
}
