using Brimelor.Core;
using Microsoft.Data.Sqlite;

namespace Brimelor.Data;

/// <summary>
/// Expenses and their categories (migration 3). An expense is never rewritten: a correction is a
/// reversal row that mirrors its original. A category's kind is frozen; it may be renamed or
/// archived, and an archived category takes no new expenses.
/// </summary>
public sealed class ExpenseLedger
{
    private const string InconsistentMessage =
        "A stored expense entry is not consistent; the database may be damaged.";

    private const string ExpenseColumns = """
        SELECT e.id, e.category_id, e.created_at_utc_ms, e.amount, e.source,
               e.amount_fils, e.piasters_per_dirham, e.note, e.reverses_id, r.id
        FROM expenses AS e
        LEFT JOIN expenses AS r ON r.reverses_id = e.id
        """;

    private const string SelectExpenseByIdSql = ExpenseColumns + " WHERE e.id = $id;";

    private const string SelectExpensesInPeriodSql = ExpenseColumns + """
         WHERE e.created_at_utc_ms >= $start AND e.created_at_utc_ms < $end
        ORDER BY e.id;
        """;

    private const string InsertExpenseSql = """
        INSERT INTO expenses (category_id, created_at_utc_ms, amount, source, amount_fils, piasters_per_dirham, note, reverses_id)
        VALUES ($categoryId, $createdAt, $amount, $source, $fils, $rate, $note, $reversesId)
        RETURNING id;
        """;

    private const string SelectCategoriesSql = "SELECT id, name, kind, is_archived FROM expense_categories ORDER BY id;";

    private const string SelectCategoryByIdSql = "SELECT id, name, kind, is_archived FROM expense_categories WHERE id = $id;";

    private const string NameUsedSql =
        "SELECT EXISTS (SELECT 1 FROM expense_categories WHERE name = $name AND id IS NOT $except);";

    private readonly BrimelorDatabase _database;

    internal ExpenseLedger(BrimelorDatabase database)
    {
        _database = database;
    }

    // --- Expenses ------------------------------------------------------------

    /// <summary>Records an expense (<see cref="Permission.RecordExpense" />).</summary>
    public Expense Record(UserSession session, ExpenseRequest request)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(request);
        UserDirectory.RequireOpenSession(_database, session);

