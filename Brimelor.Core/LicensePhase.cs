namespace Brimelor.Core;

/// <summary>
/// The licence phase the evaluator reports.
/// </summary>
public enum LicensePhase
{
    /// <summary>
    /// Not evaluated.
    /// </summary>
    None = 0,

    /// <summary>
    /// No activated licence and a running first-run trial.
    /// </summary>
    Trial,

    /// <summary>
    /// An activated licence, its expiry not passed.
    /// </summary>
    Active,

    /// <summary>
    /// An activated licence whose expiry has passed.
    /// </summary>
    Expired,
}
