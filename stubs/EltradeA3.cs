// Stands in for an Eltrade A3 fiscal printer on a serial line (EltradeDirectFiscalService): Debian's socat makes a
// pseudo-terminal pair, the server opens one end as its COM port (STUB_ELTRADE_LINK, default
// /tmp/renmevia-eltrade-a3) and this device answers on the other. It frames the packets it is sent
// (01 LEN SEQ CMD DATA 05 BCC 03), checks the BCC (NAK on a bad one), keeps one receipt open at a time, adds up the
// goods, discounts and payments it is sent and refuses to close a receipt whose payments do not cover it.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Stubs;

public static class EltradeA3
{
    private static bool _open;
    private static decimal _total;
    private static decimal _paid;
    private static int _receiptNo;
    private static Encoding? _encoding;

    public static void Start(string link)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        _encoding = Encoding.GetEncoding(1251);
        var deviceLink = link + ".device";
        File.Delete(link);
        File.Delete(deviceLink);
        Process? socat;
        try
        {
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={deviceLink}") { UseShellExecute = false });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Console.Error.WriteLine("Eltrade A3 stand-in needs socat: " + ex.Message);
            return;
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { socat?.Kill(); } catch { } };
        new Thread(() => Serve(deviceLink)) { IsBackground = true }.Start();
    }

    private static void Serve(string deviceLink)
    {
        for (var i = 0; i < 50 && !File.Exists(deviceLink); i++) Thread.Sleep(100);
        using var port = new FileStream(deviceLink, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        var packet = new List<byte>();
        while (true)
        {
            var value = port.ReadByte();
            if (value < 0) { Thread.Sleep(50); continue; }
            if (packet.Count == 0 && value != 0x01) continue;
            packet.Add((byte)value);
            if (value != 0x03) continue;

            var answer = Answer(packet.ToArray());
            packet.Clear();
            port.Write(answer);
            port.Flush();
        }
    }

    private static byte[] Answer(byte[] packet)
    {
        // 01 LEN SEQ CMD DATA 05 BCC(4) 03
        var bcc = Bcc(packet, 1, packet.Length - 6);
        if (packet.Length < 10 || !packet.AsSpan(packet.Length - 5, 4).SequenceEqual(bcc))
            return new byte[] { 0x15 };
        var sequence = packet[2];
        var command = packet[3];
        var data = packet.AsSpan(4, packet.Length - 10).ToArray();
        var status = new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x98 };
        var reply = "";
        var text = _encoding!.GetString(data);

        switch (command)
        {
            case 0x4A: // status
                break;
            case 0x4C: // fiscal transaction status: "open,items,amount"
                reply = $"{(_open ? 1 : 0)},0,{_total.ToString("0.00", CultureInfo.InvariantCulture)}";
                break;
            case 0x90: // open fiscal receipt
                if (_open) { status[1] |= 0x02; break; }
                _open = true; _total = 0; _paid = 0;
                reply = (_receiptNo + 1).ToString(CultureInfo.InvariantCulture);
                break;
            case 0x36: // free text
                if (!_open) status[1] |= 0x02;
                break;
            case 0x31: // goods: name \n \t TAX price [*qty]
                var goods = text[(text.IndexOf('\t') + 2)..].Split('*');
                if (!_open || !decimal.TryParse(goods[0], NumberStyles.Number, CultureInfo.InvariantCulture, out var price)) { status[0] |= 0x01; break; }
                var quantity = goods.Length > 1 ? decimal.Parse(goods[1], CultureInfo.InvariantCulture) : 1m;
                _total += Math.Round(price * quantity, 2);
                break;
            case 0x33: // subtotal with discount "11;-amount"
                var discount = decimal.Parse(text[(text.IndexOf('-') + 1)..], CultureInfo.InvariantCulture);
                _total -= discount;
                reply = _total.ToString("0.00", CultureInfo.InvariantCulture);
                break;
            case 0x35: // payment: [label \n] \t P|L amount
                var payment = text[(text.LastIndexOf('\t') + 2)..];
                if (!_open || !decimal.TryParse(payment, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)) { status[0] |= 0x01; break; }
                _paid += amount;
                reply = (_paid >= _total ? "R" : "D") + Math.Abs(_total - _paid).ToString("0.00", CultureInfo.InvariantCulture);
                break;
            case 0x38: // close
                if (!_open || _paid + 0.001m < _total) { status[1] |= 0x02; break; }
                _open = false;
                _receiptNo++;
                reply = $"1,{_receiptNo}";
                break;
            case 0x3C: // cancel
                _open = false;
                break;
            default:
                status[0] |= 0x02;
                break;
        }

        if (_open) status[2] |= 0x08;
        var body = new List<byte> { 0x01, 0, sequence, command };
        body.AddRange(_encoding.GetBytes(reply));
        body.Add(0x04);
        body.AddRange(status);
        body.Add(0x05);
        body[1] = (byte)(body.Count - 1 + 0x20);
        body.AddRange(Bcc(body.ToArray(), 1, body.Count - 1));
        body.Add(0x03);
        return body.ToArray();
    }

    private static byte[] Bcc(byte[] packet, int start, int endInclusive)
    {
        var sum = 0;
        for (var i = start; i <= endInclusive; i++) sum += packet[i];
        sum &= 0xFFFF;
        return new[] { (byte)((sum >> 12) + 48), (byte)(((sum >> 8) & 0xF) + 48), (byte)(((sum >> 4) & 0xF) + 48), (byte)((sum & 0xF) + 48) };
    }
}
