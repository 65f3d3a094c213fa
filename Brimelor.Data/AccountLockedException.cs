namespace Brimelor.Data;

/// <summary>
/// The account is temporarily locked after too many wrong password attempts.
/// </summary>
/// <remarks>
/// A fixed, value-free message: an exception that escapes is printed by the UI
/// error handler, and it must never carry the password or anything derived
/// from it. The moment the lock ends is the single instance property.
/// </remarks>
public sealed class AccountLockedException(
    DateTimeOffset lockedUntilUtc) : Exception(FixedMessage)
{
    /// <summary>
    /// Constant, so no caller can place text in the message; the unlock instant travels only in the
    /// property below.
    /// </summary>
    private const string FixedMessage =
        "The account is locked for a while after too many wrong attempts.";

    /// <summary>Gets the instant (UTC) the account unlocks.</summary>
    public DateTimeOffset LockedUntilUtc { get; } = lockedUntilUtc;
}
