/*
 * Maps the login, logout and current-user endpoints. Login checks the credentials through
 * IAuthService, signs the user in with a cookie that holds their id and user name, and returns the
 * same profile that /api/me returns. MeAsync builds that profile from the user, the stored
 * settings and the permission catalog.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Core.Security;

namespace Dralarix.Web.Api;

internal static class AuthApi
{
    public record LoginRequest(string? UserName, string? Password);

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/login", async (LoginRequest request, IAuthService auth, ISettingsService settings, HttpContext context) =>
        {
            Dralarix.Core.Entities.AppUser? user;
            try
            {
                // A missing user name or password becomes an empty string, so LoginAsync never
                // receives null.
                user = await auth.LoginAsync(request.UserName ?? string.Empty, request.Password ?? string.Empty);
            }
            catch (BusinessRuleException ex)
            {
                // Only BusinessRuleException is turned into a 400 JSON error that carries its
                // message; any other exception propagates.
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }

            if (user is null)
            {
                // A failed login with no exception waits one second before sending the fixed
                // error, so every such attempt takes at least that long to answer.
                await Task.Delay(TimeSpan.FromSeconds(1));
                return Results.Json(new { error = "اسم المستخدم أو كلمة المرور غير صحيحة" }, statusCode: 400);
            }

            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, user.Id.ToString()),
                new(ClaimTypes.Name, user.UserName),
            };
            // The identity is tagged with the cookie scheme, and its claims carry the user id as a
            // string and the user name.
            var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
            await context.SignInAsync(new ClaimsPrincipal(identity));

            // Returning the profile here saves the client a separate /api/me call after it logs
            // in.
            return Results.Json(await MeAsync(user, settings));
        });

        app.MapPost("/api/logout", async (HttpContext context) =>
        {
            await context.SignOutAsync();
            return Results.NoContent();
        });

        app.MapGet("/api/me", async (IUserSession session, ISettingsService settings) =>
                Results.Json(await MeAsync(ApiCommon.User(session), settings)))
            .RequireAuthorization();
    }

    private static async Task<object> MeAsync(Dralarix.Core.Entities.AppUser user, ISettingsService settings)
    {
        var s = await settings.GetAsync();
        return new
        {
            user.Id,
            user.Name,
            user.UserName,
            user.IsAdmin,
            company = s.CompanyName ?? "صيانجي",
            permissions = PermissionCatalog.All.ToDictionary(p => p.Key, p => user.Has(p.Key)),
        };
    }
}
