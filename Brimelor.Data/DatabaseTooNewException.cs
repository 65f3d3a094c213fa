namespace Brimelor.Data;

/// <summary>
/// The database file was created by a newer version of the program, so it is refused before any work.
/// The fixed message names no version.
/// </summary>
public sealed class DatabaseTooNewException : Exception
{
    /// <summary>
    /// Every instance carries the same text, so it can be shown to the user as it stands.
    /// </summary>
    private const string FixedMessage = "The database was created by a newer version of the program.";

    internal DatabaseTooNewException() : base(FixedMessage) { }
}
