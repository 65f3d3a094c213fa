using System.IO;
using Microsoft.Data.Sqlite;
using Brimelor.Core;

namespace Brimelor.Data;

/// <summary>
/// Reads the tamper-evident audit trail and verifies its hash chain.
/// </summary>
/// <remarks>
/// The trail is written by the other repositories, inside their own
/// transactions. There is no public way to write a line: that is what makes
/// the chain trustworthy. A day is read within the half-open bounds of
/// <see cref="BusinessCalendar.Day(DateOnly)"/>.
/// </remarks>
public sealed class AuditLog
{
    private const string InconsistentMessage =
        "A stored audit line is not consistent; the database may be damaged.";

    private const string Columns =
        "id, at_utc_ms, user_id, action, subject_id, amount, detail, prev_hash, hash";

    /// <summary>
    /// Append reads only the newest line to link the next one. Order is by id, the order of the
    /// chain, not by time.
    /// </summary>
    private const string SelectLastSql =
        $"SELECT {Columns} FROM audit_log ORDER BY id DESC LIMIT 1;";

    private const string SelectAllSql =
        $"SELECT {Columns} FROM audit_log ORDER BY id;";

    /// <summary>
    /// Half-open bounds: a line stamped exactly at a day's end belongs to the next day and is never
    /// read in both.
    /// </summary>
    private const string SelectInPeriodSql =
        $"SELECT {Columns} FROM audit_log " +
        "WHERE at_utc_ms >= $start AND at_utc_ms < $end ORDER BY id;";

    private const string InsertSql =
@"INSERT INTO audit_log (id, at_utc_ms, user_id, action, subject_id, amount, detail, prev_hash, hash)
VALUES ($id, $at, $user, $action, $subject, $amount, $detail, $prev, $hash);";

    private readonly BrimelorDatabase _database;

    internal AuditLog(BrimelorDatabase database)
    {
        _database = database;
    }

