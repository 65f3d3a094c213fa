namespace Brimelor.Core;

/// <summary>
/// The currency a purchase is priced in.
/// </summary>
public enum PurchaseCurrency
{
    /// <summary>
    /// Starts at 1, so the default zero names no currency.
    /// </summary>
    Dirham = 1,
    Pound,
}
