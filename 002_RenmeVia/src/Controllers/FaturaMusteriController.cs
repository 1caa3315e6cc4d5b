/*
 * Serves authenticated HTTP endpoints that search, save and delete invoice customer rows in the
 * adisyon_fatura_musteri MySQL table. Search matches a text on title, tax number or phone and
 * returns at most 20 rows, best matches first. Save first normalizes the body and checks rules
 * that depend on the customer type. It then picks a UUID, either the one given, the one of a row
 * with the same tax number and title, or a new GUID, and updates or inserts that row before
 * reading it back. Each action opens its own connection, and the private database helpers use that
 * open connection.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using System.Data.Common;

namespace RenmeVia.Controllers
{
    [ApiController]
    [Authorize]
    [Route("api/[controller]")]
    public class FaturaMusteriController : ControllerBase
    {
        [HttpGet]
        public async Task<ActionResult<List<InvoiceCustomerInfo>>> Search([FromQuery] string query)
        {
            // A null or blank query becomes an empty string, which makes the "@query = ''"
            // condition true, so the 20 most recently updated rows come back unfiltered.
            var normalizedQuery = (query ?? string.Empty).Trim();
            // For the query "ab", the like value is "%ab%" (contains) and the starts-with value is
            // "ab%" (prefix).
            var likeValue = $"%{normalizedQuery}%";
            var startsWithValue = $"{normalizedQuery}%";
            var items = new List<InvoiceCustomerInfo>();

            await using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // Rows are ranked 0 for an exact title or tax number match, 1 for a title or tax
            // number prefix, and 2 for anything else, such as a phone-only or mid-string match.
            // Ties are broken by newest update time, then by highest ID.
            const string sql = @"SELECT Adisyon_Fatura_Musteri_ID,
       Fatura_Musteri_UUID,
          Musteri_Tipi,
       Unvan,
       Vergi_Dairesi,
       Vergi_No,
       Telefon,
       Eposta,
       Adres,
       Ilce,
       Il,
       Ulke
FROM adisyon_fatura_musteri
WHERE @query = ''
   OR Unvan LIKE @like
   OR Vergi_No LIKE @like
   OR Telefon LIKE @like
ORDER BY CASE
    WHEN @query = '' THEN 0
    WHEN Unvan = @query THEN 0
    WHEN Vergi_No = @query THEN 0
    WHEN Unvan LIKE @startsWith THEN 1
    WHEN Vergi_No LIKE @startsWith THEN 1
    ELSE 2
END,
Guncelleme_Zamani DESC,
Adisyon_Fatura_Musteri_ID DESC
LIMIT 20;";

            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@query", normalizedQuery);
            cmd.Parameters.AddWithValue("@like", likeValue);
            cmd.Parameters.AddWithValue("@startsWith", startsWithValue);

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // ReadInvoiceCustomer derives the customer type again, so stored aliases such as
                // "tuzel" come back as "legal".
                items.Add(ReadInvoiceCustomer(reader));
            }

            return Ok(items);
        }

        [HttpPost]
        public async Task<ActionResult<InvoiceCustomerInfo>> Save([FromBody] InvoiceCustomerInfo body)
        {
            if (body == null)
            {
                return BadRequest("Fatura bilgisi zorunludur.");
            }

            // All checks and writes below use this normalized copy. Its text is trimmed, its tax
            // number holds digits only and its type is "individual" or "legal".
            var normalized = NormalizeInvoiceCustomer(body);
            // When the client sends no recognized type, the type is inferred from the tax number's
            // length. An 11-digit number gives "individual"; any other length gives "legal".
            var isIndividual = IsIndividualCustomer(normalized);
            if (string.IsNullOrWhiteSpace(normalized.CompanyName))
            {
                return BadRequest(isIndividual ? "Ad soyad zorunludur." : "Unvan zorunludur.");
            }

            // A name like "Ali" fails this check, while "Ali Veli" passes.
            if (isIndividual && !HasFirstAndFamilyName(normalized.CompanyName))
            {
                return BadRequest("Sahis/Gercek kisi icin ad ve soyad zorunludur.");
            }

            // A tax office is required only for legal customers.
            if (!isIndividual && string.IsNullOrWhiteSpace(normalized.TaxOffice))
            {
                return BadRequest("Tuzel kisi icin vergi dairesi kodu zorunludur.");
            }

            // The tax number has already been reduced to its digits, so input with no digits at
            // all, such as "abc", fails here.
            if (string.IsNullOrWhiteSpace(normalized.TaxNumber))
            {
                return BadRequest("Vergi numarasi zorunludur.");
            }

            // For example, "123 456 789 01" becomes 11 digits and is valid for an individual. The
            // same number under an explicit "legal" type fails, because legal customers need
            // exactly 10 digits.
            if (!IsValidTaxNumberForCustomerType(normalized))
            {
                return BadRequest(isIndividual
                    ? "Sahis/Gercek kisi icin TCKN 11 haneli sayisal olmalidir."
                    : "Tuzel kisi icin VKN 10 haneli sayisal olmalidir.");
            }

            if (string.IsNullOrWhiteSpace(normalized.Country))
            {
                return BadRequest("Ulke zorunludur.");
            }

            if (string.IsNullOrWhiteSpace(normalized.City))
            {
                return BadRequest("Il zorunludur.");
            }

            if (string.IsNullOrWhiteSpace(normalized.District))
            {
                return BadRequest("Ilce zorunludur.");
            }

            await using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            // When no UUID is sent, the code reuses the UUID of an existing row with the same tax
            // number and title. That way a repeated submission updates the row instead of adding a
            // duplicate; a new GUID is used only when nothing matches.
            if (string.IsNullOrWhiteSpace(normalized.Id))
            {
                normalized.Id = await FindExistingInvoiceCustomerUuidAsync(conn, normalized) ?? Guid.NewGuid().ToString();
            }

            // A UUID sent by the client that is not in the table leads to an insert under that
            // same UUID.
            var existingId = await FindInvoiceCustomerDatabaseIdAsync(conn, normalized.Id);
            // The same local time is used for both the creation and the update timestamps of this
            // save.
            var now = DateTime.Now;
            if (existingId.HasValue)
            {
                // The ID found in the table replaces any DatabaseId the client sent.
                normalized.DatabaseId = existingId.Value;

                const string updateSql = @"UPDATE adisyon_fatura_musteri
SET Unvan = @Unvan,
    Musteri_Tipi = @Musteri_Tipi,
    Vergi_Dairesi = @Vergi_Dairesi,
    Vergi_No = @Vergi_No,
    Telefon = @Telefon,
    Eposta = @Eposta,
    Adres = @Adres,
    Ilce = @Ilce,
    Il = @Il,
    Ulke = @Ulke,
    Guncelleme_Zamani = @Guncelleme_Zamani
WHERE Fatura_Musteri_UUID = @Fatura_Musteri_UUID
LIMIT 1;";
                await using var update = new MySqlCommand(updateSql, conn);
                // This helper also binds @Olusturma_Zamani, but the UPDATE statement never sets
                // that column, so the creation time of an existing row stays unchanged.
                FillInvoiceCustomerParameters(update, normalized, now);
                await update.ExecuteNonQueryAsync();
            }
            else
            {
                const string insertSql = @"INSERT INTO adisyon_fatura_musteri (
    Fatura_Musteri_UUID,
    Musteri_Tipi,
    Unvan,
    Vergi_Dairesi,
    Vergi_No,
    Telefon,
    Eposta,
    Adres,
    Ilce,
    Il,
    Ulke,
    Olusturma_Zamani,
    Guncelleme_Zamani)
VALUES (
    @Fatura_Musteri_UUID,
    @Musteri_Tipi,
    @Unvan,
    @Vergi_Dairesi,
    @Vergi_No,
    @Telefon,
    @Eposta,
    @Adres,
    @Ilce,
    @Il,
    @Ulke,
    @Olusturma_Zamani,
    @Guncelleme_Zamani);";
                await using var insert = new MySqlCommand(insertSql, conn);
                FillInvoiceCustomerParameters(insert, normalized, now);
                await insert.ExecuteNonQueryAsync();
                // The new row's auto-increment key is read back from the command that inserted it.
                normalized.DatabaseId = Convert.ToInt32(insert.LastInsertedId);
            }

            // The row is read back so the response shows stored values, such as NULL optional
            // fields returned as empty strings. The normalized object is returned only when the
            // read finds no row.
            var saved = await LoadInvoiceCustomerAsync(conn, normalized.Id);
            return Ok(saved ?? normalized);
        }

        [HttpDelete("{uuid}")]
        public async Task<ActionResult> Delete(string uuid)
        {
            // The UUID is trimmed before matching. The success message is returned whether or not
            // a row was deleted, because the affected count is not checked.
            if (string.IsNullOrWhiteSpace(uuid))
            {
                return BadRequest("UUID zorunludur.");
            }

            await using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync();

            const string sql = "DELETE FROM adisyon_fatura_musteri WHERE Fatura_Musteri_UUID = @uuid LIMIT 1";
            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@uuid", uuid.Trim());
            await cmd.ExecuteNonQueryAsync();

            return Ok(new { message = "Musteri silindi." });
        }

        /// <summary>
        /// Builds a new object and leaves the source unchanged. Null strings become empty strings
        /// and a blank country becomes "Turkiye". The type is derived from the raw tax number,
        /// which NormalizeCustomerType reduces to digits itself.
        /// </summary>
        private static InvoiceCustomerInfo NormalizeInvoiceCustomer(InvoiceCustomerInfo source)
        {
            return new InvoiceCustomerInfo
            {
                Id = (source.Id ?? string.Empty).Trim(),
                DatabaseId = source.DatabaseId,
                CustomerType = NormalizeCustomerType(source.CustomerType, source.TaxNumber),
                CompanyName = (source.CompanyName ?? string.Empty).Trim(),
                TaxOffice = (source.TaxOffice ?? string.Empty).Trim(),
                TaxNumber = NormalizeTaxNumber(source.TaxNumber),
                Phone = (source.Phone ?? string.Empty).Trim(),
                EMail = (source.EMail ?? string.Empty).Trim(),
                Address = (source.Address ?? string.Empty).Trim(),
                District = (source.District ?? string.Empty).Trim(),
                City = (source.City ?? string.Empty).Trim(),
                Country = string.IsNullOrWhiteSpace(source.Country) ? "Turkiye" : source.Country.Trim()
            };
        }

        private static string NormalizeTaxNumber(string taxNumber)
        {
            // Keeps only digit characters, so "12-34 5" becomes "12345" and null becomes an empty
            // string.
            return new string((taxNumber ?? string.Empty).Where(char.IsDigit).ToArray());
        }

        private static string NormalizeCustomerType(string customerType, string taxNumber)
        {
            // Matching is case-insensitive after trimming. "Sahis", "real" or "1" map to
            // "individual", and "Corporate", "tuzel" or "2" map to "legal".
            var normalized = (customerType ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized is "individual" or "real" or "sahis" or "gercek" or "1")
            {
                return "individual";
            }

            if (normalized is "legal" or "corporate" or "tuzel" or "2")
            {
                return "legal";
            }

            // For an unrecognized or empty type, the 11 digits of "12345678901" give "individual",
            // while 10 digits or an empty number give "legal".
            return NormalizeTaxNumber(taxNumber).Length == 11 ? "individual" : "legal";
        }

        private static bool IsIndividualCustomer(InvoiceCustomerInfo customer)
        {
            // Compares against the canonical value set by NormalizeCustomerType.
            return string.Equals(customer.CustomerType, "individual", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsValidTaxNumberForCustomerType(InvoiceCustomerInfo customer)
        {
            var taxNumber = NormalizeTaxNumber(customer.TaxNumber);
            return IsIndividualCustomer(customer) ? taxNumber.Length == 11 : taxNumber.Length == 10;
        }

        private static bool HasFirstAndFamilyName(string fullName)
        {
            // Splits on spaces only, dropping empty entries, so "Ali  Veli" gives two parts.
            var parts = (fullName ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return parts.Length >= 2;
        }

        /// <summary>
        /// The reader must already be positioned on a row. The type, title, tax office and tax
        /// number columns are read with no null check. Nullable optional columns become empty
        /// strings, and a NULL country becomes "Turkiye".
        /// </summary>
        private static InvoiceCustomerInfo ReadInvoiceCustomer(MySqlDataReader reader)
        {
            return new InvoiceCustomerInfo
            {
                Id = reader.GetString("Fatura_Musteri_UUID"),
                DatabaseId = reader.GetInt32("Adisyon_Fatura_Musteri_ID"),
                CustomerType = NormalizeCustomerType(reader.GetString("Musteri_Tipi"), reader.GetString("Vergi_No")),
                CompanyName = reader.GetString("Unvan"),
                TaxOffice = reader.GetString("Vergi_Dairesi"),
                TaxNumber = reader.GetString("Vergi_No"),
                Phone = reader.IsDBNull(reader.GetOrdinal("Telefon")) ? string.Empty : reader.GetString("Telefon"),
                EMail = reader.IsDBNull(reader.GetOrdinal("Eposta")) ? string.Empty : reader.GetString("Eposta"),
                Address = reader.IsDBNull(reader.GetOrdinal("Adres")) ? string.Empty : reader.GetString("Adres"),
                District = reader.IsDBNull(reader.GetOrdinal("Ilce")) ? string.Empty : reader.GetString("Ilce"),
                City = reader.IsDBNull(reader.GetOrdinal("Il")) ? string.Empty : reader.GetString("Il"),
                Country = reader.IsDBNull(reader.GetOrdinal("Ulke")) ? "Turkiye" : reader.GetString("Ulke")
            };
        }

        /// <summary>
        /// Used for both the insert and the update. Blank optional fields are stored as NULL rather
        /// than as empty strings, and a blank country is stored as "Turkiye".
        /// </summary>
        private static void FillInvoiceCustomerParameters(MySqlCommand command, InvoiceCustomerInfo customer, DateTime now)
        {
            command.Parameters.AddWithValue("@Fatura_Musteri_UUID", customer.Id);
            command.Parameters.AddWithValue("@Musteri_Tipi", customer.CustomerType);
            command.Parameters.AddWithValue("@Unvan", customer.CompanyName);
            command.Parameters.AddWithValue("@Vergi_Dairesi", customer.TaxOffice);
            command.Parameters.AddWithValue("@Vergi_No", customer.TaxNumber);
            command.Parameters.AddWithValue("@Telefon", string.IsNullOrWhiteSpace(customer.Phone) ? DBNull.Value : customer.Phone);
            command.Parameters.AddWithValue("@Eposta", string.IsNullOrWhiteSpace(customer.EMail) ? DBNull.Value : customer.EMail);
            command.Parameters.AddWithValue("@Adres", string.IsNullOrWhiteSpace(customer.Address) ? DBNull.Value : customer.Address);
            command.Parameters.AddWithValue("@Ilce", string.IsNullOrWhiteSpace(customer.District) ? DBNull.Value : customer.District);
            command.Parameters.AddWithValue("@Il", string.IsNullOrWhiteSpace(customer.City) ? DBNull.Value : customer.City);
            command.Parameters.AddWithValue("@Ulke", string.IsNullOrWhiteSpace(customer.Country) ? "Turkiye" : customer.Country);
            command.Parameters.AddWithValue("@Olusturma_Zamani", now);
            command.Parameters.AddWithValue("@Guncelleme_Zamani", now);
        }

        /// <summary>
        /// Returns the auto-increment key of the row with this UUID, or null when no row matches.
        /// </summary>
        private static async Task<int?> FindInvoiceCustomerDatabaseIdAsync(MySqlConnection conn, string invoiceCustomerUuid)
        {
            const string sql = @"SELECT Adisyon_Fatura_Musteri_ID
FROM adisyon_fatura_musteri
WHERE Fatura_Musteri_UUID = @uuid
LIMIT 1;";
            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@uuid", invoiceCustomerUuid);
            var result = await cmd.ExecuteScalarAsync();
            return result == null || result == DBNull.Value ? null : Convert.ToInt32(result);
        }

        /// <summary>
        /// Needs an exact match on both the digit-only tax number and the trimmed title. If several
        /// rows match, it returns whichever one MySQL finds first.
        /// </summary>
        private static async Task<string?> FindExistingInvoiceCustomerUuidAsync(MySqlConnection conn, InvoiceCustomerInfo customer)
        {
            const string sql = @"SELECT Fatura_Musteri_UUID
FROM adisyon_fatura_musteri
WHERE Vergi_No = @Vergi_No
  AND Unvan = @Unvan
LIMIT 1;";
            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@Vergi_No", customer.TaxNumber);
            cmd.Parameters.AddWithValue("@Unvan", customer.CompanyName);
            var result = await cmd.ExecuteScalarAsync();
            return result == null || result == DBNull.Value ? null : result.ToString();
        }

        /// <summary>
        /// Returns null when no row has this UUID; otherwise it maps the first row through
        /// ReadInvoiceCustomer.
        /// </summary>
        private static async Task<InvoiceCustomerInfo?> LoadInvoiceCustomerAsync(MySqlConnection conn, string invoiceCustomerUuid)
        {
            const string sql = @"SELECT Adisyon_Fatura_Musteri_ID,
       Fatura_Musteri_UUID,
          Musteri_Tipi,
       Unvan,
       Vergi_Dairesi,
       Vergi_No,
       Telefon,
       Eposta,
       Adres,
       Ilce,
       Il,
       Ulke
FROM adisyon_fatura_musteri
WHERE Fatura_Musteri_UUID = @uuid
LIMIT 1;";
            await using var cmd = new MySqlCommand(sql, conn);
            cmd.Parameters.AddWithValue("@uuid", invoiceCustomerUuid);

            await using var reader = await cmd.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return null;
            }

            return ReadInvoiceCustomer(reader);
        }
    }
}
