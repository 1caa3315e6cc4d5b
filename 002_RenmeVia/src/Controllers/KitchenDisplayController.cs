/*
 * Serves a kitchen display for restaurant orders, with four parts: an HTML screen picker, a
 * self-contained browser page, a JSON feed of pending order lines and two endpoints that mark
 * lines as done. The data endpoints take no session. Each one re-checks HTTP Basic credentials
 * against the local user table through ResolveUserIdAsync, so the page keeps the encoded
 * credentials in sessionStorage and sends them on every fetch. GetOrders runs several queries on
 * one connection and joins their results in memory, keeping only lines routed to one of the
 * caller's active printers. MarkComplete and MarkMasaComplete write rows to kds_siparis_durum, and
 * GetOrders reads that table on the page's next poll to hide those lines.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Security;
using System.Data.Common;
using System.Text;
using System.Text.Encodings.Web;

namespace RenmeVia.Controllers;

/// <summary>
/// AllowAnonymous turns off framework authorization for every action here. The auth, orders,
/// complete and complete-masa actions check credentials themselves, while the picker, screen and
/// html actions take none. Every action gets the CORS policy registered as "KdsOpen", which governs
/// the page's fetches when a downloaded copy runs from a different origin than this server.
/// </summary>
[AllowAnonymous]
[EnableCors("KdsOpen")]
[ApiController]
[Route("api/[controller]")]
public class KitchenDisplayController : ControllerBase
{
    /// <summary>
    /// Resolves the caller from an HTTP Basic header on every request; no session is kept. Returns
    /// the user UUID only when the user exists, is not deleted and the password verifies. Returns
    /// null for a missing or malformed header, an unknown user or a wrong password. Database
    /// errors are thrown to the caller.
    /// </summary>
    private async Task<string?> ResolveUserIdAsync(CancellationToken ct)
    {
        // A missing header becomes an empty string, which fails the prefix test below and yields
        // null instead of throwing.
        var authHeader = Request.Headers.Authorization.ToString();
        // The scheme match ignores case, so "basic " is accepted as well as "Basic ".
        if (!authHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
        // Bad base64 throws FormatException inside this block. The exception filter on the catch
        // turns that and any other non-database error into null, while a DbException propagates to
        // the action and becomes a server error.
        try
        {
            // Only the text after the six-character prefix is decoded, with surrounding whitespace
            // trimmed.
            var decoded = Convert.FromBase64String(authHeader["Basic ".Length..].Trim());
            // The split stops at the first colon, so a password may contain colons: "cook:a:b"
            // gives username "cook" and password "a:b". UTF-8 decoding matches the page, which
            // percent-encodes and unescapes before btoa so that non-ASCII characters reach the
            // server as UTF-8 bytes.
            var parts = Encoding.UTF8.GetString(decoded).Split(':', 2);
            // A decoded value with no colon gives one part and is treated as no credentials.
            if (parts.Length != 2) return null;
            var username = parts[0];
            var password = parts[1];

            // Opens a fresh connection for each check; the using declaration closes it when the
            // method returns, on every path.
            using var conn = DatabaseHelper.GetConnection();
            await conn.OpenAsync(ct);

            // Soft-deleted users are skipped, and LIMIT 1 takes whichever single row the server
            // returns if several share a username.
            using var cmd = new MySqlCommand(
                "SELECT Local_Kullanici_UUID, Parola FROM local_kullanici WHERE Kullanici_Adi = @u AND isDeleted = 0 LIMIT 1", conn);
            // The username is sent as a parameter, never spliced into the SQL text.
            cmd.Parameters.AddWithValue("@u", username);
            using var reader = await cmd.ExecuteReaderAsync(ct);
            // An unknown or deleted username yields null, the same result as a wrong password, so
            // callers cannot tell the two apart.
            if (!await reader.ReadAsync(ct)) return null;
            var userId = reader.GetString(0);
            // Column 1 holds the stored password hash, which is handed to PasswordHasher.Verify as
            // is.
            var storedHash = reader.GetString(1);
            // The UUID is returned only when Verify accepts the plain password against the stored
            // hash; otherwise the result is null.
            return PasswordHasher.Verify(storedHash, password) ? userId : null;
        }
        catch (Exception ex) when (ex is not DbException) { return null; }
    }

    /// <summary>
    /// The page's login form calls this once to test credentials. It returns 401 when they fail and
    /// otherwise { userId }. The page treats any 2xx as success, then stores the credentials and
    /// starts polling.
    /// </summary>
    [HttpGet("auth")]
    public async Task<IActionResult> CheckAuth(CancellationToken ct)
    {
        var userId = await ResolveUserIdAsync(ct);
        // Null covers a missing header, a malformed header, an unknown user and a wrong password
        // alike.
        if (userId == null) return Unauthorized();
        return Ok(new { userId });
    }

    /// <summary>
    /// Builds the pending-line list for the caller. The steps are: the user's printers, the routing
    /// maps, never-print products, approved lines of unpaid orders, their options in one batch, and
    /// lines already completed on the user's printers. The filter loop then drops completed,
    /// never-print and foreign-routed lines. The page polls this every five seconds.
    /// </summary>
    [HttpGet("orders")]
    public async Task<IActionResult> GetOrders(CancellationToken ct)
    {
        var userId = await ResolveUserIdAsync(ct);
        // Every poll re-verifies the password, because the page keeps no session.
        if (userId == null) return Unauthorized();

        // One connection serves every query below in turn. Each reader sits in its own using scope
        // and is disposed before the next command runs, because MySqlConnector allows only one
        // open reader per connection.
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(ct);

        // kullanıcının yazıcıları
        var userPrinters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only active, non-deleted printers owned by this user count. The set compares
        // case-insensitively, matching the later Contains checks on assigned printer UUIDs.
        await using (var cmd = new MySqlCommand(
            "SELECT Yazici_UUID FROM yazici WHERE Local_Kullanici_UUID = @uid AND isDeleted = 0 AND Aktif = 1", conn))
        {
            cmd.Parameters.AddWithValue("@uid", userId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                userPrinters.Add(r.GetString(0));
        }

        // With no printers no line could pass the routing check at the end, so the method returns
        // an empty JSON array and skips the remaining queries.
        if (userPrinters.Count == 0)
            return Ok(Array.Empty<object>());

        // Ürün/kategori -> yazıcı haritası
        var productMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A routing row may carry a product UUID, a category UUID or both; each non-null one is
        // entered in its own map.
        var categoryMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Routing rows for all users are loaded. Ownership is enforced later, when the chosen
        // printer must be in userPrinters. When two rows name the same product or category, the
        // later row read overwrites the earlier one, and with no ORDER BY that read order is
        // whatever the server returns.
        await using (var cmd = new MySqlCommand(
            "SELECT Urun_UUID, Urun_Kategori_UUID, Yazici_UUID FROM urun_yazici WHERE isDeleted = 0", conn))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // GetString by column name resolves the ordinal on each call.
                var printerId = r.GetString("Yazici_UUID");
                // A null product column means this row routes by category only.
                if (!r.IsDBNull(r.GetOrdinal("Urun_UUID")))
                    productMap[r.GetString("Urun_UUID")] = printerId;
                if (!r.IsDBNull(r.GetOrdinal("Urun_Kategori_UUID")))
                    categoryMap[r.GetString("Urun_Kategori_UUID")] = printerId;
            }
        }

        // urun.Yazdirilmasin = 1 olanlar karta düsmesin
        var neverPrint = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Products flagged Yazdirilmasin = 1 are collected so their lines never reach a kitchen
        // card.
        await using (var cmd = new MySqlCommand(
            "SELECT Urun_UUID FROM urun WHERE Yazdirilmasin = 1 AND isDeleted = 0", conn))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                neverPrint.Add(r.GetString(0));
        }

        // Onaylı siparis detayları
        var lines = new List<KdsOrderItem>();
        // Selects approved lines of unpaid orders that have a table. The LEFT JOIN on urun keeps
        // lines whose product row is missing, with a null category, and COALESCE turns a null note
        // into an empty string. Masa_No sorts as text here, so "10" precedes "2". The page
        // re-sorts its cards numerically.
        await using (var cmd = new MySqlCommand(
            @"SELECT sd.Siparis_Detay_UUID, sd.Siparis_UUID, sd.Urun_UUID,
                     u.Urun_Kategori_UUID, sd.Urun_Adi, sd.Miktar, sd.Birim,
                     COALESCE(sd.Aciklama, '') AS Aciklama,
                     sd.Sira, s.Siparis_Tarih, m.Masa_No
FROM siparis_detay sd
INNER JOIN siparis s ON s.Siparis_UUID = sd.Siparis_UUID AND s.Odendi = 0
INNER JOIN masa m ON m.Masa_UUID = s.Masa_UUID
LEFT JOIN urun u ON u.Urun_UUID = sd.Urun_UUID
WHERE sd.Onaylandi = 1
ORDER BY m.Masa_No, s.Siparis_Tarih, sd.Sira, sd.Urun_Adi;", conn))
        {
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                // Nullable columns are tested with IsDBNull before reading, because GetString
                // throws on a database NULL. Aciklama needs no test, thanks to the COALESCE in the
                // query.
                lines.Add(new KdsOrderItem
                {
                    SiparisDetayUuid = r.GetString("Siparis_Detay_UUID"),
                    SiparisUuid      = r.GetString("Siparis_UUID"),
                    UrunUuid         = r.IsDBNull(r.GetOrdinal("Urun_UUID")) ? null : r.GetString("Urun_UUID"),
                    KategoriUuid     = r.IsDBNull(r.GetOrdinal("Urun_Kategori_UUID")) ? null : r.GetString("Urun_Kategori_UUID"),
                    UrunAdi          = r.GetString("Urun_Adi"),
                    Miktar           = r.GetDecimal("Miktar"),
                    Birim            = r.IsDBNull(r.GetOrdinal("Birim")) ? null : r.GetString("Birim"),
                    Aciklama         = r.GetString("Aciklama"),
                    SiparisTarih     = r.GetDateTime("Siparis_Tarih"),
                    MasaNo           = r.GetString("Masa_No"),
                });
            }
        }

        // Seçenekleri tek sorguda çek (N+1 yerine)
        var detayUuids = lines.Select(l => l.SiparisDetayUuid).ToList();
        // Maps each line UUID to its option names, case-insensitively, so a line can be looked up
        // whatever casing its UUID comes back in.
        var optionsMap = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // An empty IN () list is invalid SQL, so the options query runs only when there is at
        // least one line.
        if (detayUuids.Count > 0)
        {
            // Builds one placeholder per line, so three lines give "@oid0, @oid1, @oid2". The
            // placeholder count grows with the number of pending lines.
            var p = detayUuids.Select((_, i) => $"@oid{i}").ToList();
            var inClause = string.Join(", ", p);
            await using var cmd = new MySqlCommand(
                $"SELECT Siparis_Detay_UUID, Secenek_Adi FROM siparis_detay_secenek WHERE Siparis_Detay_UUID IN ({inClause}) ORDER BY Secenek_Adi;", conn);
            // Names and values are paired by the same index k, so p[k] is bound to detayUuids[k].
            for (int k = 0; k < detayUuids.Count; k++)
                cmd.Parameters.AddWithValue(p[k], detayUuids[k]);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                var uuid = r.GetString(0);
                // Groups the rows by line UUID and creates each list on first sight. Within a list
                // the options keep the alphabetical order from ORDER BY.
                if (!optionsMap.TryGetValue(uuid, out var list))
                {
                    list = new List<string>();
                    optionsMap[uuid] = list;
                }
                list.Add(r.GetString(1));
            }
        }

        // Tamamlanmış KDS satirları
        var completedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // userPrinters is non-empty here, because of the early return above, so the IN list always
        // has at least one placeholder.
        if (userPrinters.Count > 0)
        {
            // Two printers give "@p0, @p1".
            var p = userPrinters.Select((_, i) => $"@p{i}").ToList();
            var inClause = string.Join(", ", p);
            await using var cmd = new MySqlCommand(
                $"SELECT Siparis_Detay_UUID FROM kds_siparis_durum WHERE Yazici_UUID IN ({inClause}) AND Tamamlandi = 1;", conn);
            // Copying the set to a list fixes one enumeration order, so each placeholder is bound
            // to the matching printer.
            var printerList = userPrinters.ToList();
            for (int k = 0; k < printerList.Count; k++)
                cmd.Parameters.AddWithValue(p[k], printerList[k]);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            // A line counts as done if it was completed on any of this user's printers, not only
            // on the printer it routes to now.
            while (await r.ReadAsync(ct))
                completedSet.Add(r.GetString(0));
        }

        // Tamamlanan ve yazdirilmaz kalemleri filtrele, sonucu birlestir
        var result = new List<object>();
        foreach (var l in lines)
        {
            // Never-print products are dropped first; a line with no product UUID cannot match and
            // goes on.
            if (!string.IsNullOrWhiteSpace(l.UrunUuid) && neverPrint.Contains(l.UrunUuid))
                continue;
            // Lines that MarkComplete or MarkMasaComplete have recorded are left out of the feed.
            // The page shows them ticked only from its own local cache.
            if (completedSet.Contains(l.SiparisDetayUuid))
                continue;

            // A product route beats a category route. If a product routes to printer A and its
            // category to printer B, the line goes to A. The category is used only when the
            // product has no route of its own.
            string? assignedPrinter = null;
            if (!string.IsNullOrWhiteSpace(l.UrunUuid) && productMap.TryGetValue(l.UrunUuid, out var pp))
                assignedPrinter = pp;
            else if (!string.IsNullOrWhiteSpace(l.KategoriUuid) && categoryMap.TryGetValue(l.KategoriUuid, out var cp))
                assignedPrinter = cp;

            // Lines that route nowhere, or to a printer owned by another user, do not appear for
            // this caller.
            if (string.IsNullOrWhiteSpace(assignedPrinter) || !userPrinters.Contains(assignedPrinter))
                continue;

            // options stays null for a line with no options and becomes an empty list in the
            // output, so the page always receives an array.
            optionsMap.TryGetValue(l.SiparisDetayUuid, out var options);

            // The lowercase snake_case property names become the JSON keys the page reads, such as
            // siparis_detay_uuid, yazici_uuid and secenekler. The output keeps the SQL order of
            // table number, order time, sequence and name.
            result.Add(new
            {
                siparis_detay_uuid = l.SiparisDetayUuid,
                siparis_uuid       = l.SiparisUuid,
                masa_no            = l.MasaNo,
                urun_adi           = l.UrunAdi,
                miktar             = l.Miktar,
                birim              = l.Birim,
                aciklama           = l.Aciklama,
                siparis_tarih      = l.SiparisTarih,
                yazici_uuid        = assignedPrinter,
                secenekler         = options ?? new List<string>(),
            });
        }

        return Ok(result);
    }

    /// <summary>
    /// The leading slash makes this an absolute route at /kds, outside api/KitchenDisplay. It lists
    /// every active, non-deleted printer that has an owning user, across all users, as links to its
    /// screen page, and it asks for no credentials.
    /// </summary>
    [HttpGet("/kds")]
    public async Task<IActionResult> ScreenPicker(CancellationToken ct)
    {
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(ct);
        // SÖZLÜK: y = yazici (printer table)
        await using var cmd = new MySqlCommand(
            @"SELECT y.Yazici_UUID, COALESCE(y.Yazici_Adi, 'Ekran') AS Ad
              FROM yazici y
              WHERE y.Local_Kullanici_UUID IS NOT NULL
                AND y.isDeleted = 0
                AND y.Aktif = 1
              ORDER BY y.Yazici_Adi", conn);

        // Holds the (UUID, display name) pairs in query order; COALESCE supplies "Ekran" when a
        // printer has no name.
        var screens = new List<(string id, string ad)>();
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
                screens.Add((r.GetString(0), r.GetString(1)));
        }

        // The base URL is rebuilt from the request's scheme and Host header, so the links point
        // back at whatever host name the browser used.
        var scheme  = Request.Scheme;
        var host    = Request.Host.Value;
        var baseUrl = $"{scheme}://{host}";

        var sb = new StringBuilder();
        foreach (var (id, ad) in screens)
        {
            // The printer UUID is placed straight into the path; the whole URL is HTML-encoded in
            // the next step.
            var url = baseUrl + $"/api/KitchenDisplay/screen/{id}";
            // Both the href and the printer name are HTML-encoded, so quotes or angle brackets in
            // a name cannot break the card markup.
            sb.Append($"<a href=\"{System.Net.WebUtility.HtmlEncode(url)}\" class=\"card\">{System.Net.WebUtility.HtmlEncode(ad)}</a>");
        }

        // An empty result shows a single message instead of an empty grid.
        if (screens.Count == 0)
            sb.Append("<p class=\"empty\">Henüz ekran yazıcı tanımlanmamış.</p>");

        // Interpolated verbatim string: CSS braces are doubled to stay literal, quotes are
        // doubled, and {sb} inserts the cards built above.
        var html = $@"<!DOCTYPE html>
<html lang=""tr"">
<head>
<meta charset=""UTF-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>Mutfak Ekranı</title>
<style>
*{{box-sizing:border-box;margin:0;padding:0}}
body{{font-family:system-ui,sans-serif;background:#1a1a2e;min-height:100vh;display:flex;flex-direction:column;align-items:center;justify-content:center;padding:32px}}
h1{{color:#fff;font-size:1.5rem;margin-bottom:32px;opacity:.8}}
.grid{{display:flex;flex-wrap:wrap;gap:16px;justify-content:center}}
.card{{display:block;background:#16213e;color:#e2e8f0;border:2px solid #0f3460;border-radius:16px;padding:32px 48px;font-size:1.4rem;font-weight:600;text-decoration:none;transition:border-color .2s,background .2s}}
.card:hover{{background:#0f3460;border-color:#e94560}}
.empty{{color:#888;font-size:1rem}}
</style>
</head>
<body>
<h1>Mutfak Ekranı Seç</h1>
<div class=""grid"">{sb}</div>
</body>
</html>";
        return Content(html, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Serves the display page for a printer that exists, has an owner and is not deleted. Unlike
    /// the picker, this check ignores Aktif, so an inactive printer's URL still loads the page.
    /// </summary>
    [HttpGet("screen/{yaziciUuid}")]
    public async Task<IActionResult> ServeScreen(string yaziciUuid, CancellationToken ct)
    {
        // A whitespace-only segment gets 400 before any database work.
        if (string.IsNullOrWhiteSpace(yaziciUuid)) return BadRequest();
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand(
            "SELECT 1 FROM yazici WHERE Yazici_UUID = @uid AND Local_Kullanici_UUID IS NOT NULL AND isDeleted = 0 LIMIT 1", conn);
        // The route value is trimmed before lookup, so surrounding spaces in the URL still match.
        cmd.Parameters.AddWithValue("@uid", yaziciUuid.Trim());
        // ExecuteScalarAsync gives null when no row matches, which becomes 404; a match returns
        // the literal 1.
        var exists = await cmd.ExecuteScalarAsync(ct);
        if (exists == null) return NotFound();

        var scheme  = Request.Scheme;
        var host    = Request.Host.Value;
        var baseUrl = $"{scheme}://{host}";
        // KdsBuildHtml embeds baseUrl as BASE_URL, escaped by JavaScriptEncoder so it cannot end
        // the script string. The page shows a login form and builds Basic credentials with btoa,
        // checking them against the auth endpoint. On success it saves them in sessionStorage, so
        // reopening in the same tab logs in without the form. It then polls /orders every 5000 ms,
        // skips a poll while one is running, and logs out on a 401.
        var html    = KdsBuildHtml(baseUrl);
        // The page is the same for every printer UUID, because only baseUrl goes into it. Which
        // lines appear depends solely on the credentials typed into it, since GetOrders filters by
        // that user's printers.
        return Content(html, "text/html; charset=utf-8");
    }

    /// <summary>
    /// Runs the same existence check as ServeScreen, then returns the same page as a downloadable
    /// file. Because BASE_URL is absolute, a copy opened from disk still calls back to this server.
    /// </summary>
    [HttpGet("html/{yaziciUuid}")]
    public async Task<IActionResult> DownloadHtml(string yaziciUuid, CancellationToken ct)
    {
        // Same guard as ServeScreen: a blank printer UUID gets 400.
        if (string.IsNullOrWhiteSpace(yaziciUuid)) return BadRequest();
        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(ct);
        await using var cmd = new MySqlCommand(
            "SELECT 1 FROM yazici WHERE Yazici_UUID = @uid AND Local_Kullanici_UUID IS NOT NULL AND isDeleted = 0 LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@uid", yaziciUuid.Trim());
        var exists = await cmd.ExecuteScalarAsync(ct);
        // An unknown, ownerless or deleted printer gets 404 instead of a file.
        if (exists == null) return NotFound();

        var scheme  = Request.Scheme;
        var host    = Request.Host.Value;
        var baseUrl = $"{scheme}://{host}";
        // The page renders one card per masa_no|siparis_uuid pair. Cards are sorted numerically
        // when both table numbers parse as integers and with Turkish collation otherwise. Inside a
        // card, lines are grouped by product name, sorted options and note; a group with several
        // lines can be expanded, and its open state survives refreshes through a stable id. A
        // sidebar totals every pending line by the same key, largest quantity first.
        var html    = KdsBuildHtml(baseUrl);
        // Encodes the page as UTF-8 to match the charset in both the content type and the page's
        // meta tag.
        var bytes   = Encoding.UTF8.GetBytes(html);
        // The header is set by hand because File(bytes, contentType) with no file name does not
        // add Content-Disposition. "attachment" makes browsers save the page as kds-ekran.html
        // instead of showing it.
        Response.Headers["Content-Disposition"] = $"attachment; filename=\"kds-ekran.html\"";
        return File(bytes, "text/html; charset=utf-8");
    }

    // SÖZLÜK: KdsBuildHtml = KDS (Kitchen Display System) HTML generator
    private static string KdsBuildHtml(string baseUrl) => @"<!DOCTYPE html>
<html lang=""tr"">
<head>
<meta charset=""UTF-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<title>KDS - Mutfak Ekrani</title>
<style>
*{box-sizing:border-box;margin:0;padding:0}
body{font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',sans-serif;background:#111;color:#eee;min-height:100vh}
#login-screen{display:flex;align-items:center;justify-content:center;min-height:100vh;background:#111}
.login-card{background:#1c1c1e;border:1px solid #2c2c2e;border-radius:14px;padding:28px 32px;width:320px}
.login-card h1{font-size:1.1rem;font-weight:700;color:#f0f0f0;margin-bottom:20px;text-align:center;letter-spacing:.02em}
.login-card label{display:block;font-size:.75rem;color:#888;margin-bottom:4px;margin-top:14px}
.login-card input{width:100%;background:#2c2c2e;border:1px solid #3a3a3c;border-radius:8px;padding:9px 12px;color:#f0f0f0;font-size:.9rem;outline:none}
.login-card input:focus{border-color:#0a84ff}
.login-btn{width:100%;margin-top:20px;padding:10px;background:#0a84ff;border:none;border-radius:8px;color:#fff;font-size:.9rem;font-weight:600;cursor:pointer}
.login-btn:disabled{opacity:.5;cursor:not-allowed}
.login-err{color:#ff453a;font-size:.78rem;margin-top:10px;text-align:center;min-height:18px}
#kds-screen{display:none;flex-direction:column;min-height:100vh}
.kds-header{display:flex;align-items:center;justify-content:space-between;padding:8px 14px;background:#1c1c1e;border-bottom:1px solid #2c2c2e;position:sticky;top:0;z-index:10}
.kds-header-title{font-size:.85rem;font-weight:700;color:#f0f0f0}
.kds-header-meta{font-size:.72rem;color:#888}
.kds-logout-btn{font-size:.72rem;padding:4px 10px;background:transparent;border:1px solid #3a3a3c;border-radius:6px;color:#888;cursor:pointer}
.kds-logout-btn:hover{border-color:#ff453a;color:#ff453a}
.kds-body{display:flex;flex:1;min-height:0}
.kds-grid{flex:1;display:flex;flex-wrap:wrap;gap:10px;padding:12px;align-content:flex-start;overflow:auto}
.order-card{background:#1c1c1e;border:1px solid #2c2c2e;border-radius:10px;width:230px;min-width:200px;flex:0 0 auto;display:flex;flex-direction:column;overflow:hidden}
.order-card-header{padding:7px 10px;background:#2c2c2e;display:flex;align-items:center;justify-content:space-between;gap:6px}
.order-card-masa{font-size:.8rem;font-weight:700;color:#f0f0f0}
.order-card-time{font-size:.68rem;color:#888}
.order-card-body{padding:6px 8px;flex:1;display:flex;flex-direction:column;gap:4px}
.order-group{border-radius:6px;background:#111;border:1px solid #2c2c2e;overflow:hidden}
.order-group-header{display:flex;align-items:center;gap:6px;padding:4px 6px;cursor:pointer}
.order-group-qty{font-size:.8rem;font-weight:700;color:#ff9f0a;min-width:22px;text-align:right;flex-shrink:0}
.order-group-info{flex:1;min-width:0}
.order-group-name{font-size:.8rem;font-weight:600;color:#f0f0f0;word-break:break-word}
.order-group-opts{font-size:.68rem;color:#8e8e93;margin-top:1px;word-break:break-word}
.order-group-note{font-size:.68rem;color:#ffd60a;margin-top:1px;word-break:break-word}
.order-group-toggle{font-size:.65rem;color:#666;flex-shrink:0;white-space:nowrap}
.order-group-done-btn{flex-shrink:0;padding:3px 8px;background:#1e3a1e;border:1px solid #30d158;color:#30d158;border-radius:5px;font-size:.68rem;font-weight:600;cursor:pointer;transition:background .15s}
.order-group-done-btn:hover{background:#30d158;color:#111}
.order-group-detail{display:none;flex-direction:column;gap:3px;padding:0 6px 6px 6px;border-top:1px solid #2c2c2e;margin-top:2px}
.order-group.expanded .order-group-detail{display:flex}
.order-item{display:flex;align-items:center;gap:8px;padding:4px 6px;border-radius:6px;background:#1c1c1e;border:1px solid #2c2c2e}
.order-item-qty{font-size:.8rem;font-weight:700;color:#ff9f0a;min-width:22px;text-align:right;flex-shrink:0;padding-top:1px}
.order-item-info{flex:1;min-width:0}
.order-item-name{font-size:.8rem;font-weight:600;color:#f0f0f0;word-break:break-word}
.order-item-opts{font-size:.68rem;color:#8e8e93;margin-top:1px;word-break:break-word}
.order-item-note{font-size:.68rem;color:#ffd60a;margin-top:1px;word-break:break-word}
.order-item.completed{opacity:.6}
.order-item.completed .order-item-name{text-decoration:line-through}
.order-item-checkbox{flex-shrink:0;width:30px;height:30px;border-radius:7px;border:2px solid #30d158;background:transparent;cursor:pointer;display:flex;align-items:center;justify-content:center;font-size:18px;font-weight:700;color:#111;transition:background .15s,border-color .15s;padding:0}
.order-item-checkbox:hover{background:rgba(48,209,88,0.18)}
.order-item-checkbox.checked{background:#30d158;border-color:#30d158;cursor:default}
.order-item-checkbox:disabled{cursor:default}
.order-card-footer{padding:5px 8px;border-top:1px solid #2c2c2e}
.order-masa-done-btn{width:100%;padding:5px;background:#1e3a1e;border:1px solid #30d158;color:#30d158;border-radius:6px;font-size:.72rem;font-weight:700;cursor:pointer;transition:background .15s}
.order-masa-done-btn:hover{background:#30d158;color:#111}
.kds-empty{display:flex;align-items:center;justify-content:center;flex:1;color:#3a3a3c;font-size:1rem;padding:40px}
.spinner{width:18px;height:18px;border:2px solid #3a3a3c;border-top-color:#0a84ff;border-radius:50%;animation:spin .7s linear infinite;display:inline-block;vertical-align:middle}
@keyframes spin{to{transform:rotate(360deg)}}
.kds-side{width:240px;flex-shrink:0;background:#1c1c1e;border-left:1px solid #2c2c2e;display:flex;flex-direction:column;padding:10px;gap:8px;overflow:auto}
.kds-side h2{font-size:.72rem;color:#888;text-transform:uppercase;letter-spacing:.04em}
.kds-side-list{display:flex;flex-direction:column;gap:6px;flex:1;overflow:auto}
.agg-row{display:flex;align-items:center;justify-content:space-between;gap:6px;background:#111;border:1px solid #2c2c2e;border-radius:8px;padding:6px 8px}
.agg-info{flex:1;min-width:0;display:flex;align-items:baseline;gap:5px}
.agg-name{font-size:.78rem;font-weight:600;color:#f0f0f0;word-break:break-word}
.agg-qty{font-size:.78rem;font-weight:700;color:#ff9f0a;flex-shrink:0}
.agg-btn{flex-shrink:0;padding:3px 8px;background:#1e3a1e;border:1px solid #30d158;color:#30d158;border-radius:5px;font-size:.68rem;font-weight:600;cursor:pointer}
.agg-btn:hover{background:#30d158;color:#111}
.agg-empty{color:#3a3a3c;font-size:.78rem;text-align:center;padding:20px 0}
.agg-all-btn{padding:10px;background:#3a1e1e;border:1px solid #ff453a;color:#ff453a;border-radius:8px;font-size:.85rem;font-weight:700;cursor:pointer}
.agg-all-btn:hover{background:#ff453a;color:#111}
</style>
</head>
<body>
<div id=""login-screen"">
  <div class=""login-card"">
    <h1>&#x1F373; Mutfak Ekrani</h1>
    <label>Kullanici Adi</label>
    <input type=""text"" id=""login-user"" autocomplete=""username"" autofocus>
    <label>Parola</label>
    <input type=""password"" id=""login-pass"" autocomplete=""current-password"">
    <button class=""login-btn"" id=""login-btn"" onclick=""kds.login()"">Giris Yap</button>
    <div class=""login-err"" id=""login-err""></div>
  </div>
</div>
<div id=""kds-screen"">
  <div class=""kds-header"">
    <div class=""kds-header-title"">&#x1F373; Mutfak Ekrani</div>
    <div class=""kds-header-meta"" id=""kds-meta"">Baglaniyor...</div>
    <button class=""kds-logout-btn"" onclick=""kds.logout()"">Cikis</button>
  </div>
  <div class=""kds-body"">
    <div class=""kds-grid"" id=""kds-grid""></div>
    <div class=""kds-side"">
      <h2 id=""kds-agg-count"">Toplam Urunler</h2>
      <div class=""kds-side-list"" id=""kds-agg-list""></div>
      <button class=""agg-all-btn"" onclick=""kds.completeAll()"">Tumunu Onayla</button>
    </div>
  </div>
</div>
<script>
(function() {
'use strict';
var BASE_URL = '" + JavaScriptEncoder.Default.Encode(baseUrl) + @"';
var kds = window.kds = {
  _creds: null,
  _timer: null,
  _refreshing: false,
  login: function() {
    var u = document.getElementById('login-user').value.trim();
    var p = document.getElementById('login-pass').value;
    if (!u) { kds._err('Kullanici adi gerekli.'); return; }
    var btn = document.getElementById('login-btn');
    btn.disabled = true; btn.textContent = 'Dogrulaniyor...';
    kds._err('');
    var creds = btoa(unescape(encodeURIComponent(u + ':' + p)));
    fetch(BASE_URL + '/api/KitchenDisplay/auth', { method: 'GET', headers: { 'Authorization': 'Basic ' + creds } })
    .then(function(r) {
      if (r.status === 401) throw new Error('Kullanici adi veya parola yanlis.');
      if (!r.ok) throw new Error('Sunucu hatasi: ' + r.status);
      return r.json();
    })
    .then(function() {
      kds._creds = creds;
      sessionStorage.setItem('kds_creds', creds);
      kds._show();
    })
    .catch(function(e) { kds._err(e.message || 'Giris basarisiz.'); btn.disabled = false; btn.textContent = 'Giris Yap'; });
  },
  _show: function() {
    document.getElementById('login-screen').style.display = 'none';
    var ks = document.getElementById('kds-screen');
    ks.style.display = 'flex';
    kds.refresh();
    kds._timer = setInterval(kds.refresh, 5000);
  },
  logout: function() {
    clearInterval(kds._timer);
    kds._creds = null;
    sessionStorage.removeItem('kds_creds');
    document.getElementById('kds-screen').style.display = 'none';
    document.getElementById('login-screen').style.display = 'flex';
    document.getElementById('login-pass').value = '';
    document.getElementById('login-btn').disabled = false;
    document.getElementById('login-btn').textContent = 'Giris Yap';
  },
  refresh: function() {
    if (kds._refreshing || !kds._creds) return;
    kds._refreshing = true;
    fetch(BASE_URL + '/api/KitchenDisplay/orders', { headers: { 'Authorization': 'Basic ' + kds._creds } })
    .then(function(r) {
      if (r.status === 401) { kds.logout(); return null; }
      if (!r.ok) throw new Error('HTTP ' + r.status);
      return r.json();
    })
    .then(function(items) {
      if (!items) return;
      kds._render(items);
      document.getElementById('kds-meta').textContent = items.length + ' kalem';
    })
    .catch(function() { document.getElementById('kds-meta').textContent = 'Baglanti hatasi - tekrar deneniyor...'; })
    .finally(function() { kds._refreshing = false; });
  },
  _allItems: [],
  _aggMap: {},
  _expandedGroups: {},
  // Bir kalem onaylandiginda backend onu /orders yanitindan hemen cikarir.
  // Kullanici ""tamamen bitmediği sürece ürünler gitmesin"" istedigi icin,
  // onaylanan kalemleri burada masa+siparis bazinda yerel olarak tutup
  // (tik isaretli halde) kart tamamen bitene kadar listede gostermeye
  // devam ediyoruz. Kart icin sunucudan hic bekleyen kalem gelmeyince
  // (yani tamamen bitince) kayit otomatik temizlenir ve kart kaybolur.
  _localCompletedByCard: {},
  _cacheLocalCompleted: function(detayUuid) {
    var item = kds._allItems.filter(function(it) { return it.siparis_detay_uuid === detayUuid; })[0];
    if (!item) return;
    var cardKey = item.masa_no + '|' + item.siparis_uuid;
    if (!kds._localCompletedByCard[cardKey]) kds._localCompletedByCard[cardKey] = {};
    kds._localCompletedByCard[cardKey][detayUuid] = item;
  },
  _render: function(items) {
    kds._allItems = items;
    var groups = {};
    items.forEach(function(item) {
      var key = item.masa_no + '|' + item.siparis_uuid;
      if (!groups[key]) groups[key] = { masa_no: item.masa_no, siparis_uuid: item.siparis_uuid, yazici_uuid: item.yazici_uuid, tarih: item.siparis_tarih, items: [] };
      groups[key].items.push(item);
    });
    // Kart icin hic bekleyen kalem kalmadiysa (sunucu artik dondurmuyorsa)
    // o kart tamamen bitmis demektir; yerel onay kaydini temizle.
    Object.keys(kds._localCompletedByCard).forEach(function(cardKey) {
      if (!groups[cardKey]) delete kds._localCompletedByCard[cardKey];
    });
    var keys = Object.keys(groups).sort(function(a, b) {
      var ma = groups[a].masa_no, mb = groups[b].masa_no;
      var na = parseInt(ma, 10), nb = parseInt(mb, 10);
      if (!isNaN(na) && !isNaN(nb)) return na - nb;
      return ma.localeCompare(mb, 'tr');
    });
    var grid = document.getElementById('kds-grid');
    var renderedGids = {};
    if (keys.length === 0) { grid.innerHTML = '<div class=""kds-empty"">Bekleyen siparis yok</div>'; }
    else {
      var html = '';
      keys.forEach(function(key) {
        var g = groups[key];
        var t = kds._fmtTime(g.tarih);
        var productGroups = {};
        var productOrder = [];
        g.items.forEach(function(item) {
          var pk = kds._productKey(item);
          if (!productGroups[pk]) {
            productGroups[pk] = { name: item.urun_adi, opts: item.secenekler || [], note: item.aciklama, items: [] };
            productOrder.push(pk);
          }
          productGroups[pk].items.push(item);
        });
        // Bu karta ait, henuz ""tamamen bitmedigi"" icin gosterilmeye devam
        // eden, onceden onaylanmis kalemleri de ilgili urun grubuna ekle.
        var localCompleted = kds._localCompletedByCard[key] || {};
        Object.keys(localCompleted).forEach(function(did) {
          var item = localCompleted[did];
          var pk = kds._productKey(item);
          if (!productGroups[pk]) {
            productGroups[pk] = { name: item.urun_adi, opts: item.secenekler || [], note: item.aciklama, items: [] };
            productOrder.push(pk);
          }
          var copy = {};
          for (var k in item) { copy[k] = item[k]; }
          copy._completed = true;
          productGroups[pk].items.push(copy);
        });
        html += '<div class=""order-card"" id=""card-' + kds._esc(key) + '"">';
        html += '<div class=""order-card-header""><span class=""order-card-masa"">Masa ' + kds._esc(g.masa_no) + '</span><span class=""order-card-time"">' + t + '</span></div>';
        html += '<div class=""order-card-body"">';
        productOrder.forEach(function(pk) {
          var grp = productGroups[pk];
          var qty = grp.items.reduce(function(s, it) { return s + parseFloat(it.miktar || 1); }, 0);
          // Urun adi+secenek+not bazli sabit kimlik: yenileme/onaylama sirasinda
          // satir sayisi/indeks degisse de aynı grup ayni id'yi alir, boylece
          // acik (expanded) durumu kaybolmaz.
          var gid = 'grp-' + kds._escId(key + '|' + pk);
          renderedGids[gid] = true;
          var isExpanded = !!kds._expandedGroups[gid];
          html += '<div class=""order-group' + (isExpanded ? ' expanded' : '') + '"" id=""' + gid + '"">';
          html += '<div class=""order-group-header"" onclick=""kds.toggleGroup(\'' + gid + '\')"">';
          html += '<span class=""order-group-qty"">' + kds._qty(qty, grp.items[0] && grp.items[0].birim) + '</span>';
          html += '<div class=""order-group-info""><div class=""order-group-name"">' + kds._esc(grp.name) + '</div>';
          if (grp.opts.length) html += '<div class=""order-group-opts"">' + grp.opts.map(kds._esc).join(', ') + '</div>';
          if (grp.note) html += '<div class=""order-group-note"">' + kds._esc(grp.note) + '</div>';
          html += '</div>';
          if (grp.items.length > 1) html += '<span class=""order-group-toggle"">' + grp.items.length + ' kalem &#x25BE;</span>';
          html += '<button class=""order-group-done-btn"" onclick=""event.stopPropagation();kds.completeGroup(\'' + gid + '\')"">Hepsi &#x2714;</button>';
          html += '</div>';
          html += '<div class=""order-group-detail"">';
          grp.items.forEach(function(item) {
            var checked = !!item._completed;
            html += '<div class=""order-item' + (checked ? ' completed' : '') + '"" id=""item-' + kds._esc(item.siparis_detay_uuid) + '"" data-pid=""' + kds._esc(item.yazici_uuid) + '"">';
            html += '<span class=""order-item-qty"">' + kds._qty(item.miktar, item.birim) + '</span>';
            html += '<div class=""order-item-info""><div class=""order-item-name"">1 kalem</div></div>';
            if (checked) {
              html += '<button class=""order-item-checkbox checked"" disabled>&#x2714;</button>';
            } else {
              html += '<button class=""order-item-checkbox"" onclick=""kds.completeItem(\'' + item.siparis_detay_uuid + '\',\'' + item.yazici_uuid + '\')""></button>';
            }
            html += '</div>';
          });
          html += '</div></div>';
        });
        html += '</div><div class=""order-card-footer""><button class=""order-masa-done-btn"" onclick=""kds.completeMasa(\'' + g.siparis_uuid + '\',\'' + g.yazici_uuid + '\')"">Hepsini Tamamla</button></div></div>';
      });
      grid.innerHTML = html;
    }
    Object.keys(kds._expandedGroups).forEach(function(k) {
      if (!renderedGids[k]) delete kds._expandedGroups[k];
    });
    kds._renderAggregate(items);
  },
  toggleGroup: function(gid) {
    var el = document.getElementById(gid);
    if (!el) return;
    el.classList.toggle('expanded');
    kds._expandedGroups[gid] = el.classList.contains('expanded');
  },
  completeGroup: function(gid) {
    var el = document.getElementById(gid);
    if (!el) return;
    var ids = [];
    el.querySelectorAll('.order-item').forEach(function(it) {
      if (it.classList.contains('completed')) return;
      ids.push({ d: it.id.replace(/^item-/, ''), p: it.getAttribute('data-pid') });
    });
    kds.completeIds(ids);
  },
  completeItem: function(detayUuid, yaziciUuid) {
    var btn = document.querySelector('#item-' + kds._escId(detayUuid) + ' .order-item-checkbox');
    if (btn) btn.disabled = true;
    fetch(BASE_URL + '/api/KitchenDisplay/complete', { method: 'POST', headers: { 'Authorization': 'Basic ' + kds._creds, 'Content-Type': 'application/json' }, body: JSON.stringify({ SiparisDetayUuid: detayUuid, YaziciUuid: yaziciUuid }) })
    .then(function(r) { if (!r.ok) throw new Error(); })
    .then(function() { kds._cacheLocalCompleted(detayUuid); kds.refresh(); })
    .catch(function() { if (btn) btn.disabled = false; });
  },
  completeIds: function(ids) {
    if (!ids || !ids.length) return;
    Promise.all(ids.map(function(x) {
      return fetch(BASE_URL + '/api/KitchenDisplay/complete', { method: 'POST', headers: { 'Authorization': 'Basic ' + kds._creds, 'Content-Type': 'application/json' }, body: JSON.stringify({ SiparisDetayUuid: x.d, YaziciUuid: x.p }) })
        .then(function(r) { if (r.ok) kds._cacheLocalCompleted(x.d); });
    })).then(function() { kds.refresh(); }).catch(function() { kds.refresh(); });
  },
  completeMasa: function(siparisUuid, yaziciUuid) {
    fetch(BASE_URL + '/api/KitchenDisplay/complete-masa', { method: 'POST', headers: { 'Authorization': 'Basic ' + kds._creds, 'Content-Type': 'application/json' }, body: JSON.stringify({ SiparisUuid: siparisUuid, YaziciUuid: yaziciUuid }) })
    .then(function(r) { if (!r.ok) throw new Error(); })
    .then(function() { kds.refresh(); })
    .catch(function() {});
  },
  _productKey: function(item) {
    var opts = (item.secenekler || []).slice().sort().join(',');
    return item.urun_adi + '|' + opts + '|' + (item.aciklama || '');
  },
  _renderAggregate: function(items) {
    var agg = {};
    var order = [];
    items.forEach(function(item) {
      var key = kds._productKey(item);
      if (!agg[key]) { agg[key] = { name: item.urun_adi, qty: 0, ids: [], birim: item.birim }; order.push(key); }
      agg[key].qty += parseFloat(item.miktar || 1);
      agg[key].ids.push({ d: item.siparis_detay_uuid, p: item.yazici_uuid });
    });
    order.sort(function(a, b) { return agg[b].qty - agg[a].qty; });
    kds._aggMap = agg;
    var list = document.getElementById('kds-agg-list');
    if (!order.length) { list.innerHTML = '<div class=""agg-empty"">Bekleyen urun yok</div>'; }
    else {
      var html = '';
      order.forEach(function(key) {
        var a = agg[key];
        html += '<div class=""agg-row""><div class=""agg-info""><span class=""agg-qty"">' + kds._qty(a.qty, a.birim) + '</span><span class=""agg-name"">' + kds._esc(a.name) + '</span></div>';
        html += '<button class=""agg-btn"" data-key=""' + kds._esc(key) + '"" onclick=""kds.completeAggregate(this.getAttribute(&quot;data-key&quot;))"">Onayla</button></div>';
      });
      list.innerHTML = html;
    }
    document.getElementById('kds-agg-count').textContent = 'Toplam Urunler (' + items.length + ' kalem)';
  },
  completeAggregate: function(key) {
    var a = kds._aggMap && kds._aggMap[key];
    if (!a) return;
    kds.completeIds(a.ids);
  },
  completeAll: function() {
    if (!kds._allItems || !kds._allItems.length) return;
    if (!confirm('Tum bekleyen urunleri onaylamak istediginize emin misiniz?')) return;
    var ids = kds._allItems.map(function(it) { return { d: it.siparis_detay_uuid, p: it.yazici_uuid }; });
    kds.completeIds(ids);
  },
  _fmtTime: function(iso) { try { return new Date(iso).toLocaleTimeString('tr-TR', { hour: '2-digit', minute: '2-digit' }); } catch(e) { return ''; } },
  _fmt: function(n) { var v = parseFloat(n); return isNaN(v) ? n : (v % 1 === 0 ? v : v.toFixed(2)); },
  // Adet disi (Kg/Dakika) kalemlerde miktarin yanina birim yazilir: ""0.735 kg"".
  // Birim bos/Adet ise eskisi gibi ""2x"" gosterilir.
  _qty: function(n, birim) {
    var u = (birim || '').toString().trim().toLowerCase();
    if (u === 'kg') { var v = parseFloat(n); return (isNaN(v) ? n : (v % 1 === 0 ? v : v.toFixed(3).replace(/0+$/, '').replace(/\.$/, ''))) + ' kg'; }
    if (u === 'dakika') { return kds._fmt(n) + ' dk'; }
    return kds._fmt(n) + 'x';
  },
  _esc: function(s) { return String(s).replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;').replace(/""/g,'&quot;'); },
  _escId: function(s) { return String(s).replace(/[^a-zA-Z0-9_-]/g, '_'); },
  _err: function(msg) { var el = document.getElementById('login-err'); if (el) el.textContent = msg; }
};
['login-user','login-pass'].forEach(function(id) {
  document.getElementById(id).addEventListener('keydown', function(e) { if (e.key === 'Enter') kds.login(); });
});
var saved = sessionStorage.getItem('kds_creds');
if (saved) { kds._creds = saved; kds._show(); }
})();
</script>
</body>
</html>";

    /// <summary>
    /// Records one line as completed for one printer. The page's tick button sends a single
    /// request. The group, sidebar "Onayla" and "Tumunu Onayla" buttons send one request per line
    /// in parallel, then refresh. Lines accepted with a 2xx stay ticked in a per-card local cache
    /// until the server returns no pending lines for that card, and then the card disappears.
    /// </summary>
    [HttpPost("complete")]
    public async Task<IActionResult> MarkComplete(
        [FromBody] KdsCompleteRequest req, CancellationToken ct)
    {
        var userId = await ResolveUserIdAsync(ct);
        // Credentials are checked before the body fields, so a caller with bad credentials gets
        // 401 even when the body is empty.
        if (userId == null) return Unauthorized();
        // Both UUIDs must be non-blank, and the 400 carries a message naming the two fields.
        if (string.IsNullOrWhiteSpace(req.SiparisDetayUuid) || string.IsNullOrWhiteSpace(req.YaziciUuid))
            return BadRequest("SiparisDetayUuid ve YaziciUuid zorunludur.");

        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(ct);

        // yazıcı bu kullanıcıya mı ait?
        await using var checkCmd = new MySqlCommand(
            "SELECT 1 FROM yazici WHERE Yazici_UUID = @pid AND Local_Kullanici_UUID = @uid AND isDeleted = 0 LIMIT 1", conn);
        // Ownership check: the printer must belong to the caller and not be deleted. Whether the
        // line exists, or routes to this printer, is not checked.
        checkCmd.Parameters.AddWithValue("@pid", req.YaziciUuid.Trim());
        checkCmd.Parameters.AddWithValue("@uid", userId);
        var own = await checkCmd.ExecuteScalarAsync(ct);
        // A printer that is not the caller's returns the Forbid result instead of writing
        // anything.
        if (own == null) return Forbid();

        // When the insert collides with a primary or unique key on kds_siparis_durum, the existing
        // row is set completed and its time refreshed. Repeating the call for the same line
        // therefore updates rather than adds a row.
        await using var upsertCmd = new MySqlCommand(@"INSERT INTO kds_siparis_durum (Siparis_Detay_UUID, Yazici_UUID, Tamamlandi, Tamamlandi_Zamani)
VALUES (@did, @pid, 1, @now)
ON DUPLICATE KEY UPDATE Tamamlandi = 1, Tamamlandi_Zamani = @now;", conn);
        // The line UUID is trimmed, like the printer UUID, so stray spaces from the client do not
        // create a separate row.
        upsertCmd.Parameters.AddWithValue("@did", req.SiparisDetayUuid.Trim());
        upsertCmd.Parameters.AddWithValue("@pid", req.YaziciUuid.Trim());
        // DateTime.Now records server local time, not UTC.
        upsertCmd.Parameters.AddWithValue("@now", DateTime.Now);
        await upsertCmd.ExecuteNonQueryAsync(ct);

        return Ok(new { message = "Tamamlandi." });
    }

    /// <summary>
    /// Marks every approved line of one order as completed under a single printer, whatever printer
    /// each line routes to. GetOrders accepts completion on any of the user's printers, so the
    /// whole card vanishes on the next poll. The page's "Hepsini Tamamla" button sends the printer
    /// of the card's first line.
    /// </summary>
    [HttpPost("complete-masa")]
    public async Task<IActionResult> MarkMasaComplete(
        [FromBody] KdsMasaCompleteRequest req, CancellationToken ct)
    {
        var userId = await ResolveUserIdAsync(ct);
        // Credentials are verified first, so an unauthenticated call gets 401 before the body is
        // validated.
        if (userId == null) return Unauthorized();
        // Both UUIDs are required; a blank value in either gets 400 with a message.
        if (string.IsNullOrWhiteSpace(req.SiparisUuid) || string.IsNullOrWhiteSpace(req.YaziciUuid))
            return BadRequest("SiparisUuid ve YaziciUuid zorunludur.");

        using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(ct);

        // Same ownership rule as MarkComplete: the printer must belong to the caller and not be
        // deleted.
        await using var checkCmd = new MySqlCommand(
            "SELECT 1 FROM yazici WHERE Yazici_UUID = @pid AND Local_Kullanici_UUID = @uid AND isDeleted = 0 LIMIT 1", conn);
        checkCmd.Parameters.AddWithValue("@pid", req.YaziciUuid.Trim());
        checkCmd.Parameters.AddWithValue("@uid", userId);
        var own = await checkCmd.ExecuteScalarAsync(ct);
        // Without ownership the action stops here, so nothing is inserted for another user's
        // printer.
        if (own == null) return Forbid();

        // SÖZLÜK: sd = siparis_detay (order detail/line item)
        await using var insertCmd = new MySqlCommand(@"INSERT INTO kds_siparis_durum (Siparis_Detay_UUID, Yazici_UUID, Tamamlandi, Tamamlandi_Zamani)
SELECT sd.Siparis_Detay_UUID, @pid, 1, @now
FROM siparis_detay sd
WHERE sd.Siparis_UUID = @sid AND sd.Onaylandi = 1
ON DUPLICATE KEY UPDATE Tamamlandi = 1, Tamamlandi_Zamani = @now;", conn);
        // The INSERT … SELECT writes one row per approved line of the order, without checking
        // payment. Lines already present are updated through ON DUPLICATE KEY, and an order with
        // no approved lines writes nothing but still answers 200.
        insertCmd.Parameters.AddWithValue("@pid", req.YaziciUuid.Trim());
        insertCmd.Parameters.AddWithValue("@sid", req.SiparisUuid.Trim());
        // One timestamp is shared by every row written in this statement.
        insertCmd.Parameters.AddWithValue("@now", DateTime.Now);
        await insertCmd.ExecuteNonQueryAsync(ct);

        return Ok(new { message = "Masa tamamlandi." });
    }

    /// <summary>
    /// Holds one order line between the SQL read and the filter loop. UrunUuid and KategoriUuid
    /// drive printer routing and may be null; the other strings default to empty.
    /// </summary>
    private sealed class KdsOrderItem
    {
        public string SiparisDetayUuid { get; set; } = string.Empty;
        public string SiparisUuid { get; set; } = string.Empty;
        /// <summary>
        /// Null when the line has no product; such a line skips the never-print check and the
        /// product route.
        /// </summary>
        public string? UrunUuid { get; set; }
        /// <summary>
        /// Null when the line has no product or its product row is missing, because of the LEFT
        /// JOIN; such a line cannot route by category.
        /// </summary>
        public string? KategoriUuid { get; set; }
        public string UrunAdi { get; set; } = string.Empty;
        /// <summary>
        /// Read as decimal and sent as a JSON number; the page adds quantities with parseFloat and
        /// treats a falsy value as 1.
        /// </summary>
        public decimal Miktar { get; set; }
        /// <summary>
        /// The page shows a quantity by this unit. "kg" keeps up to three decimals with trailing
        /// zeros removed, so 0.735 shows as "0.735 kg" and 1.5 as "1.5 kg". "dakika" shows as "dk".
        /// Any other value, or none, shows as "2x" for 2 and "2.50x" for 2.5.
        /// </summary>
        public string? Birim { get; set; }
        public string Aciklama { get; set; } = string.Empty;
        /// <summary>
        /// Sent as siparis_tarih; the page shows the first line's time as hours and minutes in the
        /// tr-TR format.
        /// </summary>
        public DateTime SiparisTarih { get; set; }
        /// <summary>
        /// Kept as text, because table numbers may not be numeric; the page compares two of them
        /// numerically only when both parse as integers.
        /// </summary>
        public string MasaNo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Body of a complete request. Both properties are nullable, so an omitted field arrives as
    /// null and is caught by the blank check in MarkComplete.
    /// </summary>
    public sealed class KdsCompleteRequest
    {
        public string? SiparisDetayUuid { get; set; }
        public string? YaziciUuid { get; set; }
    }

    /// <summary>
    /// Body of a complete-masa request; missing fields arrive as null and get the 400 from
    /// MarkMasaComplete.
    /// </summary>
    public sealed class KdsMasaCompleteRequest
    {
        public string? SiparisUuid { get; set; }
        public string? YaziciUuid { get; set; }
    }
}
