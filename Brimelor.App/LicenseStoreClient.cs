/*
 * Immutable result records for license operations; every record except LicenseInfo pairs an Ok
 * flag with payload fields and an Error string, while LicenseInfo holds nullable plan, timing and
 * token details.
 */
using Brimelor.Core;

namespace Brimelor.App;

public sealed record VerifyResult(bool Ok, string Token, string Error);

/// <summary>
/// TrialAlreadyUsed defaults to false, so callers may leave out this last argument.
/// </summary>
public sealed record StoreStarted(bool Ok, string? Token, string? EncodedLicense, string? Error,
    bool TrialAlreadyUsed = false);

public sealed record LicenseInfo(
    LicenseAccountStatus Status,
    string? Plan,
    long? EndsAtMs,
    int? DaysLeft,
    string? Token,
    long? TokenExpiresAtMs,
    string? StoreName);

public sealed record LicenseStatusResult(bool Ok, LicenseInfo? Info, string? Error);

public sealed record PaymentSubmitted(bool Ok, string? PaymentId, string? Error);

public sealed record PricesResult(bool Ok, LicensePrices? Prices, string? Error);
