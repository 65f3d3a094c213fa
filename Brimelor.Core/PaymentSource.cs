namespace Brimelor.Core;

/// <summary>
/// Where the money for a payment came from: the cashbox or outside it.
/// </summary>
public enum PaymentSource
{
    /// <summary>
    /// Starts at 1, so the default zero names no source.
    /// </summary>
    Cashbox = 1,
    Outside,
}
