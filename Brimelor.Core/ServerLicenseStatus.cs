namespace Brimelor.Core;

/// <summary>
/// The outcome of checking the server's licence.
/// </summary>
public enum ServerLicenseStatus
{
    /// <summary>
    /// Missing is zero, so an unset value reads as a missing licence, not as a valid one.
    /// </summary>
    Missing = 0,
    Valid,
    InvalidSignature,
    DeviceMismatch,
    Expired,
    Invalid,
}
