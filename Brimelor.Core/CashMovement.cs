/*
 * Validates a stored cash movement row against the ledger's link and sign rules. As a result,
 * CashEffects can sum amounts by kind without checking direction.
 */
using System.Diagnostics.CodeAnalysis;

namespace Brimelor.Core;

/// <summary>
/// One cashbox movement row: an owner deposit, an owner
/// withdrawal, or a reversal of an earlier movement. None ever has a
/// business-day field.
/// </summary>
public sealed class CashMovement
{
    public CashMovement(
        long id,
        DateTimeOffset createdAtUtc,
        CashMovementKind kind,
        long amount,
        string? note,
        long? reversesId,
        long? reversedById)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        CashMovements.CheckKind(kind, nameof(kind));
        // The two links are optional, but when present each must be a positive id, like the row's
        // own.
        if (reversesId is { } back)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(back, 1, nameof(reversesId));
        }
        if (reversedById is { } by)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(by, 1, nameof(reversedById));
        }
        BusinessCalendar.RequireUtc(createdAtUtc, nameof(createdAtUtc));
        // A row linking to its own id in either direction would be its own original or its own
        // reversal.
        if (reversesId == id)
        {
            throw new ArgumentException("A movement cannot reverse itself.", nameof(reversesId));
        }
        if (reversedById == id)
        {
            throw new ArgumentException("A movement cannot be reversed by itself.", nameof(reversedById));
        }
        // A row may be a reversal or may be reversed, but not both, so reversal chains stay one
        // link deep.
        if (reversesId is not null && reversedById is not null)
        {
            throw new ArgumentException("A reversal cannot itself be reversed.", nameof(reversedById));
        }
        // Sign ties: an owner deposit's amount is positive, an owner
        // withdrawal's negative, and a reversal's has the opposite sign of
        // its kind's.
        if ((kind == CashMovementKind.OwnerDeposit) != (reversesId is not null))
        {
            // The test is true for a plain deposit or for a reversal of a withdrawal. So deposit
            // 500 is stored as 500, and a reversal of withdrawal -200 is stored as 200. Zero fails
            // in both branches.
            if (amount <= 0)
            {
                throw new ArgumentException("The amount sign does not match the movement kind and direction.", nameof(amount));
            }
        }
        else if (amount >= 0)
        {
            throw new ArgumentException("The amount sign does not match the movement kind and direction.", nameof(amount));
        }
        // The note must already be normalized; this constructor only checks it, whereas
        // CashMovements.Compute normalizes its own input.
        EntryNote.RequireNormalized(note, nameof(note));

        Id = id;
        CreatedAtUtc = createdAtUtc;
        Kind = kind;
        Amount = amount;
        Note = note;
        ReversesId = reversesId;
        ReversedById = reversedById;
    }

    public long Id { get; }
    public DateTimeOffset CreatedAtUtc { get; }
    public CashMovementKind Kind { get; }
    public long Amount { get; }
    public string? Note { get; }
    public long? ReversesId { get; }
    public long? ReversedById { get; }
    /// <summary>
    /// Lets nullable analysis treat ReversesId or ReversedById as non-null once the matching flag
    /// is true.
    /// </summary>
    [MemberNotNullWhen(true, nameof(ReversesId))]
    public bool IsReversal => ReversesId is not null;
    [MemberNotNullWhen(true, nameof(ReversedById))]
    public bool IsReversed => ReversedById is not null;
}
