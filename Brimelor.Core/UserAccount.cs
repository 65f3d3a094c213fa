namespace Brimelor.Core;

/// <summary>
/// An account: login, display name, role, active.
/// 
/// There is no constructor that takes a password. The login and display name
/// must already be in normalized form.
/// </summary>
public sealed class UserAccount
{
    public const int MaxDisplayNameLength = 60;

    /// <summary>
    /// Nothing is normalized here. A value that normalization would change is refused, so callers
    /// normalize first. Ids start at 1.
    /// </summary>
    public UserAccount(long id, string login, string displayName, UserRole role, bool isActive)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1L);
        ArgumentNullException.ThrowIfNull(login);
        RequireNormalized(
            login,
            UserLogin.Normalize,
            nameof(login),
            "The login is not in normalized form.");
        ArgumentNullException.ThrowIfNull(displayName);
        RequireNormalized(
            displayName,
            NormalizeDisplayName,
            nameof(displayName),
            "The display name is not in normalized form (trimmed, 1 to 60 characters).");
        if (!Enum.IsDefined(role))
        {
            throw new ArgumentOutOfRangeException(nameof(role), "The role is not a defined value.");
        }

        Id = id;
        Login = login;
        DisplayName = displayName;
        Role = role;
        IsActive = isActive;
    }

    public long Id { get; }
    public string Login { get; }
    public string DisplayName { get; }
    public UserRole Role { get; }
    public bool IsActive { get; }

    /// <summary>
    /// Trim, then require 1 to <see cref="MaxDisplayNameLength"/> characters.
    /// Case survives.
    /// </summary>
    public static string NormalizeDisplayName(string displayName)
    {
        ArgumentNullException.ThrowIfNull(displayName);
        // "  Ana  " becomes "Ana". An all-whitespace name trims to empty and is refused.
        var trimmed = displayName.Trim();
        if (trimmed.Length > MaxDisplayNameLength || trimmed.Length == 0)
        {
            throw new ArgumentException(
                $"A display name is 1 to {MaxDisplayNameLength} characters after trimming.",
                nameof(displayName));
        }
        return trimmed;
    }

    /// <summary>
    /// Requires the value to be exactly what <paramref name="normalize"/> returns
    /// for it; a value that <paramref name="normalize"/> refuses fails as well.
    /// </summary>
    private static void RequireNormalized(
        string value, Func<string, string> normalize, string paramName, string message)
    {
        // A refusal by normalize becomes null. Null never equals the non-null value, so it fails
        // with this method's message and parameter name. Only ArgumentException and its subclasses
        // are caught.
        string? normalized;
        try
        {
            normalized = normalize(value);
        }
        catch (ArgumentException)
        {
            normalized = null;
        }
        if (!string.Equals(normalized, value, StringComparison.Ordinal))
        {
            throw new ArgumentException(message, paramName);
        }
    }
}
