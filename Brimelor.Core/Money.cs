namespace Brimelor.Core;

/// <summary>
/// Money is stored as a whole number of minor units (piasters for EGP, fils for
/// AED): two decimal places, exact, no floating point anywhere.
/// </summary>
/// <remarks>
/// The names keep the EGP wording (Pounds/Piasters); the Dirham entry points (Dirhams/Fils)
/// sit beside them. The arithmetic is unit-agnostic — a whole number of minor units — so the
/// formatting and parsing logic is shared via the private <see cref="Format"/> and
/// <see cref="ParseDigits"/> helpers.
/// </remarks>
public static class Money
{
    public const long PiastersPerPound = 100;
    private const int MaxFractionDigits = 2;

    /// <summary>
    /// Parses a user-typed amount such as <c>12.5</c> or <c>300</c> into piasters.
    /// Accepts only digits and at most two decimal places; no sign, no
    /// thousands separators, no currency symbol.
    /// </summary>
    public static long ParsePounds(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        if (text.Length == 0)
            throw new FormatException("Amount is empty.");

        // Only the first dot splits. A second dot lands in the fraction, which is then too long or
        // holds a non-digit, and is refused.
        var dot = text.IndexOf('.');
        var whole = dot < 0 ? text : text[..dot];
        var fraction = dot < 0 ? string.Empty : text[(dot + 1)..];

        if (whole.Length == 0)
            throw new FormatException("Amount must start with a digit.");
        if (dot >= 0 && fraction.Length == 0)
            throw new FormatException("Amount must not end with a decimal point.");
        if (fraction.Length > MaxFractionDigits)
            throw new FormatException("Amount has more than two decimal places.");

        var wholePart = ParseDigits(whole);
        var fractionPart = ParseDigits(fraction);
        // A short fraction is padded to two digits: "12.5" gives 12 × 100 + 50 = 1,250, not 1,205.
        for (var i = fraction.Length; i < MaxFractionDigits; i++)
            fractionPart *= 10;

        return checked(wholePart * PiastersPerPound + fractionPart);
    }

    /// <summary>Adds two minor-unit amounts, fail-fast on overflow.</summary>
    public static long Add(long a, long b) => checked(a + b);

    /// <summary>Subtracts two minor-unit amounts, fail-fast on overflow.</summary>
    public static long Subtract(long a, long b) => checked(a - b);

    /// <summary>
    /// Renders a whole number of piasters as pounds with comma thousands separators and
    /// two decimals, the decimals left out when the piasters are zero.
    /// </summary>
    public static string FormatPounds(long piasters) => Format(piasters);

    /// <summary>
    /// Renders a whole number of fils as dirhams with comma thousands separators and
    /// two decimals, the decimals left out when the fils are zero.
    /// </summary>
    public static string FormatDirhams(long fils) => Format(fils);

    /// <summary>
    /// Parses a user-typed dirham amount into fils. Same accepted grammar as
    /// <see cref="ParsePounds"/> (digits + optional 2-digit fraction, non-negative).
    /// </summary>
    public static long ParseDirhams(string text) => ParsePounds(text);

    /// <summary>
    /// Shared implementation: renders a whole minor-unit quantity with comma thousands
    /// separators and two decimals when the minor part is not zero.
    /// </summary>
    private static string Format(long minorUnits)
    {
        // long.MinValue has no positive long, so it is kept as is. Cast to ulong it reads
        // 9,223,372,036,854,775,808, its true magnitude.
        var magnitude = minorUnits is long.MinValue
            ? long.MinValue
            : minorUnits < 0 ? -minorUnits : minorUnits;
        // For example, -123456789 gives whole 1234567 and fraction 89, printed "-1,234,567.89".
        var wholePart = (ulong)magnitude / PiastersPerPound;
        var fraction = (ulong)magnitude % PiastersPerPound;

        // Render the magnitude into a stack buffer with thousands separators, then
        // prepend a sign.
        Span<char> buffer = stackalloc char[32];
        // Even long.MinValue needs only 17 digits, 5 commas, a point, 2 decimals and a sign: 26
        // characters.
        var index = buffer.Length;

        // The text is built right to left, so the fraction's ones digit goes in first. A fraction
        // of 5 prints ".05".
        if (fraction != 0)
        {
            buffer[--index] = (char)('0' + (int)(fraction % 10));
            buffer[--index] = (char)('0' + (int)(fraction / 10));
            buffer[--index] = '.';
        }

        if (wholePart == 0)
        {
            buffer[--index] = '0';
        }
        else
        {
            var digits = 0;
            while (wholePart > 0)
            {
                // Puts a comma before every fourth, seventh and later digit, counted from the
                // right.
                if (digits != 0 && digits % 3 == 0)
                    buffer[--index] = ',';
                digits++;
                buffer[--index] = (char)('0' + (int)(wholePart % 10));
                wholePart /= 10;
            }
        }

        if (minorUnits < 0)
            buffer[--index] = '-';

        return new string(buffer[index..]);
    }

    private static long ParseDigits(string digits)
    {
        long value = 0;
        foreach (var c in digits)
        {
            if (c is < '0' or > '9')
                throw new FormatException("Amount contains an invalid character.");
            // An over-long digit run throws OverflowException, not FormatException, so callers see
            // both.
            value = checked(value * 10 + (c - '0'));
        }
        return value;
    }
}
