using System;
using System.Collections.Generic;
using System.IO;
using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>The append-only ledger of dirham purchase rates. A rate never changes once
/// written. All access goes through the open session's connection.</summary>
public sealed class DirhamRateBook
{
    // RETURNING hands the new row's id back in the same statement that writes it.
    private const string InsertSql = """
        INSERT INTO dirham_rates (entered_at_utc_ms, piasters_per_dirham, note) VALUES ($enteredAt, $rate, $note)
        RETURNING id;
        """;

    /// <summary>
    /// Every SELECT here lists id, entered_at_utc_ms, piasters_per_dirham and note in that order,
    /// because ReadRow reads the columns by position 0 to 3.
    /// </summary>
    private const string SelectByIdSql = """
        SELECT id, entered_at_utc_ms, piasters_per_dirham, note FROM dirham_rates WHERE id = $id;
        """;

    /// <summary>
    /// Newest means highest id, which is the last row inserted, not the greatest timestamp.
    /// </summary>
    private const string SelectLatestSql = """
        SELECT id, entered_at_utc_ms, piasters_per_dirham, note FROM dirham_rates ORDER BY id DESC LIMIT 1;
        """;

    // One business day's window, half-open at its end.
    private const string SelectInPeriodSql = """
        SELECT id, entered_at_utc_ms, piasters_per_dirham, note FROM dirham_rates
        WHERE entered_at_utc_ms >= $start AND entered_at_utc_ms < $end
        ORDER BY id;
        """;

    // The newest rate entered before the given instant.
    private const string SelectUpToSql = """
        SELECT id, entered_at_utc_ms, piasters_per_dirham, note FROM dirham_rates
        WHERE entered_at_utc_ms < $end
        ORDER BY id DESC LIMIT 1;
        """;

    /// <summary>
    /// Shared by every consistency failure, whether a row failed to parse or fell outside the day
    /// it was read for.
    /// </summary>
    private const string InconsistentMessage =
        "A stored dirham rate entry is not consistent; the database may be damaged.";

    private readonly BrimelorDatabase _database;

    internal DirhamRateBook(BrimelorDatabase database)
    {
        _database = database;
    }

    /// <summary>Appends a dirham purchase rate, entered now, under the session's own
    /// user, with an audit entry.</summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="session"/> is null.
    /// </exception>
    /// <exception cref="SessionNotValidException">
    /// <paramref name="session"/> is not the database's open session. No write transaction
    /// has begun and nothing is written.
    /// </exception>
    /// <exception cref="PermissionDeniedException">
    /// The session's user lacks <see cref="Permission.RecordDirhamRate"/>, or its account is
    /// inactive. No rate and no audit entry is written.
    /// </exception>
    public DirhamRate Record(UserSession session, long piastersPerDirham, string note)
    {
        ArgumentNullException.ThrowIfNull(session);

        // Refused before any transaction begins.
        UserDirectory.RequireOpenSession(_database, session);

        long id = LedgerTransaction.Write(_database, connection =>
        {
            // Authorized inside the write transaction. A refusal throws out of Write before
            // RecordWork runs, so no rate and no audit entry is written.
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.RecordDirhamRate);
            (long id, DirhamRateEntry entry) = RecordWork(connection, piastersPerDirham, note);

            // The audit entry carries the rate's own stamp, not a second read of the
            // clock: a second read could reach across a day boundary and sort the
            // entry into a day the rate never entered.
            AuditLog.Append(
                connection,
                new AuditRequest(actor.Id, AuditAction.DirhamRateRecorded, SubjectId: id, Amount: entry.PiastersPerDirham),
                entry.EnteredAtUtc);
            return id;
        });

