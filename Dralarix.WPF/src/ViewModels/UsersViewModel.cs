/*
 * Runs the user-management screen. It loads every user through a fresh unit of work into an
 * observable list, filtered by search text. It copies the selected user into editable properties
 * and permission checkboxes, then writes them back into a new AppUser on save. Each write command
 * (save, toggle active, reset password, delete) runs through RunAsync, demands the session's
 * CanManageUsers right, calls the user service, shows a snackbar and usually reloads the list.
 * Permission checkboxes are linked: granting one grants what it requires, and revoking one revokes
 * whatever requires it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dralarix.Core.Entities;
using Dralarix.Core.Enums;
using Dralarix.Core.Interfaces;
using Dralarix.Core.Models;
using Dralarix.Core.Security;
using Dralarix.WPF.Infrastructure;

namespace Dralarix.WPF.ViewModels;

/// <summary>
/// إدارة المستخدمين والصلاحيات. يُفضَّل إيقاف الحساب على حذفه حتى يبقى سجل
/// من أعدّ الفواتير والأوامر تاريخياً.
/// </summary>
public partial class UsersViewModel : ObservableObject, Dralarix.WPF.Navigation.IHotkeySave
{
    /// <summary>
    /// Action label passed to every Demand call for the CanManageUsers check.
    /// </summary>
    private const string ManageUsersAction = "إدارة المستخدمين";

    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly IUserService _users;
    private readonly IUserSession _session;
    private readonly IDialogService _dialogs;
    private readonly ISnackbarService _snackbar;
    /// <summary>
    /// Permission items from all groups, keyed by definition key and built once in the constructor;
    /// ToDictionary throws on a duplicate key, so catalog keys must be unique across groups.
    /// </summary>
    private readonly Dictionary<string, PermissionItem> _itemsByKey;

    [ObservableProperty]
    private AppUser? _selectedUser;

    /// <summary>صف قيد التعديل؛ 0 = مستخدم جديد.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditing), nameof(EditorTitle), nameof(PasswordHint))]
    [NotifyCanExecuteChangedFor(nameof(DeleteCommand), nameof(ToggleActiveCommand), nameof(ResetPasswordCommand))]
    private int _editId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RoleTitle))]
    private bool _isAdmin;

    /// <summary>نموذج العمولة — ينتقل مع النموذج عند التحديد ومع «مستخدم جديد» (0 = بدون عمولة).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPercentageCommission), nameof(IsFixedCommission),
        nameof(CommissionHint), nameof(CommissionHelper), nameof(CommissionIcon))]
    private CommissionType _commissionType;

    /// <summary>
    /// Read as a percentage or a fixed amount depending on CommissionType; 0 means no commission.
    /// </summary>
    [ObservableProperty]
    private decimal _commissionValue;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Radio-button pair: a true value switches CommissionType, a false one is ignored, so
    /// unchecking one button never clears the type; notifications come from CommissionType.
    /// </summary>
    public bool IsPercentageCommission
    {
        get => CommissionType == CommissionType.Percentage;
        set { if (value) CommissionType = CommissionType.Percentage; }
    }

    public bool IsFixedCommission
    {
        get => CommissionType == CommissionType.FixedAmount;
        set { if (value) CommissionType = CommissionType.FixedAmount; }
    }

    /// <summary>عنوان حقل قيمة العمولة يتغيّر مع نوعها.</summary>
    public string CommissionHint => IsFixedCommission
        ? "المبلغ الثابت عن كل جهاز (د.ع)"
        : "النسبة من صافي الربح %";

    /// <summary>شرح أسفل النموذج يوضّح الأساس الذي تُحسب منه العمولة.</summary>
    public string CommissionHelper => IsFixedCommission
        ? "يُضاف لرصيد الفني عند تسليم كل جهاز أصلحه؛ 0 = بدون عمولة"
        : "صافي الربح = إجمالي الفاتورة بعد الخصم - تكلفة القطع؛ 0 = بدون عمولة";

    public string CommissionIcon => IsFixedCommission ? "CashMultiple" : "PercentOutline";

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _userName = string.Empty;
    /// <summary>
    /// Sent to SaveUserAsync as typed; when editing, the hint tells the user to leave it empty to
    /// keep the current password.
    /// </summary>
    [ObservableProperty] private string _password = string.Empty;

    /// <summary>كلمة مرور جديدة لإعادة تعيين كلمة مرور المستخدم المحدد — ليست كلمة المرور الحالية.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ResetPasswordCommand))]
    private string _newPassword = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusTitle), nameof(ToggleActiveTitle))]
    private bool _isActive = true;

    [ObservableProperty] private string _searchText = string.Empty;

    public ObservableCollection<AppUser> Users { get; } = new();
    /// <summary>
    /// Default view over Users, so the MatchesSearch filter applies wherever Users is bound through
    /// that view.
    /// </summary>
    public ICollectionView UsersView { get; }
    public IReadOnlyList<PermissionGroupViewModel> PermissionGroups { get; }

    /// <summary>Ctrl+S — حفظ المستخدم الحالي.</summary>
    public void SaveFromHotkey()
    {
        // Goes through the generated command so Ctrl+S follows the same path as the save button.
        SaveCommand.Execute(null);
    }

    public UsersViewModel(Func<IUnitOfWork> unitOfWorkFactory, IUserService users, IUserSession session,
        IDialogService dialogs, ISnackbarService snackbar)
    {
        _unitOfWorkFactory = unitOfWorkFactory;
        _users = users;
        _session = session;
        _dialogs = dialogs;
        _snackbar = snackbar;

        PermissionGroups = PermissionCatalog.Groups.Select(g => new PermissionGroupViewModel(g)).ToList();
        // Every checkbox subscribes to OnPermissionChanged so dependency cascades run on any
        // IsGranted change.
        _itemsByKey = PermissionGroups.SelectMany(g => g.Items).ToDictionary(i => i.Definition.Key);
        foreach (var item in _itemsByKey.Values)
            item.PropertyChanged += OnPermissionChanged;

        UsersView = CollectionViewSource.GetDefaultView(Users);
        UsersView.Filter = MatchesSearch;

        // Start with blank-user permissions so the checkboxes match the empty new-user form.
        ResetPermissions();
    }

    public bool IsEditing => EditId != 0;
    public string EditorTitle => IsEditing ? Name : "مستخدم جديد";
    public string PasswordHint => IsEditing ? "كلمة مرور جديدة (اتركها فارغة للإبقاء)" : "كلمة المرور";
    public string RoleTitle => IsAdmin ? "مشرف عام" : "موظف";
    public string StatusTitle => IsActive ? "نشط" : "موقوف";
    public string ToggleActiveTitle => IsActive ? "إيقاف المستخدم" : "تفعيل المستخدم";

    /// <summary>عدد الحسابات النشطة.</summary>
    public int ActiveCount => Users.Count(u => u.IsActive);

    partial void OnSelectedUserChanged(AppUser? value)
    {
        // A null selection, from NewUser or a reload with no match, leaves the editor untouched.
        if (value is null) return;

        EditId = value.Id;
        Name = value.Name;
        UserName = value.UserName;
        // Passwords are never loaded from the entity; both fields are cleared so typed text isn't
        // carried to another user.
        Password = string.Empty;
        NewPassword = string.Empty;
        IsAdmin = value.IsAdmin;
        IsActive = value.IsActive;
        CommissionType = value.CommissionType;
        CommissionValue = value.CommissionValue;
        // EditId is assigned before Name, so its EditorTitle notification saw the old name; this
        // raises it again with the new one.
        OnPropertyChanged(nameof(EditorTitle));

        foreach (var item in _itemsByKey.Values)
            item.ReadFrom(value);
    }

    partial void OnSearchTextChanged(string value) => UsersView.Refresh();

    [RelayCommand]
    private Task LoadAsync() => ReloadAsync(SelectedUser?.Id);

    [RelayCommand]
    private void NewUser()
    {
        // OnSelectedUserChanged ignores null, so every field is reset explicitly below; EditId 0
        // disables Delete, ToggleActive and ResetPassword.
        SelectedUser = null;
        EditId = 0;
        Name = string.Empty;
        UserName = string.Empty;
        Password = string.Empty;
        NewPassword = string.Empty;
        IsAdmin = false;
        IsActive = true;
        CommissionType = CommissionType.Percentage;
        CommissionValue = 0;
        ResetPermissions();
    }

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Runs inside RunAsync, so whatever Demand throws is shown as a snackbar instead of
        // escaping the command.
        _session.Demand(u => u.CanManageUsers, ManageUsersAction);

        // Id comes from EditId, so 0 asks the service to create a user; permissions are added by
        // each item's WriteTo.
        var user = new AppUser
        {
            Id = EditId,
            Name = Name,
            UserName = UserName,
            IsAdmin = IsAdmin,
            IsActive = IsActive,
            CommissionType = CommissionType,
            CommissionValue = CommissionValue,
        };
        foreach (var item in _itemsByKey.Values)
            item.WriteTo(user);

        var saved = await _users.SaveUserAsync(user, Password);
        _snackbar.Show($"تم حفظ المستخدم ({saved.Name})");
        // Reselecting by saved.Id means a new user, saved with EditId 0, comes back selected with
        // its assigned id and the form switches to edit mode.
        await ReloadAsync(saved.Id);
    });

    [RelayCommand(CanExecute = nameof(IsEditing))]
    private Task ToggleActiveAsync()
    {
        // Only deactivation asks for confirmation; activating proceeds straight away.
        var activate = !IsActive;
        if (!activate && !_dialogs.Confirm(
            $"سيُمنع ({Name}) من تسجيل الدخول مع الإبقاء على سجله وأوامره. هل تريد المتابعة؟",
            "إيقاف المستخدم"))
            return Task.CompletedTask;

        return RunAsync(async () =>
        {
            _session.Demand(u => u.CanManageUsers, ManageUsersAction);
            await _users.SetActiveAsync(EditId, activate);
            _snackbar.Show(activate ? $"تم تفعيل ({Name})" : $"تم إيقاف ({Name})");
            // Reloading refreshes IsActive from the stored row and moves the user between the
            // active and inactive parts of the list.
            await ReloadAsync(EditId);
        });
    }

    /// <summary>
    /// Needs an existing user and a non-empty new password; NewPassword and EditId both re-query
    /// this on change.
    /// </summary>
    private bool CanResetPassword() => IsEditing && NewPassword.Length > 0;

    [RelayCommand(CanExecute = nameof(CanResetPassword))]
    private Task ResetPasswordAsync() => RunAsync(async () =>
    {
        _session.Demand(u => u.CanManageUsers, ManageUsersAction);
        await _users.ResetPasswordAsync(EditId, NewPassword);
        // Cleared only after success, since an exception skips this line and keeps the typed
        // value.
        NewPassword = string.Empty;
        _snackbar.Show($"تمت إعادة تعيين كلمة مرور ({Name})");
    });

    [RelayCommand(CanExecute = nameof(IsEditing))]
    private Task DeleteAsync()
    {
        if (!_dialogs.Confirm(
            $"سيتم حذف المستخدم ({Name}) نهائياً. يُفضَّل «إيقاف المستخدم» للإبقاء على سجله. هل أنت متأكد؟",
            "تأكيد الحذف"))
            return Task.CompletedTask;

        return RunAsync(async () =>
        {
            _session.Demand(u => u.CanManageUsers, ManageUsersAction);
            // Passes the target id and the acting user's id, or 0 when no one is signed in.
            await _users.DeleteUserAsync(EditId, _session.CurrentUser?.Id ?? 0);
            _snackbar.Show("تم حذف المستخدم");
            // Clear the form first, then reload with no selection, because the deleted row no
            // longer exists.
            NewUser();
            await ReloadAsync(null);
        });
    }

    /// <summary>
    /// منح صلاحية يمنح ما تستدعيه (الفواتير تستدعي فتحها) وسحب صلاحية يسحب ما تعتمد عليه.
    /// </summary>
    private void OnPermissionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsGranted changes drive the cascade.
        if (e.PropertyName != nameof(PermissionItem.IsGranted) || sender is not PermissionItem item)
            return;

        // Granting pulls in its required permission; that assignment raises its own change, so a
        // chain of requirements is granted upward.
        if (item.IsGranted
            && item.Definition.Requires is { } required
            && _itemsByKey.TryGetValue(required, out var requiredItem))
        {
            requiredItem.IsGranted = true;
        }

        if (!item.IsGranted)
        {
            // Revoking clears every item whose Requires names this key, and each of those
            // revocations cascades to its own dependents.
            foreach (var dependent in _itemsByKey.Values
                .Where(i => i.Definition.Requires == item.Definition.Key))
            {
                dependent.IsGranted = false;
            }
        }
    }

    private bool MatchesSearch(object value)
    {
        // Trimmed, case-insensitive substring match on Name or UserName; an empty query shows all
        // rows, and non-AppUser rows are hidden.
        var q = SearchText.Trim();
        if (q.Length == 0) return true;
        return value is AppUser u
            && (u.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || u.UserName.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// يعيد خانات الصلاحيات إلى قيم مستخدم جديد فارغ.
    /// </summary>
    private void ResetPermissions()
    {
        // A default AppUser supplies the new-user permission values.
        var blank = new AppUser();
        foreach (var item in _itemsByKey.Values)
            item.ReadFrom(blank);
    }

    private async Task ReloadAsync(int? selectId)
    {
        IsBusy = true;
        try
        {
            // A fresh unit of work per reload, disposed asynchronously when the try block ends.
            await using var uow = _unitOfWorkFactory();
            var all = await uow.Users.GetAllAsync();

            Users.Clear();
            // Active users first, then alphabetically; an inactive "Adam" sorts after an active
            // "Sara".
            foreach (var u in all.OrderByDescending(u => u.IsActive).ThenBy(u => u.Name))
                Users.Add(u);
            OnPropertyChanged(nameof(ActiveCount));

            // Look up by id among the freshly loaded objects rather than keeping the old instance;
            // no match gives null, which leaves the editor as it was.
            SelectedUser = selectId is null ? null : Users.FirstOrDefault(u => u.Id == selectId);
        }
        catch (Exception ex)
        {
            // Load errors become a snackbar; finally still clears IsBusy.
            _snackbar.Show("تعذر تحميل المستخدمين: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Shows a BusinessRuleException message as is and any other failure with a generic prefix;
    /// IsBusy is set only by ReloadAsync, not here.
    /// </summary>
    private async Task RunAsync(Func<Task> operation)
    {
        try
        {
            await operation();
        }
        catch (BusinessRuleException ex)
        {
            _snackbar.Show(ex.Message);
        }
        catch (Exception ex)
        {
            _snackbar.Show("تعذر إتمام العملية: " + ex.Message);
        }
    }
}
