namespace Brimelor.Core;

/// <summary>
/// How a sale is paid.
/// </summary>
public enum PaymentMethod
{
    /// <summary>
    /// Cash is zero, so an unset payment method reads as cash.
    /// </summary>
    Cash = 0,
    Bank,
    Credit,
}
