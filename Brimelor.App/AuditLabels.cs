using Brimelor.Core;

namespace Brimelor.App;

/// <summary>The Arabic label of each audit action, as the audit screen lists it.</summary>
public static class AuditLabels
{
    public static string For(AuditAction action) => action switch
    {
        AuditAction.Sale => "بيع",
        AuditAction.SaleDiscount => "خصم على فاتورة",
        AuditAction.InvoiceVoided => "إلغاء فاتورة",
        AuditAction.ExpenseRecorded => "تسجيل مصروف",
        AuditAction.ExpenseReversed => "عكس مصروف",
        AuditAction.ExpenseCategoryAdded => "إضافة فئة مصروفات",
        AuditAction.ExpenseCategoryRenamed => "إعادة تسمية فئة مصروفات",
        AuditAction.ExpenseCategoryArchiveChanged => "أرشفة فئة مصروفات",
        AuditAction.OwnerMovementRecorded => "إيداع أو سحب المالك",
        AuditAction.OwnerMovementReversed => "عكس حركة المالك",
        AuditAction.CashCounted => "عدّ الصندوق",
        AuditAction.DirhamRateRecorded => "تسجيل سعر الدرهم",
        AuditAction.UserCreated => "إنشاء مستخدم",
        AuditAction.UserRoleChanged => "تغيير دور مستخدم",
        AuditAction.UserActiveChanged => "تفعيل أو تعطيل مستخدم",
        AuditAction.PasswordChanged => "تغيير كلمة المرور",
        AuditAction.PasswordReset => "إعادة تعيين كلمة المرور",
        AuditAction.SignedIn => "تسجيل الدخول",
        AuditAction.AccountLocked => "قفل الحساب",
        AuditAction.CatalogItemCreated => "إضافة صنف",
        AuditAction.CatalogItemChanged => "تعديل صنف",
        AuditAction.CatalogItemArchiveChanged => "أرشفة صنف",
        AuditAction.PurchaseRecorded => "تسجيل شراء",
        AuditAction.PurchaseReversed => "عكس شراء",
        AuditAction.SalePriceOverridden => "تغيير سعر البيع",
        AuditAction.StoreSettingsChanged => "تعديل إعدادات المتجر",
        _ => action.ToString(),
    };
}
