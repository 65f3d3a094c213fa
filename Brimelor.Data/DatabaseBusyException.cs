using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// The database is busy: it is in use by another window or program.
/// </summary>
public sealed class DatabaseBusyException : Exception
{
    private const string FixedMessage = "The database is busy: it is in use by another window or program.";

    /// <summary>
    /// The SqliteException is kept as the inner exception for diagnosis, while the message stays
    /// fixed.
    /// </summary>
    internal DatabaseBusyException(SqliteException innerException) : base(FixedMessage, innerException) { }
}
