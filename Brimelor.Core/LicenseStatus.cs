namespace Brimelor.Core;

/// <summary>
/// The outcome of checking the installed licence.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Starts at 1, so the default zero names no outcome.
    /// </summary>
    Activated = 1,
    Missing,
    InvalidSignature,
    DeviceMismatch,
    Expired,
    Damaged,
}
