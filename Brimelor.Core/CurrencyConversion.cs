namespace Brimelor.Core;

/// <summary>Converts a dirham amount, in fils, to piasters at a rate of piasters per dirham.</summary>
public static class CurrencyConversion
{
    private const long FilsPerDirham = 100;

    public static long FilsToPiasters(long fils, long piastersPerDirham)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(fils);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(piastersPerDirham);
        // 250 fils at 1800 piasters per dirham is 450000 / 100 = 4500 piasters. An overflowing
        // product throws OverflowException.
        return PriceRounding.RoundedQuotient(checked(fils * piastersPerDirham), FilsPerDirham);
    }
}
