/*
 * Confirms an order by calling the stored procedure sp_KasaTransferAL with the request fields,
 * then maps its first result row or any thrown exception to a SiparisTransferResponse. A business
 * refusal from the procedure's Status column returns HTTP 200 with success false. Database and
 * other exceptions return HTTP 500, each tagged with a code.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using System;
using System.Data;
using System.Threading.Tasks;

namespace RenmeVia.Controllers
{
    public partial class SiparisController : ControllerBase
    {
        /// <summary>
        /// Sipariş kesinleştirme
        /// </summary>
        /// <param name="req">Sipariş bilgileri</param>
        /// <returns>İşlem sonucu</returns>
        [HttpPost("kasa")]
        public async Task<ActionResult<SiparisTransferResponse>> KasaTransfer(
            [FromBody] SiparisTransferRequest req
        )
        {
            try
            {
                // The connection, command and reader are disposed in reverse order of declaration
                // when the method returns, including from the catch blocks.
                using var conn = DatabaseHelper.GetConnection();
                await conn.OpenAsync();

                using var cmd = new MySqlCommand(@"
                    CALL sp_KasaTransferAL(
                        @sipNo,
                        @musKod,
                        @kullanici,
                        @machine_name,
                        @printer_name
                    )", conn);

                // Values are bound as parameters rather than concatenated into the CALL text, so
                // request strings are never parsed as SQL.
                cmd.Parameters.AddWithValue("@sipNo", req.sipNo);
                cmd.Parameters.AddWithValue("@musKod", req.musKod);
                cmd.Parameters.AddWithValue("@kullanici", req.kullanici);
                cmd.Parameters.AddWithValue("@machine_name", req.machineName);
                cmd.Parameters.AddWithValue("@printer_name", req.printerName);

                using var reader = await cmd.ExecuteReaderAsync();
                // Only the first row of the procedure's result is read; if there is no row at all,
                // control falls through to the DB_NO_RESULT 500 response.
                if (await reader.ReadAsync())
                {
                    var status = reader.GetString("Status");

                    // Any Status other than exactly "OK" is treated as a business refusal, and its
                    // underscores become spaces for the message, e.g. "NOT_FOUND" gives "NOT
                    // FOUND".
                    if (status != "OK")
                    {
                        return Ok(new SiparisTransferResponse
                        {
                            success = false,
                            status = status,
                            message = status.Replace("_", " "),
                            faturaNo = req.sipNo,
                            code = "BUSINESS_ERROR"
                        });
                    }

                    // The "as string" cast yields null when FatNo is DBNull or not a string
                    // column, and TryParse then fails.
                    string? fatNoStr = reader["FatNo"] as string;
                    // Parsing round-trips the number, so "00042" becomes 42 and is returned as
                    // "42"; null or non-numeric text falls back to the request's sipNo.
                    uint? fatNo = uint.TryParse(fatNoStr, out var n) ? n : null;

                    return Ok(new SiparisTransferResponse
                    {
                        success = true,
                        status = "OK",
                        message = "Sipariş başarıyla kesinleştirildi",
                        faturaNo = fatNo?.ToString() ?? req.sipNo,
                        code = null
                    });
                }

                return StatusCode(500, new SiparisTransferResponse
                {
                    success = false,
                    status = "ERROR",
                    message = "Procedure result boş",
                    faturaNo = null,
                    code = "DB_NO_RESULT"
                });
            }
            catch (MySqlException myex)
            {
                string code;
                string message;

                // SqlState selects a fixed code and message; a state not listed falls to DB_ERROR,
                // which exposes the state and error code.
                switch (myex.SqlState)
                {
                    // 45000 is the state MySQL gives to a user-raised SIGNAL, which a stored
                    // procedure can use to reject the request.
                    case "45000":
                        code = "BUSINESS_RULE";
                        message = "İş kuralı hatası. DB üzerinde bir şart sağlanmadı.";
                        break;
                    case "23000":
                        code = "DUPLICATE_RECORD";
                        message = "Bu kayıt zaten mevcut. Lüften kontrol ediniz.";
                        break;
                    case "42S02":
                        code = "TABLE_NOT_FOUND";
                        message = "Gerekli DB tablosu bulunamadı.";
                        break;
                    default:
                        code = "DB_ERROR";
                        message = $"DB işlem hatası. State={myex.SqlState}, Error={myex.ErrorCode}";
                        break;
                }

                return StatusCode(500, new SiparisTransferResponse
                {
                    success = false,
                    status = "ERROR",
                    code = code,
                    message = message,
                    faturaNo = req.sipNo
                });
            }
            catch (Exception ex)
            {
                // Any non-MySQL failure returns its raw exception message to the caller.
                return StatusCode(500, new SiparisTransferResponse
                {
                    success = false,
                    status = "ERROR",
                    message = ex.Message,
                    faturaNo = req.sipNo,
                    code = "SERVER_ERROR"
                });
            }
        }
    }
}
