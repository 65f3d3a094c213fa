using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// The one place the ledger's transaction discipline is written down.
/// </summary>
/// <remarks>
/// Two properties are being relied on, and both were chosen deliberately.
///
/// <para>
/// Write transactions are IMMEDIATE rather than the provider's DEFERRED default. A deferred
/// transaction only takes the write lock at its first write, so two that read first and then
/// write is the classic trigger for upgrade BUSY. IMMEDIATE takes the write lock up front, so
/// lock contention is felt as a BUSY on entry, where any attempt can still fail cleanly,
/// rather than midway through. Read transactions stay DEFERRED: a report only needs the
/// latest committed state, and IMMEDIATE there would needlessly serialise two readers.
/// </para>
///
/// <para>
/// The connection object is borrowed from the database rather than distributed to call
/// sites. Repositories share one connection, so something has to enforce that the ledger
/// never runs two transactions on it at once - and that enforcement lives here, not with
/// each caller. <see cref="System.Data.Common.DbTransaction"/> is deliberately not exposed.
/// </para>
/// </remarks>
internal static class LedgerTransaction {
    /// <summary>
    /// SQLITE_BUSY, the primary result code.
    /// </summary>
    private const int SqliteBusy = 5;

    /// <summary>
    /// Runs <paramref name="work"/> in an immediate write transaction: commits if it returns,
    /// rolls back if it throws.
    /// </summary>
    /// <remarks>
    /// BUSY is translated to <see cref="DatabaseBusyException"/> for every failing statement
    /// inside the block, BEGIN IMMEDIATE and COMMIT included. Only BUSY is translated;
    /// constraint violations still arrive unchanged.
    ///
    /// Rollback is attempted only while the transaction is actually open, and a failure to
    /// roll back never replaces the exception that caused it: the first exception propagates.
    ///
    /// Nested use is rejected outright rather than silently joined or silently ignored.
    /// </remarks>
    internal static T Write<T>(BrimelorDatabase database, Func<SqliteConnection, T> work) {
        return Run(database, work, begin: "BEGIN IMMEDIATE;");
    }

    /// <summary>
    /// Runs <paramref name="work"/> in a deferred read transaction: the database's own
    /// provider default, now owned by the application rather than implicit.
    /// </summary>
    /// <remarks>
    /// Reads are given the same BUSY translation as writes, so a long report against a
    /// concurrent writer surfaces <see cref="DatabaseBusyException"/> rather than the raw
    /// provider error.
    /// </remarks>
    internal static T Read<T>(BrimelorDatabase database, Func<SqliteConnection, T> work) {
        return Run(database, work, begin: "BEGIN DEFERRED;");
    }

    /// <summary>
    /// The connection is shared, so a second Run while one is open would land inside the first
    /// transaction. That is why the check comes before BEGIN.
    /// </summary>
    private static T Run<T>(BrimelorDatabase database, Func<SqliteConnection, T> work, string begin) {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(work);

        SqliteConnection connection = database.Connection;
        if (InTransaction(connection)) {
            throw new InvalidOperationException("A transaction is already open on this database connection.");
        }

        try {
            Execute(connection, begin);
            T result = work(connection);
            // COMMIT can fail with BUSY and leave the transaction open, which is why both handlers
            // below roll back only if it is still open.
            Execute(connection, "COMMIT;");
            return result;
        } catch (SqliteException exception) when (exception.SqliteErrorCode == SqliteBusy) {
            // Close whatever is still open before converting.
            RollBackIfOpen(connection);
            throw new DatabaseBusyException(exception);
        } catch {
            RollBackIfOpen(connection);
            throw;
        }
    }

    /// <remarks>
    /// Best effort, and it has to be. If the database has stopped answering, ROLLBACK fails
    /// for the same reason every statement would have - and the exception it throws must not
    /// be the one that propagates.
    /// </remarks>
    private static void RollBackIfOpen(SqliteConnection connection) {
        // Nothing to undo if BEGIN itself failed or SQLite already rolled back on its own.
        if (!InTransaction(connection)) {
            return;
        }

        try {
            Execute(connection, "ROLLBACK;");
        } catch (SqliteException) {
        }
    }

    /// <summary>
    /// Whether the connection currently has a transaction open.
    /// </summary>
    /// <remarks>
    /// Read from the native handle's autocommit flag rather than tracked separately, so the
    /// answer cannot drift from the connection's actual state.
    /// </remarks>
    internal static bool InTransaction(SqliteConnection connection) {
        // SQLite reports autocommit as nonzero outside a transaction, so zero means one is open.
        return SQLitePCL.raw.sqlite3_get_autocommit(connection.Handle) == 0;
    }

    private static void Execute(SqliteConnection connection, string sql) {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
