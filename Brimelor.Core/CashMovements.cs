/*
 * Turns caller input into a CashMovementEntry. Compute gives the positive amount the sign of its
 * kind. ComputeReversal negates an original that is neither a reversal nor already reversed, and
 * links the new entry back to it.
 */
namespace Brimelor.Core;

/// <summary>
/// Computes the record of a cash movement and of a reversal (a movement whose
/// amount negates its original's, linked by ReversesId).
/// </summary>
public static class CashMovements
{
    public static CashMovementEntry Compute(CashMovementKind kind, long amount, string? note, DateTimeOffset nowUtc)
    {
        CheckKind(kind, nameof(kind));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(amount);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
        var normalizedNote = EntryNote.Normalize(note);
        // Callers always pass a positive amount; a withdrawal of 300 is stored as -300, matching
        // CashMovement's sign rule.
        var stored = kind == CashMovementKind.OwnerDeposit ? amount : checked(-amount);
        return new CashMovementEntry(nowUtc, kind, stored, normalizedNote, null);
    }

    public static CashMovementEntry ComputeReversal(CashMovement original, string? note, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(original);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
        var normalizedNote = EntryNote.Normalize(note);
        if (original.IsReversal)
        {
            throw new InvalidOperationException($"Movement {original.Id} is a reversal and cannot be reversed.");
        }
        if (original.IsReversed)
        {
            throw new EntryAlreadyReversedException(original.Id);
        }
        // The reversal keeps the original's kind and flips its sign, so a deposit of 500 is
        // reversed by a deposit-kind entry of -500.
        var reversed = checked(-original.Amount);
        return new CashMovementEntry(nowUtc, original.Kind, reversed, normalizedNote, original.Id);
    }

    internal static void CheckKind(CashMovementKind kind, string paramName)
    {
        // Any value outside the two defined kinds, such as an integer cast to the enum, is
        // rejected.
        if (kind is not (CashMovementKind.OwnerDeposit or CashMovementKind.OwnerWithdrawal))
        {
            throw new ArgumentOutOfRangeException(paramName, kind, "Undefined cash movement kind.");
        }
    }
}
