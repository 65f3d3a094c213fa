namespace Brimelor.Core;

/// <summary>
/// One immutable row of the append-only, hash-chained audit log.
/// </summary>
/// <remarks>
/// An entry records <i>who did what, when, to which sale, for how much, and what we said about
/// it</i>. It is immutable: appending never edits an old entry ("editing a historical hash
/// entry" is the one operation that is disallowed outright). The chain is what makes the log
/// tamper-evident — see <see cref="AuditChain"/> for the "previous hash" rule.
/// <para>
/// <b>Not a settled cross-platform format</b> — nothing here is a persistence or sync agreement:
/// <list type="bullet">
/// <item><description>the hash covers caller-supplied fields;</description></item>
/// <item><description>the audit log and the sync log are independent;</description></item>
/// <item><description>the constants still to be settled are the encoding, the genesis hash for
/// the first entry (<see cref="AuditChain.GenesisHash"/>, currently 32 zero bytes), and the
/// sign of the amount (payment is negative).</description></item>
/// </list>
/// One cross-platform question <i>is</i> settled: the hash covers <see cref="AtUtc"/> as whole
/// Unix milliseconds (see <see cref="AuditChain.ComputeHash"/>).
/// </para>
/// </remarks>
public sealed class AuditEntry
{
    /// <summary>Creates an entry with already-computed <paramref name="previousHash"/> and <paramref name="hash"/>.</summary>
    /// <param name="id">The row's identity; strictly increasing, also the <i>intra-device</i> order.</param>
    /// <param name="atUtc">
    /// The UTC instant at which the event happened, in whole milliseconds.
    /// </param>
    /// <param name="userId">The acting user; no foreign key by design, and it may not exist on every device.</param>
    /// <param name="action">What happened.</param>
    /// <param name="subjectId">The event's sale, or <c>null</c> when it has none.</param>
    /// <param name="amount">Currency minor units, or <c>null</c> when it has none; payment style negates it.</param>
    /// <param name="detail">A free-text note, stored normalized; <c>null</c> and empty are the same.</param>
    /// <param name="previousHash">
    /// The previous entry's hash, or <see cref="AuditChain.GenesisHash"/>'s 32 zero bytes for the
    /// first entry. Must be exactly <see cref="AuditChain.HashLength"/> bytes.
    /// </param>
    /// <param name="hash">This entry's own hash. Must be exactly <see cref="AuditChain.HashLength"/> bytes.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="id"/> is below 1, or <paramref name="atUtc"/> is before the Unix epoch or not in whole milliseconds, or <paramref name="userId"/> is below 1, or an optional subject id is below 1.</exception>
    /// <exception cref="ArgumentException"><paramref name="previousHash"/> or <paramref name="hash"/> is not 32 bytes.</exception>
    public AuditEntry(long id, DateTimeOffset atUtc, long userId, AuditAction action,
        long? subjectId, long? amount, string? detail, byte[] previousHash, byte[] hash)
    {
        RequireValues(id, atUtc, userId, action, subjectId);
        // Require the normalized form at the entry boundary too, so a detail this class did not
        // normalize itself is rejected rather than hashed raw.
        EntryNote.RequireNormalized(detail, nameof(detail));
        ArgumentNullException.ThrowIfNull(previousHash);
        ArgumentNullException.ThrowIfNull(hash);
        AuditChain.RequireHashLength(previousHash, nameof(previousHash));
        AuditChain.RequireHashLength(hash, nameof(hash));

        Id = id;
        AtUtc = atUtc;
        UserId = userId;
        Action = action;
        SubjectId = subjectId;
        Amount = amount;
        Detail = detail;
        PreviousHash = previousHash.ToArray();
        Hash = hash.ToArray();
    }

    /// <summary>Gets the entry's identity, also the intra-device order and the last-entry tiebreak.</summary>
    public long Id { get; }

    /// <summary>
    /// Gets the UTC instant the event happened at, in whole milliseconds.
    /// </summary>
    public DateTimeOffset AtUtc { get; }

    /// <summary>Gets the acting user; no foreign key by design.</summary>
    public long UserId { get; }

    /// <summary>Gets what happened.</summary>
    public AuditAction Action { get; }

    /// <summary>Gets the event's sale, or <c>null</c> when it has none.</summary>
    public long? SubjectId { get; }

    /// <summary>Gets the currency minor units, or <c>null</c> when it has none; payment style negates it.</summary>
    public long? Amount { get; }

    /// <summary>Gets the normalized free-text note, or <c>null</c> when there is none.</summary>
    public string? Detail { get; }

    /// <summary>Gets the previous entry's hash, or all zero bytes for the first entry. Never mutated.</summary>
    public ReadOnlyMemory<byte> PreviousHash { get; }

    /// <summary>Gets this entry's own hash. Never mutated.</summary>
    public ReadOnlyMemory<byte> Hash { get; }

    internal static void RequireValues(long id, DateTimeOffset atUtc, long userId,
        AuditAction action, long? subjectId)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        BusinessCalendar.RequireUtc(atUtc, nameof(atUtc));
        if (atUtc < DateTimeOffset.UnixEpoch)
            throw new ArgumentOutOfRangeException(nameof(atUtc),
                "An audit time is not before the Unix epoch.");
        if (atUtc.UtcTicks % TimeSpan.TicksPerMillisecond != 0)
            throw new ArgumentOutOfRangeException(nameof(atUtc),
                "An audit time is in whole milliseconds.");
        // No foreign key by design, so the only thing enforced here is shape: 0 is never a
        // user, and the row is still valid if that user no longer exists anywhere.
        ArgumentOutOfRangeException.ThrowIfLessThan(userId, 1);
        if (!Enum.IsDefined(action))
            throw new ArgumentOutOfRangeException(nameof(action), "The audit action is not a defined value.");
        if (subjectId is { } subject)
            ArgumentOutOfRangeException.ThrowIfLessThan(subject, 1, nameof(subjectId));
    }
}
