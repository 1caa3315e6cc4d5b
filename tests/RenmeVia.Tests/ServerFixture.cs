/*
 * Hosts the real server in process through WebApplicationFactory and is shared by every test class
 * in the "server" collection, so they all use one server and one database. The static constructor
 * fills in configuration environment variables before the host is built, leaving alone any the
 * environment already sets. ReadyAsync, awaited by ClientAsync and GuestAsync, holds tests back
 * until startup tables exist and the first sync pass has finished. ScalarAsync and ExecAsync open
 * a fresh connection per call for seeding and checking rows.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using MySqlConnector;

namespace RenmeVia.Tests;

/// <summary>
/// The server as Main builds it, on the test database that test.sh loads from schema.sql
/// (TEST_DB, default selmetra_test) and with the SelfQR cloud pointed at the stand-in.
/// </summary>
public sealed class ServerFixture : IDisposable
{
    private readonly Factory _factory = new();

    public IServiceProvider Services => _factory.Services;

    public HttpClient CreateClient() => _factory.CreateClient();

    public void Dispose() => _factory.Dispose();

    private sealed class Factory : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            // Points the content root at the test output folder.
            builder.UseContentRoot(AppContext.BaseDirectory);
        }
    }

    public const string RootUser = "root";
    public const string RootPassword = "<root-password>";
    public static readonly string Database = Environment.GetEnvironmentVariable("TEST_DB") ?? "selmetra_test";
    public const string BekoWebhookToken = "beko-test-token";
    public static readonly string CloudUrl = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("STUB_CLOUD_PORT") ?? "18080");

    /// <summary>
    /// Runs before the first instance is created, and so before the factory builds the host.
    /// Double-underscore names map to nested configuration keys; for example,
    /// DatabaseSettings__Port becomes DatabaseSettings:Port.
    /// </summary>
    static ServerFixture()
    {
        Set("DatabaseSettings__Server", "127.0.0.1");
        Set("DatabaseSettings__Port", "3313");
        Set("DatabaseSettings__User", "root");
        Set("DatabaseSettings__Password", "");
        Set("DatabaseSettings__Database", Database);
        Set("SelfQrMenu__Host", CloudUrl);
        Set("SelfQrMenu__Username", "testweb");
        Set("SelfQrMenu__Password", "testweb-parola");
        Set("AutoUpdate__ManifestUrl", CloudUrl + "/updates/manifest.json");
        Set("BekoToken__WebhookAuthorizationToken", BekoWebhookToken);
        var bekoCloud = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("STUB_BEKO_PORT") ?? "18452");
        Set("BekoToken__AuthBaseUrl", bekoCloud);
        Set("BekoToken__ApiBaseUrl", bekoCloud);
        Set("BekoToken__ClientId", "renmevia-test");
        Set("BekoToken__ClientSecret", "renmevia-test-secret");
    }

    private static void Set(string key, string value)
    {
        // Only fills gaps, so a value already present in the environment wins.
        if (Environment.GetEnvironmentVariable(key) is null) Environment.SetEnvironmentVariable(key, value);
    }

    /// <summary>
    /// Hard-coded to the same server, port and user that the static constructor supplies by
    /// default.
    /// </summary>
    public static string ConnectionString =>
        $"Server=127.0.0.1;Port=3313;User=root;Password=;Database={Database};SslMode=None;OldGuids=true;";

    private Task? _ready;

    /// <summary>Waits until the startup maintenance has created its tables and seeded root.</summary>
    public Task ReadyAsync() => _ready ??= WaitForStartupAsync();

    private async Task WaitForStartupAsync()
    {
        // Reading Server starts the host and its startup work.
        _ = _factory.Server;
        // Waits up to 300 × 100 ms for the three tables created by startup maintenance. If they
        // never appear, the loop simply ends and the sync wait below still runs.
        for (var i = 0; i < 300; i++)
        {
            var count = Convert.ToInt32(await ScalarAsync(
                "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema = DATABASE() AND table_name IN ('kiosk_ayar','license_runtime_info','local_kullanici_yetki')"));
            if (count == 3) break;
            await Task.Delay(100);
        }

        // The Worker's first sync pass pulls the cloud export, which may replace local rows; tests
        // start after it.
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{RootUser}:{RootPassword}")));
        for (var i = 0; i < 600; i++)
        {
            var status = await client.GetStringAsync("api/Sync/status");
            // The server counts as ready once a push has been attempted and no sync run is in
            // progress. After 600 × 100 ms without that, a TimeoutException is thrown.
            if (!status.Contains("\"LastPushAttemptUtc\":null") && status.Contains("\"IsRunning\":false")) return;
            await Task.Delay(100);
        }
        throw new TimeoutException("Sunucu baslangic bakimi ve ilk senkronizasyon bitmedi.");
    }

    /// <summary>
    /// A null user gives an unauthenticated client, and a session value adds the X-Client-Session
    /// header.
    /// </summary>
    public async Task<HttpClient> ClientAsync(string? user = RootUser, string? password = RootPassword, string? session = null)
    {
        await ReadyAsync();
        var client = CreateClient();
        if (user is not null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        if (session is not null) client.DefaultRequestHeaders.Add("X-Client-Session", session);
        return client;
    }

    public static async Task<object?> ScalarAsync(string sql, params (string Name, object? Value)[] args)
    {
        await using var conn = new MySqlConnection(ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        // Null values are passed as DBNull so that they bind as SQL NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await cmd.ExecuteScalarAsync();
    }

    public static async Task ExecAsync(string sql, params (string Name, object? Value)[] args)
    {
        await using var conn = new MySqlConnection(ConnectionString);
        await conn.OpenAsync();
        await using var cmd = new MySqlCommand(sql, conn);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync();
    }
}

/// <summary>
/// Binds the "server" collection name to ServerFixture, so xUnit creates one fixture for all
/// classes in it and runs their tests one at a time.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>
{
}