    /// <summary>Gets every line whose business day is <paramref name="businessDay"/>.</summary>
    /// <returns>The lines, oldest first.</returns>
    /// <exception cref="PermissionDeniedException">
    /// The session holds no account, or the account cannot read the audit trail.
    /// </exception>
    public IReadOnlyList<AuditEntry> ForDay(UserSession session, DateOnly businessDay)
    {
        // Checked before the read opens, so a closed or foreign session reaches no rows.
        UserDirectory.RequireOpenSession(_database, session);
        return LedgerTransaction.Read(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.ViewAudit);
            var period = BusinessCalendar.Day(businessDay);
            using var command = connection.CreateCommand();
            command.CommandText = SelectInPeriodSql;
            command.Parameters.Add("$start", SqliteType.Integer).Value =
                period.StartUtc.ToUnixTimeMilliseconds();
            command.Parameters.Add("$end", SqliteType.Integer).Value =
                period.EndUtc.ToUnixTimeMilliseconds();
            using var reader = command.ExecuteReader();
            var entries = new List<AuditEntry>();
            while (reader.Read())
            {
                // One unreadable row fails the whole day, so the day is never returned with a gap
                // in it.
                entries.Add(TryReadRow(reader) ?? throw Inconsistent());
            }

            return entries;
        });
    }

    /// <summary>
    /// Re-computes the whole chain.
    /// </summary>
    /// <returns>
    /// Where the chain breaks, if it does: the first broken line, or else the
    /// first line that could not be read.
    /// </returns>
    /// <exception cref="PermissionDeniedException">
    /// The session holds no account, or the account cannot read the audit trail.
    /// </exception>
    public AuditVerification Verify(UserSession session)
    {
        UserDirectory.RequireOpenSession(_database, session);
        return LedgerTransaction.Read(_database, connection =>
        {
            UserDirectory.Authorize(connection, session, Permission.ViewAudit);
            using var command = connection.CreateCommand();
            command.CommandText = SelectAllSql;
            using var reader = command.ExecuteReader();
            var readable = new List<AuditEntry>();
            long recordCount = 0;
            long? unreadableLine = null;
            while (reader.Read())
            {
                // Every row is counted, also those after the first unreadable one, so the count is
                // the table's size. Overflow throws instead of wrapping.
                recordCount = checked(recordCount + 1);
                // Only rows before the first unreadable one are parsed, so the chain is checked
                // over that prefix and only the first unreadable id is kept.
                if (unreadableLine is null)
                {
                    var row = TryReadRow(reader);
                    if (row is null)
                    {
                        unreadableLine = reader.GetInt64(0);
                    }
                    else
                    {
                        readable.Add(row);
                    }
                }
            }

            var chain = AuditChain.Verify(readable);
            // Rows are read in id order, so any break in the readable prefix lies before the
            // unreadable line. That is why it is reported first.
            return !chain.IsIntact
                ? new AuditVerification(false, recordCount, chain.FirstBrokenId)
                : unreadableLine is { } line
                    ? new AuditVerification(false, recordCount, line)
                    : new AuditVerification(true, recordCount, null);
        });
    }

    /// <summary>
    /// Appends a line, linking it to the one before.
    /// </summary>
    /// <remarks>
    /// Called inside the caller's open transaction, so the line is committed
    /// together with, never instead of, the change it describes. No permission
    /// is checked here: the caller has authorized the business operation, and
    /// the audit line is part of that same transaction.
    /// </remarks>
    internal static AuditEntry Append(
        SqliteConnection connection,
        AuditRequest request,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(request);
        // Stays null on an empty table, and AuditChain.Append then builds the first line of the
        // chain.
        AuditEntry? previous = null;
        using (var select = connection.CreateCommand())
        {
            select.CommandText = SelectLastSql;
            using var reader = select.ExecuteReader();
            if (reader.Read())
            {
                // An unreadable newest line throws, because a new line cannot be linked to a hash
                // that cannot be read.
                previous = TryReadRow(reader) ?? throw Inconsistent();
            }
        }

        var entry = AuditChain.Append(previous, request, nowUtc);

        using var insert = connection.CreateCommand();
        insert.CommandText = InsertSql;
        // The id comes from the entry AuditChain built, not from SQLite, so the stored row matches
        // the returned entry.
        insert.Parameters.Add("$id", SqliteType.Integer).Value = entry.Id;
        insert.Parameters.Add("$at", SqliteType.Integer).Value =
            entry.AtUtc.ToUnixTimeMilliseconds();
        insert.Parameters.Add("$user", SqliteType.Integer).Value = entry.UserId;
        insert.Parameters.Add("$action", SqliteType.Integer).Value = (int)entry.Action;
        insert.Parameters.Add("$subject", SqliteType.Integer).Value =
            (object?)entry.SubjectId ?? DBNull.Value;
        insert.Parameters.Add("$amount", SqliteType.Integer).Value =
            (object?)entry.Amount ?? DBNull.Value;
        insert.Parameters.Add("$detail", SqliteType.Text).Value = (object?)entry.Detail ?? DBNull.Value;
        insert.Parameters.Add("$prev", SqliteType.Blob).Value = entry.PreviousHash.ToArray();
        insert.Parameters.Add("$hash", SqliteType.Blob).Value = entry.Hash.ToArray();
        insert.ExecuteNonQuery();
        return entry;
    }

    private static AuditEntry? TryReadRow(SqliteDataReader reader)
    {
        // An action outside the enum's range, or a time outside the range
        // DateTimeOffset can hold, reports the row as unreadable instead of
        // escaping.
        try
        {
            var action = reader.GetInt64(3);
            // Checked before the cast, so a stored 64-bit value is not truncated into a different
            // action.
            if (action is < int.MinValue or > int.MaxValue) return null;
            var utc = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1));
            return new AuditEntry(
                reader.GetInt64(0),
                utc,
                reader.GetInt64(2),
                (AuditAction)action,
                reader.IsDBNull(4) ? null : reader.GetInt64(4),
                reader.IsDBNull(5) ? null : reader.GetInt64(5),
                reader.IsDBNull(6) ? null : reader.GetString(6),
                (byte[])reader.GetValue(7),
                (byte[])reader.GetValue(8));
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static InvalidDataException Inconsistent() => new(InconsistentMessage);
}
