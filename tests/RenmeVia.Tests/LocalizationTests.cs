/*
 * Checks the localization endpoints and seeding. It covers the bootstrap endpoint's language
 * choice and its fallback to default texts, confirms that seeding a second time adds no rows and
 * keeps edited texts, and tests the access answers of the developer label tools. Rows are written
 * straight into the shared database before the calls. One test swaps the SelfQrMenuOptions cache
 * entry for empty settings and removes it again in a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using RenmeVia.Services;

namespace RenmeVia.Tests;

[Collection("server")]
public sealed class LocalizationTests(ServerFixture server)
{
    /// <summary>
    /// Lists every developer tool route with its verb. SendAsync prefixes each path with
    /// api/Localization/.
    /// </summary>
    private static readonly (string Method, string Path)[] DevTools =
    [
        ("GET", "dev/labels"), ("POST", "dev/scan"), ("POST", "dev/save"),
        ("POST", "dev/push"), ("GET", "dev/cloud-diff"), ("POST", "dev/translate"),
    ];

    [Fact]
    public async Task Bootstrap_gives_the_seeded_texts_in_the_chosen_language_falling_back_to_the_default_text()
    {
        var client = await server.ClientAsync(user: null);
        // INSERT IGNORE and the REPLACE below keep the test repeatable when the EN language or its
        // translation already exist.
        await ServerFixture.ExecAsync("INSERT IGNORE INTO app_language (Dil_Kodu, Dil_Ad, Dil_En, Sira, Aktif, atTime) VALUES ('EN', 'English', 'English', 1, 1, NOW())");
        await ServerFixture.ExecAsync(
            "REPLACE INTO ui_label_translation (Label_Key, Dil_Kodu, Metin, Guncelleme_Zamani) VALUES ('home.action.ok', 'EN', 'OK', NOW())");

        // The lower-case en comes back as EN, as dil_kodu shows.
        var payload = await client.GetFromJsonAsync<JsonElement>("api/Localization/bootstrap?dilKodu=en");

        Assert.Equal("EN", payload.GetProperty("dil_kodu").GetString());
        Assert.Contains(payload.GetProperty("diller").EnumerateArray(), l => l.GetProperty("dil_kodu").GetString() == "TR");
        var labels = payload.GetProperty("labellar");
        Assert.Equal("OK", labels.GetProperty("home.action.ok").GetString());
        // This test writes no EN translation for this key, so its default text is expected.
        Assert.Equal("Uygula", labels.GetProperty("home.action.apply").GetString());
        Assert.Equal("Kamera degistir", labels.GetProperty("waiter.scanner.action.switch_camera").GetString());
    }

    [Fact]
    public async Task A_second_start_inserts_no_seed_twice_and_keeps_edited_texts()
    {
        await server.ReadyAsync();
        // The edit is made before the counts are taken, so the second seed run has to leave it as
        // it is.
        await ServerFixture.ExecAsync("UPDATE ui_label SET Varsayilan_Metin = 'Yeniden yukle' WHERE Label_Key = 'home.action.refresh'");
        var labels = await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM ui_label");
        var translations = await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM ui_label_translation WHERE Dil_Kodu = 'TR'");

        // The service is resolved from a new scope, which is disposed after the single seeding
        // call against a database that already holds the seed rows.
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<LocalizationService>().EnsureSeedDataAsync();

        Assert.Equal(labels, await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM ui_label"));
        Assert.Equal(translations, await ServerFixture.ScalarAsync("SELECT COUNT(*) FROM ui_label_translation WHERE Dil_Kodu = 'TR'"));
        Assert.Equal("Yeniden yukle", await ServerFixture.ScalarAsync("SELECT Varsayilan_Metin FROM ui_label WHERE Label_Key = 'home.action.refresh'"));
    }

    [Fact]
    public async Task Dev_label_tools_answer_403_without_the_developer_licence_and_503_without_cloud_settings()
    {
        // The cloud stand-in refuses every licence summary, so the configured server stops at 403.
        var client = await server.ClientAsync(user: null);
        foreach (var (method, path) in DevTools)
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(client, method, path)).StatusCode);

        // Without cloud settings (no SelfQrMenu host, user or password) the tools answer 503.
        var cache = server.Services.GetRequiredService<IOptionsMonitorCache<SelfQrMenuOptions>>();
        // Replacing the cached default entry makes the options monitor serve empty settings until
        // the entry is removed. The finally block removes it so later reads rebuild the options
        // from configuration.
        cache.TryRemove(Options.DefaultName);
        cache.TryAdd(Options.DefaultName, new SelfQrMenuOptions());
        try
        {
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await SendAsync(client, "POST", "dev/push")).StatusCode);
        }
        finally
        {
            cache.TryRemove(Options.DefaultName);
        }
    }

    /// <summary>
    /// POST requests carry an empty labels array as JSON. GET requests send no body.
    /// </summary>
    private static Task<HttpResponseMessage> SendAsync(HttpClient client, string method, string path) =>
        client.SendAsync(new HttpRequestMessage(new HttpMethod(method), "api/Localization/" + path)
        {
            Content = method == "POST" ? JsonContent.Create(new { labels = Array.Empty<object>() }) : null,
        });
}
