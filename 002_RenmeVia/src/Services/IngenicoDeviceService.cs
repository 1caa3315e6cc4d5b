/*
 * Runs a card sale for an order on an Ingenico terminal and returns the order's balance
 * afterwards. It checks the inputs, loads the selected POS row from MySQL, and uses either the
 * requested amount or the computed remaining amount. Access to each host:port is serialized
 * through a process-wide semaphore. Inside that lock, either a GMP3 frame (STX, header, TLV
 * payload, ETX, LRC) or a 4-byte length-prefixed TLV frame is sent over a new TCP connection. The
 * reply is read until its announced length arrives and decoded into tag/value pairs; result code
 * 0x00 means approval, and any other code throws. After approval, the remaining balance is read
 * again from the database.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed class IngenicoDeviceService
{
    /// <summary>
    /// Passed as a query parameter so the remaining-amount query can match payment rows whose
    /// Aciklama equals this marker.
    /// </summary>
    private const string DiscountNoteMarker = "__DISCOUNT__";
    /// <summary>
    /// A "%" is appended when this is bound, so it becomes a LIKE prefix match on Aciklama.
    /// </summary>
    private const string DiscountPercentNotePrefix = "__DISCOUNT_PERCENT__:";

    // Ingenico GMP3 Constants
    private const byte Stx = 0x02;
    private const byte Etx = 0x03;
    /// <summary>
    /// Class and sale command are bytes 1 and 2 of every GMP3 request frame. The tag constants
    /// below are used both to encode request fields and to look up fields in decoded replies.
    /// </summary>
    private const byte Gmp3ClassFinancial = 0x10;
    private const byte Gmp3CmdSale = 0x01;
    private const byte Gmp3CmdVoid = 0x02;
    private const byte Gmp3CmdRefund = 0x03;
    private const byte TagGmp3Amount = 0x04;
    private const byte TagGmp3Currency = 0x05;
    private const byte TagGmp3EcrId = 0x08;
    private const byte TagGmp3Reference = 0x10;
    private const byte TagGmp3ResultCode = 0x09;
    private const byte TagGmp3AuthCode = 0x4F;
    private const byte TagGmp3Rrn = 0x50;

    // Ingenico TLV Constants
    private const byte TagTlvTxnType = 0x01;
    /// <summary>
    /// These tags are used only in TLV mode. Their numbers overlap the GMP3 tags, so they must not
    /// be mixed across modes.
    /// </summary>
    private const byte TagTlvAmount = 0x04;
    private const byte TagTlvCurrency = 0x19;
    private const byte TagTlvResult = 0x09;

    // Default ports
    private const int DefaultGmp3Port = 4500;
    /// <summary>
    /// Used only when the POS row has no port; the choice follows the resolved mode.
    /// </summary>
    private const int DefaultTlvPort = 9000;

    private readonly IngenicoOptions _options;
    private readonly ILogger<IngenicoDeviceService> _logger;
    /// <summary>
    /// Static, so every instance shares one SemaphoreSlim(1,1) per host:port and only one sale is
    /// in flight per terminal endpoint in this process. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> EndpointLocks = new(StringComparer.OrdinalIgnoreCase);

    private sealed record IngenicoPosInfo(
        string PosId,
        string Host,
        int? Port,
        string? IntegrationMode);

    public IngenicoDeviceService(
        IOptions<IngenicoOptions> options,
        ILogger<IngenicoDeviceService> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Order of work: validate, open a connection, load the POS, choose the amount, then lock the
    /// endpoint and talk to the terminal. Throws InvalidOperationException for a missing order or
    /// POS, for offline mode, and for a decline.
    /// </summary>
    public async Task<PrintOperationResponse> StartReceiptOnlyAsync(
        string orderId,
        decimal? requestedAmount,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? paymentIds = null,
        IReadOnlyList<DetailQuantityItem>? detailQuantities = null,
        string? paymentMode = null,
        string? selectedPosId = null,
        InvoiceCustomerInfo? invoiceCustomer = null)
    {
        if (string.IsNullOrWhiteSpace(orderId))
        {
            throw new InvalidOperationException("Ingenico fis gonderimi icin siparis kimligi gereklidir.");
        }

        // The mode is trimmed and compared case-insensitively, so " Offline " is rejected too.
        if (string.Equals(paymentMode?.Trim(), "offline", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Ingenico icin offline tahsilat desteklenmiyor.");
        }
        var normalizedOrderId = orderId.Trim();
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        // Pos'u yükle
        var pos = await LoadPosInfoAsync(connection, selectedPosId, cancellationToken);
        // Normalized to exactly "TlvTcp" or "Gmp3Tcp", which is why the comparisons below are
        // plain equality.
        var mode = ResolveIntegrationMode(pos.IntegrationMode);

        // Tutarı belirle
        decimal amount;
        // Only a positive requested amount is used. Null, zero or negative falls back to the
        // computed remainder, and a remainder of zero or less returns status 6 without contacting
        // the terminal.
        if (requestedAmount is > 0)
        {
            amount = requestedAmount.Value;
        }
        else
        {
            amount = await ComputeRemainingAmountAsync(connection, normalizedOrderId, cancellationToken);
            if (amount <= 0)
            {
                return new PrintOperationResponse
                {
                    Message = "Adisyon zaten tam odenmis.",
                    StatusId = 6,
                    RemainingAmount = amount
                };
            }
        }

        var host = pos.Host;
        var port = pos.Port ?? (mode == "TlvTcp" ? DefaultTlvPort : DefaultGmp3Port);
        // "N" format gives 32 hex digits with no hyphens, so the first 16 fill the GMP3 reference
        // field exactly. TLV mode does not send it.
        var reference = $"{Guid.NewGuid():N}".Substring(0, 16);

        // Kuruş cinsinden tutar (Ingenico virgülsüz)
        var amountKurus = (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero);

        _logger.LogInformation(
            "Ingenico {Mode} odeme baslatiyor: POS={PosId} {Host}:{Port} tutar={Kurus} kurus siparis={OrderId}",
            mode, pos.PosId, host, port, amountKurus, normalizedOrderId);

        // The key is built from the resolved port, so an explicit 4500 and a defaulted 4500 share
        // one lock.
        var endpointKey = $"{host}:{port}";
        var endpointLock = EndpointLocks.GetOrAdd(endpointKey, _ => new SemaphoreSlim(1, 1));
        // Only the caller's token applies while waiting, so time spent queued does not count
        // against the terminal timeout created inside.
        await endpointLock.WaitAsync(cancellationToken);
        try
        {
            // The timeout never drops below 30 seconds: a setting of 10 gives 30, and 90 gives 90.
            // The linked token cancels on whichever fires first.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(30, _options.RequestTimeoutSeconds)));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        IngenicoPaymentResult result;
        if (mode == "TlvTcp")
        {
            result = await ExecuteTlvSaleAsync(host, port, amountKurus, reference, linked.Token);
        }
        else
        {
            result = await ExecuteGmp3SaleAsync(host, port, amountKurus, reference, linked.Token);
        }

        // A decline throws instead of returning a response, so callers only see a
        // PrintOperationResponse for success or an already-paid order.
        if (!result.Approved)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.Message)
                    ? "Ingenico terminali onayi reddetti."
                    : $"Ingenico: {result.Message}");
        }

        // CancellationToken.None means neither the caller's cancellation nor the terminal timeout
        // can abort this balance read once the terminal has approved.
        var remainingAmount = await ComputeRemainingAmountAsync(connection, normalizedOrderId, CancellationToken.None);

        _logger.LogInformation(
            "Ingenico {Mode} odeme onaylandi: POS={PosId} auth={Auth} rrn={Rrn} kalan={Kalan}",
            mode, pos.PosId, result.AuthCode, result.Rrn, remainingAmount);

        return new PrintOperationResponse
        {
            Message = string.IsNullOrWhiteSpace(result.Message) ? "Ingenico odemesi tamamlandi." : result.Message,
            StatusId = 6,
            RemainingAmount = remainingAmount
        };
        }
        finally
        {
            // Releasing in finally keeps a decline, timeout or socket error from leaving the
            // endpoint locked for later sales.
            endpointLock.Release();
        }
    }

    private async Task<IngenicoPaymentResult> ExecuteGmp3SaleAsync(
        string host,
        int port,
        long amountKurus,
        string reference,
        CancellationToken cancellationToken)
    {
        var request = BuildGmp3SaleFrame(amountKurus, reference);
        var responseFrame = await SendAndReceiveTcpAsync(host, port, request, cancellationToken);
        return ParseGmp3Response(responseFrame);
    }

    /// <summary>
    /// Layout: STX, class, command, 2-byte big-endian payload length, payload, ETX, LRC. The
    /// payload is always 48 bytes (14+6+10+18), so the length bytes are 0x00 0x30.
    /// </summary>
    private static byte[] BuildGmp3SaleFrame(long amountKurus, string reference)
    {
        var tlvPayload = BuildGmp3Tlv(amountKurus, reference);
        ushort len = (ushort)tlvPayload.Length;

        using var ms = new MemoryStream();
        ms.WriteByte(Stx);
        ms.WriteByte(Gmp3ClassFinancial);
        ms.WriteByte(Gmp3CmdSale);
        ms.WriteByte((byte)(len >> 8));
        ms.WriteByte((byte)(len & 0xFF));
        ms.Write(tlvPayload);
        ms.WriteByte(Etx);
        // ToArray copies the bytes but leaves the stream position at the end, so the LRC written
        // below is appended after ETX.
        var frameWithoutLrc = ms.ToArray();
        byte lrc = 0;
        // Starts at index 1, so the LRC is the XOR of every byte from the class byte through ETX,
        // excluding STX.
        for (int i = 1; i < frameWithoutLrc.Length; i++)
            lrc ^= frameWithoutLrc[i];
        ms.WriteByte(lrc);
        return ms.ToArray();
    }

    /// <summary>
    /// Amount is sent as ASCII digits padded to 12, e.g. 12550 kurus becomes "000000012550". The
    /// reference is cut or space-padded to exactly 16 bytes, which keeps the payload at a fixed
    /// size.
    /// </summary>
    private static byte[] BuildGmp3Tlv(long amountKurus, string reference)
    {
        var parts = new List<byte[]>();

        var amountStr = amountKurus.ToString(CultureInfo.InvariantCulture).PadLeft(12, '0');
        parts.Add(EncodeTlv(TagGmp3Amount, Encoding.ASCII.GetBytes(amountStr)));
        parts.Add(EncodeTlv(TagGmp3Currency, Encoding.ASCII.GetBytes("0949")));
        parts.Add(EncodeTlv(TagGmp3EcrId, Encoding.ASCII.GetBytes("ADISYON0")));

        var paddedReference = reference.Length >= 16 ? reference[..16] : reference.PadRight(16);
        parts.Add(EncodeTlv(TagGmp3Reference, Encoding.ASCII.GetBytes(paddedReference)));

        var totalLen = parts.Sum(p => p.Length);
        var result = new byte[totalLen];
        int offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, offset);
            offset += part.Length;
        }
        return result;
    }

    /// <summary>
    /// At least 7 bytes are needed: STX, class, command, two length bytes, ETX and LRC. The length
    /// in bytes 3–4 must fit with two trailing bytes after the payload.
    /// </summary>
    private static IngenicoPaymentResult ParseGmp3Response(byte[] frame)
    {
        if (frame.Length < 7 || frame[0] != Stx)
        {
            throw new InvalidOperationException("Ingenico GMP3 yanit cercevesi gecersiz.");
        }

        var payloadLength = (frame[3] << 8) | frame[4];
        const int payloadStart = 5;

        if (frame.Length < payloadStart + payloadLength + 2)
        {
            throw new InvalidOperationException("Ingenico GMP3 yanit boyutu tutarsiz.");
        }

        var payload = frame.AsSpan(payloadStart, payloadLength).ToArray();
        var tlv = DecodeTlv(payload);

        // A missing or empty result tag becomes 0xFF, so it is treated as a decline rather than an
        // approval.
        byte resultCode = tlv.TryGetValue(TagGmp3ResultCode, out var rc) && rc.Length > 0 ? rc[0] : (byte)0xFF;
        bool approved = resultCode == 0x00;

        // Auth code and RRN are optional; they are trimmed ASCII when present, otherwise null.
        string? authCode = tlv.TryGetValue(TagGmp3AuthCode, out var ac) ? Encoding.ASCII.GetString(ac).Trim() : null;
        string? rrn = tlv.TryGetValue(TagGmp3Rrn, out var r) ? Encoding.ASCII.GetString(r).Trim() : null;

        var message = approved
            ? "Odeme onaylandi."
            : $"Ingenico ret kodu: 0x{resultCode:X2}";

        return new IngenicoPaymentResult(approved, message, authCode, rrn);
    }

    /// <summary>
    /// The sale frame is a 4-byte big-endian length followed by the payload; the reference argument
    /// is not included.
    /// </summary>
    private async Task<IngenicoPaymentResult> ExecuteTlvSaleAsync(
        string host,
        int port,
        long amountKurus,
        string reference,
        CancellationToken cancellationToken)
    {
        var tlvPayload = BuildTlvSalePayload(amountKurus);
        var length = tlvPayload.Length;
        // The payload here is always 17 bytes (3+10+4), so the prefix is 00 00 00 11.
        var lenBytes = new byte[]
        {
            (byte)((length >> 24) & 0xFF),
            (byte)((length >> 16) & 0xFF),
            (byte)((length >> 8) & 0xFF),
            (byte)(length & 0xFF)
        };
        var request = lenBytes.Concat(tlvPayload).ToArray();

        var responseFrame = await SendAndReceiveTcpAsync(host, port, request, cancellationToken);
        return ParseTlvResponse(responseFrame);
    }

    private static byte[] BuildTlvSalePayload(long amountKurus)
    {
        var parts = new List<byte[]>();

        // Tag 1: Transaction type (0x00)
        parts.Add(EncodeTlv(TagTlvTxnType, new byte[] { 0x00 }));

        // Tag 4: Amount — 8-byte big-endian
        var amountBytes = BitConverter.GetBytes(amountKurus);
        // BitConverter follows the host's byte order, so reversing on little-endian hosts yields
        // big-endian. For example, 12550 (0x3106) is sent as 00 00 00 00 00 00 31 06.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(amountBytes);
        }
        parts.Add(EncodeTlv(TagTlvAmount, amountBytes));

        // Tag 25: Currency = 949 (TRY, 2-byte big-endian)
        parts.Add(EncodeTlv(TagTlvCurrency, new byte[] { 0x03, 0xB5 }));

        var total = parts.Sum(p => p.Length);
        var result = new byte[total];
        int offset = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, offset);
            offset += part.Length;
        }
        return result;
    }

    /// <summary>
    /// Reads the 4-byte length and decodes that many payload bytes; anything after them is ignored.
    /// Result code 0x02 gets its own cancellation message. TLV replies carry no auth code or RRN.
    /// </summary>
    private static IngenicoPaymentResult ParseTlvResponse(byte[] frame)
    {
        if (frame.Length < 4)
        {
            throw new InvalidOperationException("Ingenico TLV yanit too short.");
        }

        var length = (frame[0] << 24) | (frame[1] << 16) | (frame[2] << 8) | frame[3];
        if (frame.Length < 4 + length)
        {
            throw new InvalidOperationException("Ingenico TLV yanit boyutu tutarsiz.");
        }

        var payload = frame.AsSpan(4, length).ToArray();
        var tlv = DecodeTlv(payload);

        byte resultCode = tlv.TryGetValue(TagTlvResult, out var rc) && rc.Length > 0 ? rc[0] : (byte)0xFF;
        bool approved = resultCode == 0x00;

        var message = approved
            ? "Odeme onaylandi."
            : resultCode == 0x02
                ? "Kullanici islemi iptal etti."
                : $"Ingenico TLV ret kodu: 0x{resultCode:X2}";

        return new IngenicoPaymentResult(approved, message, null, null);
    }

    /// <summary>
    /// Each call opens and closes its own connection. SendTimeout and ReceiveTimeout affect only
    /// synchronous socket calls, so the async read here is bounded only by the token. If the peer
    /// closes early, a partial buffer is returned and the parsers reject it.
    /// </summary>
    private static async Task<byte[]> SendAndReceiveTcpAsync(
        string host,
        int port,
        byte[] requestFrame,
        CancellationToken cancellationToken)
    {
        using var client = new TcpClient();
        client.ReceiveTimeout = 0;
        client.SendTimeout = 10_000;

        await client.ConnectAsync(host, port, cancellationToken);

        var stream = client.GetStream();
        await stream.WriteAsync(requestFrame, cancellationToken);
        await stream.FlushAsync(cancellationToken);

        using var ms = new MemoryStream();
        var buffer = new byte[4096];
        // Reading continues until the length announced in the response header has been received,
        // or the terminal closes the connection.
        do
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            ms.Write(buffer, 0, read);
        } while (!IsResponseComplete(requestFrame, ms.ToArray()));

        return ms.ToArray();
    }

    /// <summary>
    /// The request's first byte selects the rule: STX means a GMP3 reply with 5 header bytes, the
    /// payload and ETX+LRC. A header length of 0x000A therefore completes at 17 bytes. Otherwise
    /// the reply is length-prefixed and complete at 4 plus that length.
    /// </summary>
    private static bool IsResponseComplete(byte[] requestFrame, byte[] received)
    {
        if (requestFrame.Length > 0 && requestFrame[0] == Stx)
        {
            return received.Length >= 5 && received.Length >= 5 + ((received[3] << 8) | received[4]) + 2;
        }
        return received.Length >= 4 && received.Length >= 4L + BinaryPrimitives.ReadInt32BigEndian(received);
    }

    /// <summary>
    /// Tag, one length byte, then the value. Every value built in this class is at most 16 bytes.
    /// </summary>
    private static byte[] EncodeTlv(byte tag, byte[] value)
    {
        var result = new byte[2 + value.Length];
        result[0] = tag;
        result[1] = (byte)value.Length;
        value.CopyTo(result, 2);
        return result;
    }

    /// <summary>
    /// Walks tag/length/value entries and stops at an entry whose declared length overruns the
    /// data. A trailing lone byte is ignored, and a repeated tag keeps its last value.
    /// </summary>
    private static Dictionary<byte, byte[]> DecodeTlv(byte[] data)
    {
        var dict = new Dictionary<byte, byte[]>();
        int i = 0;
        while (i + 2 <= data.Length)
        {
            byte tag = data[i++];
            int len = data[i++];
            if (i + len > data.Length) break;
            dict[tag] = data.AsSpan(i, len).ToArray();
            i += len;
        }
        return dict;
    }

    /// <summary>
    /// A blank POS mode falls back to the configured default. Only "TlvTcp" in any case selects
    /// TLV; everything else, including a blank default, becomes "Gmp3Tcp".
    /// </summary>
    private string ResolveIntegrationMode(string? posMode)
    {
        var mode = string.IsNullOrWhiteSpace(posMode) ? _options.DefaultIntegrationMode : posMode.Trim();
        if (string.Equals(mode, "TlvTcp", StringComparison.OrdinalIgnoreCase))
        {
            return "TlvTcp";
        }
        return "Gmp3Tcp";
    }

    /// <summary>
    /// Matches only rows of brand Ingenico that are not deleted. A row without an IP throws, while
    /// port and mode may be null and are resolved by the caller.
    /// </summary>
    private static async Task<IngenicoPosInfo> LoadPosInfoAsync(
        MySqlConnection connection,
        string? selectedPosId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(selectedPosId))
        {
            throw new InvalidOperationException("Ingenico fis gonderimi icin secili POS gereklidir.");
        }

        await using var cmd = new MySqlCommand(@"SELECT Pos_UUID, Pos_IP, Baglanti_Port, Entegrasyon_Modu
FROM pos
WHERE Pos_UUID = @id
  AND Pos_Marka = 'Ingenico'
  AND isDeleted = 0
LIMIT 1;", connection);
        cmd.Parameters.AddWithValue("@id", selectedPosId.Trim());

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        var hasRow = await reader.ReadAsync(cancellationToken);
        if (!hasRow)
        {
            throw new InvalidOperationException("Ingenico fisi icin secilen POS bulunamadi.");
        }

        var posIp = reader.IsDBNull(reader.GetOrdinal("Pos_IP")) ? string.Empty : reader.GetString("Pos_IP");
        if (string.IsNullOrWhiteSpace(posIp))
        {
            throw new InvalidOperationException("Ingenico POS icin IP adresi tanimlanmamis.");
        }

        var port = reader.IsDBNull(reader.GetOrdinal("Baglanti_Port")) ? (int?)null : reader.GetInt32("Baglanti_Port");
        var mode = reader.IsDBNull(reader.GetOrdinal("Entegrasyon_Modu")) ? null : reader.GetString("Entegrasyon_Modu");

        return new IngenicoPosInfo(reader.GetString("Pos_UUID"), posIp.Trim(), port, mode);
    }

    /// <summary>
    /// Remaining equals the sum of detail amounts, minus the manual-closed amount SQL, minus the
    /// sum of payments that either have Odeme_Kontrol of 0 or null, or carry a discount note: the
    /// marker, the percent prefix, exactly "indirim", or a Nakit payment whose note ends in
    /// "indirim". For example, details 300 and matching payments 120 give 180 when the closed
    /// amount is 0.
    /// </summary>
    private static async Task<decimal> ComputeRemainingAmountAsync(
        MySqlConnection connection,
        string orderId,
        CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(@$"SELECT
                COALESCE((SELECT SUM(Tutar) FROM siparis_detay WHERE Siparis_UUID = @id), 0)
                            - {OrderPaymentState.ManualClosedAmountSql("@id")}
                            - COALESCE((SELECT SUM(Tutar)
                                         FROM siparis_odeme p
                                         WHERE p.Siparis_UUID = @id
                                           AND (
                                               COALESCE(p.Odeme_Kontrol, 0) = 0
                                               OR p.Aciklama = @discountNoteMarker
                                               OR p.Aciklama LIKE @discountPercentPrefix
                                               OR LOWER(TRIM(COALESCE(p.Aciklama, ''))) = 'indirim'
                                               OR (
                                                   p.Odeme_Tipi = 'Nakit'
                                                   AND LOWER(TRIM(COALESCE(p.Aciklama, ''))) LIKE '%indirim'
                                               )
                                           )), 0)
              AS remaining;", connection);
        cmd.Parameters.AddWithValue("@id", orderId);
        cmd.Parameters.AddWithValue("@discountNoteMarker", DiscountNoteMarker);
        cmd.Parameters.AddWithValue("@discountPercentPrefix", DiscountPercentNotePrefix + "%");

        var value = await cmd.ExecuteScalarAsync(cancellationToken);
        // A null or DBNull scalar yields 0, which the caller treats as fully paid.
        return value is null or DBNull ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// AuthCode and Rrn are filled only by the GMP3 parser.
    /// </summary>
    private sealed record IngenicoPaymentResult(
        bool Approved,
        string? Message,
        string? AuthCode,
        string? Rrn);
}
