namespace Brimelor.Core;

/// <summary>
/// EAN-13 barcodes: the GS1 check digit, and nothing else.
/// </summary>
/// <remarks>
/// Other symbologies are a deliberate non-feature.
/// </remarks>
public static class Barcode
{
    /// <summary>
    /// The 13-digit form of <paramref name="digits"/>: 12 digits get the check digit appended, 13
    /// digits must already carry it. Takes the check as given; a wrong check digit is malformed,
    /// never normalized.
    /// </summary>
    public static string Ean13(string digits)
    {
        ArgumentNullException.ThrowIfNull(digits);
        if (digits.Length is not (12 or 13))
            throw new ArgumentException("EAN-13 is 12 or 13 digits.", nameof(digits));
        foreach (var character in digits)
        {
            if (character is < '0' or > '9')
                throw new ArgumentException("EAN-13 has only ASCII digits.", nameof(digits));
        }

        if (digits.Length == 12)
            return digits + ComputeCheckDigit(digits);

        if (ComputeCheckDigit(digits[..12]) != digits[12])
            throw new ArgumentException("The check digit is not the computed one.", nameof(digits));

        return digits;
    }

    /// <summary>
    /// Whether <paramref name="text"/> is exactly 13 ASCII digits with the correct check digit.
    /// </summary>
    public static bool IsEan13(string? text)
    {
        if (text is null || text.Length != 13)
            return false;
        foreach (var character in text)
        {
            if (character is < '0' or > '9')
                return false;
        }

        return ComputeCheckDigit(text[..12]) == text[12];
    }

    /// <summary>
    /// The GS1 check digit for the first 12 digits: alternating weights 1 (even index) and 3 (odd
    /// index), then the value that brings the sum to a multiple of 10; a sum already there gives 0.
    /// </summary>
    private static char ComputeCheckDigit(string digits12)
    {
        var sum = 0;
        for (var index = 0; index < 12; index++)
        {
            var value = digits12[index] - '0';
            sum += (12 - index) % 2 == 1 ? value * 3 : value;
        }

        return (char)('0' + ((10 - sum % 10) % 10));
    }
}
