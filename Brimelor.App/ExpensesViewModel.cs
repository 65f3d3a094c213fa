/*
 * A view model for an expenses screen. It loads today's dirham rate, the expense categories and
 * today's expenses. It records or reverses expenses, and it adds, renames or archives categories.
 * Each command sets IsBusy, clears Error, calls the expenses service and reloads the list it
 * affected; any exception becomes an Error message through ErrorMessages.For. Permissions come
 * from the optional current user, and SelectedCategory and SelectedCategoryId are kept in step by
 * two change handlers guarded by a flag. LoadAsync must have run for dirham recording to succeed,
 * since it fills the rate.
 */
using Brimelor.Client;
using Brimelor.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Brimelor.App;

public sealed partial class ExpensesViewModel : ObservableObject, IScreenLoad
{
    private readonly IExpensesService _expenses;
    private readonly IDirhamRateService _rates;
    /// <summary>
    /// Optional; when null, CanReverse, CanManageCategories and CanRecordInDirhams all end up
    /// false.
    /// </summary>
    private readonly CurrentUser? _currentUser;
    /// <summary>
    /// Filled by LoadAsync; null means no rate was returned for today, which blocks dirham
    /// recording.
    /// </summary>
    private DirhamRate? _rate;
    /// <summary>
    /// Set while OnSelectedCategoryIdChanged writes SelectedCategory, so OnSelectedCategoryChanged
    /// does not write the id back and start a loop.
    /// </summary>
    private bool _syncingCategory;

    /// <summary>
    /// True only when today's rate exists and the current user is a Manager; it is computed in
    /// LoadAsync and not recomputed elsewhere.
    /// </summary>
    [ObservableProperty]
    private bool _canRecordInDirhams;

    /// <summary>
    /// Only non-archived categories, offered when recording an expense.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ExpenseCategory> _categories = Array.Empty<ExpenseCategory>();

    /// <summary>
    /// All categories including archived ones, for the category management form.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<ExpenseCategory> _managedCategories = Array.Empty<ExpenseCategory>();

    [ObservableProperty]
    private ExpenseCategory? _selectedCategory;

    /// <summary>
    /// The id the Record command checks; 0 means no category is chosen.
    /// </summary>
    [ObservableProperty]
    private long _selectedCategoryId;

    [ObservableProperty]
    private ExpenseCategory? _selectedManagedCategory;

    [ObservableProperty]
    private string _amountText = string.Empty;

    [ObservableProperty]
    private bool _isDirhams;

    [ObservableProperty]
    private string _categoryNameText = string.Empty;

    /// <summary>The kind a new category is added with; it cannot change afterwards.</summary>
    [ObservableProperty]
    private ExpenseKind _categoryKind = ExpenseKind.Fixed;

    /// <summary>The kinds the category form offers, with their labels.</summary>
    public IReadOnlyList<KeyValuePair<ExpenseKind, string>> CategoryKinds { get; } =
    [
        new(ExpenseKind.Fixed, "ثابت"),
        new(ExpenseKind.Recurring, "متكرر"),
        new(ExpenseKind.Incidental, "طارئ"),
    ];

    /// <summary>
    /// IsDayEmpty reads both this list and IsBusy, so both notify it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayEmpty))]
    private IReadOnlyList<ExpenseRow> _dayExpenses = Array.Empty<ExpenseRow>();

    [ObservableProperty]
    private ExpenseRow? _selectedExpense;

