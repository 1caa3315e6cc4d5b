/*
 * Serves a single-page web client from its own port. On that port every non-/api request enters a
 * branch that serves existing files and falls back to index.html for extensionless paths. It ends
 * with Run, so such requests never reach the rest of the pipeline.
 */
using System.Net.NetworkInformation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.FileProviders;

internal partial class Program
{
    internal static void ApplyWebClientRoutingFilter(
        WebApplication app,
        DefaultFilesOptions defaultFilesOptions,
        StaticFileOptions staticFileOptions,
        string hostedWebIndexPath,
        int webClientPort)
    {
        app.UseWhen(
            context => context.Connection.LocalPort == webClientPort &&
                       !context.Request.Path.StartsWithSegments("/api"),
            webApp =>
            {
                webApp.UseDefaultFiles(defaultFilesOptions);
                webApp.UseStaticFiles(staticFileOptions);
                webApp.Run(async context =>
                {
                    var requestPath = context.Request.Path.Value ?? string.Empty;
                    // An extension marks an asset request that static files did not find, so it
                    // gets a 404 rather than the HTML shell: /assets/logo.png returns 404, while
                    // /orders/12 returns index.html.
                    if (!string.IsNullOrWhiteSpace(Path.GetExtension(requestPath)))
                    {
                        context.Response.StatusCode = StatusCodes.Status404NotFound;
                        return;
                    }

                    SetNoCacheResponseHeaders(context.Response);
                    context.Response.ContentType = "text/html; charset=utf-8";
                    await context.Response.SendFileAsync(hostedWebIndexPath);
                });
            });
    }
}
