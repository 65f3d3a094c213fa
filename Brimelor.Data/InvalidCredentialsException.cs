namespace Brimelor.Data;

/// <summary>
/// A password, recovery key or login was refused. The fixed message and the absent payload do not
/// say which part was wrong.
/// </summary>
public sealed class InvalidCredentialsException : Exception
{
    private const string FixedMessage = "The credentials were not accepted.";

    public InvalidCredentialsException()
        : base(FixedMessage)
    {
    }
}
