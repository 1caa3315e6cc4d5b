/*
 * Removes every database trace of one fixed holding table and its area in a single transaction.
 * RemoveLegacyDataAsync opens one connection, passes it and the transaction through four private
 * delete helpers in a set order, commits, and then logs the per-step counts. Each helper deletes
 * children before the rows they point at. Orders are removed before the table and the table before
 * its area.
 */
using Microsoft.Extensions.Logging;
using MySqlConnector;
using RenmeVia.Data;

namespace RenmeVia.Services;

public sealed class VirtualHoldingTableService
{
    /// <summary>
    /// Rows are matched by these fixed identifiers, and payment rows by the table name rather than
    /// an identifier.
    /// </summary>
    public const string VirtualAreaUuid = "2b5f4a0c-1f4c-4ec2-9c19-5baf6af3d401";
    public const string VirtualTableUuid = "2b5f4a0c-1f4c-4ec2-9c19-5baf6af3d402";
    public const string VirtualAreaName = "Sanal";
    public const string VirtualTableName = "Loca";

    private readonly ILogger<VirtualHoldingTableService> _logger;

    public VirtualHoldingTableService(ILogger<VirtualHoldingTableService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The four deletes share one transaction, so if any step throws, nothing is committed. The
    /// disposed, uncommitted transaction is rolled back, leaving all earlier deletes undone.
    /// </summary>
    public async Task RemoveLegacyDataAsync(CancellationToken cancellationToken)
    {
        await using var connection = DatabaseHelper.GetConnection();
        await connection.OpenAsync(cancellationToken);

        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        var purgedCount = await PurgeVirtualTableOrdersAsync(connection, transaction, cancellationToken);
        var deletedPaymentCount = await DeleteLegacyAdisyonOdemeAsync(connection, transaction, cancellationToken);
        var deletedTableCount = await DeleteLegacyTableAsync(connection, transaction, cancellationToken);
        var deletedAreaCount = await DeleteLegacyAreaAsync(connection, transaction, cancellationToken);

        await transaction.CommitAsync(cancellationToken);

        // Logs only when a step removed something, so repeat runs after a cleanup stay silent.
        if (purgedCount > 0 || deletedPaymentCount > 0 || deletedTableCount > 0 || deletedAreaCount > 0)
        {
            _logger.LogInformation(
                "Eski Loca kayitlari temizlendi. Siparis: {OrderCount}, AdisyonOdeme: {PaymentCount}, Masa: {TableCount}, Mekan: {AreaCount}",
                purgedCount,
                deletedPaymentCount,
                deletedTableCount,
                deletedAreaCount);
        }
    }

    /// <summary>
    /// The order of deletes matters: every later statement finds its rows through siparis or
    /// siparis_detay. Deleting those parent rows first would leave the dependent rows unreachable
    /// by these queries. The returned count covers only order header rows.
    /// </summary>
    private static async Task<int> PurgeVirtualTableOrdersAsync(MySqlConnection connection, MySqlTransaction transaction, CancellationToken cancellationToken)
    {
        // Option rows link to an order only through their detail row. This join must therefore run
        // while siparis_detay still holds them.
        const string commands = """
            DELETE sds
            FROM siparis_detay_secenek sds
            INNER JOIN siparis_detay sd ON sd.Siparis_Detay_UUID = sds.Siparis_Detay_UUID
            INNER JOIN siparis s ON s.Siparis_UUID = sd.Siparis_UUID
            WHERE s.Masa_UUID = @masaUuid;
            """;

        await using var command = new MySqlCommand(commands, connection, transaction);
        command.Parameters.AddWithValue("@masaUuid", VirtualTableUuid);
        await command.ExecuteNonQueryAsync(cancellationToken);

        // Several statements run in one command, and each one re-selects order ids from siparis,
        // which is still intact at this point. The two selfqr tables are also matched directly by
        // table id, so their rows without an order are removed too. Detail rows go last because
        // the option delete above already needed them.
        const string subCommands = """
            DELETE FROM pavo_satis_detay WHERE Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            DELETE FROM pavo_satis WHERE Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            DELETE FROM eltrade_fis_detay WHERE Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            DELETE FROM eltrade_fis WHERE Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            DELETE FROM siparis_detay_kapanis WHERE Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            DELETE FROM siparis_odeme WHERE Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            DELETE FROM selfqr_garson_cagri WHERE Masa_UUID = @masaUuid OR Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            DELETE FROM selfqr_masa_oturum WHERE Masa_UUID = @masaUuid OR Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            DELETE FROM siparis_detay WHERE Siparis_UUID IN (SELECT Siparis_UUID FROM siparis WHERE Masa_UUID = @masaUuid);
            """;

        await using (var subCommand = new MySqlCommand(subCommands, connection, transaction))
        {
            subCommand.Parameters.AddWithValue("@masaUuid", VirtualTableUuid);
            await subCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // Runs only after every dependent table is cleared. Its affected-row count is the value
        // logged as the order count.
        const string deleteOrderCommand = "DELETE FROM siparis WHERE Masa_UUID = @masaUuid;";
        await using var deleteOrder = new MySqlCommand(deleteOrderCommand, connection, transaction);
        deleteOrder.Parameters.AddWithValue("@masaUuid", VirtualTableUuid);
        return await deleteOrder.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<int> DeleteLegacyAdisyonOdemeAsync(MySqlConnection connection, MySqlTransaction transaction, CancellationToken cancellationToken)
    {
        // Matches on the Masa_No text, so any payment row whose table number equals the table name
        // constant is deleted.
        const string command = "DELETE FROM adisyon_odeme WHERE Masa_No = @masaNo;";
        await using var cmd = new MySqlCommand(command, connection, transaction);
        cmd.Parameters.AddWithValue("@masaNo", VirtualTableName);
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<int> DeleteLegacyTableAsync(MySqlConnection connection, MySqlTransaction transaction, CancellationToken cancellationToken)
    {
        // Returns the affected rows, which is 0 when the table was already gone.
        const string command = "DELETE FROM masa WHERE Masa_UUID = @masaUuid;";
        await using var cmd = new MySqlCommand(command, connection, transaction);
        cmd.Parameters.AddWithValue("@masaUuid", VirtualTableUuid);
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    private static async Task<int> DeleteLegacyAreaAsync(MySqlConnection connection, MySqlTransaction transaction, CancellationToken cancellationToken)
    {
        // Runs after the table delete and returns 0 when the area no longer exists.
        const string command = "DELETE FROM masa_mekan WHERE Masa_Mekan_UUID = @masaMekanUuid;";
        await using var cmd = new MySqlCommand(command, connection, transaction);
        cmd.Parameters.AddWithValue("@masaMekanUuid", VirtualAreaUuid);
        return await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
