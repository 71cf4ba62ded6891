// Stand-in for a network ESC/POS receipt printer (the raw TCP print port, 9100 on most devices).
// It keeps every byte it receives, one file per connection in a folder, and answers the paper sensor status request
// DLE EOT 4 (the one GenericEscPosPrinter sends) with the byte a ready printer with paper sends. It prints nothing.
using System.Net;
using System.Net.Sockets;

namespace AlsaNor.Stubs.EscPosPrinter;

public sealed class EscPosPrinterStandIn : IAsyncDisposable
{
    private const byte Dle = 0x10;
    private const byte Eot = 0x04;

    /// <summary>n = 4 of DLE EOT n: the paper roll sensor.</summary>
    private const byte PaperSensor = 0x04;

    /// <summary>Paper present and not near its end; bits 1 and 4 are always set.</summary>
    private const byte PaperPresent = 0x12;

    private readonly TcpListener _listener;
    private readonly string _folder;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<Task> _connections = [];
    private readonly Task _accepting;
    private int _connectionCount;

    private EscPosPrinterStandIn(TcpListener listener, string folder)
    {
        _listener = listener;
        _folder = folder;
        _accepting = AcceptAsync();
    }

    /// <summary>The port it listens on (the one the OS chose when started on port 0).</summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/> and saves what arrives under <paramref name="folder"/>.</summary>
    public static EscPosPrinterStandIn Start(int port, string folder)
    {
        Directory.CreateDirectory(folder);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return new EscPosPrinterStandIn(listener, folder);
    }

    /// <summary>Everything received so far, connection by connection, in order.</summary>
    public byte[] ReceivedBytes()
    {
        var received = new MemoryStream();
        foreach (var file in Directory.GetFiles(_folder, "connection-*.bin").Order(StringComparer.Ordinal))
        {
            using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            input.CopyTo(received);
        }

        return received.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();
        try
        {
            await _accepting;
        }
        catch (Exception) when (_stop.IsCancellationRequested)
        {
        }

        Task[] open;
        lock (_connections)
        {
            open = [.. _connections];
        }

        await Task.WhenAll(open);
        _stop.Dispose();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var client = await _listener.AcceptTcpClientAsync(_stop.Token);
            var number = Interlocked.Increment(ref _connectionCount);
            lock (_connections)
            {
                _connections.Add(ServeAsync(client, Path.Combine(_folder, $"connection-{number:D4}.bin")));
            }
        }
    }

    private async Task ServeAsync(TcpClient client, string file)
    {
        using (client)
        await using (var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
        {
            var stream = client.GetStream();
            var buffer = new byte[8192];
            // The last two bytes of the previous read, so a DLE EOT split across reads is still seen.
            var tail = new List<byte>(2);
            try
            {
                int read;
                while ((read = await stream.ReadAsync(buffer, _stop.Token)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), _stop.Token);
                    await output.FlushAsync(_stop.Token);

                    var seen = tail.Concat(buffer.Take(read)).ToArray();
                    for (var i = 0; i + 2 < seen.Length; i++)
                    {
                        if (seen[i] == Dle && seen[i + 1] == Eot && seen[i + 2] == PaperSensor)
                        {
                            await stream.WriteAsync(new[] { PaperPresent }, _stop.Token);
                        }
                    }

                    tail.Clear();
                    tail.AddRange(seen.Skip(Math.Max(0, seen.Length - 2)));
                }
            }
            catch (Exception) when (_stop.IsCancellationRequested)
            {
            }
            catch (IOException)
            {
                // The program dropped the connection.
            }
        }
    }
}
