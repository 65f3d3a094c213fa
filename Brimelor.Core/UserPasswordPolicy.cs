namespace Brimelor.Core;

/// <summary>
/// What an account's own password must be: <see cref="MinLength"/> to
/// <see cref="MaxLength"/> characters, not only whitespace, and not the login
/// itself (compared case-insensitively). No composition rules.
/// </summary>
public static class UserPasswordPolicy
{
    public const int MinLength = 8;
    public const int MaxLength = 128;

    /// <summary>
    /// Length is tested before whitespace, so each failure gets its own message.
    /// </summary>
    public static void Validate(string password, string normalizedLogin)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(normalizedLogin);
        if (password.Length is < MinLength or > MaxLength)
        {
            throw new ArgumentException(
                $"A password is {MinLength} to {MaxLength} characters long.",
                nameof(password));
        }
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("A password cannot be only spaces.", nameof(password));
        }
        // An email login is already lowercase after normalization, so the password is refused in
        // any casing of it.
        if (string.Equals(password, normalizedLogin, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "A password cannot be the same as the login.", nameof(password));
        }
    }
}
