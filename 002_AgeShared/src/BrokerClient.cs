/*
 * Sends one JSON request per connection to the local VPN service over a named pipe and reads a
 * single reply line. The service identity is checked after connecting and before anything is
 * written.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Age.Shared;

public sealed class BrokerClient
{
    public async Task<BrokerReply> SendAsync(BrokerRequest value, CancellationToken ct = default)
    {
        await using NamedPipeClientStream pipe = new(".", "AGE.Windows.Vpn.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Bounds the whole exchange on top of the caller's token: four minutes for start,
            // eight seconds for any other operation.
            timeout.CancelAfter(value.Op == "start" ? TimeSpan.FromMinutes(4) : TimeSpan.FromSeconds(8));
            await pipe.ConnectAsync(3000, timeout.Token);
            ServiceIdentity.Verify(pipe);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(value, JsonExtensions.Options).AsMemory(), timeout.Token);
            string line = await reader.ReadLineAsync(timeout.Token) ?? throw new IOException("Служба не ответила");
            if (line.Length > 64 * 1024) throw new InvalidDataException();
            return JsonSerializer.Deserialize<BrokerReply>(line, JsonExtensions.Options) ?? throw new InvalidDataException();
        }
        catch (TimeoutException)
        {
            // Reached when the pipe does not connect within 3 seconds; cancellation and other
            // errors still propagate.
            return new BrokerReply(false, new BrokerStatus(false, false, false, "Служба не установлена", ""), "Запустите установщик AGE для установки службы");
        }
    }
}
