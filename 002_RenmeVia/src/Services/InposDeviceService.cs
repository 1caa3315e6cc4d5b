/*
 * Looks up an Inpos POS record by id and checks its connection settings before a receipt-only
 * sale. StartReceiptOnlyAsync calls LoadPosAsync, rejects a missing record or incomplete
 * connection fields, and otherwise still throws with a message that an SDK and an application
 * number are required. Every path ends in InvalidOperationException, so the checks only decide
 * which message the caller sees. LoadPosAsync opens its own connection for each call and returns
 * null rather than throwing when nothing matches.
 */
using System.Text.Json;
using RenmeVia.Models;
using RenmeVia.Data;
using MySqlConnector;

namespace RenmeVia.Services;

public sealed class InposDeviceService
{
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
        // A blank id and an id with no matching Inpos row both come back as null, so both end in
        // the same "no POS selected" error.
        var pos = await LoadPosAsync(selectedPosId, cancellationToken);
        if (pos is null)
        {
            throw new InvalidOperationException("Inpos fis gonderimi icin secili POS bulunamadi.");
        }

        // A null or non-positive port fails here, as does whitespace in the host, application
        // number or register number, so a port of 0 is treated the same as an unset one.
        if (string.IsNullOrWhiteSpace(pos.ServiceHost) || pos.ServicePort is null or <= 0 || string.IsNullOrWhiteSpace(pos.ApplicationNo) || string.IsNullOrWhiteSpace(pos.RegisterNo))
        {
            throw new InvalidOperationException(
                "Inpos icin PC IP, port, uygulama no ve cihaz sicil no tanimlanmalidir. "
                + "Baglanti > POS Cihazlari ekranindan Inpos kaydini duzenleyin.");
        }

        // Reached only when every field above is present; even then no response is built.
        throw new InvalidOperationException(
            "Inpos satis gonderimi icin inPOS'un entegratore verdigi GMP3 SDK'si ve firmaya ozel Uygulama No "
            + "gerekiyor (inPOS: 0850 532 42 00). Bu cihazla tahsilat su an yapilamaz.");
    }

    /// <summary>
    /// One pos row in memory; port, register number and mode are nullable because their columns are
    /// read with IsDBNull checks.
    /// </summary>
    private sealed record InposPosInfo(
        string PosId,
        string ServiceHost,
        int? ServicePort,
        string ApplicationNo,
        string? RegisterNo,
        string? IntegrationMode);

    /// <summary>
    /// Returns the first pos row with this id whose brand is 'Inpos' and whose isDeleted flag is 0,
    /// or null for a blank id or no match.
    /// </summary>
    private static async Task<InposPosInfo?> LoadPosAsync(string? selectedPosId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(selectedPosId))
        {
            return null;
        }

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        const string sql = """
            SELECT Pos_UUID, Pos_IP, Baglanti_Port, Makine_No, Cihaz_Seri_No, Entegrasyon_Modu
            FROM pos
            WHERE Pos_UUID = @id
              AND Pos_Marka = 'Inpos'
              AND isDeleted = 0
            LIMIT 1;
            """;

        await using var command = new MySqlCommand(sql, connection);
        // The id is trimmed, so surrounding spaces in the selection still match the stored UUID.
        command.Parameters.AddWithValue("@id", selectedPosId.Trim());
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        // Pos_UUID, Pos_IP and Makine_No are read without a null check, while the other three
        // columns map DB NULL to null.
        return new InposPosInfo(
            reader.GetString("Pos_UUID"),
            reader.GetString("Pos_IP"),
            reader.IsDBNull(reader.GetOrdinal("Baglanti_Port")) ? null : reader.GetInt32("Baglanti_Port"),
            reader.GetString("Makine_No"),
            reader.IsDBNull(reader.GetOrdinal("Cihaz_Seri_No")) ? null : reader.GetString("Cihaz_Seri_No"),
            reader.IsDBNull(reader.GetOrdinal("Entegrasyon_Modu")) ? null : reader.GetString("Entegrasyon_Modu"));
    }
}
