using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;

internal partial class Program
{
    internal static void SetNoCacheResponseHeaders(HttpResponse response)
    {
        response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
        response.Headers["Pragma"] = "no-cache";
        response.Headers["Expires"] = "0";
    }
}
