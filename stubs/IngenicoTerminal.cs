// Stands in for an Ingenico payment terminal in GMP3 mode over TCP (IngenicoDeviceService, default port 4500).
// It reads one sale frame (STX, class, command, length, TLV, ETX, LRC), checks the LRC and answers with the
// result code and, for an approved sale, an auth code taken from the reference it was sent and a running RRN.
// Amounts above its card limit (STUB_INGENICO_CARD_LIMIT kurus, default 500000) are declined with result 0x05.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public static class IngenicoTerminal
{
    private static int _rrn;

    public static void Start(string port) => Listen(port, ServeAsync);

    /// <summary>Accepts TCP clients on the loopback port and serves each on its own task (the Hugin S1 stand-in too).</summary>
    internal static void Listen(string port, Func<TcpClient, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => serve(client));
            }
        });
    }

    private static async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var buffer = new byte[4096];
            var read = await stream.ReadAsync(buffer);
            var frame = buffer.AsSpan(0, read).ToArray();
            if (frame.Length < 8 || frame[0] != 0x02)
                return;
            var length = (frame[3] << 8) | frame[4];
            byte lrc = 0;
            for (var i = 1; i < 5 + length + 1; i++) lrc ^= frame[i];
            var tlv = Decode(frame.AsSpan(5, length).ToArray());

            var amountText = tlv.TryGetValue(0x04, out var amount) ? Encoding.ASCII.GetString(amount) : "0";
            var limit = long.TryParse(Environment.GetEnvironmentVariable("STUB_INGENICO_CARD_LIMIT"), out var l) ? l : 500000;
            byte result = lrc != frame[5 + length + 1] ? (byte)0x30 : long.Parse(amountText) > limit ? (byte)0x05 : (byte)0x00;
            var reference = tlv.TryGetValue(0x10, out var r) ? r : Array.Empty<byte>();
            var rrn = Interlocked.Increment(ref _rrn).ToString("D12");

            var payload = new List<byte>();
            Add(payload, 0x09, new[] { result });
            if (result == 0x00)
            {
                Add(payload, 0x4F, Encoding.ASCII.GetBytes(Convert.ToHexString(reference)[..6]));
                Add(payload, 0x50, Encoding.ASCII.GetBytes(rrn));
            }

            var answer = new List<byte> { 0x02, frame[1], frame[2], (byte)(payload.Count >> 8), (byte)(payload.Count & 0xFF) };
            answer.AddRange(payload);
            answer.Add(0x03);
            byte answerLrc = 0;
            for (var i = 1; i < answer.Count; i++) answerLrc ^= answer[i];
            answer.Add(answerLrc);
            await stream.WriteAsync(answer.ToArray());
        }
    }

    private static Dictionary<byte, byte[]> Decode(byte[] data)
    {
        var values = new Dictionary<byte, byte[]>();
        for (var i = 0; i + 2 <= data.Length;)
        {
            var tag = data[i++];
            var len = data[i++];
            if (i + len > data.Length) break;
            values[tag] = data[i..(i + len)];
            i += len;
        }
        return values;
    }

    private static void Add(List<byte> payload, byte tag, byte[] value)
    {
        payload.Add(tag);
        payload.Add((byte)value.Length);
        payload.AddRange(value);
    }
}
