using Dralarix.Core.Entities;

namespace Dralarix.Core.Security;

/// <summary>
/// One permission: its AppUser property name as Key, its group, its Arabic title and description,
/// explicit read and write of the flag, and the key of the permission it needs (Requires).
/// </summary>
public record PermissionDefinition(
    string Key,
    string Group,
    string Title,
    string Description,
    Func<AppUser, bool> Read,
    Action<AppUser, bool> Write,
    string? Requires);

/// <summary>A group of permissions shown together; Icon is a PackIconKind name.</summary>
public record PermissionGroup(string Title, string Icon, IReadOnlyList<PermissionDefinition> Permissions);
