using Brimelor.Client;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// <see cref="IExpensesService"/> over the open database. Recording an expense
/// requires <see cref="Permission.RecordExpense"/>; a reversal is its own
/// permission. Every operation runs through the gate, and the workday is stamped
/// from the injected clock, so a test can fix the instant.
/// </summary>
public sealed class LocalExpensesService(DatabaseGate gate, UserSession session, TimeProvider clock)
    : IExpensesService
{
    /// <summary>
    /// Null arguments fail when the service is built, not on its first call.
    /// </summary>
    private readonly DatabaseGate _gate = gate ?? throw new ArgumentNullException(nameof(gate));
    private readonly UserSession _session = session ?? throw new ArgumentNullException(nameof(session));
    private readonly TimeProvider _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    public Task<IReadOnlyList<ExpenseCategory>> CategoriesAsync() =>
        _gate.RunAsync(db => db.Expenses.Categories());

    public Task RecordAsync(ExpenseRequest request)
    {
        // Both checks run before anything is queued on the gate. The method is not async, so a
        // null request or a denied role throws from the call itself rather than through the
        // returned task.
        ArgumentNullException.ThrowIfNull(request);
        AccessPolicy.Require(_session.Role, Permission.RecordExpense);
        return _gate.RunAsync(db => db.Expenses.Record(_session, request));
    }

    public Task ReverseAsync(long expenseId)
    {
        // Reversal has its own permission, so a role may record expenses without being able to
        // undo them.
        AccessPolicy.Require(_session.Role, Permission.ReverseExpense);
        return _gate.RunAsync(db => db.Expenses.Reverse(_session, expenseId));
    }

    public Task<IReadOnlyList<Expense>> ForTodayAsync()
    {
        // The workday is a Sudan day (Asia/Khartoum) regardless of where the
        // till runs, and UtcNow comes from the clock so a test can fix it.
        AccessPolicy.Require(_session.Role, Permission.RecordExpense);
        var day = BusinessCalendar.DayOf(_clock.GetUtcNow());
        return _gate.RunAsync(db => db.Expenses.ForDay(day));
    }

    public Task AddCategoryAsync(string name, ExpenseKind kind)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Category changes need their own permission, separate from recording an expense.
        AccessPolicy.Require(_session.Role, Permission.ManageExpenseCategories);
        return _gate.RunAsync(db => db.Expenses.AddCategory(_session, name, kind));
    }

    public Task RenameCategoryAsync(long categoryId, string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        AccessPolicy.Require(_session.Role, Permission.ManageExpenseCategories);
        return _gate.RunAsync(db => db.Expenses.RenameCategory(_session, categoryId, name));
    }

    public Task SetCategoryArchivedAsync(long categoryId, bool archived)
    {
        AccessPolicy.Require(_session.Role, Permission.ManageExpenseCategories);
        return _gate.RunAsync(db => db.Expenses.SetCategoryArchived(_session, categoryId, archived));
    }
}
