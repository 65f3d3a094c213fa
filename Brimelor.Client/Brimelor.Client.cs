/*
 * Declares the client-side service contracts for a shop: customers, sign-in, cash, catalog, dirham
 * rate, spreadsheet import, expenses, printing, purchases, reports, sales, audit, settings and
 * users. Callers depend only on these interfaces, so implementations can be swapped. Money and
 * quantities pass as long integers, and lookups return nullable results. ISalesService also
 * carries default methods that route richer payment overloads down to the plain cash PostAsync. An
 * implementation that stores more than cash must override those defaults.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brimelor.Core;
namespace Brimelor.Client {
    public interface ICustomerService {
        Task<IReadOnlyList<Customer>> SearchAsync(string text);
        Task<Customer> AddAsync(CustomerRequest request);
        Task<Customer?> FindAsync(long customerId);
        Task<long> CreditBalanceAsync(long customerId);
        Task SetWholesaleApprovedAsync(long customerId, bool approved);
        Task<CustomerPayment> RecordPaymentAsync(CustomerPaymentRequest request);
    }
    /// <summary>
    /// Allows depends only on Role, passed to AccessPolicy, so two users with the same role always
    /// get the same answer for a permission.
    /// </summary>
    public sealed record CurrentUser(long UserId, string Login, string DisplayName, UserRole Role) {
        public bool Allows(Permission permission) => AccessPolicy.Allows(Role, permission);
    }
    public interface IAuthService {
        CurrentUser? Current { get; }
        Task<CurrentUser> SignInAsync(string login, string password);
        Task<CurrentUser> CreateFirstManagerAsync(string login, string displayName, string password);
        Task SignOutAsync();
        Task ChangeOwnPasswordAsync(string currentPassword, string newPassword);
        Task ChangeShopPasswordAsync(string newPassword);
    }
    public interface ICashService {
        Task<CashPosition> PositionAsync();
        Task<CashCount> CountAsync(long counted);
        Task RecordOwnerMovementAsync(CashMovementKind kind, long amount);
        Task ReverseMovementAsync(long movementId);
        Task<IReadOnlyList<CashMovement>> MovementsForTodayAsync();
    }
    public interface ICatalogService {
        Task<IReadOnlyList<CatalogItem>> ListAsync(bool includeArchived);
        Task<CatalogItem?> FindAsync(long itemId);
        Task<CatalogItem?> FindByBarcodeAsync(string barcode);
        Task<IReadOnlyList<CatalogItem>> SearchAsync(string text, bool includeArchived);
        Task<CatalogItem> AddAsync(CatalogItemRequest request);
        Task UpdateAsync(long itemId, CatalogItemRequest request);
        Task SetArchivedAsync(long itemId, bool archived);
        Task<long> SuggestPriceAsync(long itemId);
        Task<IReadOnlyList<StockLine>> StockAsync();
    }
    /// <summary>
    /// The rate is handled as a whole number of piasters per dirham, and TodayAsync returns null
    /// when an implementation has no rate to give.
    /// </summary>
    public interface IDirhamRateService {
        Task<DirhamRate?> TodayAsync();
        Task RecordAsync(long piastersPerDirham);
    }
    public interface IExcelImportService {
        Task<ExcelImportFile> AnalyzeAsync(byte[] content, string fileName);
        Task ExportTemplateAsync(string path, bool fillCurrentItems);
        Task ExportErrorsAsync(string path, IReadOnlyList<ExcelImportRow> rows);
        Task<ExcelImportResult> ImportAsync(string fileName, IReadOnlyList<ExcelImportRow> rows);
        Task<long?> TodayRateAsync();
    }
    public interface IExpensesService {
        Task<IReadOnlyList<ExpenseCategory>> CategoriesAsync();
        Task RecordAsync(ExpenseRequest request);
        Task ReverseAsync(long expenseId);
        Task<IReadOnlyList<Expense>> ForTodayAsync();
        Task AddCategoryAsync(string name, ExpenseKind kind);
        Task RenameCategoryAsync(long categoryId, string name);
        Task SetCategoryArchivedAsync(long categoryId, bool archived);
    }
    public sealed record PrinterInfo(string Name, PrinterKind Kind, string Target);
    public interface IPrintingService {
        Task<IReadOnlyList<PrinterInfo>> ListPrintersAsync();
        Task PrintReceiptAsync(long invoiceId, string printerName);
    }
    public interface IPurchasesService {
        /// <summary>
        /// The two purchase overloads differ only in the unit the per-item cost is given in, fils
        /// here and piasters below, for the stated quantity.
        /// </summary>
        Task RecordInDirhamsAsync(long itemId, long quantity, long unitCostFils);
        Task RecordInPoundsAsync(long itemId, long quantity, long unitCostPiasters);
        Task ReverseAsync(long purchaseId);
        Task<IReadOnlyList<Purchase>> ForTodayAsync();
    }
    public interface IReportsService {
        Task<DailyReport> DailyAsync();
        Task<MonthlyReport> MonthlyAsync();
    }
    public interface ISalesService {
        Task<Invoice> PostAsync(IReadOnlyList<SaleLineRequest> lines, long discount);

        Task VoidAsync(long invoiceId);
        Task<Invoice?> FindByNumberAsync(long number);
        Task<Invoice?> FindAsync(long id);

        /// <summary>
        /// Unless overridden, only PaymentMethod.Cash is accepted and forwarded to the two-argument
        /// PostAsync. Any other method throws NotSupportedException before anything is posted.
        /// </summary>
        Task<Invoice> PostAsync(IReadOnlyList<SaleLineRequest> lines, long discount,
            PaymentMethod paymentMethod)
            => paymentMethod == PaymentMethod.Cash
                ? PostAsync(lines, discount)
                : throw new NotSupportedException(
                    "This sales service stores cash invoices only.");
        /// <summary>
        /// A payment is accepted only when both Transfer and CustomerId are null, and it then goes
        /// through the payment-method overload above. So a non-cash Method still throws there. For
        /// example, Cash with no transfer and no customer ends at the basic PostAsync, while a set
        /// CustomerId throws here.
        /// </summary>
        Task<Invoice> PostAsync(IReadOnlyList<SaleLineRequest> lines, long discount,
            SalePayment payment)
            => payment.Transfer is null && payment.CustomerId is null
                ? PostAsync(lines, discount, payment.Method)
                : throw new NotSupportedException(
                    "This sales service does not store Bankak proofs or customers.");

        /// <summary>
        /// By default this returns an already completed null, meaning no next invoice number can be
        /// previewed, so callers must handle null.
        /// </summary>
        Task<long?> PeekNextNumberAsync()
            => Task.FromResult<long?>(null);
    }
    public interface IAuditService {
        Task<IReadOnlyList<AuditEntry>> ForTodayAsync();
        Task<AuditVerification> VerifyAsync();
    }
    public interface IStoreSettingsService {
        Task<StoreSettings?> GetAsync();
        Task<StoreSettings> UpdateAsync(StoreSettings settings);
    }
    public interface IUsersService {
        Task<IReadOnlyList<UserAccount>> ListAsync();

        /// <summary>
        /// The role is fixed at creation and changed only through ChangeRoleAsync, which feeds
        /// CurrentUser.Allows through AccessPolicy.
        /// </summary>
        Task CreateUserAsync(string login, string displayName,
            UserRole role, string password);

        Task ChangeRoleAsync(long userId, UserRole role);
        Task SetActiveAsync(long userId, bool isActive);
        Task ResetPasswordAsync(long userId, string newPassword);
    }
}