        // A null here means the row just written cannot be read back.
        return Find(id)
            ?? throw new InvalidOperationException("The saved dirham rate could not be read back.");
    }

    /// <summary>Appends a dirham purchase rate with no session, recorded without an
    /// audit entry.</summary>
    internal DirhamRate Record(long piastersPerDirham, string note)
    {
        // The same append as the public overload, with no Authorize and no AuditLog entry.
        long id = LedgerTransaction.Write(_database, connection =>
        {
            (long id, _) = RecordWork(connection, piastersPerDirham, note);
            return id;
        });
        // Read back only after Write has returned, through the database's own connection. The
        // result carries the stored millisecond stamp, not the entry's full-precision one.
        return Find(id)
            ?? throw new InvalidOperationException("The saved dirham rate could not be read back.");
    }

    // The append's body, run inside a transaction its caller has already opened.
    private (long Id, DirhamRateEntry Entry) RecordWork(
        SqliteConnection connection, long piastersPerDirham, string note)
    {
        // Read on the transaction's connection, so Compute judges the new rate against the same
        // latest row that the insert will follow.
        DirhamRate? latest = ReadLatest(connection);
        // The clock is read once. The rate's stamp and, in the public overload, its audit entry
        // both come from this instant.
        DateTimeOffset now = _database.Clock.GetUtcNow();

        // Computed before Insert, so a refused rate writes nothing.
        DirhamRateEntry entry = DirhamRates.Compute(piastersPerDirham, note, latest, now);

        long id = Insert(connection, entry);
        return (id, entry);
    }

    /// <summary>The row with that identifier, or null if there is none. A recorded rate
    /// is never altered afterward, so what a read finds for an id never changes.</summary>
    /// <exception cref="InvalidOperationException">The database is closed.</exception>
    /// <exception cref="InvalidDataException">
    /// The stored row is not a valid dirham rate; the database file is damaged.
    /// </exception>
    public DirhamRate? Find(long id)
    {
        SqliteConnection connection = _database.Connection;
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = id;
        using SqliteDataReader reader = command.ExecuteReader();
        // No row gives null. ReadRow turns a row it cannot parse into InvalidDataException.
        return reader.Read() ? ReadRow(reader) : null;
    }

    /// <summary>The newest recorded rate, or null while no rate has ever been entered.
    /// <see cref="Today"/> is the in-force lookup; this is the latest row itself, for a
    /// caller that wants the entered value rather than the rate a given day runs at.</summary>
    /// <exception cref="InvalidOperationException">The database is closed.</exception>
    public DirhamRate? Latest()
    {
        return ReadLatest(_database.Connection);
    }

    /// <summary>The rates entered during one business day's window, oldest first. They
    /// are whatever was entered, not what <see cref="EffectiveFor"/> returns for the same
    /// day: while a day went unrecorded the rate in force runs over from earlier, and this
    /// list is empty where that method returns an older value.</summary>
    /// <exception cref="ArgumentException"><paramref name="businessDay"/> is the maximum
    /// representable date.</exception>
    /// <exception cref="InvalidDataException">A stored row is not a valid dirham rate,
    /// falls outside the day, or the file is damaged.</exception>
    /// <exception cref="InvalidOperationException">The database is closed.</exception>
    public IReadOnlyList<DirhamRate> ForDay(DateOnly businessDay)
    {
        SqliteConnection connection = _database.Connection;

        // Throws ArgumentException for the maximum date before any query runs.
        BusinessPeriod period = BusinessCalendar.Day(businessDay);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectInPeriodSql;
        // Stamps are stored as Unix milliseconds, so the bounds are converted the same way. A rate
        // stamped exactly at EndUtc belongs to the next day, not this one.
        command.Parameters.Add("$start", SqliteType.Integer).Value = period.StartUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$end", SqliteType.Integer).Value = period.EndUtc.ToUnixTimeMilliseconds();
        using SqliteDataReader reader = command.ExecuteReader();
        var rates = new List<DirhamRate>();
        while (reader.Read())
        {
            DirhamRate rate = ReadRow(reader);

            // A row that does not belong to the day fails a damaged database hard.
            if (rate.BusinessDay != businessDay)
            {
                throw Inconsistent();
            }

            rates.Add(rate);
        }

        // Empty for a day with no entry, even when an earlier rate is still in force.
        return rates;
    }

    /// <summary>The rate in force for one business day: the rate entered on that day
    /// itself, else the most recent rate entered before it, or null while none of either
    /// kind exists.</summary>
    /// <exception cref="ArgumentException"><paramref name="businessDay"/> is the maximum
    /// representable date.</exception>
    /// <exception cref="InvalidDataException">A stored row is not a valid dirham rate, or
    /// falls after the day's end.</exception>
    /// <exception cref="InvalidOperationException">The database is closed.</exception>
    public DirhamRate? EffectiveFor(DateOnly businessDay)
    {
        SqliteConnection connection = _database.Connection;
        // ReadUpTo passes at most one row, the newest before the day's end.
        return DirhamRates.EffectiveFor(businessDay, ReadUpTo(connection, businessDay));
    }

    /// <summary><see cref="EffectiveFor"/> for the business day the database clock stands
    /// in right now. Deliberately not "the newest recorded rate": a later entry for
    /// tomorrow must not colour today's costing.</summary>
    /// <exception cref="InvalidOperationException">The database is closed.</exception>
    /// <exception cref="InvalidDataException">A stored row is not a valid dirham rate, or
    /// falls after the day's end.</exception>
    public DirhamRate? Today()
    {
        SqliteConnection connection = _database.Connection;
        // The clock is read once, so the day computed here is the same day that ReadUpTo and
        // EffectiveFor use.
        DateOnly day = BusinessCalendar.DayOf(_database.Clock.GetUtcNow());
        return DirhamRates.EffectiveFor(day, ReadUpTo(connection, day));
    }

    // The newest rate entered before the day's end, or empty when there is none.
    // Internal so that other readers holding the connection can share the same query.
    internal static IReadOnlyList<DirhamRate> ReadUpTo(SqliteConnection connection, DateOnly businessDay)
    {
        ArgumentNullException.ThrowIfNull(connection);

        BusinessPeriod period = BusinessCalendar.Day(businessDay);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectUpToSql;
        // Strictly before the end, so the row found may belong to this day or any earlier one,
        // never a later one.
        command.Parameters.Add("$end", SqliteType.Integer).Value = period.EndUtc.ToUnixTimeMilliseconds();
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // An empty list, not null, when nothing was entered before the day's end.
            return [];
        }

        DirhamRate rate = ReadRow(reader);

        // A row falling after the day's end is a consistency failure reported hard.
        if (rate.BusinessDay > businessDay)
        {
            throw Inconsistent();
        }

        return [rate];
    }

    private static DirhamRate? ReadLatest(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectLatestSql;

        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadRow(reader) : null;
    }

    private static long Insert(SqliteConnection connection, DirhamRateEntry entry)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = InsertSql;
        // Truncated to whole milliseconds. For example, 12:00:00.1234567 is stored as ...000123
        // ms.
        command.Parameters.Add("$enteredAt", SqliteType.Integer).Value = entry.EnteredAtUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$rate", SqliteType.Integer).Value = entry.PiastersPerDirham;
        // A null note is stored as SQL NULL. ReadRow maps it back to null.
        command.Parameters.Add("$note", SqliteType.Text).Value = entry.Note ?? (object)DBNull.Value;
        // RETURNING id yields one integer row, which the provider returns as a boxed long.
        return (long)command.ExecuteScalar()!;
    }

    private static DirhamRate ReadRow(SqliteDataReader reader)
    {
        try
        {
            // FromUnixTimeMilliseconds throws ArgumentOutOfRangeException, a kind of
            // ArgumentException, for a stamp outside DateTimeOffset's range. Either that or a
            // rejection from DirhamRate is reported as damage.
            return new DirhamRate(
                reader.GetInt64(0),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)),
                reader.GetInt64(2),
                reader.IsDBNull(3) ? null : reader.GetString(3));
        }
        catch (ArgumentException)
        {
            throw Inconsistent();
        }
    }

    private static InvalidDataException Inconsistent()
    {
        // Returned rather than thrown, so each call site writes "throw Inconsistent()" and the
        // compiler sees the branch end.
        return new InvalidDataException(InconsistentMessage);
    }
}
