namespace Brimelor.Data;

/// <summary>
/// The single stable refusal raised when a data-boundary runner re-reads a session row that no longer names it.
/// </summary>
/// <remarks>
/// The exception carries a <b>fixed</b> message and no payload. In particular it does not expose the
/// <c>user_id</c>: a caller sees exactly this one message regardless of which row went missing, so a client
/// cannot distinguish "deleted account" from "just logged out" by the reply.
/// </remarks>
public sealed class SessionNotValidException : InvalidOperationException
{
    /// <summary>
    /// Every instance carries this one text, so replies never differ by which session row went
    /// missing.
    /// </summary>
    private const string FixedMessage = "The session is not valid; sign in again.";

    /// <summary>
    /// Creates the exception with its fixed, payload-free message.
    /// </summary>
    public SessionNotValidException()
        : base(FixedMessage)
    {
    }
}
