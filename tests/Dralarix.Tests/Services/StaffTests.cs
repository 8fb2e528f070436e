/*
 * Tests staff accounts through the sign-in, user and session services. Accounts are created or
 * edited through IUserService and checked by logging in through IAuthService. The tests confirm
 * that an edit, password reset, deactivation or deletion actually changed what sign-in accepts.
 * Other tests sign a user into IUserSession to check which changes that user may make. Legacy
 * passwords are written straight to the store to check that sign-in still reads them.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Core.Security;
using Microsoft.Extensions.DependencyInjection;

namespace Dralarix.Tests.Services;

/// <summary>Sign-in and staff accounts through AuthService, UserService and the session.</summary>
public class StaffTests
{
    [Fact]
    public async Task Staff_sign_in_with_the_hashed_password_and_sign_out()
    {
        await using var services = await TestHost.OpenShopAsync();
        var session = services.GetRequiredService<IUserSession>();
        await services.GetRequiredService<IUserService>().SaveUserAsync(new AppUser { Name = "سامر", UserName = "samer" }, "pass1");
        int changes = 0;
        // The handler counts every change of the current user. The sign-out, sign-in and sign-out
        // below account for the expected count of 3.
        session.CurrentUserChanged += (_, _) => changes++;
        session.SignOut();

        // The login name is padded with spaces and still matches "samer", so names are compared
        // trimmed.
        var user = await services.GetRequiredService<IAuthService>().LoginAsync(" samer ", "pass1");
        session.SignIn(user!);

        // The password given in plain text when saving is stored in hashed form.
        Assert.True(PasswordHasher.IsHashed(user!.Password));
        Assert.Equal("samer", session.UserName);
        // A user saved with only a name and login does not get the manage-users permission.
        Assert.False(session.Can(u => u.CanManageUsers));
        session.SignOut();
        Assert.False(session.IsAuthenticated);
        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task Staff_accounts_are_added_edited_deactivated_reset_and_deleted()
    {
        await using var services = await TestHost.OpenShopAsync();
        var users = services.GetRequiredService<IUserService>();
        var auth = services.GetRequiredService<IAuthService>();

        var tech = await users.SaveUserAsync(new AppUser { Name = "فني", UserName = "tech", CommissionValue = 10 }, "pass1");
        // The edit passes the existing Id and a null password. The login on the next line still
        // works with "pass1", so a null password keeps the old one.
        await users.SaveUserAsync(new AppUser
        {
            Id = tech.Id, Name = "فني أول", UserName = "tech", CanEditInventory = true,
            CommissionType = CommissionType.FixedAmount, CommissionValue = 5000
        }, null);
        // The new name, inventory right and commission settings come back through sign-in, so the
        // edit was stored. A fixed amount of 5000 is accepted here, while a value of 101 is
        // refused in RefusedAccounts with the default commission type.
        var edited = await auth.LoginAsync("tech", "pass1");
        Assert.Equal(("فني أول", true, CommissionType.FixedAmount, 5000m),
            (edited!.Name, edited.CanEditInventory, edited.CommissionType, edited.CommissionValue));

        await users.ResetPasswordAsync(tech.Id, "newpass");
        // After the reset, the old password gives null instead of an exception, like any wrong
        // password.
        Assert.Null(await auth.LoginAsync("tech", "pass1"));
        Assert.NotNull(await auth.LoginAsync("tech", "newpass"));

        await users.SetActiveAsync(tech.Id, false);
        // A deactivated account with the right password throws a BusinessRuleException instead of
        // returning null, unlike a wrong password or unknown name.
        await Assert.ThrowsAsync<BusinessRuleException>(() => auth.LoginAsync("tech", "newpass"));

        // Deleting takes the Id of the user doing it, here the session's current user. After
        // deletion the login behaves like an unknown name and gives null.
        await users.DeleteUserAsync(tech.Id, services.GetRequiredService<IUserSession>().CurrentUser!.Id);
        Assert.Null(await auth.LoginAsync("tech", "newpass"));
    }

    [Fact]
    public async Task Sign_in_refuses_blank_and_unknown_names_and_accepts_legacy_plain_and_base64_passwords()
    {
        await using var services = await TestHost.OpenShopAsync();
        await using (var uow = services.UnitOfWork())
        {
            // These accounts are written straight to the store, bypassing UserService, so their
            // passwords stay unhashed. One is plain text; the other is the Base64 of "abcd".
            await uow.Users.AddAsync(new AppUser { Name = "قديم", UserName = "old", Password = "1234" });
            await uow.Users.AddAsync(new AppUser { Name = "قديم", UserName = "old64", Password = Convert.ToBase64String("abcd"u8.ToArray()) });
            await uow.CommitAsync();
        }
        var auth = services.GetRequiredService<IAuthService>();

        // Both legacy forms are accepted with the plain password typed at sign-in.
        Assert.NotNull(await auth.LoginAsync("old", "1234"));
        Assert.NotNull(await auth.LoginAsync("old64", "abcd"));
        // An unknown name, a blank name and an empty password each give null instead of an
        // exception.
        Assert.Null(await auth.LoginAsync("nobody", "secret"));
        Assert.Null(await auth.LoginAsync(" ", "secret"));
        Assert.Null(await auth.LoginAsync("admin", ""));
    }

    [Fact]
    public async Task Staff_changes_need_the_manage_users_permission()
    {
        await using var services = await TestHost.OpenShopAsync();
        var users = services.GetRequiredService<IUserService>();
        var clerk = await users.SaveUserAsync(new AppUser { Name = "موظف", UserName = "clerk" }, "pass1");
        // The clerk was saved without the manage-users permission and is now the session user.
        services.GetRequiredService<IUserSession>().SignIn(clerk);

        // Every staff change below is refused under the clerk, including resetting, deactivating
        // or deleting the clerk's own account.
        await Assert.ThrowsAsync<BusinessRuleException>(() => users.SaveUserAsync(new AppUser { Name = "آخر", UserName = "other" }, "pass1"));
        await Assert.ThrowsAsync<BusinessRuleException>(() => users.ResetPasswordAsync(clerk.Id, "pass2"));
        await Assert.ThrowsAsync<BusinessRuleException>(() => users.SetActiveAsync(clerk.Id, false));
        await Assert.ThrowsAsync<BusinessRuleException>(() => users.DeleteUserAsync(clerk.Id, 0));
    }

    /// <summary>
    /// Each row is a user and password that SaveUserAsync must refuse. The rows cover a blank name,
    /// the login "admin" that the host already has, no password for a new account, a
    /// three-character password, and commissions of −1 and 101.
    /// </summary>
    public static TheoryData<AppUser, string?> RefusedAccounts => new()
    {
        { new AppUser { Name = " ", UserName = "x" }, "pass1" },
        { new AppUser { Name = "س", UserName = "admin" }, "pass1" },
        { new AppUser { Name = "س", UserName = "x" }, null },
        { new AppUser { Name = "س", UserName = "x" }, "abc" },
        { new AppUser { Name = "س", UserName = "x", CommissionValue = -1 }, "pass1" },
        { new AppUser { Name = "س", UserName = "x", CommissionValue = 101 }, "pass1" },
    };

    /// <summary>
    /// Each case gets a fresh host so that no row's saved state can affect another.
    /// </summary>
    [Theory]
    [MemberData(nameof(RefusedAccounts))]
    public async Task An_account_with_a_blank_name_a_taken_login_no_or_short_password_or_a_bad_commission_is_refused(AppUser user, string? password)
    {
        await using var services = await TestHost.OpenShopAsync();
        await Assert.ThrowsAsync<BusinessRuleException>(() => services.GetRequiredService<IUserService>().SaveUserAsync(user, password));
    }

    [Fact]
    public async Task The_last_admin_and_the_signed_in_account_are_protected()
    {
        await using var services = await TestHost.OpenShopAsync();
        var users = services.GetRequiredService<IUserService>();
        var admin = services.GetRequiredService<IUserSession>().CurrentUser!;

        // Saving the only admin with IsAdmin left false is refused, since it would take away the
        // last admin's rights.
        await Assert.ThrowsAsync<BusinessRuleException>(() => users.SaveUserAsync(new AppUser { Id = admin.Id, Name = "المدير", UserName = "admin" }, null));
        await Assert.ThrowsAsync<BusinessRuleException>(() => users.SetActiveAsync(admin.Id, false));
        // The signed-in admin cannot delete their own account.
        await Assert.ThrowsAsync<BusinessRuleException>(() => users.DeleteUserAsync(admin.Id, admin.Id));
        // A second admin is created so that an admin can be deleted while another one remains.
        var second = await users.SaveUserAsync(new AppUser { Name = "مدير", UserName = "boss", IsAdmin = true }, "pass1");
        // Deleting the second admin by the first is allowed.
        await users.DeleteUserAsync(second.Id, admin.Id);
        // With the second admin gone, the first is again the only admin, and deleting it is
        // refused.
        await Assert.ThrowsAsync<BusinessRuleException>(() => users.DeleteUserAsync(admin.Id, second.Id));
    }
}
