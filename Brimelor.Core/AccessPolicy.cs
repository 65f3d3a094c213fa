using System;

namespace Brimelor.Core;

/// <summary>
/// Declares who can do what, once. A manager may do everything; a seller may
/// sell, record expenses and count cash, and nothing else. A role or permission
/// that is not a defined value is refused.
/// 
/// This policy is the single place authority is decided.
/// </summary>
public static class AccessPolicy
{
    /// <summary>
    /// Undefined values throw instead of returning false, so a corrupted role is never mistaken for
    /// an ordinary refusal. A manager gets every defined permission. A defined role with no arm
    /// below gets none.
    /// </summary>
    public static bool Allows(UserRole role, Permission permission)
    {
        RequireDefined(role, permission);

        return role switch
        {
            UserRole.Manager => true,
            UserRole.Seller => permission is
                Permission.Sell or
                Permission.RecordExpense or
                Permission.CountCash,
            _ => false
        };
    }

    /// <summary>
    /// An undefined role or permission still throws ArgumentOutOfRangeException from Allows, not
    /// PermissionDeniedException.
    /// </summary>
    public static void Require(UserRole role, Permission permission)
    {
        if (!Allows(role, permission))
        {
            throw new PermissionDeniedException(role, permission);
        }
    }

    private static void RequireDefined(UserRole role, Permission permission)
    {
        if (!Enum.IsDefined(role))
        {
            throw new ArgumentOutOfRangeException(nameof(role), "The role is not a defined value.");
        }
        if (!Enum.IsDefined(permission))
        {
            throw new ArgumentOutOfRangeException(nameof(permission), "The permission is not a defined value.");
        }
    }
}

/// <summary>
/// A request for a permission the role does not have.
/// </summary>
public sealed class PermissionDeniedException : InvalidOperationException
{
    public PermissionDeniedException(UserRole role, Permission permission)
        : base($"This role does not have the permission {permission}.")
    {
        Role = role;
        Permission = permission;
    }

    public UserRole Role { get; }
    public Permission Permission { get; }
}
