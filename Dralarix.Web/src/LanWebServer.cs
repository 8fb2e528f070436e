using System.Reflection;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Data;
using Dralarix.Data.Context;
using Dralarix.Services;
using Dralarix.Web.Api;

namespace Dralarix.Web;

/// <summary>
/// خادم الويب المحلي: نسخة الموبايل وواجهتها على المنفذ 5000 لكل واجهات الشبكة في حاسوب المركز.
/// Each start builds a fresh site (a stopped WebApplication cannot start again) over the program's
/// services; the desktop's shared singletons are handed on from the provider given to StartAsync.
/// </summary>
public sealed class LanWebServer : IAsyncDisposable, IDisposable
{
    /// <summary>The port Settings names ("نسخة الويب تعمل على المنفذ 5000").</summary>
    public const int Port = 5000;

    /// <summary>Six photos of 25 MB each (ImagesApi) with room for the form's own bytes.</summary>
    private const long MaxBodyBytes = DeviceImage.MaxPerDevice * 26214400L + 1048576L;

    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;

    public bool IsRunning => _app is not null;

    /// <summary>Why the last start failed; null after a good start.</summary>
    public string? Error { get; private set; }

    /// <summary>Starts the site unless it runs already; a failure is kept in Error.</summary>
    public async Task StartAsync(string connectionString, IServiceProvider services)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_app is not null) return;
            Error = null;
            WebApplication? app = null;
            try
            {
                app = Build(connectionString, services);
                await app.StartAsync().ConfigureAwait(false);
                _app = app;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                if (app is not null) await app.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Stops the site and frees the port.</summary>
    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_app is not { } app) return;
            _app = null;
            try { await app.StopAsync().ConfigureAwait(false); }
            finally { await app.DisposeAsync().ConfigureAwait(false); }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    private static WebApplication Build(string connectionString, IServiceProvider desktop)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.ListenAnyIP(Port);
            kestrel.Limits.MaxRequestBodySize = MaxBodyBytes;
        });
        builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = MaxBodyBytes);

        var own = new ServiceCollection();
        own.AddDralarixData(connectionString);
        own.AddDralarixServices();
        PerRequest(own);
        // One WhatsApp session, one tracking sync lock and the stock alerts App listens to.
        own.AddSingleton(desktop.GetRequiredService<IWhatsAppService>());
        own.AddSingleton(desktop.GetRequiredService<ICloudTrackingService>());
        own.AddSingleton(desktop.GetRequiredService<IStockMonitor>());
        own.AddSingleton<CounterPrinter>();
        foreach (var descriptor in own) builder.Services.Add(descriptor);

        builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(cookie =>
        {
            cookie.Cookie.SameSite = SameSiteMode.Strict;
            // The API answers with a status, not a redirect to a login page that does not exist.
            cookie.Events.OnRedirectToLogin = context => { context.Response.StatusCode = 401; return Task.CompletedTask; };
            cookie.Events.OnRedirectToAccessDenied = context => { context.Response.StatusCode = 403; return Task.CompletedTask; };
        });
        builder.Services.AddAuthorization();

        var app = builder.Build();
        app.UseAuthentication();
        app.Use(SignInFromCookieAsync);
        app.Use(MapErrorsAsync);
        app.UseAuthorization();

        app.MapGet("/", () => Results.Stream(
            Assembly.GetExecutingAssembly().GetManifestResourceStream("Dralarix.Web.index.html")!, "text/html; charset=utf-8"));
        AuthApi.Map(app);
        ImagesApi.Map(app);
        InventoryApi.Map(app);
        OrdersApi.Map(app);
        PrintApi.Map(app);
        ReportsApi.Map(app);
        SuppliersApi.Map(app);
        TechniciansApi.Map(app);
        return app;
    }

    /// <summary>
    /// The session is the request's user, so it and whatever holds it (directly, or through the
    /// contexts and units of work it opens) are built per request instead of once.
    /// </summary>
    private static void PerRequest(IServiceCollection services)
    {
        var perRequest = new HashSet<Type> { typeof(IUserSession), typeof(IDbContextFactory<AppDbContext>), typeof(Func<IUnitOfWork>) };
        for (var grew = true; grew;)
        {
            grew = false;
            for (var i = 0; i < services.Count; i++)
            {
                var d = services[i];
                if (d.IsKeyedService || d.Lifetime != ServiceLifetime.Singleton || d.ImplementationInstance is not null) continue;
                if (!perRequest.Contains(d.ServiceType) && d.ImplementationType?.GetConstructors()
                        .Any(c => c.GetParameters().Any(p => perRequest.Contains(p.ParameterType))) != true) continue;
                services[i] = d.ImplementationType is { } type
                    ? ServiceDescriptor.Scoped(d.ServiceType, type)
                    : ServiceDescriptor.Scoped(d.ServiceType, d.ImplementationFactory!);
                grew |= perRequest.Add(d.ServiceType);
            }
        }
    }

    /// <summary>Fills the request's session from the cookie's user id, for active accounts only.</summary>
    private static async Task SignInFromCookieAsync(HttpContext context, RequestDelegate next)
    {
        if (int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var id))
        {
            await using var unitOfWork = context.RequestServices.GetRequiredService<Func<IUnitOfWork>>()();
            if (await unitOfWork.Users.GetByIdAsync(id) is { IsActive: true } user)
                context.RequestServices.GetRequiredService<IUserSession>().SignIn(user);
        }
        await next(context);
    }

    /// <summary>Business rules answer 400 {error}; a denial 403, or 401 when nobody is signed in.</summary>
    private static async Task MapErrorsAsync(HttpContext context, RequestDelegate next)
    {
        try
        {
            await next(context);
        }
        // A refused rule, or an upload that DeviceImageCodec can't read as a picture.
        catch (Exception ex) when (ex is BusinessRuleException or NotSupportedException)
        {
            await Results.Json(new { error = ex.Message }, statusCode: 400).ExecuteAsync(context);
        }
        catch (UnauthorizedAccessException ex)
        {
            var signedIn = context.RequestServices.GetRequiredService<IUserSession>().IsAuthenticated;
            await Results.Json(new { error = signedIn ? ex.Message : "سجّل الدخول أولاً" }, statusCode: signedIn ? 403 : 401)
                .ExecuteAsync(context);
        }
    }
}
