using MaterialDesignThemes.Wpf;
using Dralarix.Core.Entities;

namespace Dralarix.WPF.Navigation;

/// <summary>Drawer node with an optional required permission.</summary>
public record NavItem(AppPage Page, string Title, PackIconKind Icon, string? Permission = null)
{
    /// <summary>
    /// A null user is never allowed; what a null Permission means is left to AppUser.Has.
    /// </summary>
    public bool IsAllowedFor(AppUser? user) => user is not null && user.Has(Permission);
}
