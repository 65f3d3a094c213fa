namespace Brimelor.Core;

/// <summary>An invoice that is already voided cannot be voided again.</summary>
public sealed class InvoiceAlreadyVoidedException : InvalidOperationException
{
    /// <param name="invoiceId">The id of the invoice that was already voided.</param>
    public InvoiceAlreadyVoidedException(long invoiceId)
        : base($"Invoice {invoiceId} is already voided.")
    {
        // InvoiceId lets a handler name the invoice. A handler for InvalidOperationException also
        // catches this.
        InvoiceId = invoiceId;
    }

    /// <summary>The id of the invoice that was already voided.</summary>
    public long InvoiceId { get; }
}
