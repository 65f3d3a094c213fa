namespace Brimelor.Core;

/// <summary>The one place each payment method's stored code is produced and recognised. No mutable state.</summary>
/// <remarks>
/// A constant per method, returned through a switch, so one spelling neither
/// drifts nor repeats, and parsing a stored value and writing one resolve through
/// the same two members.
/// </remarks>
public static class PaymentMethods
{
    /// <summary>The method's stored code.</summary>
    /// <param name="method">The payment method.</param>
    /// <returns>"cash", "bank" or "credit".</returns>
    public static string Code(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "cash",
        PaymentMethod.Bank => "bank",
        PaymentMethod.Credit => "credit",
        _ => throw new ArgumentOutOfRangeException(nameof(method), method, "Unknown payment method."),
    };

    /// <summary>Resolves a stored code; every other string is foreign and rejected.</summary>
    /// <param name="code">A stored payment-method code.</param>
    /// <returns>The enum member the code names.</returns>
    /// <exception cref="ArgumentException">When the stored code is not a recognised payment method.</exception>
    public static PaymentMethod Parse(string code) => code switch
    {
        "cash" => PaymentMethod.Cash,
        "bank" => PaymentMethod.Bank,
        "credit" => PaymentMethod.Credit,
        _ => throw new ArgumentException("Unknown payment method code.", nameof(code)),
    };
}
