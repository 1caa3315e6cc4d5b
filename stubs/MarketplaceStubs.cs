// Helpers shared by the marketplace stand-ins (Getir.cs, TrendyolGo.cs, Yemeksepeti.cs, UberEats.cs); no host of its own.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Stubs;

internal static class MarketplaceStubs
{
    // A web host of its own on 127.0.0.1, at the port the environment variable names.
    public static WebApplication Create(string portVariable, string defaultPort)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{Environment.GetEnvironmentVariable(portVariable) ?? defaultPort}");
        return app;
    }

    // OAuth client-credentials grant: a form with grant_type client_credentials, client_id and client_secret gets a new
    // token, which joins the known ones, and the scope it asked for; anything else gets null.
    public static async Task<(string Token, string Scope)?> IssueTokenAsync(HttpContext ctx, object gate, HashSet<string> tokens)
    {
        var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
        if (form is null || form["grant_type"] != "client_credentials" || string.IsNullOrWhiteSpace(form["client_id"]) || string.IsNullOrWhiteSpace(form["client_secret"]))
        {
            return null;
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (gate) tokens.Add(token);
        return (token, form["scope"].ToString());
    }

    public static bool BearerKnown(HttpContext ctx, object gate, HashSet<string> tokens)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        lock (gate) return header.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.Contains(header[7..]);
    }

    public static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

    public static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

    // Text of a string or number value; null for anything else.
    public static string? S(JsonNode? node) =>
        node is JsonValue value ? (value.TryGetValue<string>(out var text) ? text : value.ToJsonString()) : null;

    public static async Task<JsonNode?> ReadAsync(HttpContext ctx)
    {
        try { return await JsonNode.ParseAsync(ctx.Request.Body); }
        catch (Exception) { return null; }
    }
}
