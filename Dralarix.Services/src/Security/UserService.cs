/*
 * Validates and stores changes to user accounts: saving new or edited users, switching them active
 * or inactive, resetting passwords and deleting them. Each operation opens its own unit of work
 * from the factory, makes its checks and changes on it, and commits once at the end, so a thrown
 * rule leaves nothing half-saved. Each public method demands the manage-users permission from the
 * session; SaveUserAsync checks the two names first. Guards keep at least one active admin and
 * stop the signed-in user from locking themselves out. After a save, the session is refreshed so
 * that edits to the signed-in user's own account apply at once.
 */
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Core.Security;

namespace Dralarix.Services.Security;

public class UserService : IUserService
{
    /// <summary>
    /// Shared by SaveUserAsync and ResetPasswordAsync and compared against the untrimmed password,
    /// so three characters are rejected and four are accepted.
    /// </summary>
    private const int MinPasswordLength = 4;

    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IUserSession _session;

    /// <summary>
    /// The factory is called once per operation, and each method disposes what it gets through
    /// await using.
    /// </summary>
    public UserService(Func<IUnitOfWork> unitOfWorkFactory, IUserSession session)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _session = session;
    }

    /// <summary>
    /// The incoming user is only a source of values; Id 0 means create. The method returns the
    /// stored entity, not the argument. A null or empty newPassword keeps the existing hash on an
    /// edit.
    /// </summary>
    public async Task<AppUser> SaveUserAsync(AppUser user, string? newPassword, CancellationToken cancellationToken = default)
    {
        var name = user.Name.Trim();
        var userName = user.UserName.Trim();
        var hasPassword = !string.IsNullOrEmpty(newPassword);

        if (name.Length == 0) throw new BusinessRuleException("أدخل اسم المستخدم الظاهر");
        if (userName.Length == 0) throw new BusinessRuleException("أدخل اسم الدخول");

        DemandManageUsers();

        // لا يجوز للمدير أن يسحب صلاحية إدارة المستخدمين من حسابه الحالي
        // بل ويصبح بعدها محصوراً خلف صلاحية لم يعد يملكها
        if (user.Id == _session.CurrentUser?.Id && !user.Has(u => u.CanManageUsers))
            throw new BusinessRuleException("لا يمكنك سحب صلاحية إدارة المستخدمين من حسابك الحالي");

        if (user.CommissionValue < 0)
            throw new BusinessRuleException("قيمة العمولة لا يمكن أن تكون سالبة");
        // Only a percentage is capped at 100; any other commission type just has to be
        // non-negative.
        if (user.CommissionType == CommissionType.Percentage && user.CommissionValue > 100)
            throw new BusinessRuleException("نسبة العمولة يجب أن تكون بين 0 و 100");

        if (user.Id == 0 && !hasPassword)
            throw new BusinessRuleException("أدخل كلمة مرور للمستخدم الجديد");
        if (hasPassword && newPassword!.Length < MinPasswordLength)
            throw new BusinessRuleException($"كلمة المرور يجب ألا تقل عن {MinPasswordLength} أحرف");

        await using var unitOfWork = _unitOfWorkFactory();

        // Compares the trimmed login name and excludes the user's own Id, so re-saving an
        // unchanged login name passes; for a new user every existing match counts.
        var nameTaken = await unitOfWork.Users.AnyAsync(u => u.UserName == userName && u.Id != user.Id, cancellationToken);
        if (nameTaken) throw new BusinessRuleException($"اسم الدخول ({userName}) مستخدم بالفعل");

        AppUser entity;
        if (user.Id == 0)
        {
            entity = new AppUser();
            // The fields are filled in below, after AddAsync, and are stored by the single
            // CommitAsync.
            await unitOfWork.Users.AddAsync(entity, cancellationToken);
        }
        else
        {
            entity = await unitOfWork.Users.GetByIdAsync(user.Id, cancellationToken)
                     ?? throw new BusinessRuleException("المستخدم لم يعد موجوداً");

            // Counts active admins only, so demoting the last one who can sign in is blocked even
            // if inactive admins would remain.
            if (entity.IsAdmin && entity.IsActive && !user.IsAdmin && await IsLastAdminAsync(unitOfWork, cancellationToken))
                throw new BusinessRuleException("لا يمكن سحب صلاحية المدير من آخر مدير للنظام");
        }

        entity.Name = name;
        entity.UserName = userName;
        entity.IsAdmin = user.IsAdmin;
        entity.CommissionType = user.CommissionType;
        entity.CommissionValue = user.CommissionValue;
        // Permission flags are copied separately from the fields set above, so IsAdmin and the
        // commission settings are assigned here rather than by the copy.
        PermissionCatalog.CopyPermissions(user, entity);

        if (hasPassword)
            entity.Password = PasswordHasher.Hash(newPassword!);

        await unitOfWork.CommitAsync(cancellationToken);

        // Refresh only replaces the session user when the Ids match, so saving another account
        // leaves the signed-in identity unchanged.
        _session.Refresh(entity);
        return entity;
    }

    public async Task SetActiveAsync(int userId, bool isActive, CancellationToken cancellationToken = default)
    {
        DemandManageUsers();
        if (!isActive && userId == _session.CurrentUser?.Id)
            throw new BusinessRuleException("لا يمكنك إيقاف حسابك الحالي");

        await using var unitOfWork = _unitOfWorkFactory();
        // Lookup happens after the self-deactivation check, so that case is refused without
        // opening the database.
        var user = await unitOfWork.Users.GetByIdAsync(userId, cancellationToken)
                   ?? throw new BusinessRuleException("المستخدم لم يعد موجوداً");

        // Like IsLastAdminAsync, this counts only active admins, so at least one admin can still
        // sign in after deactivation.
        if (!isActive && user.IsAdmin &&
            await unitOfWork.Users.CountAsync(u => u.IsAdmin && u.IsActive, cancellationToken) <= 1)
            throw new BusinessRuleException("لا يمكن إيقاف آخر مدير نشط للنظام");

        user.IsActive = isActive;
        await unitOfWork.CommitAsync(cancellationToken);
    }

    public async Task ResetPasswordAsync(int userId, string newPassword, CancellationToken cancellationToken = default)
    {
        DemandManageUsers();

        if (string.IsNullOrEmpty(newPassword) || newPassword.Length < MinPasswordLength)
            throw new BusinessRuleException($"كلمة المرور يجب ألا تقل عن {MinPasswordLength} أحرف");

        await using var unitOfWork = _unitOfWorkFactory();
        var user = await unitOfWork.Users.GetByIdAsync(userId, cancellationToken)
                   ?? throw new BusinessRuleException("المستخدم لم يعد موجوداً");

        user.Password = PasswordHasher.Hash(newPassword);
        await unitOfWork.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Throws BusinessRuleException when no one is signed in or the current user lacks the
    /// permission, before any database work.
    /// </summary>
    private void DemandManageUsers() => _session.Demand(u => u.CanManageUsers, "إدارة المستخدمين");

    public async Task DeleteUserAsync(int userId, int currentUserId, CancellationToken cancellationToken = default)
    {
        DemandManageUsers();

        if (userId == currentUserId)
            throw new BusinessRuleException("لا يمكنك حذف حسابك الحالي");

        await using var unitOfWork = _unitOfWorkFactory();

        var user = await unitOfWork.Users.GetByIdAsync(userId, cancellationToken)
                   ?? throw new BusinessRuleException("المستخدم لم يعد موجوداً");

        // The last-admin guard only applies when the target is an active admin; inactive admins
        // can always be deleted.
        if (user.IsAdmin && user.IsActive && await IsLastAdminAsync(unitOfWork, cancellationToken))
            throw new BusinessRuleException("لا يمكن حذف آخر مدير للنظام");

        unitOfWork.Users.Remove(user);
        await unitOfWork.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// True when zero or one active admin exists. Callers invoke it only when the target is an
    /// active admin, so one means the target is the last who can sign in.
    /// </summary>
    private static async Task<bool> IsLastAdminAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken)
        => await unitOfWork.Users.CountAsync(u => u.IsAdmin && u.IsActive, cancellationToken) <= 1;
}
