/*
 * Adds middleware that turns an unhandled exception from any /api request into a logged JSON 500
 * reply; other paths pass straight through.
 */
using System.Text.Json;
using MySqlConnector;

internal partial class Program
{
    internal static void UseApiExceptionHandler(
        WebApplication app,
        string hostedWebIndexPath)
    {
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/api"))
            {
                try
                {
                    await next();
                }
                catch (Exception ex)
                {
                    app.Logger.LogError(ex, "API istegi beklenmeyen hata ile sonlandi: {Path}", context.Request.Path);
                    // Once headers have gone out the status can no longer be changed, so the
                    // exception is rethrown instead of replaced.
                    if (context.Response.HasStarted) throw;

                    // Clear drops any headers and body written so far, so the error object becomes
                    // the only content of the reply.
                    context.Response.Clear();
                    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
                    context.Response.ContentType = "application/json; charset=utf-8";
                    await context.Response.WriteAsJsonAsync(new
                    {
                        Title = "Sunucu islemi basarisiz oldu.",
                        Detail = ex.Message,
                        Path = context.Request.Path.ToString(),
                        TraceId = context.TraceIdentifier
                    });
                }
                return;
            }

            await next();
        });
    }
}
