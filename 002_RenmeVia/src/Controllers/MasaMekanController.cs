/*
 * Exposes authenticated CRUD-style endpoints for the masa_mekan table, where rows are soft-deleted
 * through isDeleted and displayed in Sira order. Each action opens its own connection from
 * DatabaseHelper and runs parameterized MySQL commands on it. Create and Reorder call the sync
 * service only after their writes succeed, so a failed write triggers no push. The class requires
 * the "kasa" permission, and Reorder additionally requires its Update action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    [RequiresPermission("kasa")]
    public class MasaMekanController : ControllerBase
    {
        /// <summary>
        /// Sync service that is notified after Create and Reorder change rows.
        /// </summary>
        private readonly CatalogSyncService _sync;

        public MasaMekanController(CatalogSyncService sync)
        {
            _sync = sync;
        }

        [HttpGet]
        public async Task<ActionResult<List<MasaMekan>>> GetAll()
        {
            var list = new List<MasaMekan>();
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();
            // Soft-deleted rows are excluded, and rows with equal Sira are ordered by name.
            using var cmd = new MySqlCommand(
                "SELECT Masa_Mekan_UUID, Masa_Mekan, Sira, atTime FROM masa_mekan WHERE isDeleted = 0 ORDER BY Sira ASC, Masa_Mekan ASC", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                list.Add(new MasaMekan
                {
                    Masa_Mekan_UUID = reader.GetString("Masa_Mekan_UUID"),
                    Masa_Mekan = reader.IsDBNull(reader.GetOrdinal("Masa_Mekan")) ? null : reader.GetString("Masa_Mekan"),
                    Sira = reader.GetInt32("Sira"),
                    atTime = reader.GetDateTime("atTime")
                });
            }
            return Ok(list);
        }

        [HttpPost]
        public async Task<ActionResult<MasaMekan>> Create([FromBody] MasaMekan item)
        {
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // Puts the new row after the last live row. For live Sira values 1, 2 and 5 the result
            // is 6, and with no live rows COALESCE yields 0 + 1 = 1.
            await using var seqCmd = new MySqlCommand(
                "SELECT COALESCE(MAX(Sira), 0) + 1 FROM masa_mekan WHERE isDeleted = 0", conn);
            // The DBNull check and the fallback of 1 also cover an empty or null scalar result.
            var nextSira = await seqCmd.ExecuteScalarAsync() is object scalar && scalar is not DBNull
                ? Convert.ToInt32(scalar)
                : 1;

            var masaMekan = new MasaMekan
            {
                Masa_Mekan_UUID = string.IsNullOrWhiteSpace(item.Masa_Mekan_UUID) ? Guid.NewGuid().ToString() : item.Masa_Mekan_UUID,
                Masa_Mekan = string.IsNullOrWhiteSpace(item.Masa_Mekan) ? "Salon" : item.Masa_Mekan.Trim(),
                Sira = nextSira,
                atTime = DateTime.Now
            };

            using var cmd = new MySqlCommand(
                @"INSERT INTO masa_mekan (Masa_Mekan_UUID, Masa_Mekan, Sira, atTime, isDeleted)
              VALUES (@Masa_Mekan_UUID, @Masa_Mekan, @Sira, @atTime, 0)", conn);
            cmd.Parameters.AddWithValue("@Masa_Mekan_UUID", masaMekan.Masa_Mekan_UUID);
            cmd.Parameters.AddWithValue("@Masa_Mekan", masaMekan.Masa_Mekan);
            cmd.Parameters.AddWithValue("@Sira", masaMekan.Sira);
            cmd.Parameters.AddWithValue("@atTime", masaMekan.atTime);
            await cmd.ExecuteNonQueryAsync();
            _sync.TriggerPushSoon();
            return Ok(masaMekan);
        }

        [HttpPut("reorder")]
        [RequiresPermission("kasa", PermissionAction.Update)]
        public async Task<ActionResult> Reorder([FromBody] MasaMekanReorderRequest request, CancellationToken cancellationToken)
        {
            // A null body or null Items list becomes an empty list, and entries with a blank UUID
            // are dropped before the empty check.
            var items = (request?.Items ?? new List<MasaMekanReorderItem>())
                .Where(i => !string.IsNullOrWhiteSpace(i.Masa_Mekan_UUID))
                .ToList();

            if (items.Count == 0)
                return BadRequest(new { message = "Siralanocak mekan listesi bos olamaz." });

            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync(cancellationToken);

            // All Sira updates commit together; if any update fails, the rollback leaves the
            // earlier ones unapplied.
            await using var transaction = await conn.BeginTransactionAsync(cancellationToken);
            try
            {
                foreach (var item in items)
                {
                    await using var cmd = new MySqlCommand(
                        "UPDATE masa_mekan SET Sira = @sira WHERE Masa_Mekan_UUID = @uuid AND isDeleted = 0", conn, transaction);
                    // Sira is stored exactly as sent, without renumbering or duplicate checks.
                    cmd.Parameters.AddWithValue("@sira", item.Sira);
                    cmd.Parameters.AddWithValue("@uuid", item.Masa_Mekan_UUID.Trim());
                    await cmd.ExecuteNonQueryAsync(cancellationToken);
                }

                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }

            // Runs only after a successful commit, because the exception is rethrown before this
            // point.
            _sync.TriggerPushSoon();
            return Ok(new { message = "Siralama guncellendi." });
        }
    }
}
