/*
 * Serves sales reports and Z/X period-closing reports over HTTP from an order database. The
 * overview and waiter reports read live MySQL tables when the requested range starts at or after
 * the local window boundary. Otherwise they fetch the whole range from the SelfQR archive service
 * and deserialize it into the same response types. The Z endpoints keep a z_rapor table, and the
 * end time of its highest-sequence row is the start of the next period: closing inserts a row and
 * prints, while previews and X prints compute the same summary without storing anything. Every
 * action first resolves a ReportScope from the caller's permissions, which either pins the waiter
 * filters to the caller or, for Z endpoints, forbids access. Shared helpers build the discount
 * classifier SQL and the optional waiter filter, and convert reader columns without throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MySqlConnector;
using RenmeVia.Data;
using RenmeVia.Models;
using RenmeVia.Security;
using RenmeVia.Services;

namespace RenmeVia.Controllers;

/// <summary>
/// Besides these attributes, each action calls ResolveReportScopeAsync. That call decides whether
/// the caller sees only their own figures (overview, waiters) or is refused outright (every Z
/// endpoint).
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
[RequiresPermission("reports")]
public class ReportsController : ControllerBase
{
    /// <summary>
    /// Both archive deserializations share this instance, so property names in the archive overview
    /// payload match the local types without regard to letter case.
    /// </summary>
    private static readonly JsonSerializerOptions ArchiveJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// A payment note exactly equal to this text marks a discount row in DiscountClassifierSql. It
    /// is pasted into SQL as a literal, so changing it changes which siparis_odeme rows are split
    /// out of paid totals everywhere in this controller.
    /// </summary>
    private const string DiscountNoteMarker = "__DISCOUNT__";
    /// <summary>
    /// This is used with LIKE, where the trailing % turns it into a prefix match on everything
    /// after the colon.
    /// </summary>
    private const string DiscountPercentNotePrefix = "__DISCOUNT_PERCENT__:%";

    private readonly PermissionService _permissionService;
    private readonly SelfQrMenuClient _selfQrMenuClient;
    /// <summary>
    /// Read through CurrentValue on each archive call, so archive settings changed at runtime take
    /// effect on the next request.
    /// </summary>
    private readonly IOptionsMonitor<SelfQrMenuOptions> _selfQrOptions;
    private readonly ReceiptPrintService _receiptPrintService;
    private readonly Microsoft.Extensions.Logging.ILogger<ReportsController> _logger;

    public ReportsController(
        PermissionService permissionService,
        SelfQrMenuClient selfQrMenuClient,
        IOptionsMonitor<SelfQrMenuOptions> selfQrOptions,
        ReceiptPrintService receiptPrintService,
        Microsoft.Extensions.Logging.ILogger<ReportsController> logger)
    {
        _permissionService = permissionService;
        _selfQrMenuClient = selfQrMenuClient;
        _selfQrOptions = selfQrOptions;
        _receiptPrintService = receiptPrintService;
        _logger = logger;
    }

    [HttpGet("overview")]
    public async Task<ActionResult<ReportOverviewResponse>> GetOverview(
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] string? userId,
        [FromQuery] string? username,
        CancellationToken cancellationToken)
    {
        // Resolved first. When ForceCurrentUser is set, the next two lines ignore the query-string
        // user filter and substitute the caller's own id and name.
        var scope = await ResolveReportScopeAsync(cancellationToken);
        var (rangeFrom, rangeTo) = NormalizeRange(from, to);
        var normalizedUserId = scope.ForceCurrentUser ? NormalizeOptional(scope.UserId) : NormalizeOptional(userId);
        var normalizedUsername = scope.ForceCurrentUser ? NormalizeOptional(scope.Username) : NormalizeOptional(username);
        // Computed from local now on each request. Any range whose normalized start falls before
        // this value is served entirely from the archive, even if its end lies inside the local
        // window.
        var archiveBoundary = HistoricalDataRetentionPolicy.GetLocalWindowStart(DateTime.Now);

        if (RangeRequiresArchive(rangeFrom, archiveBoundary))
        {
            var archivedResponse = await LoadArchivedOverviewAsync(
                rangeFrom,
                rangeTo,
                normalizedUserId,
                normalizedUsername,
                archiveBoundary,
                cancellationToken);
            return Ok(archivedResponse);
        }

        // Either value alone turns the filter on. AddReportParameters binds the blank one as NULL,
        // so with only a username the UUID comparison matches nothing, and only orders with a
        // blank user UUID and that username are kept. With only an id, only the UUID branch can
        // match.
        var hasWaiterFilter = !string.IsNullOrWhiteSpace(normalizedUserId) || !string.IsNullOrWhiteSpace(normalizedUsername);
        // The same fragment is appended to every live query below, so the KPI, trend and breakdown
        // sections are all filtered identically.
        var waiterFilterSql = BuildOrderFilterSql(hasWaiterFilter);

        var resp = new ReportOverviewResponse { From = rangeFrom, To = rangeTo };

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);

        // The inner query groups detail rows per order and product. Summing those rows gives
        // totals and quantities, and COUNT(DISTINCT Urun_UUID) gives distinct products. The LEFT
        // JOIN keeps orders without detail rows in OrderCount with zero sales.
        await using (var cmd = new MySqlCommand(@"
            SELECT
              COALESCE(SUM(t.Tutar), 0)                                 AS TotalSales,
              COUNT(DISTINCT s.Siparis_UUID)                            AS OrderCount,
              COALESCE(SUM(t.Adet), 0)                                  AS ItemCount,
              COUNT(DISTINCT t.Urun_UUID)                               AS UniqueProducts
            FROM siparis s
            LEFT JOIN (
              SELECT Siparis_UUID, SUM(Tutar) AS Tutar, SUM(Miktar) AS Adet, Urun_UUID
              FROM siparis_detay
              GROUP BY Siparis_UUID, Urun_UUID
            ) t ON t.Siparis_UUID = s.Siparis_UUID
                        WHERE s.Siparis_Tarih BETWEEN @from AND @to" + waiterFilterSql + ";", conn))
        {
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);

            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            if (await rdr.ReadAsync(cancellationToken))
            {
                resp.Kpi.TotalSales = SafeDecimal(rdr["TotalSales"]);
                resp.Kpi.OrderCount = SafeInt(rdr["OrderCount"]);
                // Quantities come back as a decimal sum and are rounded before the cast, so 1.6 +
                // 1 yields 3 rather than the truncated 2.
                resp.Kpi.ItemCount = (int)Math.Round(SafeDecimal(rdr["ItemCount"]));
                resp.Kpi.UniqueProducts = SafeInt(rdr["UniqueProducts"]);
            }
        }

        // Indirim satirlari tahsilattan ayri toplanir; bekleyen bakiyeden de dusulur.
        await using (var cmd = new MySqlCommand($@"
                        SELECT
                            COALESCE(SUM(summary.PaidAmount), 0) AS PaidAmount,
                            COALESCE(SUM(summary.DiscountAmount), 0) AS DiscountAmount,
                            COALESCE(SUM(CASE
                                WHEN summary.OrderTotal > 0 AND summary.SettledAmount + 0.01 >= summary.OrderTotal THEN 1
                                ELSE 0
                            END), 0) AS PaidOrderCount
                        FROM (
                            SELECT s.Siparis_UUID,
                                         COALESCE(o.Total, 0) AS OrderTotal,
                                         COALESCE(SUM(CASE
                                             WHEN {DiscountClassifierSql("p")} THEN p.Tutar
                                             ELSE 0
                                         END), 0) AS DiscountAmount,
                                         COALESCE(SUM(CASE
                                             WHEN {DiscountClassifierSql("p")} THEN 0
                                             ELSE p.Tutar
                                         END), 0) AS PaidAmount,
                                         COALESCE(SUM(p.Tutar), 0) AS SettledAmount
                            FROM siparis s
                            LEFT JOIN (
                                SELECT Siparis_UUID, SUM(Tutar) AS Total
                                FROM siparis_detay
                                GROUP BY Siparis_UUID
                            ) o ON o.Siparis_UUID = s.Siparis_UUID
                            LEFT JOIN siparis_odeme p ON p.Siparis_UUID = s.Siparis_UUID
                                 AND COALESCE(p.Odeme_Kontrol, 0) = 0
                            WHERE s.Siparis_Tarih BETWEEN @from AND @to
                                  {waiterFilterSql}
                            GROUP BY s.Siparis_UUID, o.Total
                        ) summary;", conn))
        {
            // Per order, the subquery splits settled payments into discount and non-discount sums,
            // skipping rows with a nonzero Odeme_Kontrol. An order counts as paid when its detail
            // total is positive and all its settled rows, discounts included, reach that total
            // within 0.01. For example, a total of 100.00 with 90 paid and 9.99 discount
            // qualifies.
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            // Any MySqlException here, not only a missing table, leaves PaidAmount, DiscountAmount
            // and PaidOrderCount at zero. The pending figures below then equal full sales and the
            // full order count.
            try
            {
                await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
                if (await rdr.ReadAsync(cancellationToken))
                {
                    resp.Kpi.PaidAmount = SafeDecimal(rdr["PaidAmount"]);
                    resp.Kpi.DiscountAmount = SafeDecimal(rdr["DiscountAmount"]);
                    resp.Kpi.PaidOrderCount = SafeInt(rdr["PaidOrderCount"]);
                }
            }
            catch (MySqlException)
            {
                // siparis_odeme henuz yoksa sessizce gec
            }
        }
        // Derived from KPIs read by the two queries above. Sales of 500 with 300 paid and 50
        // discount gives 150 pending. An overpaid range would go negative, so the next line floors
        // it at zero.
        resp.Kpi.PendingAmount = resp.Kpi.TotalSales - resp.Kpi.PaidAmount - resp.Kpi.DiscountAmount;
        if (resp.Kpi.PendingAmount < 0) resp.Kpi.PendingAmount = 0;
        // For example, 10 orders with 7 fully settled leaves 3 pending. The floor keeps the count
        // non-negative if the two queries disagree.
        resp.Kpi.PendingOrderCount = Math.Max(0, resp.Kpi.OrderCount - resp.Kpi.PaidOrderCount);
        // With no orders the result is 0, which avoids division by zero. Otherwise the total is
        // divided by the order count, so 1000 over 3 orders gives 333.33.
        resp.Kpi.AverageTicket = resp.Kpi.OrderCount > 0
            ? Math.Round(resp.Kpi.TotalSales / resp.Kpi.OrderCount, 2)
            : 0;

        // Gunluk trend (degerler kalemlerden toplanir - odeme modelinden bagimsiz).
        await using (var cmd = new MySqlCommand(@"
            SELECT DATE(s.Siparis_Tarih) AS D, COALESCE(SUM(d.Tutar),0) AS Total, COUNT(DISTINCT s.Siparis_UUID) AS Orders
            FROM siparis s
            LEFT JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to" + waiterFilterSql + @"
            GROUP BY DATE(s.Siparis_Tarih)
            ORDER BY D ASC;", conn))
        {
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await rdr.ReadAsync(cancellationToken))
            {
                // If the date column can't be read, the point falls back to the range start, so
                // the row still yields a point instead of failing the response.
                var d = SafeDate(rdr["D"]) ?? rangeFrom;
                resp.DailyTrend.Add(new TrendPoint
                {
                    Date = d,
                    Label = d.ToString("dd.MM"),
                    Total = SafeDecimal(rdr["Total"]),
                    OrderCount = SafeInt(rdr["Orders"])
                });
            }
        }

        // Aylik trend
        await using (var cmd = new MySqlCommand(@"
            SELECT DATE_FORMAT(s.Siparis_Tarih, '%Y-%m-01') AS M,
                   COALESCE(SUM(d.Tutar),0) AS Total,
                   COUNT(DISTINCT s.Siparis_UUID) AS Orders
            FROM siparis s
            LEFT JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to" + waiterFilterSql + @"
            GROUP BY DATE_FORMAT(s.Siparis_Tarih, '%Y-%m-01')
            ORDER BY M ASC;", conn))
        {
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await rdr.ReadAsync(cancellationToken))
            {
                // DATE_FORMAT returns text of the form year-month-01, which SafeDate parses into
                // the first day of that month. The label then shows the month and a two-digit
                // year.
                var d = SafeDate(rdr["M"]) ?? rangeFrom;
                resp.MonthlyTrend.Add(new TrendPoint
                {
                    Date = d,
                    Label = d.ToString("MM/yy"),
                    Total = SafeDecimal(rdr["Total"]),
                    OrderCount = SafeInt(rdr["Orders"])
                });
            }
        }

        // Saat dilimi dagilimi
        await using (var cmd = new MySqlCommand(@"
            SELECT HOUR(s.Siparis_Tarih) AS H,
                   COALESCE(SUM(d.Tutar),0) AS Total,
                   COUNT(DISTINCT s.Siparis_UUID) AS Orders
            FROM siparis s
            LEFT JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to" + waiterFilterSql + @"
            GROUP BY HOUR(s.Siparis_Tarih)
            ORDER BY H ASC;", conn))
        {
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await rdr.ReadAsync(cancellationToken))
            {
                // Only hours that have orders appear, in ascending order. The list is not padded
                // to 24 buckets.
                resp.Hourly.Add(new HourBucket
                {
                    Hour = SafeInt(rdr["H"]),
                    Total = SafeDecimal(rdr["Total"]),
                    OrderCount = SafeInt(rdr["Orders"])
                });
            }
        }

        // Haftanin gunu dagilimi (1=Pazartesi .. 7=Pazar)
        await using (var cmd = new MySqlCommand(@"
            SELECT DAYOFWEEK(s.Siparis_Tarih) AS Dw,
                   COALESCE(SUM(d.Tutar),0) AS Total,
                   COUNT(DISTINCT s.Siparis_UUID) AS Orders
            FROM siparis s
            LEFT JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to" + waiterFilterSql + @"
            GROUP BY DAYOFWEEK(s.Siparis_Tarih)
            ORDER BY Dw ASC;", conn))
        {
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await rdr.ReadAsync(cancellationToken))
            {
                // DAYOFWEEK: Pazar=1 ... Cumartesi=7 → ISO: Pzt=1...Paz=7
                var mysqlDow = SafeInt(rdr["Dw"]);
                // For example, Dw 2 becomes 1 with label Pzt, and Dw 1 becomes 7 with label Paz.
                var iso = mysqlDow == 1 ? 7 : mysqlDow - 1; // Pzt=1 .. Paz=7
                resp.DayOfWeek.Add(new DayOfWeekBucket
                {
                    DayOfWeek = iso,
                    Label = IsoDayLabel(iso),
                    Total = SafeDecimal(rdr["Total"]),
                    OrderCount = SafeInt(rdr["Orders"])
                });
            }
        }

        // Top urunler
        await using (var cmd = new MySqlCommand(@"
            SELECT d.Urun_Adi AS Name, SUM(d.Miktar) AS Qty, SUM(d.Tutar) AS Total
            FROM siparis s
            INNER JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to
                            " + waiterFilterSql + @"
              AND d.Urun_Adi IS NOT NULL AND d.Urun_Adi <> ''
            GROUP BY d.Urun_Adi
            ORDER BY Total DESC
            LIMIT 10;", conn))
        {
            // The INNER JOIN drops orders without detail rows, and blank or null product names are
            // excluded. Grouping is on the name text, so different products sharing a name merge
            // into one of the ten rows.
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await rdr.ReadAsync(cancellationToken))
            {
                resp.TopProducts.Add(new NamedAmount
                {
                    Name = rdr["Name"]?.ToString() ?? string.Empty,
                    Quantity = SafeDecimal(rdr["Qty"]),
                    Total = SafeDecimal(rdr["Total"])
                });
            }
        }

        // Top kategoriler (urun tablosu -> kategori)
        await using (var cmd = new MySqlCommand(@"
            SELECT COALESCE(k.Urun_Kategori, 'Diger') AS Name,
                   SUM(d.Miktar) AS Qty,
                   SUM(d.Tutar) AS Total
            FROM siparis s
            INNER JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
            LEFT JOIN urun u ON u.Urun_UUID = d.Urun_UUID
            LEFT JOIN urun_kategori k ON k.Urun_Kategori_UUID = u.Urun_Kategori_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to
              " + waiterFilterSql + @"
            GROUP BY COALESCE(k.Urun_Kategori, 'Diger')
            ORDER BY Total DESC
            LIMIT 12;", conn))
        {
            // Products with no urun row or no category fall into the literal 'Diger' group through
            // COALESCE. At most twelve categories are returned, ordered by total.
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await rdr.ReadAsync(cancellationToken))
            {
                resp.CategoryBreakdown.Add(new NamedAmount
                {
                    Name = rdr["Name"]?.ToString() ?? "Diger",
                    Quantity = SafeDecimal(rdr["Qty"]),
                    Total = SafeDecimal(rdr["Total"])
                });
            }
        }

        // Odeme yontemi dagilimi (siparis_odeme modeli)
        await using (var cmd = new MySqlCommand($@"
                        SELECT CASE
                                         WHEN {DiscountClassifierSql("p")} THEN 'Indirim'
                                         ELSE p.Odeme_Tipi
                                     END AS Name,
                                     SUM(p.Tutar) AS Total,
                                     COUNT(*) AS Adet
                        FROM siparis_odeme p
                        INNER JOIN siparis s ON s.Siparis_UUID = p.Siparis_UUID
                        WHERE s.Siparis_Tarih BETWEEN @from AND @to
                                                    {waiterFilterSql}
                                                    AND COALESCE(p.Odeme_Kontrol, 0) = 0
                        GROUP BY CASE
                                             WHEN {DiscountClassifierSql("p")} THEN 'Indirim'
                                             ELSE p.Odeme_Tipi
                                         END
            ORDER BY Total DESC;", conn))
        {
            // Discount rows are relabelled 'Indirim' in both SELECT and GROUP BY, so they form one
            // bucket keyed the same way, while other rows group by Odeme_Tipi. Quantity here holds
            // the number of payment rows, and any MySqlException leaves the list empty.
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            try
            {
                await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await rdr.ReadAsync(cancellationToken))
                {
                    resp.PaymentMethods.Add(new NamedAmount
                    {
                        Name = rdr["Name"]?.ToString() ?? string.Empty,
                        Quantity = SafeDecimal(rdr["Adet"]),
                        Total = SafeDecimal(rdr["Total"])
                    });
                }
            }
            catch (MySqlException)
            {
                // siparis_odeme yoksa sessizce gec
            }
        }

        // Top masalar
        await using (var cmd = new MySqlCommand(@"
            SELECT COALESCE(m.Masa_No, '?') AS Name,
                   SUM(d.Tutar) AS Total,
                   COUNT(DISTINCT s.Siparis_UUID) AS Adet
            FROM siparis s
            INNER JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
            LEFT JOIN masa m ON m.Masa_UUID = s.Masa_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to" + waiterFilterSql + @"
            GROUP BY COALESCE(m.Masa_No, '?')
            ORDER BY Total DESC
            LIMIT 10;", conn))
        {
            // Orders without a table, or whose table row is missing, group under '?'. Quantity is
            // the number of distinct orders per table.
            AddReportParameters(cmd, rangeFrom, rangeTo, normalizedUserId, normalizedUsername, hasWaiterFilter);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await rdr.ReadAsync(cancellationToken))
            {
                resp.TopTables.Add(new NamedAmount
                {
                    Name = rdr["Name"]?.ToString() ?? "?",
                    Quantity = SafeDecimal(rdr["Adet"]),
                    Total = SafeDecimal(rdr["Total"])
                });
            }
        }

        // Marks the response as built from live tables and records the boundary that was used for
        // the archive decision.
        resp.Source = BuildLocalSource(archiveBoundary);
        return Ok(resp);
    }

    // GET /api/reports/waiters
    // Garson bazli satis ozeti; genis yetkisi olmayan kullanici yalnizca kendini gorur.
    [HttpGet("waiters")]
    public async Task<ActionResult<List<WaiterReportUser>>> GetWaiters(
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        CancellationToken cancellationToken)
    {
        // For restricted callers, the query still reads every user. Narrowing to the caller
        // happens in memory after the rows are read.
        var scope = await ResolveReportScopeAsync(cancellationToken);

        var (rangeFrom, rangeTo) = NormalizeRange(from, to);
        // This follows the same rule as the overview: a start before the boundary sends the whole
        // request to the archive, where LoadArchivedWaitersAsync applies the scope filter itself.
        var archiveBoundary = HistoricalDataRetentionPolicy.GetLocalWindowStart(DateTime.Now);

        if (RangeRequiresArchive(rangeFrom, archiveBoundary))
        {
            var archivedUsers = await LoadArchivedWaitersAsync(scope, rangeFrom, rangeTo, archiveBoundary, cancellationToken);
            return Ok(archivedUsers);
        }

        var result = new List<WaiterReportUser>();

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);

        // The query starts from non-deleted local users, so everyone appears even with no orders.
        // An order attaches to a user by UUID, or by username when the order's UUID is null or
        // empty. COUNT over the joined order id counts only matched orders, giving 0 for users
        // without any.
        await using var cmd = new MySqlCommand(@"
            SELECT u.Local_Kullanici_UUID AS UserId,
                   u.Kullanici_Adi AS Username,
                   COALESCE(COUNT(summary.Siparis_UUID), 0) AS OrderCount,
                   COALESCE(SUM(summary.OrderTotal), 0) AS TotalSales
            FROM local_kullanici u
            LEFT JOIN (
                SELECT s.Siparis_UUID,
                       s.Local_Kullanici_UUID,
                       s.Kullanici_Adi,
                       COALESCE(SUM(d.Tutar), 0) AS OrderTotal
                FROM siparis s
                LEFT JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
                WHERE s.Siparis_Tarih BETWEEN @from AND @to
                GROUP BY s.Siparis_UUID, s.Local_Kullanici_UUID, s.Kullanici_Adi
            ) summary ON summary.Local_Kullanici_UUID = u.Local_Kullanici_UUID
                     OR (
                         COALESCE(summary.Local_Kullanici_UUID, '') = ''
                         AND summary.Kullanici_Adi = u.Kullanici_Adi
                     )
            WHERE u.isDeleted = 0
            GROUP BY u.Local_Kullanici_UUID, u.Kullanici_Adi
            ORDER BY u.Kullanici_Adi ASC;", conn);
        // No waiter filter applies to this query, so only the range parameters are bound.
        cmd.Parameters.AddWithValue("@from", rangeFrom);
        cmd.Parameters.AddWithValue("@to", rangeTo);

        await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await rdr.ReadAsync(cancellationToken))
        {
            result.Add(new WaiterReportUser
            {
                UserId = rdr["UserId"]?.ToString() ?? string.Empty,
                Username = rdr["Username"]?.ToString() ?? string.Empty,
                OrderCount = SafeInt(rdr["OrderCount"]),
                TotalSales = SafeDecimal(rdr["TotalSales"])
            });
        }

        if (scope.ForceCurrentUser)
        {
            // Keeps rows whose id matches the caller case-insensitively, or whose name matches
            // when the caller has a non-blank name.
            result = result.Where(item =>
                string.Equals(item.UserId, scope.UserId, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(scope.Username) && string.Equals(item.Username, scope.Username, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // If the caller is not in the list, for example because their user row is marked
            // deleted, a zero row for them is returned instead of an empty list. This happens only
            // when the caller has an id or a name.
            if (result.Count == 0 && (!string.IsNullOrWhiteSpace(scope.UserId) || !string.IsNullOrWhiteSpace(scope.Username)))
            {
                result.Add(new WaiterReportUser
                {
                    UserId = scope.UserId,
                    Username = scope.Username,
                    OrderCount = 0,
                    TotalSales = 0
                });
            }
        }

        return Ok(result);
    }

    // GET /api/reports/z/preview
    // Son Z raporu cutoff'undan (yoksa verilen from, o da yoksa bugun basi)
    // simdiye kadar olan donemi dondurur - henuz kayit olusmaz.
    [HttpGet("z/preview")]
    public async Task<ActionResult<ZReportSummary>> GetZPreview([FromQuery] DateTime? from, CancellationToken cancellationToken)
    {
        var scope = await ResolveReportScopeAsync(cancellationToken);
        // Every Z endpoint refuses restricted callers outright instead of narrowing the figures to
        // them.
        if (scope.ForceCurrentUser) return Forbid();

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        // Creates z_rapor on first use, so the cutoff lookup below works on a fresh database.
        await EnsureZReportTableAsync(conn, cancellationToken);

        var lastCutoff = await GetLastCutoffAsync(conn, cancellationToken);
        var to = DateTime.Now;
        // The start is chosen in order: the last Z cutoff, then the query's from, then local
        // midnight today. From is ignored once any Z exists. A start later than now is pulled back
        // to now, which gives an empty period.
        var periodStart = lastCutoff ?? from ?? DateTime.Now.Date;
        if (periodStart > to) periodStart = to;

        var summary = await ComputeZSummaryAsync(conn, periodStart, to, cancellationToken);
        // Tells the client whether the period began at a stored cutoff or at a requested or
        // default start.
        summary.CutoffExists = lastCutoff.HasValue;
        return Ok(summary);
    }

    // POST /api/reports/z/x-print
    // X raporu: donemi (Z cutoff'undan simdiye) yazdirir ama cutoff'u ILERLETMEZ
    // ve rapor kaydi OLUSTURMAZ. Sadece bilgilendirme / ara kontrol amacli.
    [HttpPost("z/x-print")]
    public async Task<ActionResult<ZReportCloseResponse>> PostXPrint(
        [FromBody] ZReportCloseRequest request,
        CancellationToken cancellationToken)
    {
        var scope = await ResolveReportScopeAsync(cancellationToken);
        if (scope.ForceCurrentUser) return Forbid();

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await EnsureZReportTableAsync(conn, cancellationToken);

        var lastCutoff = await GetLastCutoffAsync(conn, cancellationToken);
        var to = DateTime.Now;
        // The start follows the same precedence as the preview. With a null request body the
        // null-conditional falls through to today.
        var periodStart = lastCutoff ?? request?.From ?? DateTime.Now.Date;
        if (periodStart > to) periodStart = to;

        var summary = await ComputeZSummaryAsync(conn, periodStart, to, cancellationToken);
        summary.CutoffExists = lastCutoff.HasValue;

        // Bilgi amacli sira no (henuz kayit acilmiyor).
        await using var seqCmd = new MySqlCommand("SELECT COALESCE(MAX(Sira_No), 0) + 1 FROM z_rapor;", conn);
        // This is only the number the next Z would get at this moment. Nothing reserves it, so a Z
        // closed later may take the same value.
        var nextSeq = SafeInt(await seqCmd.ExecuteScalarAsync(cancellationToken));
        // A blank username is printed as '-'.
        var createdBy = string.IsNullOrWhiteSpace(scope.Username) ? "-" : scope.Username;

        var response = new ZReportCloseResponse
        {
            SequenceNo = nextSeq,
            ReportId = string.Empty,
            Summary = summary,
            Printed = true
        };

        // Nothing is written to z_rapor, so the cutoff stays where it is and the next Z still
        // covers this same period.
        var printData = BuildZPrintData(nextSeq, "X RAPORU (ARA)", periodStart, to, createdBy, summary, request?.IncludeSales ?? false, request?.Legacy ?? false);
        var (printed, printError) = await TryPrintZBoundedAsync(printData, request?.PrinterId, cancellationToken);

        // A print failure does not fail the request: the response is still 200 with Printed false
        // and the error text, and a warning is logged.
        response.Printed = printed;
        response.PrintError = printError;
        if (!printed)
            _logger.LogWarning("X raporu yazdirilamadi: {Err}", printError);

        return Ok(response);
    }

    // POST /api/reports/z/close
    // Onceki Z cutoff'undan simdiye kadar olan donemi ozetler,
    // z_rapor'a yazar ve yaziciya gonderir.
    [HttpPost("z/close")]
    public async Task<ActionResult<ZReportCloseResponse>> PostZClose(
        [FromBody] ZReportCloseRequest request,
        CancellationToken cancellationToken)
    {
        var scope = await ResolveReportScopeAsync(cancellationToken);
        if (scope.ForceCurrentUser) return Forbid();

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await EnsureZReportTableAsync(conn, cancellationToken);

        var lastCutoff = await GetLastCutoffAsync(conn, cancellationToken);
        var to = DateTime.Now;
        // Donem onceki cutoff'tan baslar; ilk Z icin baslangic istekte verilmelidir.
        DateTime periodStart;
        // Unlike the preview and X print, the first Z has no default start. Without a stored
        // cutoff the request must carry From; otherwise a 400 problem response is returned and
        // nothing is written.
        if (lastCutoff.HasValue)
            periodStart = lastCutoff.Value;
        else if (request?.From is { } firstZFrom)
            periodStart = firstZFrom;
        else
            return Problem("Ilk Z raporu icin donem baslangici secilmeli.", statusCode: 400, title: "Z raporu baslangici gerekli");
        if (periodStart > to) periodStart = to;

        // The summary uses the captured now as its end. The insert below stores the same value as
        // Donem_Bitis, which GetLastCutoffAsync later returns as the next period's start.
        var summary = await ComputeZSummaryAsync(conn, periodStart, to, cancellationToken);
        summary.CutoffExists = lastCutoff.HasValue;
        var reportId = Guid.NewGuid().ToString();
        var createdBy = string.IsNullOrWhiteSpace(scope.Username) ? "-" : scope.Username;

        // Sira numarasi: varsa MAX+1, yoksa 1.
        await using (var cmd = new MySqlCommand(@"
            INSERT INTO z_rapor
              (Z_Rapor_UUID, Sira_No, Donem_Baslangic, Donem_Bitis,
               Toplam_Ciro, Tahsil_Edilen, Indirim, Nakit, Kart, Diger_Odeme,
               Siparis_Sayisi, Alan_Kullanici, atTime)
            SELECT @uuid,
                   COALESCE(MAX(Sira_No), 0) + 1,
                   @start, @end,
                   @ciro, @tahsil, @indirim, @nakit, @kart, @diger,
                   @siparis, @kullanici, @now
            FROM z_rapor;", conn))
        {
            // The sequence number is computed inside the INSERT…SELECT from the current maximum,
            // so the first report gets 1. If two closes pick the same number, the unique key on
            // Sira_No rejects the second insert and its exception propagates out of the action.
            cmd.Parameters.AddWithValue("@uuid", reportId);
            cmd.Parameters.AddWithValue("@start", periodStart);
            cmd.Parameters.AddWithValue("@end", to);
            cmd.Parameters.AddWithValue("@ciro", summary.TotalSales);
            cmd.Parameters.AddWithValue("@tahsil", summary.PaidAmount);
            cmd.Parameters.AddWithValue("@indirim", summary.DiscountAmount);
            cmd.Parameters.AddWithValue("@nakit", summary.Cash);
            cmd.Parameters.AddWithValue("@kart", summary.Card);
            cmd.Parameters.AddWithValue("@diger", summary.Other);
            cmd.Parameters.AddWithValue("@siparis", summary.OrderCount);
            cmd.Parameters.AddWithValue("@kullanici", createdBy);
            // atTime takes the same captured now as the period end, so the creation time and the
            // cutoff match exactly.
            cmd.Parameters.AddWithValue("@now", to);
            await cmd.ExecuteNonQueryAsync(cancellationToken);
        }

        int sequenceNo;
        // Reads back the number the database assigned, because it was computed in SQL rather than
        // in C#. The newly generated UUID locates the row.
        await using (var cmd = new MySqlCommand("SELECT Sira_No FROM z_rapor WHERE Z_Rapor_UUID = @uuid LIMIT 1;", conn))
        {
            cmd.Parameters.AddWithValue("@uuid", reportId);
            sequenceNo = SafeInt(await cmd.ExecuteScalarAsync(cancellationToken));
        }

        var response = new ZReportCloseResponse
        {
            SequenceNo = sequenceNo,
            ReportId = reportId,
            Summary = summary,
            Printed = true
        };

        // Printing happens only after the row is written, so a print failure still leaves this Z
        // stored and the cutoff advanced. PostZReprint can print it again later.
        var printData = BuildZPrintData(sequenceNo, "Z RAPORU", periodStart, to, createdBy, summary, request?.IncludeSales ?? false, request?.Legacy ?? false);
        var (printed, printError) = await TryPrintZBoundedAsync(printData, request?.PrinterId, cancellationToken);

        response.Printed = printed;
        response.PrintError = printError;
        if (!printed)
            _logger.LogWarning("Z raporu yazdirilamadi (Sira {Seq}): {Err}", sequenceNo, printError);

        return Ok(response);
    }

    // Yazici yanit vermezse istek takilmasin: 10 saniyede bitmeyen yazdirma
    // "yazdirilmadi" olarak doner; gec biten gorevin hatasi yutulur.
    private async Task<(bool printed, string? error)> TryPrintZBoundedAsync(
        ZReportPrintData data,
        string? printerId,
        CancellationToken cancellationToken)
    {
        // Task.Run moves the print call off the request flow, so a call that blocks before its
        // first await can still be raced against the timeout.
        var printTask = Task.Run(() => _receiptPrintService.PrintZReportAsync(data, cancellationToken, printerId), cancellationToken);
        // Cancelling the request ends this delay early. If the print has not finished first, that
        // path also returns the timeout message.
        var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);

        var winner = await Task.WhenAny(printTask, timeoutTask);
        if (winner != printTask)
        {
            // Reading Exception in a continuation observes a late failure, so it is not raised
            // later as an unobserved task exception. The print itself keeps running in the
            // background.
            _ = printTask.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
            return (false, "Yazici zaman asimina ugradi (yanit vermedi). Baglanti/IP ayarlarini kontrol edin.");
        }

        try
        {
            // Awaiting the finished task rethrows its exception, and that message becomes the
            // error returned to the caller.
            await printTask;
            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    // GET /api/reports/z/history
    [HttpGet("z/history")]
    public async Task<ActionResult<List<ZReportHistoryItem>>> GetZHistory([FromQuery] int limit, CancellationToken cancellationToken)
    {
        var scope = await ResolveReportScopeAsync(cancellationToken);
        if (scope.ForceCurrentUser) return Forbid();

        // Zero, a negative value or anything over 200 falls back to 50, so 0 gives 50 and 200
        // gives 200. Being an int, the value is interpolated directly into LIMIT.
        var take = limit <= 0 || limit > 200 ? 50 : limit;
        var result = new List<ZReportHistoryItem>();

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await EnsureZReportTableAsync(conn, cancellationToken);
        // Called before the query because the cancellation subqueries read siparis_detay_kapanis
        // columns that this helper manages.
        await SiparisDetayController.EnsureCancelAmountColumnAsync(conn, cancellationToken);

        // Cancellation totals are computed live for each row, from siparis_detay_kapanis by
        // cancel-update time within the stored period. They can therefore change after a report
        // was closed, unlike the stored money columns.
        await using var cmd = new MySqlCommand($@"
            SELECT z.Z_Rapor_UUID, z.Sira_No, z.Donem_Baslangic, z.Donem_Bitis,
                   z.Toplam_Ciro, z.Tahsil_Edilen, z.Indirim, z.Nakit, z.Kart, z.Diger_Odeme,
                   z.Siparis_Sayisi, z.Alan_Kullanici, z.atTime,
                   (SELECT COALESCE(SUM(k.Iptal_Miktar),0) FROM siparis_detay_kapanis k
                      WHERE k.Iptal_Guncelleme_Zamani BETWEEN z.Donem_Baslangic AND z.Donem_Bitis) AS Iptal_Adet,
                   (SELECT COALESCE(SUM(k.Iptal_Tutar),0) FROM siparis_detay_kapanis k
                      WHERE k.Iptal_Guncelleme_Zamani BETWEEN z.Donem_Baslangic AND z.Donem_Bitis) AS Iptal_Tutar
            FROM z_rapor z
            ORDER BY z.Sira_No DESC
            LIMIT {take};", conn);

        await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await rdr.ReadAsync(cancellationToken))
        {
            result.Add(new ZReportHistoryItem
            {
                ReportId = rdr["Z_Rapor_UUID"]?.ToString() ?? string.Empty,
                SequenceNo = SafeInt(rdr["Sira_No"]),
                PeriodStart = SafeDate(rdr["Donem_Baslangic"]) ?? DateTime.Now,
                PeriodEnd = SafeDate(rdr["Donem_Bitis"]) ?? DateTime.Now,
                TotalSales = SafeDecimal(rdr["Toplam_Ciro"]),
                PaidAmount = SafeDecimal(rdr["Tahsil_Edilen"]),
                DiscountAmount = SafeDecimal(rdr["Indirim"]),
                Cash = SafeDecimal(rdr["Nakit"]),
                Card = SafeDecimal(rdr["Kart"]),
                Other = SafeDecimal(rdr["Diger_Odeme"]),
                OrderCount = SafeInt(rdr["Siparis_Sayisi"]),
                CancelledQuantity = SafeDecimal(rdr["Iptal_Adet"]),
                CancelledAmount = SafeDecimal(rdr["Iptal_Tutar"]),
                CreatedBy = rdr["Alan_Kullanici"]?.ToString() ?? string.Empty,
                CreatedAt = SafeDate(rdr["atTime"]) ?? DateTime.Now
            });
        }

        return Ok(result);
    }

    // POST /api/reports/z/{reportId}/print
    // Gecmiste kayitli Z raporunu yeniden yazdirir; yenisi olusturulmaz.
    [HttpPost("z/{reportId}/print")]
    public async Task<ActionResult<ZReportCloseResponse>> PostZReprint(
        string reportId,
        [FromQuery] string? printerId,
        [FromQuery] bool includeSales,
        CancellationToken cancellationToken)
    {
        var scope = await ResolveReportScopeAsync(cancellationToken);
        if (scope.ForceCurrentUser) return Forbid();

        // The route value is trimmed before lookup, so a padded id still finds its row, while an
        // all-space id returns 400.
        var normalizedId = (reportId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedId))
        {
            return BadRequest("reportId zorunludur.");
        }

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await EnsureZReportTableAsync(conn, cancellationToken);

        ZReportHistoryItem? row = null;
        await using (var cmd = new MySqlCommand(@"
            SELECT Z_Rapor_UUID, Sira_No, Donem_Baslangic, Donem_Bitis,
                   Toplam_Ciro, Tahsil_Edilen, Indirim, Nakit, Kart, Diger_Odeme,
                   Siparis_Sayisi, Alan_Kullanici, atTime
            FROM z_rapor WHERE Z_Rapor_UUID = @uuid LIMIT 1;", conn))
        {
            cmd.Parameters.AddWithValue("@uuid", normalizedId);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            if (await rdr.ReadAsync(cancellationToken))
            {
                row = new ZReportHistoryItem
                {
                    ReportId = rdr["Z_Rapor_UUID"]?.ToString() ?? string.Empty,
                    SequenceNo = SafeInt(rdr["Sira_No"]),
                    PeriodStart = SafeDate(rdr["Donem_Baslangic"]) ?? DateTime.Now,
                    PeriodEnd = SafeDate(rdr["Donem_Bitis"]) ?? DateTime.Now,
                    TotalSales = SafeDecimal(rdr["Toplam_Ciro"]),
                    PaidAmount = SafeDecimal(rdr["Tahsil_Edilen"]),
                    DiscountAmount = SafeDecimal(rdr["Indirim"]),
                    Cash = SafeDecimal(rdr["Nakit"]),
                    Card = SafeDecimal(rdr["Kart"]),
                    Other = SafeDecimal(rdr["Diger_Odeme"]),
                    OrderCount = SafeInt(rdr["Siparis_Sayisi"]),
                    CreatedBy = rdr["Alan_Kullanici"]?.ToString() ?? string.Empty,
                    CreatedAt = SafeDate(rdr["atTime"]) ?? DateTime.Now
                };
            }
        }

        if (row == null) return NotFound("Z raporu bulunamadi.");

        // Iptal toplamlari kayitli donem icin yeniden hesaplanir.
        var (cancelledQty, cancelledAmount) = await ComputeCancelledAsync(
            conn, row.PeriodStart, row.PeriodEnd, cancellationToken);
        // Money figures and the order count come from the stored row. ItemCount and OpenTableTotal
        // are not stored in z_rapor, so they stay zero in the printed data.
        var summary = new ZReportSummary
        {
            PeriodStart = row.PeriodStart,
            PeriodEnd = row.PeriodEnd,
            CutoffExists = true,
            TotalSales = row.TotalSales,
            PaidAmount = row.PaidAmount,
            DiscountAmount = row.DiscountAmount,
            Cash = row.Cash,
            Card = row.Card,
            Other = row.Other,
            OrderCount = row.OrderCount,
            CancelledQuantity = cancelledQty,
            CancelledAmount = cancelledAmount
        };

        // With includeSales, the full live summary is computed for the stored period, but only its
        // top products are kept.
        if (includeSales)
        {
            var computed = await ComputeZSummaryAsync(conn, row.PeriodStart, row.PeriodEnd, cancellationToken);
            summary.TopProducts = computed.TopProducts;
        }

        var response = new ZReportCloseResponse
        {
            SequenceNo = row.SequenceNo,
            ReportId = row.ReportId,
            Summary = summary,
            Printed = true
        };

        // Legacy is not passed, so a reprint always uses the parameter's false default.
        var printData = BuildZPrintData(row.SequenceNo, "Z RAPORU (TEKRAR)", row.PeriodStart, row.PeriodEnd, row.CreatedBy, summary, includeSales);
        var (printed, printError) = await TryPrintZBoundedAsync(printData, printerId, cancellationToken);

        response.Printed = printed;
        response.PrintError = printError;
        if (!printed)
            _logger.LogWarning("Z raporu tekrar yazdirilamadi (Sira {Seq}): {Err}", row.SequenceNo, printError);

        return Ok(response);
    }

    // GET /api/reports/z/{reportId}/summary  (kayitli Z detayi icin)
    [HttpGet("z/{reportId}/summary")]
    public async Task<ActionResult<ZReportSummary>> GetZReportSummary(
        string reportId,
        CancellationToken cancellationToken)
    {
        var scope = await ResolveReportScopeAsync(cancellationToken);
        if (scope.ForceCurrentUser) return Forbid();

        var normalizedId = (reportId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedId))
        {
            return BadRequest("reportId zorunludur.");
        }

        await using var conn = DatabaseHelper.GetConnection();
        await conn.OpenAsync(cancellationToken);
        await EnsureZReportTableAsync(conn, cancellationToken);

        DateTime? periodStart = null;
        DateTime? periodEnd = null;
        decimal totalSales = 0, paidAmount = 0, discountAmount = 0, cash = 0, card = 0, other = 0;
        int orderCount = 0;

        await using (var cmd = new MySqlCommand(@"
            SELECT Donem_Baslangic, Donem_Bitis, Toplam_Ciro, Tahsil_Edilen,
                   Indirim, Nakit, Kart, Diger_Odeme, Siparis_Sayisi
            FROM z_rapor WHERE Z_Rapor_UUID = @uuid LIMIT 1;", conn))
        {
            cmd.Parameters.AddWithValue("@uuid", normalizedId);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            if (await rdr.ReadAsync(cancellationToken))
            {
                periodStart = SafeDate(rdr["Donem_Baslangic"]);
                periodEnd = SafeDate(rdr["Donem_Bitis"]);
                totalSales = SafeDecimal(rdr["Toplam_Ciro"]);
                paidAmount = SafeDecimal(rdr["Tahsil_Edilen"]);
                discountAmount = SafeDecimal(rdr["Indirim"]);
                cash = SafeDecimal(rdr["Nakit"]);
                card = SafeDecimal(rdr["Kart"]);
                other = SafeDecimal(rdr["Diger_Odeme"]);
                orderCount = SafeInt(rdr["Siparis_Sayisi"]);
            }
        }

        // A missing row leaves both dates null. An existing row whose dates cannot be read is
        // reported the same way, as not found.
        if (!periodStart.HasValue || !periodEnd.HasValue)
            return NotFound("Z raporu bulunamadi.");

        var (cancelledQty, cancelledAmount) = await ComputeCancelledAsync(conn, periodStart.Value, periodEnd.Value, cancellationToken);
        // Runs every summary query for the stored period, but only TopProducts is used from it.
        // The stored totals read above take precedence over the live figures.
        var summary = await ComputeZSummaryAsync(conn, periodStart.Value, periodEnd.Value, cancellationToken);

        return Ok(new ZReportSummary
        {
            PeriodStart = periodStart.Value,
            PeriodEnd = periodEnd.Value,
            CutoffExists = true,
            TotalSales = totalSales,
            PaidAmount = paidAmount,
            DiscountAmount = discountAmount,
            Cash = cash,
            Card = card,
            Other = other,
            OrderCount = orderCount,
            CancelledQuantity = cancelledQty,
            CancelledAmount = cancelledAmount,
            TopProducts = summary.TopProducts
        });
    }

    /// <summary>
    /// Runs on every Z request, and IF NOT EXISTS makes it a no-op once the table exists. The
    /// unique key on Z_Rapor_UUID supports reading a row back by id, and the one on Sira_No rejects
    /// a repeated sequence number.
    /// </summary>
    private static async Task EnsureZReportTableAsync(MySqlConnection conn, CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand(@"
            CREATE TABLE IF NOT EXISTS `z_rapor` (
              `Z_Rapor_ID` int(11) NOT NULL AUTO_INCREMENT,
              `Z_Rapor_UUID` char(36) COLLATE utf8_bin NOT NULL,
              `Sira_No` int(11) NOT NULL,
              `Donem_Baslangic` datetime NOT NULL,
              `Donem_Bitis` datetime NOT NULL,
              `Toplam_Ciro` decimal(12,2) NOT NULL DEFAULT 0.00,
              `Tahsil_Edilen` decimal(12,2) NOT NULL DEFAULT 0.00,
              `Indirim` decimal(12,2) NOT NULL DEFAULT 0.00,
              `Nakit` decimal(12,2) NOT NULL DEFAULT 0.00,
              `Kart` decimal(12,2) NOT NULL DEFAULT 0.00,
              `Diger_Odeme` decimal(12,2) NOT NULL DEFAULT 0.00,
              `Siparis_Sayisi` int(11) NOT NULL DEFAULT 0,
              `Alan_Kullanici` varchar(120) COLLATE utf8_bin DEFAULT NULL,
              `atTime` datetime NOT NULL,
              PRIMARY KEY (`Z_Rapor_ID`),
              UNIQUE KEY `Z_Rapor_UUID` (`Z_Rapor_UUID`),
              UNIQUE KEY `Sira_No` (`Sira_No`)
            ) ENGINE=InnoDB DEFAULT CHARSET=utf8 COLLATE=utf8_bin;", conn);
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Returns the end of the report with the highest sequence number, not the latest end date. It
    /// returns null on an empty table, which callers treat as "no Z yet".
    /// </summary>
    private static async Task<DateTime?> GetLastCutoffAsync(MySqlConnection conn, CancellationToken cancellationToken)
    {
        await using var cmd = new MySqlCommand("SELECT Donem_Bitis FROM z_rapor ORDER BY Sira_No DESC LIMIT 1;", conn);
        return SafeDate(await cmd.ExecuteScalarAsync(cancellationToken));
    }

    /// <summary>
    /// Builds the Z figures for an inclusive period from live tables. The payment queries swallow
    /// only a missing-table MySqlException; the per-user and open-table queries swallow any
    /// MySqlException. Swallowed queries leave their fields at zero or empty.
    /// </summary>
    private async Task<ZReportSummary> ComputeZSummaryAsync(MySqlConnection conn, DateTime periodStart, DateTime periodEnd, CancellationToken cancellationToken)
    {
        var summary = new ZReportSummary
        {
            PeriodStart = periodStart,
            PeriodEnd = periodEnd
        };

        // Toplam ciro + siparis sayisi + toplam urun adeti (urunler siparis_detay'dan)
        await using (var cmd = new MySqlCommand(@"
            SELECT
              COALESCE(SUM(t.Tutar), 0) AS TotalSales,
              COUNT(DISTINCT s.Siparis_UUID) AS OrderCount,
              COALESCE(SUM(t.Adet), 0) AS ItemCount
            FROM siparis s
            LEFT JOIN (
              SELECT Siparis_UUID, SUM(Tutar) AS Tutar, SUM(Miktar) AS Adet
              FROM siparis_detay
              GROUP BY Siparis_UUID
            ) t ON t.Siparis_UUID = s.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to;", conn))
        {
            // Unlike the overview, detail rows are grouped per order only, and no waiter filter
            // applies: Z figures always cover all users.
            cmd.Parameters.AddWithValue("@from", periodStart);
            cmd.Parameters.AddWithValue("@to", periodEnd);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            if (await rdr.ReadAsync(cancellationToken))
            {
                summary.TotalSales = SafeDecimal(rdr["TotalSales"]);
                summary.OrderCount = SafeInt(rdr["OrderCount"]);
                summary.ItemCount = (int)Math.Round(SafeDecimal(rdr["ItemCount"]));
            }
        }

        // Tahsilat / indirim (siparis_odeme); indirim satirlari tahsilattan ayri toplanir.
        await using (var cmd = new MySqlCommand($@"
            SELECT
              COALESCE(SUM(CASE WHEN {DiscountClassifierSql("p")} THEN 0 ELSE p.Tutar END), 0) AS PaidAmount,
              COALESCE(SUM(CASE WHEN {DiscountClassifierSql("p")} THEN p.Tutar ELSE 0 END), 0) AS DiscountAmount
            FROM siparis_odeme p
            INNER JOIN siparis s ON s.Siparis_UUID = p.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to
              AND COALESCE(p.Odeme_Kontrol, 0) = 0;", conn))
        {
            // Both sums split the same siparis_odeme rows by the discount classifier, so together
            // they equal every settled row of orders dated inside the period.
            cmd.Parameters.AddWithValue("@from", periodStart);
            cmd.Parameters.AddWithValue("@to", periodEnd);
            try
            {
                await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
                if (await rdr.ReadAsync(cancellationToken))
                {
                    summary.PaidAmount = SafeDecimal(rdr["PaidAmount"]);
                    summary.DiscountAmount = SafeDecimal(rdr["DiscountAmount"]);
                }
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.NoSuchTable)
            {
            }
        }

        // Odeme yontemi dagilimi + NAKIT/KART toplamlari
        await using (var cmd = new MySqlCommand($@"
            SELECT CASE
                     WHEN {DiscountClassifierSql("p")} THEN 'Indirim'
                     ELSE p.Odeme_Tipi
                   END AS Name,
                   SUM(p.Tutar) AS Total,
                   COUNT(*) AS Adet
            FROM siparis_odeme p
            INNER JOIN siparis s ON s.Siparis_UUID = p.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to
              AND COALESCE(p.Odeme_Kontrol, 0) = 0
            GROUP BY CASE
                       WHEN {DiscountClassifierSql("p")} THEN 'Indirim'
                       ELSE p.Odeme_Tipi
                     END
            ORDER BY Total DESC;", conn))
        {
            cmd.Parameters.AddWithValue("@from", periodStart);
            cmd.Parameters.AddWithValue("@to", periodEnd);
            try
            {
                await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await rdr.ReadAsync(cancellationToken))
                {
                    // Each name is either the Odeme_Tipi text or 'Indirim' for the merged discount
                    // rows.
                    var name = rdr["Name"]?.ToString() ?? string.Empty;
                    var total = SafeDecimal(rdr["Total"]);
                    summary.PaymentMethods.Add(new NamedAmount
                    {
                        Name = name,
                        Total = total,
                        Quantity = SafeDecimal(rdr["Adet"])
                    });
                    // Discount rows are listed but excluded from Cash, Card and Other. Cash is
                    // checked first, so a name containing both 'nakit' and 'kart' counts as cash.
                    // For example, 'Kredi Karti' goes to Card and 'Havale' to Other.
                    if (string.Equals(name, "Indirim", StringComparison.OrdinalIgnoreCase)) continue;
                    if (IsCashPaymentName(name)) summary.Cash += total;
                    else if (IsCardPaymentName(name)) summary.Card += total;
                    else summary.Other += total;
                }
            }
            catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.NoSuchTable)
            {
            }
        }

        // Personele gore tahsilatlar (fisi yazan kullanici, yoksa siparisteki
        // kullanici); indirim satirlari haric.
        await using (var cmd = new MySqlCommand(@"
            SELECT COALESCE(NULLIF(TRIM(p.Fis_Yazan_Kullanici), ''),
                            NULLIF(TRIM(s.Kullanici_Adi), ''), '-') AS UserName,
                   SUM(p.Tutar) AS Total,
                   COUNT(*) AS Adet
            FROM siparis_odeme p
            INNER JOIN siparis s ON s.Siparis_UUID = p.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to
              AND COALESCE(p.Odeme_Kontrol, 0) = 0
              AND NOT (" + DiscountClassifierSql("p") + @")
            GROUP BY COALESCE(NULLIF(TRIM(p.Fis_Yazan_Kullanici), ''),
                              NULLIF(TRIM(s.Kullanici_Adi), ''), '-')
            ORDER BY Total DESC;", conn))
        {
            // The user name is the trimmed receipt writer, else the trimmed order user, else '-'.
            // Discount rows are excluded by negating the classifier, and any MySqlException leaves
            // UserCollections empty.
            cmd.Parameters.AddWithValue("@from", periodStart);
            cmd.Parameters.AddWithValue("@to", periodEnd);
            try
            {
                await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
                while (await rdr.ReadAsync(cancellationToken))
                {
                    summary.UserCollections.Add(new NamedAmount
                    {
                        Name = rdr["UserName"]?.ToString() ?? string.Empty,
                        Total = SafeDecimal(rdr["Total"]),
                        Quantity = SafeDecimal(rdr["Adet"])
                    });
                }
            }
            catch (MySqlException)
            {
            }
        }

        // Cancellations are picked by their cancel-update time, not by the order date used by the
        // other queries.
        var (cancelQty, cancelAmt) = await ComputeCancelledAsync(conn, periodStart, periodEnd, cancellationToken);
        summary.CancelledQuantity = cancelQty;
        summary.CancelledAmount = cancelAmt;

        // Top urunler
        await using (var cmd = new MySqlCommand(@"
            SELECT d.Urun_Adi AS Name, SUM(d.Miktar) AS Qty, SUM(d.Tutar) AS Total
            FROM siparis s
            INNER JOIN siparis_detay d ON d.Siparis_UUID = s.Siparis_UUID
            WHERE s.Siparis_Tarih BETWEEN @from AND @to
              AND d.Urun_Adi IS NOT NULL AND d.Urun_Adi <> ''
            GROUP BY d.Urun_Adi
            ORDER BY Total DESC
            LIMIT 8;", conn))
        {
            // Same shape as the overview's top products, but limited to eight rows and without
            // waiter filtering.
            cmd.Parameters.AddWithValue("@from", periodStart);
            cmd.Parameters.AddWithValue("@to", periodEnd);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            while (await rdr.ReadAsync(cancellationToken))
            {
                summary.TopProducts.Add(new NamedAmount
                {
                    Name = rdr["Name"]?.ToString() ?? string.Empty,
                    Quantity = SafeDecimal(rdr["Qty"]),
                    Total = SafeDecimal(rdr["Total"])
                });
            }
        }

        // Acik (odenmemis) masa bakiyesi: adisyon toplami - odenen - indirim.
        try
        {
            // Covers every order whose Odendi is null or 0, regardless of the period dates. Each
            // order's balance is floored at zero before summing: total 200, paid 150 and discount
            // 20 gives 30, and an overpaid order adds 0 rather than lowering the sum.
            await using var cmd = new MySqlCommand($@"
                SELECT COALESCE(SUM(GREATEST(
                         COALESCE(dt.Tutar, 0) - COALESCE(pm.Paid, 0) - COALESCE(pm.Discount, 0), 0)), 0) AS OpenTableTotal
                FROM siparis s
                LEFT JOIN (
                  SELECT Siparis_UUID, SUM(Tutar) AS Tutar
                  FROM siparis_detay GROUP BY Siparis_UUID
                ) dt ON dt.Siparis_UUID = s.Siparis_UUID
                LEFT JOIN (
                  SELECT p.Siparis_UUID,
                         SUM(CASE WHEN {DiscountClassifierSql("p")} THEN 0 ELSE p.Tutar END) AS Paid,
                         SUM(CASE WHEN {DiscountClassifierSql("p")} THEN p.Tutar ELSE 0 END) AS Discount
                  FROM siparis_odeme p
                  WHERE COALESCE(p.Odeme_Kontrol, 0) = 0
                  GROUP BY p.Siparis_UUID
                ) pm ON pm.Siparis_UUID = s.Siparis_UUID
                WHERE COALESCE(s.Odendi, 0) = 0;", conn);
            summary.OpenTableTotal = SafeDecimal(await cmd.ExecuteScalarAsync(cancellationToken));
        }
        catch (MySqlException)
        {
        }

        return summary;
    }

    /// <summary>
    /// Sums cancelled quantity and amount for cancel times inside the inclusive range. The column
    /// helper runs outside the try, so its failures propagate, while any MySqlException from the
    /// query itself returns (0, 0).
    /// </summary>
    private static async Task<(decimal quantity, decimal amount)> ComputeCancelledAsync(
        MySqlConnection conn, DateTime from, DateTime to, CancellationToken cancellationToken)
    {
        await SiparisDetayController.EnsureCancelAmountColumnAsync(conn, cancellationToken);
        try
        {
            await using var cmd = new MySqlCommand(@"
                SELECT COALESCE(SUM(Iptal_Miktar), 0) AS Adet,
                       COALESCE(SUM(Iptal_Tutar), 0) AS Tutar
                FROM siparis_detay_kapanis
                WHERE Iptal_Guncelleme_Zamani BETWEEN @from AND @to;", conn);
            cmd.Parameters.AddWithValue("@from", from);
            cmd.Parameters.AddWithValue("@to", to);
            await using var rdr = await cmd.ExecuteReaderAsync(cancellationToken);
            if (await rdr.ReadAsync(cancellationToken))
            {
                return (SafeDecimal(rdr["Adet"]), SafeDecimal(rdr["Tutar"]));
            }
        }
        catch (MySqlException)
        {
        }

        return (0m, 0m);
    }

    /// <summary>
    /// Comparison ignores case and surrounding whitespace, and null becomes empty and matches
    /// nothing. Any name containing 'nakit', or exactly 'cash', counts as cash.
    /// </summary>
    private static bool IsCashPaymentName(string name)
    {
        var normalized = (name ?? string.Empty).Trim().ToLowerInvariant();
        return normalized == "nakit" || normalized == "cash" || normalized.Contains("nakit");
    }

    /// <summary>
    /// Substring match on lowercase text: any listed fragment anywhere in the name classifies it as
    /// card, for example 'POS' or 'Banka Karti'.
    /// </summary>
    private static bool IsCardPaymentName(string name)
    {
        var normalized = (name ?? string.Empty).Trim().ToLowerInvariant();
        return normalized.Contains("kart")
            || normalized.Contains("kredi")
            || normalized.Contains("banka")
            || normalized.Contains("pos")
            || normalized.Contains("visa")
            || normalized.Contains("master")
            || normalized.Contains("card");
    }

    /// <summary>
    /// Copies summary fields into the printer model. Payment lines carry only label and amount,
    /// while product lines also carry quantity; UserCollections is not copied.
    /// </summary>
    private static ZReportPrintData BuildZPrintData(
        int sequenceNo,
        string title,
        DateTime periodStart,
        DateTime periodEnd,
        string createdBy,
        ZReportSummary summary,
        bool includeSales = false,
        bool legacy = false)
    {
        return new ZReportPrintData
        {
            Title = title,
            SequenceNo = sequenceNo,
            PeriodStart = periodStart,
            PeriodEnd = periodEnd,
            CreatedBy = createdBy,
            Legacy = legacy,
            TotalSales = summary.TotalSales,
            PaidAmount = summary.PaidAmount,
            DiscountAmount = summary.DiscountAmount,
            Cash = summary.Cash,
            Card = summary.Card,
            Other = summary.Other,
            OrderCount = summary.OrderCount,
            ItemCount = summary.ItemCount,
            CancelledQuantity = summary.CancelledQuantity,
            CancelledAmount = summary.CancelledAmount,
            OpenTableTotal = summary.OpenTableTotal,
            IncludeSales = includeSales,
            PaymentMethods = summary.PaymentMethods
                .Select(x => new ZReportPrintLine { Label = x.Name, Amount = x.Total })
                .ToList(),
            TopProducts = summary.TopProducts
                .Select(x => new ZReportPrintLine { Label = x.Name, Amount = x.Total, Quantity = x.Quantity })
                .ToList()
        };
    }

    /// <summary>
    /// The caller is restricted (ForceCurrentUser) unless they are root, have the role 'Kasa'
    /// (case-insensitive), or hold read access on the 'users' resource. Any one of these grants the
    /// unrestricted view.
    /// </summary>
    private async Task<ReportScope> ResolveReportScopeAsync(CancellationToken cancellationToken)
    {
        var permissions = await _permissionService.GetCurrentUserPermissionsAsync(User, cancellationToken);
        var forceCurrentUser = !permissions.IsRoot
                               && !string.Equals(permissions.Role, "Kasa", StringComparison.OrdinalIgnoreCase)
                               && !permissions.Permissions.Any(item =>
                                   string.Equals(item.ResourceKey, "users", StringComparison.OrdinalIgnoreCase)
                                   && item.CanRead);

        return new ReportScope(permissions.UserId, permissions.Username, forceCurrentUser);
    }

    /// <summary>
    /// Returns a whole-day inclusive window, from midnight on the start day to 23:59:59 on the end
    /// day. A missing to means today, and a missing from means 29 days before today, so the default
    /// spans 30 days. Reversed input is swapped: from day 10 and to day 5 gives day 5 00:00 to day
    /// 10 23:59:59.
    /// </summary>
    private static (DateTime from, DateTime to) NormalizeRange(DateTime? from, DateTime? to)
    {
        DateTime endBound;
        if (to.HasValue)
        {
            var requestedDay = to.Value.Date;
            endBound = requestedDay.AddDays(1).AddSeconds(-1);
        }
        else
        {
            endBound = DateTime.Now.Date.AddDays(1).AddSeconds(-1);
        }

        DateTime start;
        if (from.HasValue)
        {
            start = from.Value.Date;
        }
        else
        {
            start = DateTime.Now.Date.AddDays(-29);
        }

        var endDay = endBound.Date;
        // The swap works on whole days, so the times of day in either input are discarded.
        if (start > endBound)
        {
            var swap = endDay;
            endDay = start.Date;
            endBound = endDay.AddDays(1).AddSeconds(-1);
            start = swap;
        }

        return (start, endBound);
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is removed, so a padded id or name matches
    /// stored values in the SQL comparison.
    /// </summary>
    private static string NormalizeOptional(string? value)
    {
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Fetches the whole range from the archive and converts it into the local response shape. Any
    /// failure reaches the caller as an exception, not as a partial response.
    /// </summary>
    private async Task<ReportOverviewResponse> LoadArchivedOverviewAsync(
        DateTime rangeFrom,
        DateTime rangeTo,
        string userId,
        string username,
        DateTime archiveBoundary,
        CancellationToken cancellationToken)
    {
        var options = _selfQrOptions.CurrentValue;
        // Checked outside the try, so this message reaches the caller unwrapped.
        if (!options.IsConfigured)
        {
            throw new InvalidOperationException("7 gunu asan raporlar icin SelfQR arsivi ayarlanmis olmali.");
        }

        try
        {
            var archived = await _selfQrMenuClient.GetArchivedReportOverviewAsync(
                options,
                rangeFrom,
                rangeTo,
                userId,
                username,
                cancellationToken);
            // The archive reply is turned back into JSON text and read case-insensitively into the
            // local response type. A JSON null yields an empty response instead of null.
            var response = JsonSerializer.Deserialize<ReportOverviewResponse>(archived.GetRawText(), ArchiveJsonOptions)
                ?? new ReportOverviewResponse();

            // Dates missing from the payload fall back to the requested range, so the client still
            // sees the bounds that were used.
            if (response.From == default)
            {
                response.From = rangeFrom;
            }

            if (response.To == default)
            {
                response.To = rangeTo;
            }

            response.Source = BuildArchiveSource(archiveBoundary);
            return response;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unchanged. Every other failure, including
            // deserialization errors, is wrapped with a settings hint and kept as the inner
            // exception.
            throw new InvalidOperationException("SelfQR arsiv raporu okunamadi. Lutfen baglanti ve lisans ayarlarini kontrol edin.", ex);
        }
    }

    /// <summary>
    /// No user filter is sent to the archive. The scope filter and the zero-row fallback run
    /// locally, mirroring GetWaiters.
    /// </summary>
    private async Task<List<WaiterReportUser>> LoadArchivedWaitersAsync(
        ReportScope scope,
        DateTime rangeFrom,
        DateTime rangeTo,
        DateTime archiveBoundary,
        CancellationToken cancellationToken)
    {
        var options = _selfQrOptions.CurrentValue;
        if (!options.IsConfigured)
        {
            throw new InvalidOperationException("7 gunu asan garson raporlari icin SelfQR arsivi ayarlanmis olmali.");
        }

        try
        {
            var archived = await _selfQrMenuClient.GetArchivedWaiterPerformanceAsync(
                options,
                rangeFrom,
                rangeTo,
                cancellationToken);
            var payload = JsonSerializer.Deserialize<ArchivedWaiterPerformancePayload>(archived.GetRawText(), ArchiveJsonOptions)
                ?? new ArchivedWaiterPerformancePayload();

            // Ids and names are trimmed, so padding in the archive data does not defeat the
            // case-insensitive comparisons below.
            var users = payload.Users.Select(user => new WaiterReportUser
            {
                UserId = (user.UserId ?? string.Empty).Trim(),
                Username = (user.Username ?? string.Empty).Trim(),
                OrderCount = user.OrderCount,
                TotalSales = user.TotalSales
            }).ToList();

            if (scope.ForceCurrentUser)
            {
                users = users.Where(item =>
                    string.Equals(item.UserId, scope.UserId, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(scope.Username) && string.Equals(item.Username, scope.Username, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                if (users.Count == 0 && (!string.IsNullOrWhiteSpace(scope.UserId) || !string.IsNullOrWhiteSpace(scope.Username)))
                {
                    users.Add(new WaiterReportUser
                    {
                        UserId = scope.UserId,
                        Username = scope.Username,
                        OrderCount = 0,
                        TotalSales = 0
                    });
                }
            }

            return users;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new InvalidOperationException("SelfQR garson arsivi okunamadi. Lutfen baglanti ve lisans ayarlarini kontrol edin.", ex);
        }
    }

    /// <summary>
    /// The comparison is strict, so a start exactly at the boundary stays local.
    /// </summary>
    private static bool RangeRequiresArchive(DateTime rangeFrom, DateTime archiveBoundary)
    {
        return rangeFrom < archiveBoundary;
    }

    /// <summary>
    /// The mode string and the UsesArchive flag tell the client where the figures came from.
    /// RetentionDays keeps its property default.
    /// </summary>
    private static ReportSourceSummary BuildLocalSource(DateTime archiveBoundary)
    {
        return new ReportSourceSummary
        {
            Mode = "local",
            UsesArchive = false,
            LocalWindowStart = archiveBoundary,
            Message = string.Empty
        };
    }

    private static ReportSourceSummary BuildArchiveSource(DateTime archiveBoundary)
    {
        return new ReportSourceSummary
        {
            Mode = "archive",
            UsesArchive = true,
            LocalWindowStart = archiveBoundary,
            Message = "7 gunu asan veri SelfQR arsivinden getirildi."
        };
    }

    private static string BuildOrderFilterSql(bool hasWaiterFilter, string alias = "s")
    {
        if (!hasWaiterFilter)
        {
            return string.Empty;
        }

        return $@"
              AND (
                    {alias}.Local_Kullanici_UUID = @userId
                    OR (
                        COALESCE({alias}.Local_Kullanici_UUID, '') = ''
                        AND {alias}.Kullanici_Adi = @username
                    )
              )";
    }

    /// <summary>
    /// Blank values are bound as NULL. Because '= NULL' is never true in SQL, a blank id or name
    /// matches no rows on its branch of the filter.
    /// </summary>
    private static void AddReportParameters(
        MySqlCommand command,
        DateTime rangeFrom,
        DateTime rangeTo,
        string userId,
        string username,
        bool hasWaiterFilter)
    {
        command.Parameters.AddWithValue("@from", rangeFrom);
        command.Parameters.AddWithValue("@to", rangeTo);
        if (!hasWaiterFilter)
        {
            return;
        }

        command.Parameters.AddWithValue("@userId", string.IsNullOrWhiteSpace(userId) ? DBNull.Value : userId);
        command.Parameters.AddWithValue("@username", string.IsNullOrWhiteSpace(username) ? DBNull.Value : username);
    }

    /// <summary>
    /// Converts reader values using the invariant culture. Null, DBNull or anything unconvertible
    /// gives 0 instead of throwing.
    /// </summary>
    private static decimal SafeDecimal(object? v)
    {
        if (v == null || v == DBNull.Value) return 0m;
        try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
        catch { return 0m; }
    }

    /// <summary>
    /// Returns a parenthesized boolean for the given payment alias. A row is a discount when its
    /// note equals the marker, starts with the percent prefix, or is 'indirim' after trimming and
    /// lowering; a 'Nakit' row whose note ends in 'indirim' also counts. Every paid and discount
    /// split in this file uses it, so a change here moves amounts between paid, discount and the
    /// payment breakdown together.
    /// </summary>
    private static string DiscountClassifierSql(string alias)
    {
        return $@"(
            {alias}.Aciklama = '{DiscountNoteMarker}'
            OR {alias}.Aciklama LIKE '{DiscountPercentNotePrefix}'
            OR LOWER(TRIM(COALESCE({alias}.Aciklama, ''))) = 'indirim'
            OR (
                {alias}.Odeme_Tipi = 'Nakit'
                AND LOWER(TRIM(COALESCE({alias}.Aciklama, ''))) LIKE '%indirim'
            )
        )";
    }

    /// <summary>
    /// COUNT results are BIGINT in MySQL. A value outside int range throws inside Convert and is
    /// caught, returning 0, as are null, DBNull and non-numeric input.
    /// </summary>
    private static int SafeInt(object? v)
    {
        if (v == null || v == DBNull.Value) return 0;
        try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    /// <summary>
    /// DateTime values pass through. Anything else is parsed from its string form with the
    /// invariant culture, and a failed parse returns null so each caller picks its own fallback.
    /// </summary>
    private static DateTime? SafeDate(object? v)
    {
        if (v == null || v == DBNull.Value) return null;
        if (v is DateTime d) return d;
        if (DateTime.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return parsed;
        return null;
    }

    /// <summary>
    /// Expects the 1 (Monday) to 7 (Sunday) numbering produced in GetOverview; any other value
    /// yields '?'.
    /// </summary>
    private static string IsoDayLabel(int iso) => iso switch
    {
        1 => "Pzt",
        2 => "Sal",
        3 => "Car",
        4 => "Per",
        5 => "Cum",
        6 => "Cmt",
        7 => "Paz",
        _ => "?"
    };

    /// <summary>
    /// Shared by the live and archive paths. Archive JSON is deserialized straight into it, so
    /// renaming a property changes which archive field fills it.
    /// </summary>
    public sealed class ReportOverviewResponse
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public ReportSourceSummary Source { get; set; } = new();
        public ReportKpi Kpi { get; set; } = new();
        public List<TrendPoint> DailyTrend { get; set; } = new();
        public List<TrendPoint> MonthlyTrend { get; set; } = new();
        public List<HourBucket> Hourly { get; set; } = new();
        public List<DayOfWeekBucket> DayOfWeek { get; set; } = new();
        public List<NamedAmount> TopProducts { get; set; } = new();
        public List<NamedAmount> CategoryBreakdown { get; set; } = new();
        public List<NamedAmount> PaymentMethods { get; set; } = new();
        public List<NamedAmount> TopTables { get; set; } = new();
    }

    /// <summary>
    /// Describes where the figures came from, and LocalWindowStart gives the boundary the archive
    /// decision was made against.
    /// </summary>
    public sealed class ReportSourceSummary
    {
        public string Mode { get; set; } = "local";
        public bool UsesArchive { get; set; }
        /// <summary>
        /// RetentionDays is never set in this controller, so the local window's length is what is
        /// reported.
        /// </summary>
        public int RetentionDays { get; set; } = HistoricalDataRetentionPolicy.LocalWindowDays;
        public DateTime LocalWindowStart { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// PendingAmount and PendingOrderCount are derived in GetOverview rather than read from SQL,
    /// and both are floored at zero.
    /// </summary>
    public sealed class ReportKpi
    {
        public decimal TotalSales { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal PendingAmount { get; set; }
        public int OrderCount { get; set; }
        public int PaidOrderCount { get; set; }
        public int PendingOrderCount { get; set; }
        public decimal AverageTicket { get; set; }
        public int ItemCount { get; set; }
        public int UniqueProducts { get; set; }
    }

    /// <summary>
    /// Date holds the day or the first of the month, and Label is its short display form.
    /// </summary>
    public sealed class TrendPoint
    {
        public DateTime Date { get; set; }
        public string Label { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public int OrderCount { get; set; }
    }

    /// <summary>
    /// Hour comes from MySQL HOUR(), ranging from 0 to 23.
    /// </summary>
    public sealed class HourBucket
    {
        public int Hour { get; set; }
        public decimal Total { get; set; }
        public int OrderCount { get; set; }
    }

    /// <summary>
    /// DayOfWeek uses 1 for Monday through 7 for Sunday, after conversion from MySQL numbering.
    /// </summary>
    public sealed class DayOfWeekBucket
    {
        public int DayOfWeek { get; set; }
        public string Label { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public int OrderCount { get; set; }
    }

    /// <summary>
    /// Quantity means different things per list. It is the summed item quantity for products and
    /// categories, the payment row count for payment methods and user collections, and the distinct
    /// order count for tables.
    /// </summary>
    public sealed class NamedAmount
    {
        public string Name { get; set; } = string.Empty;
        public decimal Total { get; set; }
        public decimal Quantity { get; set; }
    }

    /// <summary>
    /// Filled either from local_kullanici rows or from trimmed archive values.
    /// </summary>
    public sealed class WaiterReportUser
    {
        public string UserId { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalSales { get; set; }
    }

    /// <summary>
    /// Maps the archive's snake_case JSON names; a missing users array leaves an empty list.
    /// </summary>
    private sealed class ArchivedWaiterPerformancePayload
    {
        [JsonPropertyName("users")]
        public List<ArchivedWaiterUser> Users { get; set; } = new();
    }

    private sealed class ArchivedWaiterUser
    {
        [JsonPropertyName("user_id")]
        public string? UserId { get; set; }

        [JsonPropertyName("username")]
        public string? Username { get; set; }

        [JsonPropertyName("order_count")]
        public int OrderCount { get; set; }

        [JsonPropertyName("total_sales")]
        public decimal TotalSales { get; set; }
    }

    /// <summary>
    /// PeriodStart and PeriodEnd are inclusive bounds for every query filtered by order date.
    /// Cancellations use the cancel time instead, and OpenTableTotal ignores both bounds.
    /// </summary>
    public sealed class ZReportSummary
    {
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public bool CutoffExists { get; set; }
        public decimal TotalSales { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Other { get; set; }
        public int OrderCount { get; set; }
        public int ItemCount { get; set; }
        public decimal CancelledQuantity { get; set; }
        public decimal CancelledAmount { get; set; }
        public List<NamedAmount> PaymentMethods { get; set; } = new();
        public List<NamedAmount> TopProducts { get; set; } = new();
        public decimal OpenTableTotal { get; set; }
        public List<NamedAmount> UserCollections { get; set; } = new();
    }

    /// <summary>
    /// ReportId is empty for X prints, which create no record, and SequenceNo is then only the next
    /// number at print time.
    /// </summary>
    public sealed class ZReportCloseResponse
    {
        public string ReportId { get; set; } = string.Empty;
        public int SequenceNo { get; set; }
        public ZReportSummary Summary { get; set; } = new();
        public bool Printed { get; set; }
        public string? PrintError { get; set; }
    }

    /// <summary>
    /// The money and count fields are stored values, while the two cancellation fields are
    /// recomputed each time the history is read.
    /// </summary>
    public sealed class ZReportHistoryItem
    {
        public string ReportId { get; set; } = string.Empty;
        public int SequenceNo { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public decimal TotalSales { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal Cash { get; set; }
        public decimal Card { get; set; }
        public decimal Other { get; set; }
        public int OrderCount { get; set; }
        public decimal CancelledQuantity { get; set; }
        public decimal CancelledAmount { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
    }

    /// <summary>
    /// From is used only when no Z exists yet. IncludeSales and Legacy are passed through to the
    /// print data.
    /// </summary>
    public sealed class ZReportCloseRequest
    {
        public DateTime? From { get; set; }
        public string? PrinterId { get; set; }
        public bool IncludeSales { get; set; }
        public bool Legacy { get; set; }
    }

    /// <summary>
    /// Carries the caller's identity and whether reports must be narrowed to that caller.
    /// </summary>
    private sealed record ReportScope(string UserId, string Username, bool ForceCurrentUser);
}
