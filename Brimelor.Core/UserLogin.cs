namespace Brimelor.Core;

/// <summary>
/// A login is an email address or a phone number, checked and normalized the
/// same way every time, so the same person is the same login however they typed
/// it. Emails are restricted to a simple ASCII subset, phone numbers to their
/// digits with one optional leading plus.
/// </summary>
public static class UserLogin
{
    public const int MaxLength = 254;
    private const int MaxLocalPartLength = 64;
    private const int MinPhoneDigits = 8;
    private const int MaxPhoneDigits = 15;

    /// <summary>
    /// A login is an email or a phone number — nothing else. Decided by the
    /// presence of '@' after trimming: with one it must be an email, without one
    /// it must be a phone number.
    /// </summary>
    public static string Normalize(string login)
    {
        ArgumentNullException.ThrowIfNull(login);
        var trimmed = login.Trim();
        return trimmed.Contains('@') ? NormalizeEmail(trimmed) : NormalizePhone(trimmed);
    }

    /// <summary>
    /// At most <see cref="MaxLength"/> characters with exactly one '@'. The local
    /// part is 1 to 64 ASCII letters, digits or '%', '+', '-', '.', '_'; the domain
    /// holds ASCII letters, digits, '-' and '.', contains a dot and neither starts
    /// nor ends with one. The result is lowercased.
    /// </summary>
    private static string NormalizeEmail(string email)
    {
        if (email.Length > MaxLength)
        {
            throw Invalid();
        }
        var at = email.IndexOf('@');
        // A second '@' anywhere after the first is refused. The first always exists, because this
        // path is taken only when one is present.
        if (email.IndexOf('@', at + 1) >= 0)
        {
            throw Invalid();
        }
        var local = email.AsSpan(0, at);
        var domain = email.AsSpan(at + 1);
        // "@shop.com" has an empty local part and is refused.
        if (local.Length is > MaxLocalPartLength or 0)
        {
            throw Invalid();
        }
        foreach (var c in local)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('%' or '+' or '-' or '.' or '_'))
            {
                throw Invalid();
            }
        }
        // "a@shop" has no dot and is refused, as is "a@.shop.com".
        if (domain.Length == 0 || domain[0] == '.' || domain[^1] == '.' || !domain.Contains('.'))
        {
            throw Invalid();
        }
        foreach (var c in domain)
        {
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.'))
            {
                throw Invalid();
            }
        }
        // Every character is ASCII by now, so invariant lowercasing changes only A–Z.
        return email.ToLowerInvariant();
    }

    /// <summary>
    /// One form per number: an optional leading '+', then eight to fifteen
    /// digits. Spaces and hyphens are removed, so "+20 100 000 0000" and
    /// "+201000000000" are the same login.
    /// </summary>
    private static string NormalizePhone(string phone)
    {
        // Room for a '+' and one more digit than the longest valid number; a
        // longer input is refused as soon as the buffer is full.
        Span<char> digits = stackalloc char[16];
        var count = 0;
        foreach (var c in phone)
        {
            if (c is ' ' or '-')
            {
                continue;
            }
            // '+' is allowed only as the first kept character. Skipped spaces and hyphens don't
            // count, so "- +20..." is accepted.
            if (c == '+' ? count != 0 : !char.IsAsciiDigit(c))
            {
                throw Invalid();
            }
            // The buffer holds 16 characters. A seventeenth kept character throws at once rather
            // than growing the buffer.
            if (count == digits.Length)
            {
                throw Invalid();
            }
            digits[count++] = c;
        }
        // Only digits count. "+20 100 000 0000" keeps 13 characters, 12 of them digits, and is
        // stored as "+201000000000". An empty string or a lone '+' counts zero digits and is
        // refused.
        var number = count > 0 && digits[0] == '+' ? count - 1 : count;
        if (number is < MinPhoneDigits or > MaxPhoneDigits)
        {
            throw Invalid();
        }
        return new string(digits[..count]);
    }

    private static ArgumentException Invalid()
    {
        // The parameter is named "login" explicitly because the private helpers' own parameter
        // names differ.
        return new ArgumentException("The login is not a valid email or phone number.", "login");
    }
}
