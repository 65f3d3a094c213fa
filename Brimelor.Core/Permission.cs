/*
 * Lists the actions a user may be allowed, one member each, from selling through managing
 * customers.
 */
namespace Brimelor.Core;

/// <summary>
/// What a user may do.
/// </summary>
public enum Permission
{
    /// <summary>
    /// Numbered from 1, so a default 0 matches no permission.
    /// </summary>
    Sell = 1,
    SellWithDiscount,
    VoidInvoice,
    RecordExpense,
    ReverseExpense,
    ManageExpenseCategories,
    RecordOwnerMovement,
    ReverseOwnerMovement,
    CountCash,
    ViewCashPosition,
    ViewReports,
    RecordDirhamRate,
    ManageUsers,
    ViewAudit,
    ManageCatalog,
    RecordPurchase,
    ReversePurchase,
    OverridePrice,
    ManageStoreSettings,
    ManageCustomers,
}
