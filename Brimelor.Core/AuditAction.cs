/*
 * Lists the kinds of action an audit entry can record, from sales and expenses to users, catalog
 * items, purchases and settings.
 */
namespace Brimelor.Core;

public enum AuditAction
{
    /// <summary>
    /// Starting at 1 leaves the default 0 unnamed; inserting a member renumbers all that follow.
    /// </summary>
    Sale = 1,
    SaleDiscount,
    InvoiceVoided,
    ExpenseRecorded,
    ExpenseReversed,
    ExpenseCategoryAdded,
    ExpenseCategoryRenamed,
    ExpenseCategoryArchiveChanged,
    OwnerMovementRecorded,
    OwnerMovementReversed,
    CashCounted,
    DirhamRateRecorded,
    UserCreated,
    UserRoleChanged,
    UserActiveChanged,
    PasswordChanged,
    PasswordReset,
    SignedIn,
    AccountLocked,
    CatalogItemCreated,
    CatalogItemChanged,
    CatalogItemArchiveChanged,
    PurchaseRecorded,
    PurchaseReversed,
    SalePriceOverridden,
    StoreSettingsChanged,
}
