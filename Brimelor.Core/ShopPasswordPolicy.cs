namespace Brimelor.Core;

/// <summary>
/// The shop's own password.
/// 
/// Length is the whole policy: <see cref="MinLength"/> to <see cref="MaxLength"/>
/// characters, and not all whitespace. No composition rules.
/// 
/// Pure. It decides whether a password is acceptable, never whether any account
/// may change it.
/// </summary>
public static class ShopPasswordPolicy
{
    public const int MinLength = 8;
    public const int MaxLength = 128;

    /// <summary>
    /// Throws <see cref="ArgumentNullException"/> if <paramref name="password"/> is
    /// null, and <see cref="ArgumentException"/> if it is out of bounds or all
    /// whitespace.
    /// </summary>
    public static void Validate(string password)
    {
        ArgumentNullException.ThrowIfNull(password);

        // Length is tested first, so an empty string fails on length. Eight spaces pass the length
        // test and fail the whitespace test. Length counts UTF-16 code units, so a character
        // outside the basic plane counts as two.
        if (password.Length < MinLength
            || password.Length > MaxLength
            || string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException(
                $"The shop password must be {MinLength} to {MaxLength} characters "
                + "and not all whitespace.");
        }
    }
}