    [ObservableProperty]
    private string? _error;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayEmpty))]
    private bool _isBusy;

    public ExpensesViewModel(IExpensesService expenses, IDirhamRateService rates, CurrentUser? currentUser = null)
    {
        _expenses = expenses ?? throw new ArgumentNullException(nameof(expenses));
        _rates = rates ?? throw new ArgumentNullException(nameof(rates));
        _currentUser = currentUser;

        // These predicates are not re-evaluated by themselves; the partial change handlers below
        // call NotifyCanExecuteChanged when a selection changes, while the permission parts cannot
        // change because the user field is readonly.
        RecordCommand = new AsyncRelayCommand(RecordAsync, () => SelectedCategoryId > 0);
        ReverseCommand = new AsyncRelayCommand(ReverseAsync, () => SelectedExpense is not null && CanReverse);
        AddCategoryCommand = new AsyncRelayCommand(AddCategoryAsync, () => CanManageCategories);
        RenameCategoryCommand = new AsyncRelayCommand(RenameCategoryAsync, () => SelectedManagedCategory is not null && CanManageCategories);
        ArchiveCategoryCommand = new AsyncRelayCommand(ArchiveCategoryAsync, () => SelectedManagedCategory is not null && CanManageCategories);
    }

    public bool CanReverse => _currentUser?.Allows(Permission.ReverseExpense) ?? false;

    public bool CanManageCategories => _currentUser?.Allows(Permission.ManageExpenseCategories) ?? false;

    /// <summary>
    /// For example, while a load runs with zero rows, IsBusy keeps this false so no empty state
    /// shows during loading.
    /// </summary>
    public bool IsDayEmpty => !IsBusy && DayExpenses.Count == 0;

    public IAsyncRelayCommand RecordCommand { get; }

    public IAsyncRelayCommand ReverseCommand { get; }

    public IAsyncRelayCommand AddCategoryCommand { get; }

    public IAsyncRelayCommand RenameCategoryCommand { get; }

    public IAsyncRelayCommand ArchiveCategoryCommand { get; }

    public async Task LoadAsync()
    {
        IsBusy = true;
        Error = null;
        try
        {
            // The rate is fetched first because CanRecordInDirhams depends on it; if any step
            // throws, the later steps are skipped and their earlier values stay.
            _rate = await _rates.TodayAsync();
            CanRecordInDirhams = _rate is not null &&
                                 _currentUser is not null &&
                                 _currentUser.Role == UserRole.Manager;
            await LoadCategoriesAsync();
            DayExpenses = await LoadDayExpensesAsync();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RecordAsync()
    {
        // Checked again because the method can run without the command's can-execute check.
        if (SelectedCategoryId <= 0)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            if (IsDirhams)
            {
                if (!CanRecordInDirhams)
                {
                    // The first message covers a missing rate and the second covers a missing
                    // role; since CanRecordInDirhams implies a rate, _rate is non-null at the next
                    // request.
                    Error = _rate is null ? "لم يُدخل سعر الدرهم بعد؛ أدخله أولًا" : "ليست لديك صلاحية لهذه العملية";
                    return;
                }

                // A parse failure throws into the catch below, and AmountText is left as typed so
                // the user can correct it.
                var piasters = Money.ParseDirhams(AmountText ?? string.Empty);
                var request = ExpenseRequest.InDirhams(SelectedCategoryId, piasters, _rate!.PiastersPerDirham, null);
                await _expenses.RecordAsync(request);
            }
            else
            {
                var piasters = Money.ParsePounds(AmountText ?? string.Empty);
                // Pound entries are always recorded as paid from the cashbox.
                var request = ExpenseRequest.InPounds(SelectedCategoryId, piasters, PaymentSource.Cashbox, null);
                await _expenses.RecordAsync(request);
            }

            // The amount is cleared only after the service call succeeded.
            AmountText = string.Empty;
            DayExpenses = await LoadDayExpensesAsync();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ReverseAsync()
    {
        if (SelectedExpense is null || !CanReverse)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // The list is reloaded afterwards so any reversal row the service adds shows, flagged
            // by IsReversal.
            await _expenses.ReverseAsync(SelectedExpense.Id);
            DayExpenses = await LoadDayExpensesAsync();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task AddCategoryAsync()
    {
        if (!CanManageCategories)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // The name goes to the service as typed; on failure the text stays in the form.
            await _expenses.AddCategoryAsync(CategoryNameText ?? string.Empty, CategoryKind);
            CategoryNameText = string.Empty;
            await LoadCategoriesAsync();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RenameCategoryAsync()
    {
        if (SelectedManagedCategory is null || !CanManageCategories)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            await _expenses.RenameCategoryAsync(SelectedManagedCategory.Id, CategoryNameText ?? string.Empty);
            CategoryNameText = string.Empty;
            await LoadCategoriesAsync();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ArchiveCategoryAsync()
    {
        if (SelectedManagedCategory is null || !CanManageCategories)
        {
            return;
        }

        IsBusy = true;
        try
        {
            Error = null;
            // Always archives; an archived category drops out of Categories but stays in
            // ManagedCategories.
            await _expenses.SetCategoryArchivedAsync(SelectedManagedCategory.Id, true);
            await LoadCategoriesAsync();
        }
        catch (Exception exception)
        {
            Error = ErrorMessages.For(exception);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadCategoriesAsync()
    {
        var all = await _expenses.CategoriesAsync();
        // For example, three categories with one archived give two entries here and three in
        // ManagedCategories.
        Categories = all.Where(c => !c.IsArchived).ToList();
        ManagedCategories = all.ToList();
    }

    private async Task<IReadOnlyList<ExpenseRow>> LoadDayExpensesAsync()
    {
        // Categories are fetched again, archived ones included, so today's expenses under archived
        // categories still get names; an unknown category id yields an empty name.
        var all = await _expenses.CategoriesAsync();
        var names = all.ToDictionary(c => c.Id, c => c.Name);
        var expenses = await _expenses.ForTodayAsync();

        // Each expense becomes a display row with the amount formatted in pounds and a label
        // saying whether it was paid from the drawer.
        return expenses.Select(e => new ExpenseRow(
            e.Id,
            names.TryGetValue(e.CategoryId, out var name) ? name : string.Empty,
            Money.FormatPounds(e.Amount),
            e.Source == PaymentSource.Cashbox ? "من الدرج" : "خارج الدرج",
            e.IsReversal)).ToList();
    }

    partial void OnSelectedCategoryChanged(ExpenseCategory? value)
    {
        // A cleared combo box, such as after a reload that no longer holds its category, clears
        // SelectedCategoryId too, so Record stays disabled until a category is picked again.
        if (_syncingCategory)
        {
            return;
        }

        SelectedCategoryId = value?.Id ?? 0;
    }

    partial void OnSelectedCategoryIdChanged(long value)
    {
        if (_syncingCategory)
        {
            return;
        }

        _syncingCategory = true;
        // With no matching category, such as id 0 or an archived one, SelectedCategory becomes
        // null; the flag stops OnSelectedCategoryChanged from writing the id back.
        SelectedCategory = Categories.FirstOrDefault(c => c.Id == value);
        _syncingCategory = false;

        // Placed here because a change to SelectedCategory that alters the id also passes through
        // this handler.
        RecordCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedManagedCategoryChanged(ExpenseCategory? value)
    {
        // Rename and archive both depend on a managed category being selected.
        RenameCategoryCommand.NotifyCanExecuteChanged();
        ArchiveCategoryCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedExpenseChanged(ExpenseRow? value)
    {
        // Reverse depends on a selected row as well as the permission.
        ReverseCommand.NotifyCanExecuteChanged();
    }
}
