// Stands in for network receipt/kitchen printers (yazici rows of type IP): raw TCP "port 9100" printing.
// Listens on 127.0.0.1 at each port of STUB_PRINTER_PORT (comma list, default 19100,19101), keeps each
// connection's bytes as one job, and shows them on GET /printer/jobs[?port=] (DELETE clears them).
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public static class ReceiptPrinter
{
    private static readonly ConcurrentQueue<PrintJob> Jobs = new();

    public sealed record PrintJob(int Port, string Text);

    public static void Start(WebApplication app)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var ports = (Environment.GetEnvironmentVariable("STUB_PRINTER_PORT") ?? "19100,19101")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(int.Parse);
        foreach (var port in ports)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptLoopAsync(listener, port);
        }

        app.MapGet("/printer/jobs", (int? port) => Results.Json(Jobs.Where(j => port == null || j.Port == port)));
        app.MapDelete("/printer/jobs", () => { Jobs.Clear(); return Results.NoContent(); });
    }

    private static async Task AcceptLoopAsync(TcpListener listener, int port)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = ReceiveAsync(client, port);
        }
    }

    // A job ends when the sender closes its side, as a raw-port printer takes it.
    private static async Task ReceiveAsync(TcpClient client, int port)
    {
        using (client)
        {
            using var buffer = new MemoryStream();
            try
            {
                await client.GetStream().CopyToAsync(buffer);
            }
            catch (IOException)
            {
            }
            if (buffer.Length == 0) return;
            Jobs.Enqueue(new PrintJob(port, Render(buffer.ToArray())));
        }
    }

    /// <summary>
    /// The printed text: ESC/POS commands are executed as far as they change what is read (code
    /// page by ESC t, cut as a form feed) and otherwise dropped.
    /// </summary>
    private static string Render(byte[] data)
    {
        var text = new StringBuilder();
        var encoding = EncodingFor(0);
        var run = new List<byte>();
        void FlushRun()
        {
            if (run.Count == 0) return;
            text.Append(encoding.GetString(run.ToArray()));
            run.Clear();
        }

        for (var i = 0; i < data.Length; i++)
        {
            var b = data[i];
            if (b == 0x1B && i + 1 < data.Length)
            {
                FlushRun();
                var cmd = data[i + 1];
                if (cmd == 0x40) { i += 1; continue; }                        // ESC @
                if (cmd == 0x74 && i + 2 < data.Length) { encoding = EncodingFor(data[i + 2]); i += 2; continue; }
                if (cmd == 0x64 && i + 2 < data.Length) { text.Append('\n', data[i + 2]); i += 2; continue; }
                i += 2;                                                       // ESC x n (a, E, M, ...)
                continue;
            }
            if (b == 0x1D && i + 1 < data.Length)
            {
                FlushRun();
                var cmd = data[i + 1];
                if (cmd == 0x56) { text.Append('\f'); i += data.Length > i + 2 && data[i + 2] >= 65 ? 3 : 2; continue; } // GS V
                i += 2;                                                       // GS ! n
                continue;
            }
            run.Add(b);
        }
        FlushRun();
        return text.ToString();
    }

    private static Encoding EncodingFor(int table) => Encoding.GetEncoding(table switch
    {
        2 => 850, 13 or 61 => 857, 16 => 1252, 17 => 866, 18 => 852, 46 => 1251, 48 => 1254,
        _ => 437,
    });
}
