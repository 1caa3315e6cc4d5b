// Stands in for the SelfQR cloud portal's sync side, the admin.php/api.php endpoints that
// RenmeVia's SelfQrMenuClient calls: catalogue export/push, enable sync, local API registration,
// dashboard login link, archived reports, basket session bind, the SelfQR cloud event queue and the
// Uber Eats event queue. In memory; the sync snapshot is kept per web account (the user name of the
// call's Basic credentials) and, where STUB_CLOUD_STATE names a file, loaded from it at start and
// written to it after each push.
// Stand-in-only routes under /stub/ let a test or a person feed it and look inside:
//   GET  /stub/sync/state               what the portal holds (the caller's snapshot, basket binds, event acks)
//   POST /stub/sync/{list}              add a row (JSON object) to the caller's export list, e.g. "kategoriler"
//   POST /stub/selfqr/events            queue a SelfQR cloud event (order / waiter_call)
//   POST /stub/ubereats/events          queue an Uber Eats event ({event_type, resource_id, ...})
//   POST /stub/reports/overview         archived report overview answered for any range
//   POST /stub/reports/waiters          archived waiter performance ({users:[...]})
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Stubs;

public static partial class CloudPortal
{
    // Push payload list name -> export snapshot list name (RemoteSnapshotData's JSON names).
    private static readonly Dictionary<string, string> PushToExport = new()
    {
        ["program"] = "program",
        ["printSettings"] = "print_settings",
        ["kategoriler"] = "kategoriler",
        ["urunler"] = "urunler",
        ["masaMekanlar"] = "masa_mekanlar",
        ["masalar"] = "masalar",
        ["optionGroups"] = "urun_secenek_gruplari",
        ["options"] = "urun_secenekleri",
        ["poslar"] = "poslar",
        ["yazicilar"] = "yazicilar",
        ["urunYazicilar"] = "urun_yazicilar",
        ["localKullanicilar"] = "local_kullanicilar",
        ["localKullaniciYetkileri"] = "local_kullanici_yetkileri",
        ["siparisler"] = "siparisler",
        ["siparisDetaylar"] = "siparis_detaylar",
        ["siparisDetaySecenekler"] = "siparis_detay_secenekler",
        ["siparisDetayKapanislar"] = "siparis_detay_kapanislar",
        ["siparisOdemeler"] = "siparis_odemeler",
        ["siparisOdemeDetaylar"] = "siparis_odeme_detaylar",
        ["pavoSatislar"] = "pavo_satislar",
        ["pavoSatisDetaylar"] = "pavo_satis_detaylar",
        ["adisyonFaturaMusterileri"] = "adisyon_fatura_musterileri",
        ["adisyonOdemeler"] = "adisyon_odemeler"
    };

    private static readonly object SyncLock = new();
    private static readonly string? StateFile = Environment.GetEnvironmentVariable("STUB_CLOUD_STATE") is { Length: > 0 } file ? file : null;
    // Web account -> its snapshot.
    private static readonly JsonObject Snapshots = StateFile != null && File.Exists(StateFile)
        ? (JsonObject)JsonNode.Parse(File.ReadAllText(StateFile))!
        : new JsonObject();
    private static readonly JsonArray BasketBinds = new();
    private static readonly JsonArray CloudEventAcks = new();
    private static readonly List<JsonObject> CloudEvents = new();
    private static readonly List<JsonObject> UberEvents = new();
    private static JsonNode? reportOverview;
    private static JsonNode? waiterPerformance;
    private static bool syncEnabled;
    private static string? deviceKey;
    private static long uberEventSeq;

