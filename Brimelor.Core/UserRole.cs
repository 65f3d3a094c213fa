namespace Brimelor.Core;

/// <summary>
/// A user's role.
/// </summary>
public enum UserRole
{
    /// <summary>
    /// Starts at 1, so the default zero names no role.
    /// </summary>
    Manager = 1,
    Seller,
}
