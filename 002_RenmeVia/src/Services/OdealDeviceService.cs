/*
 * Looks up an Odeal-branded POS record by its UUID and checks that it carries the connection
 * values the device call needs. StartReceiptOnlyAsync drives the flow and LoadPosAsync does the
 * single database read. The database columns are reused under Odeal-specific meanings, mapped in
 * the record constructor.
 */
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;

namespace RenmeVia.Services;

public sealed class OdealDeviceService
{
    private sealed record OdealPosInfo(
        string PosId,
        string? ApiBaseUrl,
        string? ApiKey,
        string? ExternalDeviceKey,
        string? Secret,
        string? IntegrationMode);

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
        // A null from LoadPosAsync covers a blank id, an unknown UUID, a non-Odeal brand or a
        // deleted row, and all of them surface as the same exception.
        var pos = await LoadPosAsync(selectedPosId, cancellationToken)
                  ?? throw new InvalidOperationException("Odeal fis gonderimi icin secili POS bulunamadi.");

        // All four values must be non-blank; IntegrationMode is not checked here.
        if (string.IsNullOrWhiteSpace(pos.ApiBaseUrl)
            || string.IsNullOrWhiteSpace(pos.ApiKey)
            || string.IsNullOrWhiteSpace(pos.Secret)
            || string.IsNullOrWhiteSpace(pos.ExternalDeviceKey))
        {
            throw new InvalidOperationException("Odeal icin API URL, API Key, Secret ve Cihaz Kodu tanimlanmalidir. Baglanti > POS Cihazlari ekranindan Odeal kaydini duzenleyin.");
        }

        throw new InvalidOperationException("Odeal Device2Device sepet gonderimi icin servis dali hazir; canli/test credential ve resmi request modeli dogrulanmadan odeme baslatilmadi.");
    }

    private static async Task<OdealPosInfo?> LoadPosAsync(string? selectedPosId, CancellationToken cancellationToken)
    {
        // A blank id returns before any connection is opened.
        if (string.IsNullOrWhiteSpace(selectedPosId)) return null;

        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        await using var command = new MySqlCommand(
            @"SELECT Pos_UUID, Pos_IP, Makine_No, Cihaz_Seri_No, Lisans_Referansi, Entegrasyon_Modu
FROM pos
WHERE Pos_UUID = @id
  AND Pos_Marka = 'Odeal'
  AND isDeleted = 0
LIMIT 1;",
            connection);

        // The id is trimmed and passed as a parameter, so a padded UUID still matches and the
        // value never becomes part of the SQL text.
        command.Parameters.AddWithValue("@id", selectedPosId.Trim());

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;

        // Pos_IP holds the API base URL, Makine_No the API key, Cihaz_Seri_No the device key and
        // Lisans_Referansi the secret. Only the last three, plus the mode, tolerate database
        // nulls.
        return new OdealPosInfo(
            PosId: reader.GetString("Pos_UUID"),
            ApiBaseUrl: reader.GetString("Pos_IP"),
            ApiKey: reader.GetString("Makine_No"),
            ExternalDeviceKey: reader.IsDBNull(reader.GetOrdinal("Cihaz_Seri_No")) ? null : reader.GetString("Cihaz_Seri_No"),
            Secret: reader.IsDBNull(reader.GetOrdinal("Lisans_Referansi")) ? null : reader.GetString("Lisans_Referansi"),
            IntegrationMode: reader.IsDBNull(reader.GetOrdinal("Entegrasyon_Modu")) ? null : reader.GetString("Entegrasyon_Modu"));
    }
}
