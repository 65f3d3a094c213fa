using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App;

/// <summary>The sentence a screen shows for an exception the program's work threw.</summary>
public static class ErrorMessages
{
    public static string For(Exception exception) => exception switch
    {
        InvalidCredentialsException => Strings.WrongCredentials,
        AccountLockedException => Strings.AccountLocked,
        SessionNotValidException => Strings.SessionNotValid,
        PermissionDeniedException => Strings.PermissionDenied,
        DatabaseBusyException => Strings.DatabaseBusy,
        DatabaseTooNewException => Strings.DatabaseTooNew,
        MigrationFailedException => Strings.MigrationFailed,
        FileNotFoundException => Strings.FileNotFound,
        InvalidDataException => Strings.InvalidData,
        InsufficientStockException => Strings.InsufficientStock,
        DirhamRateMissingException => Strings.DirhamRateMissing,
        InvoiceAlreadyVoidedException => Strings.InvoiceAlreadyVoided,
        EntryAlreadyReversedException => Strings.EntryAlreadyReversed,
        PurchaseNotReversibleException => Strings.PurchaseNotReversible,
        DuplicateBankTransferException => Strings.BankakTransactionNumberUsed,
        PaymentExceedsBalanceException => Strings.PaymentExceedsBalance,
        CustomerRequiredException => Strings.CreditNeedsCustomer,
        InvalidOperationException => Strings.OperationNotAllowed,
        KeyNotFoundException => Strings.NotFound,
        FormatException => Strings.InvalidNumber,
        OverflowException => Strings.NumberTooLarge,
        ArgumentException => Strings.InvalidValue,
        _ => Strings.UnexpectedError,
    };
}