    static partial void MapSync(WebApplication app)
    {
        Endpoints["selmetra_sync_export"] = SyncExport;
        Endpoints["selmetra_sync_push"] = SyncPush;
        Endpoints["selmetra_sync_enable"] = ctx => Locked(ctx, body => { syncEnabled = true; return Ok(new JsonObject { ["aktif"] = 1 }); });
        Endpoints["selmetra_local_api"] = ctx => Locked(ctx, body => Ok(null));
        Endpoints["admin_login"] = ctx => Locked(ctx, body => Ok(new JsonObject { ["auth_token"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() }));
        Endpoints["selmetra_rapor_ozet"] = ctx => Locked(ctx, body => Ok(reportOverview?.DeepClone() ?? new JsonObject()));
        Endpoints["selmetra_kullanici_performans"] = ctx => Locked(ctx, body => Ok(waiterPerformance?.DeepClone() ?? new JsonObject { ["users"] = new JsonArray() }));
        Endpoints["selfqr_session_bind"] = ctx => Locked(ctx, body => { BasketBinds.Add(body ?? new JsonObject()); return Ok(null); }, requireBasic: false);
        Endpoints["selfqr_cloud_events_pull"] = ctx => Locked(ctx, PullCloudEvents);
        Endpoints["selfqr_cloud_events_ack"] = ctx => Locked(ctx, AckCloudEvents);
        Endpoints["ubereats_events_pull"] = ctx => Locked(ctx, PullUberEvents);

        app.MapGet("/stub/sync/state", (HttpContext ctx) =>
        {
            lock (SyncLock)
            {
                return Results.Text(new JsonObject
                {
                    ["snapshot"] = SnapshotOf(ctx).DeepClone(),
                    ["basket_binds"] = BasketBinds.DeepClone(),
                    ["cloud_event_acks"] = CloudEventAcks.DeepClone()
                }.ToJsonString(), "application/json");
            }
        });
        app.MapPost("/stub/sync/{list}", async (string list, HttpContext ctx) =>
        {
            var row = await ReadBodyAsync(ctx) as JsonObject;
            if (row is null) return Results.BadRequest();
            lock (SyncLock)
            {
                var snapshot = SnapshotOf(ctx);
                if (snapshot[list] is not JsonArray rows) snapshot[list] = rows = new JsonArray();
                rows.Add(row);
            }
            return Results.Ok();
        });
        app.MapPost("/stub/selfqr/events", async (HttpContext ctx) =>
        {
            if (await ReadBodyAsync(ctx) is not JsonObject evt) return Results.BadRequest();
            lock (SyncLock)
            {
                evt["cloud_event_uuid"] ??= Guid.NewGuid().ToString();
                evt["attempt_count"] = 0;
                evt["created_at"] ??= DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                CloudEvents.Add(evt);
                return Results.Text(evt.ToJsonString(), "application/json");
            }
        });
        app.MapPost("/stub/ubereats/events", async (HttpContext ctx) =>
        {
            if (await ReadBodyAsync(ctx) is not JsonObject evt) return Results.BadRequest();
            lock (SyncLock)
            {
                evt["id"] = ++uberEventSeq;
                UberEvents.Add(evt);
                return Results.Text(evt.ToJsonString(), "application/json");
            }
        });
        app.MapPost("/stub/reports/overview", async (HttpContext ctx) =>
        {
            var body = await ReadBodyAsync(ctx);
            lock (SyncLock) reportOverview = body;
            return Results.Ok();
        });
        app.MapPost("/stub/reports/waiters", async (HttpContext ctx) =>
        {
            var body = await ReadBodyAsync(ctx);
            lock (SyncLock) waiterPerformance = body;
            return Results.Ok();
        });
    }

    private static async Task SyncExport(HttpContext ctx)
    {
        await Locked(ctx, body =>
        {
            if (!syncEnabled) return SyncDisabled();
            var data = (JsonObject)SnapshotOf(ctx).DeepClone();
            data["olusturulma_tarihi"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            data["cihaz_key"] = AdoptDeviceKey(ctx);
            data["ayar"] ??= new JsonObject();
            return Ok(data);
        });
    }

    // Keeps what the device pushed: every known list replaces the held one.
    private static async Task SyncPush(HttpContext ctx)
    {
        await Locked(ctx, body =>
        {
            if (!syncEnabled) return SyncDisabled();
            if (body is not JsonObject payload) return (400, new JsonObject { ["success"] = false, ["message"] = "Gecersiz push govdesi." });
            var snapshot = SnapshotOf(ctx);
            foreach (var (pushName, exportName) in PushToExport)
            {
                if (payload.TryGetPropertyValue(pushName, out var value)) snapshot[exportName] = value?.DeepClone();
            }
            if (StateFile != null) File.WriteAllText(StateFile, Snapshots.ToJsonString());
            return (200, new JsonObject { ["success"] = true, ["data"] = new JsonObject { ["cihaz_key"] = AdoptDeviceKey(ctx), ["message"] = "Kaydedildi." } });
        });
    }

    // Hands out the queued events not yet acked, oldest first, counting each hand-out.
    private static (int, JsonObject) PullCloudEvents(JsonNode? body)
    {
        var limit = Math.Max(1, (int?)body?["limit"] ?? 20);
        var events = new JsonArray();
        foreach (var evt in CloudEvents.Take(limit))
        {
            evt["attempt_count"] = ((int?)evt["attempt_count"] ?? 0) + 1;
            events.Add(evt.DeepClone());
        }
        return Ok(new JsonObject { ["count"] = events.Count, ["cihaz_key"] = deviceKey, ["events"] = events });
    }

    private static (int, JsonObject) AckCloudEvents(JsonNode? body)
    {
        foreach (var ack in (body?["acks"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var id = ack["cloud_event_uuid"]?.ToString();
            CloudEvents.RemoveAll(evt => string.Equals(evt["cloud_event_uuid"]?.ToString(), id, StringComparison.OrdinalIgnoreCase));
            CloudEventAcks.Add(ack.DeepClone());
        }
        return Ok(null);
    }

    // Drops the acked ids, then hands out the next batch.
    private static (int, JsonObject) PullUberEvents(JsonNode? body)
    {
        var acked = (body?["ack_ids"] as JsonArray ?? new JsonArray()).Select(id => (long?)id ?? 0).ToHashSet();
        UberEvents.RemoveAll(evt => acked.Contains((long?)evt["id"] ?? 0));
        var limit = Math.Max(1, (int?)body?["limit"] ?? 10);
        return Ok(new JsonObject { ["events"] = new JsonArray(UberEvents.Take(limit).Select(evt => evt.DeepClone()).ToArray()) });
    }

    // The device's own key is adopted the first time; a device without one gets a new key.
    private static string AdoptDeviceKey(HttpContext ctx)
    {
        var sent = ctx.Request.Headers["X-Device-Key"].ToString().Trim().ToLowerInvariant();
        deviceKey ??= sent.Length == 64 && sent.All(Uri.IsHexDigit)
            ? sent
            : Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        return deviceKey;
    }

    // The snapshot of the call's web account: the user name of its Basic credentials.
    private static JsonObject SnapshotOf(HttpContext ctx)
    {
        var authorization = ctx.Request.Headers.Authorization.ToString();
        var user = "";
        if (authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            try { user = Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..].Trim())).Split(':')[0]; }
            catch (FormatException) { }
        }
        if (Snapshots[user] is not JsonObject snapshot) Snapshots[user] = snapshot = new JsonObject();
        return snapshot;
    }

    private static (int, JsonObject) SyncDisabled() =>
        (409, new JsonObject { ["success"] = false, ["message"] = "Selmetra senkronu bu hesap icin aktif degil." });

    private static (int, JsonObject) Ok(JsonNode? data) =>
        (200, new JsonObject { ["success"] = true, ["data"] = data });

    private static async Task Locked(HttpContext ctx, Func<JsonNode?, (int Status, JsonObject Body)> handle, bool requireBasic = true)
    {
        var authorization = ctx.Request.Headers.Authorization.ToString();
        if (requireBasic && !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { success = false, message = "Yetkisiz." });
            return;
        }

        var body = await ReadBodyAsync(ctx);
        (int Status, JsonObject Body) result;
        lock (SyncLock) result = handle(body);
        ctx.Response.StatusCode = result.Status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(result.Body.ToJsonString());
    }

    private static async Task<JsonNode?> ReadBodyAsync(HttpContext ctx)
    {
        using var reader = new StreamReader(ctx.Request.Body);
        var text = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }
}