        long id = LedgerTransaction.Write(_database, connection =>
        {
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.RecordExpense);
            ExpenseCategory category = FindCategory(connection, request.CategoryId)
                ?? throw new KeyNotFoundException($"Expense category {request.CategoryId} does not exist.");
            ExpenseEntry entry = Expenses.Compute(request, category, _database.Clock.GetUtcNow());
            long savedId = Insert(connection, entry);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.ExpenseRecorded, savedId, entry.Amount, entry.Note), entry.CreatedAtUtc);
            return savedId;
        });
        return Find(id) ?? throw new InvalidOperationException("The saved expense could not be read back.");
    }

    /// <summary>Reverses an expense by a new, opposite entry (<see cref="Permission.ReverseExpense" />).</summary>
    public Expense Reverse(UserSession session, long expenseId)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        long id = LedgerTransaction.Write(_database, connection =>
        {
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.ReverseExpense);
            Expense original = Find(expenseId)
                ?? throw new KeyNotFoundException($"Expense {expenseId} does not exist.");
            ExpenseEntry entry = Expenses.ComputeReversal(original, null, _database.Clock.GetUtcNow());
            long savedId = Insert(connection, entry);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.ExpenseReversed, savedId, entry.Amount), entry.CreatedAtUtc);
            return savedId;
        });
        return Find(id) ?? throw new InvalidOperationException("The saved reversal could not be read back.");
    }

    /// <summary>The expense with the given id, or <see langword="null" />.</summary>
    public Expense? Find(long expenseId)
    {
        using SqliteCommand command = _database.Connection.CreateCommand();
        command.CommandText = SelectExpenseByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = expenseId;
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadExpenseRow(reader) : null;
    }

    /// <summary>All expenses whose instant falls in the business day.</summary>
    public IReadOnlyList<Expense> ForDay(DateOnly businessDay)
    {
        BusinessPeriod day = BusinessCalendar.Day(businessDay);
        using SqliteCommand command = _database.Connection.CreateCommand();
        command.CommandText = SelectExpensesInPeriodSql;
        command.Parameters.Add("$start", SqliteType.Integer).Value = day.StartUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$end", SqliteType.Integer).Value = day.EndUtc.ToUnixTimeMilliseconds();
        using SqliteDataReader reader = command.ExecuteReader();
        List<Expense> expenses = [];
        while (reader.Read())
        {
            expenses.Add(ReadExpenseRow(reader));
        }
        return expenses;
    }

    // --- Categories ----------------------------------------------------------

    /// <summary>Every category, archived ones included, in id order.</summary>
    public IReadOnlyList<ExpenseCategory> Categories()
    {
        using SqliteCommand command = _database.Connection.CreateCommand();
        command.CommandText = SelectCategoriesSql;
        using SqliteDataReader reader = command.ExecuteReader();
        List<ExpenseCategory> categories = [];
        while (reader.Read())
        {
            categories.Add(ReadCategoryRow(reader));
        }
        return categories;
    }

    /// <summary>Adds a category (<see cref="Permission.ManageExpenseCategories" />); names are unique.</summary>
    public ExpenseCategory AddCategory(UserSession session, string name, ExpenseKind kind)
    {
        ArgumentNullException.ThrowIfNull(session);
        string normalized = ExpenseCategory.NormalizeName(name);
        ExpenseCategory.CheckKind(kind);
        UserDirectory.RequireOpenSession(_database, session);

        long id = LedgerTransaction.Write(_database, connection =>
        {
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.ManageExpenseCategories);
            RequireNameFree(connection, normalized, null);
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText =
                "INSERT INTO expense_categories (name, kind, is_archived) VALUES ($name, $kind, 0) RETURNING id;";
            command.Parameters.Add("$name", SqliteType.Text).Value = normalized;
            command.Parameters.Add("$kind", SqliteType.Integer).Value = (long)kind;
            long savedId = (long)command.ExecuteScalar()!;
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.ExpenseCategoryAdded, savedId, (long)kind, normalized), _database.Clock.GetUtcNow());
            return savedId;
        });
        return FindCategory(_database.Connection, id)!;
    }

    /// <summary>Renames a category (<see cref="Permission.ManageExpenseCategories" />).</summary>
    public ExpenseCategory RenameCategory(UserSession session, long categoryId, string name)
    {
        ArgumentNullException.ThrowIfNull(session);
        string normalized = ExpenseCategory.NormalizeName(name);
        UserDirectory.RequireOpenSession(_database, session);

        LedgerTransaction.Write(_database, connection =>
        {
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.ManageExpenseCategories);
            RequireNameFree(connection, normalized, categoryId);
            UpdateCategory(connection, categoryId, "UPDATE expense_categories SET name = $value WHERE id = $id;",
                SqliteType.Text, normalized);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.ExpenseCategoryRenamed, categoryId, Detail: normalized), _database.Clock.GetUtcNow());
            return categoryId;
        });
        return FindCategory(_database.Connection, categoryId)!;
    }

    /// <summary>Archives or restores a category (<see cref="Permission.ManageExpenseCategories" />).</summary>
    public ExpenseCategory SetCategoryArchived(UserSession session, long categoryId, bool archived)
    {
        ArgumentNullException.ThrowIfNull(session);
        UserDirectory.RequireOpenSession(_database, session);

        LedgerTransaction.Write(_database, connection =>
        {
            UserAccount actor = UserDirectory.Authorize(connection, session, Permission.ManageExpenseCategories);
            UpdateCategory(connection, categoryId, "UPDATE expense_categories SET is_archived = $value WHERE id = $id;",
                SqliteType.Integer, archived ? 1L : 0L);
            AuditLog.Append(connection, new AuditRequest(
                actor.Id, AuditAction.ExpenseCategoryArchiveChanged, categoryId, archived ? 1 : 0), _database.Clock.GetUtcNow());
            return categoryId;
        });
        return FindCategory(_database.Connection, categoryId)!;
    }

    private static void RequireNameFree(SqliteConnection connection, string name, long? exceptId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = NameUsedSql;
        command.Parameters.Add("$name", SqliteType.Text).Value = name;
        command.Parameters.Add("$except", SqliteType.Integer).Value = exceptId.HasValue ? exceptId.Value : DBNull.Value;
        if ((long)command.ExecuteScalar()! != 0)
        {
            throw new InvalidOperationException("An expense category with this name already exists.");
        }
    }

    private static void UpdateCategory(SqliteConnection connection, long categoryId, string sql, SqliteType type, object value)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.Add("$value", type).Value = value;
        command.Parameters.Add("$id", SqliteType.Integer).Value = categoryId;
        if (command.ExecuteNonQuery() != 1)
        {
            throw new KeyNotFoundException($"Expense category {categoryId} does not exist.");
        }
    }

    private static ExpenseCategory? FindCategory(SqliteConnection connection, long categoryId)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = SelectCategoryByIdSql;
        command.Parameters.Add("$id", SqliteType.Integer).Value = categoryId;
        using SqliteDataReader reader = command.ExecuteReader();
        return reader.Read() ? ReadCategoryRow(reader) : null;
    }

    private static long Insert(SqliteConnection connection, ExpenseEntry entry)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = InsertExpenseSql;
        command.Parameters.Add("$categoryId", SqliteType.Integer).Value = entry.CategoryId;
        command.Parameters.Add("$createdAt", SqliteType.Integer).Value = entry.CreatedAtUtc.ToUnixTimeMilliseconds();
        command.Parameters.Add("$amount", SqliteType.Integer).Value = entry.Amount;
        command.Parameters.Add("$source", SqliteType.Integer).Value = (long)entry.Source;
        command.Parameters.Add("$fils", SqliteType.Integer).Value =
            entry.AmountFils.HasValue ? entry.AmountFils.Value : DBNull.Value;
        command.Parameters.Add("$rate", SqliteType.Integer).Value =
            entry.PiastersPerDirham.HasValue ? entry.PiastersPerDirham.Value : DBNull.Value;
        command.Parameters.Add("$note", SqliteType.Text).Value = (object?)entry.Note ?? DBNull.Value;
        command.Parameters.Add("$reversesId", SqliteType.Integer).Value =
            entry.ReversesId.HasValue ? entry.ReversesId.Value : DBNull.Value;
        return (long)command.ExecuteScalar()!;
    }

    /// <summary>
    /// Reads one row of id, category_id, created_at_utc_ms, amount, source, amount_fils,
    /// piasters_per_dirham, note, reverses_id and the reversing row's id.
    /// </summary>
    internal static Expense ReadExpenseRow(SqliteDataReader reader)
    {
        try
        {
            return new Expense(
                reader.GetInt64(0),
                reader.GetInt64(1),
                DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2)),
                reader.GetInt64(3),
                (PaymentSource)checked((int)reader.GetInt64(4)),
                reader.IsDBNull(5) ? null : reader.GetInt64(5),
                reader.IsDBNull(6) ? null : reader.GetInt64(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetInt64(8),
                reader.IsDBNull(9) ? null : reader.GetInt64(9));
        }
        catch (ArgumentException)
        {
            throw new InvalidDataException(InconsistentMessage);
        }
        catch (OverflowException)
        {
            throw new InvalidDataException(InconsistentMessage);
        }
    }

    /// <summary>Reads one row of id, name, kind and is_archived.</summary>
    internal static ExpenseCategory ReadCategoryRow(SqliteDataReader reader)
    {
        try
        {
            return new ExpenseCategory(
                reader.GetInt64(0),
                reader.GetString(1),
                (ExpenseKind)checked((int)reader.GetInt64(2)),
                reader.GetInt64(3) != 0);
        }
        catch (ArgumentException)
        {
            throw new InvalidDataException(InconsistentMessage);
        }
        catch (OverflowException)
        {
            throw new InvalidDataException(InconsistentMessage);
        }
    }
}
