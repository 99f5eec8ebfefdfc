/*
 * Measures how long an HTTP or HTTPS request takes through one server profile by starting a
 * temporary xray core on a free loopback port and timing a GET through its SOCKS proxy. The core's
 * config comes from Routing.Build and is written to a GUID-named folder under the user root, so
 * concurrent probes don't share files. Whether the measurement succeeds or fails, the process is
 * killed and the folder removed. Only then is any failure rethrown. The result is the milliseconds
 * until the response headers arrive.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Age.Shared;

namespace Age.Client;

internal static class Probe
{
    public static async Task<long> MeasureAsync(ServerProfile profile, string target, CancellationToken lifetime)
    {
        Uri address = new(target);
        // Only plain http or https targets without user info pass. Anything else throws before any
        // port, folder or process is set up.
        if (address.Scheme is not ("http" or "https") || address.UserInfo != "") throw new InvalidDataException();
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime); timeout.CancelAfter(TimeSpan.FromSeconds(18));
        var cancellation = timeout.Token;
        // Binding to port 0 makes the OS choose a free port. The port is released at once so the
        // core can bind it.
        TcpListener reserve = new(IPAddress.Loopback, 0); reserve.Start(); int port = ((IPEndPoint)reserve.LocalEndpoint).Port; reserve.Stop();
        string root = Path.Combine(Constants.UserRoot, "Probe", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root);
        Process? process = null; Exception? failure = null; long result = 0;
        try
        {
            // The outbound is cloned because a JsonNode can have only one parent, and it is still
            // attached to the stored profile.
            JsonObject config = Routing.Build(new("start", new JsonObject { ["outbound"] = profile.Outbound.DeepClone() }, "happ://routing/off"), null, null, true, port);
            string file = Path.Combine(root, "probe.json"); await File.WriteAllTextAsync(file, config.ToJsonString(), cancellation);
            ProcessStartInfo start = new(Path.Combine(AppContext.BaseDirectory, "core", "xray.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root };
            start.ArgumentList.Add("run"); start.ArgumentList.Add("-config"); start.ArgumentList.Add(file);
            // Both redirected streams are read to the end in the background, without awaiting, so
            // the core never stalls on a full output pipe.
            process = Process.Start(start) ?? throw new IOException(); Drain(process.StandardOutput); Drain(process.StandardError);
            // Up to 20 connection attempts 80 ms apart wait for the core to listen. An early exit
            // of the core throws, while running out of attempts just falls through to the request.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                if (process.HasExited) throw new IOException();
                try { using TcpClient probe = new(); await probe.ConnectAsync(IPAddress.Loopback, port, cancellation); break; }
                catch (SocketException) { await Task.Delay(80, cancellation); }
            }
            using HttpClient http = new(new SocketsHttpHandler { Proxy = new WebProxy($"socks5://127.0.0.1:{port}"), UseProxy = true, UseCookies = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };
            // With ResponseHeadersRead the timing ends at the headers, so body size doesn't count.
            // Redirects are not followed, so a 3xx response fails EnsureSuccessStatusCode.
            var timer = Stopwatch.StartNew(); using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellation);
            response.EnsureSuccessStatusCode(); result = timer.ElapsedMilliseconds;
        }
        catch (Exception exception) { failure = exception; }
        // Cleanup runs after the catch so both outcomes reach it. WaitForExitAsync takes no token,
        // so a cancelled probe still waits for the kill.
        if (process is not null)
            try
            {
                if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); }
            }
            catch { }
            finally { process.Dispose(); }
        try
        {
            // Cleanup errors are swallowed so they never replace the measurement's own result or
            // failure.
            foreach (string file in Directory.GetFiles(root)) File.Delete(file);
            Directory.Delete(root);
        }
        catch { }
        // Rethrowing through ExceptionDispatchInfo keeps the original stack trace.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }

    /// <summary>
    /// Reads and discards text until end of stream. Read errors are ignored because the stream
    /// breaks when the process is killed.
    /// </summary>
    private static async Task Drain(StreamReader reader)
    {
        try
        {
            char[] buffer = new char[1024];
            while (await reader.ReadAsync(buffer) > 0) { }
        }
        catch { }
    }
}
