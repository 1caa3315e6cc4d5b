/*
 * Main builds and runs the web host. It writes default settings if absent, strips service switches
 * from the arguments and registers authentication, two CORS policies, controllers, Swagger, bound
 * options, HTTP clients and singleton services, then chooses listening addresses. After Build it
 * schedules background database maintenance and adds middleware in an order that matters:
 * web-client branch, /api buffering, /api exception handler, private-network header, Swagger UI,
 * CORS, /api no-cache headers, then authentication, authorization and controllers.
 */
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.OpenApi.Models;
using MySqlConnector;
using RenmeVia;
using RenmeVia.Data;
using RenmeVia.Security;
using RenmeVia.Services;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;

internal partial class Program
{
    private static void Main(string[] args)
    {
        // Makes legacy code-page encodings, which .NET does not ship by default, available to
        // Encoding.GetEncoding anywhere in the process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Runs before the builder exists, so the file is on disk before configuration sources are
        // read.
        EnsureDefaultAppSettingsFile();

        var rawArgs = args ?? Array.Empty<string>();
        // Service switches are removed before the arguments reach the command-line configuration
        // source; UseWindowsService below detects service hosting by itself.
        var builder = WebApplication.CreateBuilder(rawArgs.Where(arg => !IsWindowsServiceArgument(arg)).ToArray());
        var selfQrHost = SelfQrMenuOptions.NormalizeHost(builder.Configuration["SelfQrMenu:Host"]);
        var allowedOriginHosts = BuildAllowedOriginHosts(selfQrHost);
        builder.Host.UseWindowsService(options => options.ServiceName = "RenmeVia");
        builder.Services.AddAuthentication("BasicAuthentication")
            .AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("BasicAuthentication", null);
        builder.Services.AddCors(options =>
        {
            options.AddPolicy("LoopbackClient", policy =>
                policy.SetIsOriginAllowed(origin =>
                    {
                        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
                        var scheme = uri.Scheme;
                        var schemeAllowed = scheme == Uri.UriSchemeHttp || scheme == Uri.UriSchemeHttps;
                        return schemeAllowed && allowedOriginHosts.Contains(uri.Host);
                    })
                    .AllowAnyHeader()
                    .AllowAnyMethod());
            // Registered by name only; UseCors below applies LoopbackClient, so this policy takes
            // effect only where an endpoint asks for it by name.
            options.AddPolicy("KdsOpen", policy =>
                policy.AllowAnyOrigin()
                      .AllowAnyHeader()
                      .AllowAnyMethod());
        });
        builder.Services.AddControllers()
            .AddJsonOptions(options =>
            {
                // Null policies keep property and dictionary key names as declared instead of the
                // camelCase default.
                options.JsonSerializerOptions.PropertyNamingPolicy = null;
                options.JsonSerializerOptions.DictionaryKeyPolicy = null;
            });
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "RenmeVia API", Version = "v1", Description = "RenmeVia - MariaDB CRUD API" });
            // Full type names avoid schema id clashes between same-named types in different
            // namespaces, and nested types use a dot: Ns.Order+Line becomes Ns.Order.Line.
            c.CustomSchemaIds(t => (t.FullName ?? t.Name).Replace("+", "."));
            c.AddSecurityDefinition("basic", new OpenApiSecurityScheme
            {
                Name = "Authorization",
                Type = SecuritySchemeType.Http,
                Scheme = "basic",
                In = ParameterLocation.Header,
                Description = "Basic Authorization header using the Bearer scheme."
            });
            c.AddSecurityRequirement(new OpenApiSecurityRequirement
            {
                {
                    new OpenApiSecurityScheme
                    {
                        Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "basic" }
                    },
                    new string[0]
                }
            });
        });

        // Each call binds one configuration section to an options type read through IOptions; a
        // section absent from configuration binds nothing.
        builder.Services.Configure<SelfQrMenuOptions>(builder.Configuration.GetSection("SelfQrMenu"));
        builder.Services.Configure<AutoUpdateOptions>(builder.Configuration.GetSection("AutoUpdate"));
        builder.Services.Configure<PavoOptions>(builder.Configuration.GetSection("Pavo"));
        builder.Services.Configure<PayGoOptions>(builder.Configuration.GetSection("PayGo"));
        builder.Services.Configure<IngenicoOptions>(builder.Configuration.GetSection("Ingenico"));
        builder.Services.Configure<YemeksepetiOptions>(builder.Configuration.GetSection("Yemeksepeti"));
        builder.Services.Configure<TrendyolGoOptions>(builder.Configuration.GetSection("TrendyolGo"));
        builder.Services.Configure<GetirFoodOptions>(builder.Configuration.GetSection("Getir"));
        builder.Services.Configure<UberEatsOptions>(builder.Configuration.GetSection("UberEats"));
        builder.Services.Configure<BekoTokenOptions>(builder.Configuration.GetSection("BekoToken"));
        builder.Services.Configure<HuginS1Options>(builder.Configuration.GetSection("HuginS1"));
        builder.Services.AddDataProtection();
        builder.Services.AddHttpClient();
        builder.Services.AddHttpClient<TrendyolGoApiClient>();
        builder.Services.AddHttpClient<GetirFoodApiClient>();
        builder.Services.AddHttpClient<YemeksepetiApiClient>();
        builder.Services.AddHttpClient<UberEatsApiClient>();
        builder.Services.AddHttpClient<PavoDeviceService>((serviceProvider, client) =>
        {
            var options = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<PavoOptions>>().Value;
            // The timeout has a five-second floor: a configured 0 or 3 becomes 5, while the
            // default 180 stays 180. The Beko client below has a ten-second floor.
            client.Timeout = TimeSpan.FromSeconds(Math.Max(5, options.RequestTimeoutSeconds));
        }).ConfigurePrimaryHttpMessageHandler(serviceProvider =>
        {
            var options = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<PavoOptions>>().Value;
            var handler = new HttpClientHandler();
            if (options.IgnoreCertificateErrors)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            return handler;
        });
        builder.Services.AddHttpClient<EltradePrintServerService>(client => client.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddHttpClient<BekoTokenApiClient>((serviceProvider, client) =>
        {
            var options = serviceProvider.GetRequiredService<Microsoft.Extensions.Options.IOptions<BekoTokenOptions>>().Value;
            client.Timeout = TimeSpan.FromSeconds(Math.Max(10, options.RequestTimeoutSeconds));
        });
        // Singletons are created once and shared by all requests and the hosted Worker. Typed HTTP
        // clients are transient, and PaymentReceiptDeviceRouterService is scoped, one per request.
        builder.Services.AddSingleton<EltradeDirectFiscalService>();
        builder.Services.AddSingleton<LocalApiAddressResolver>();
        builder.Services.AddSingleton<LocalDeviceInfoProvider>();
        builder.Services.AddSingleton<SyncRuntimeState>();
        builder.Services.AddHttpClient<SelfQrMenuClient>();
        builder.Services.AddSingleton<MarketplaceIntegrationSettingsService>();
        builder.Services.AddSingleton<CatalogSyncService>();
        builder.Services.AddSingleton<HistoricalDataRetentionService>();
        builder.Services.AddSingleton<SelfQrCloudEventService>();
        builder.Services.AddSingleton<YemeksepetiIntegrationService>();
        builder.Services.AddSingleton<TrendyolGoIntegrationService>();
        builder.Services.AddSingleton<TrendyolGoManagementService>();
        builder.Services.AddSingleton<GetirFoodIntegrationService>();
        builder.Services.AddSingleton<UberEatsIntegrationService>();
        builder.Services.AddSingleton<MarketplaceAggregatorService>();
        builder.Services.AddSingleton<VirtualHoldingTableService>();
        builder.Services.AddSingleton<AutoUpdateService>();
        builder.Services.AddSingleton<ReceiptPrintService>();
        builder.Services.AddSingleton<PayGoDeviceService>();
        builder.Services.AddSingleton<IngenicoDeviceService>();
        builder.Services.AddSingleton<BekoTokenDeviceService>();
        builder.Services.AddSingleton<OdealDeviceService>();
        builder.Services.AddSingleton<InposDeviceService>();
        builder.Services.AddSingleton<HuginS1DeviceService>();
        builder.Services.AddSingleton<PermissionService>();
        builder.Services.AddSingleton<LocalizationService>();
        builder.Services.AddSingleton<DevClientLabelScanner>();
        builder.Services.AddSingleton<LicenseRuntimeService>();
        builder.Services.AddSingleton<OperatorSessionTracker>();
        builder.Services.AddScoped<PaymentReceiptDeviceRouterService>();
        builder.Services.AddHostedService<Worker>();
        // Called before Build, so the static helper already has its settings when services and the
        // maintenance steps open connections.
        DatabaseHelper.Configure(builder.Configuration);

        var kestrelEndpoints = builder.Configuration.GetSection("Kestrel:Endpoints");
        if (kestrelEndpoints.Exists())
        {
            foreach (var endpoint in kestrelEndpoints.GetChildren())
            {
                var url = endpoint["Url"];
                if (string.IsNullOrWhiteSpace(url)) continue;

                var normalized = url
                    .Replace("https://localhost:", "https://0.0.0.0:", StringComparison.OrdinalIgnoreCase)
                    .Replace("http://localhost:", "http://0.0.0.0:", StringComparison.OrdinalIgnoreCase)
                    .Replace("https://127.0.0.1:", "https://0.0.0.0:", StringComparison.OrdinalIgnoreCase)
                    .Replace("http://127.0.0.1:", "http://0.0.0.0:", StringComparison.OrdinalIgnoreCase);

                // Only changed URLs are written back into configuration, which Kestrel reads when
                // the app is built.
                if (!string.Equals(normalized, url, StringComparison.Ordinal))
                    builder.Configuration["Kestrel:Endpoints:" + endpoint.Key + ":Url"] = normalized;
            }
        }
        else if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]) &&
                 string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
        {
            var localApiPort = builder.Configuration.GetValue<int>("SelfQrMenu:LocalApiPort", 5000);
            var webClientUrl = builder.Configuration["WebClient:Url"];
            // An absolute WebClient:Url gives its port, or the scheme default such as 80 when none
            // is written; anything else falls back to 8080.
            var configuredWebClientPort = Uri.TryCreate(webClientUrl, UriKind.Absolute, out var parsedWebClientUri)
                ? parsedWebClientUri.Port
                : 8080;
            // Both listeners are plain HTTP on all interfaces: the API port, 5000 by default, and
            // the web-client port.
            builder.WebHost.UseUrls(
                $"http://0.0.0.0:{localApiPort}",
                $"http://0.0.0.0:{configuredWebClientPort}");
        }

        var app = builder.Build();
        // Uses the built app's lifetime events; the maintenance itself starts when the host
        // reports ApplicationStarted.
        ScheduleStartupMaintenance(app);

        var hostedWebRoot = Path.Combine(app.Environment.ContentRootPath, "wwwroot");
        var hostedWebIndexPath = Path.Combine(hostedWebRoot, "index.html");
        // Without wwwroot/index.html no web-client branch is added, and requests on that port go
        // through the API pipeline like any other.
        var hostedWebEnabled = File.Exists(hostedWebIndexPath);
        // Derived the same way as the listening port above, so after UseUrls the branch matches
        // the port actually opened. With explicit endpoints, WebClient:Url must name one of their
        // ports for the branch to apply.
        var webClientPort = Uri.TryCreate(builder.Configuration["WebClient:Url"], UriKind.Absolute, out var webClientUri)
            ? webClientUri.Port
            : 8080;
        if (hostedWebEnabled)
        {
            var hostedWebFileProvider = new PhysicalFileProvider(hostedWebRoot);
            var hostedWebDefaultFilesOptions = new DefaultFilesOptions
            {
                FileProvider = hostedWebFileProvider
            };
            // Entry-point and manifest files of the web client are sent with no-cache headers, so
            // browsers fetch them again after a new deployment. Other assets keep the default
            // static-file caching, and matching is by file name alone.
            var noCacheShellFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "index.html",
                "flutter_bootstrap.js",
                "flutter.js",
                "flutter_service_worker.js",
                "main.dart.js",
                "version.json",
                "manifest.json"
            };
            var hostedWebStaticFileOptions = new StaticFileOptions
            {
                FileProvider = hostedWebFileProvider,
                OnPrepareResponse = ctx =>
                {
                    if (noCacheShellFiles.Contains(ctx.File.Name))
                        SetNoCacheResponseHeaders(ctx.Context.Response);
                }
            };
            ApplyWebClientRoutingFilter(
                app,
                hostedWebDefaultFilesOptions,
                hostedWebStaticFileOptions,
                hostedWebIndexPath,
                webClientPort);
        }
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api"))
            {
                await next();
                return;
            }

            // For /api requests the body is collected in memory, so its full length is known
            // before anything is sent.
            var originalBody = context.Response.Body;
            using var buffer = new MemoryStream();
            context.Response.Body = buffer;
            try
            {
                await next();
            }
            finally
            {
                // Restored in finally, so even when a later step throws, outer components see the
                // real stream again.
                context.Response.Body = originalBody;
            }

            // Writes went to the buffer, so headers normally have not been sent yet, and the bytes
            // are copied with an exact length: a 1,234-byte JSON body goes out with
            // Content-Length: 1234.
            if (!context.Response.HasStarted)
            {
                buffer.Position = 0;
                context.Response.ContentLength = buffer.Length;
                await buffer.CopyToAsync(originalBody);
            }
        });
        // Registered after the buffering step, so it sits inside it: the 500 JSON it writes lands
        // in the buffer and is sent by the copy above.
        UseApiExceptionHandler(app, hostedWebIndexPath);
        app.Use(async (context, next) =>
        {
            // Under the browsers' Private Network Access scheme, a preflight to a private address
            // carries this header and must be answered with Access-Control-Allow-Private-Network.
            var allowPrivateNetwork = string.Equals(
                context.Request.Headers["Access-Control-Request-Private-Network"],
                "true",
                StringComparison.OrdinalIgnoreCase);

            if (allowPrivateNetwork)
                context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";

            await next();

            if (allowPrivateNetwork)
                context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
        });
        app.UseSwagger();
        app.UseSwaggerUI(c =>
        {
            c.SwaggerEndpoint("/swagger/v1/swagger.json", "RenmeVia API v1");
            // An empty prefix serves Swagger UI at the site root; on the web-client port, when the
            // client is hosted, the branch above takes that root instead.
            c.RoutePrefix = string.Empty;
        });

        app.UseCors("LoopbackClient");

        app.Use(async (context, next) =>
        {
            // OnStarting runs just before headers are sent, after controllers set theirs, so these
            // values win for every /api response, including the buffered copy.
            context.Response.OnStarting(() =>
            {
                if (context.Request.Path.StartsWithSegments("/api"))
                {
                    context.Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
                    context.Response.Headers["Pragma"] = "no-cache";
                    context.Response.Headers["Expires"] = "0";
                }

                return Task.CompletedTask;
            });

            await next();
        });

        // Runs after CORS, so preflight requests are answered before credentials are checked.
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.Run();
    }
}
