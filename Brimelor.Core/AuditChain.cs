using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Brimelor.Core;

/// <summary>
/// Hash-chained audit append and verification.
/// </summary>
/// <remarks>
/// Each entry's hash covers every field, in a fixed order, with an explicit null marker ahead of
/// each nullable field — so <c>SubjectId = null</c> and <c>SubjectId = 0</c> cannot hash the same.
/// <para>
/// The hashed form is the fields' <b>normalized</b> form (<c>detail</c> already normalized by
/// <see cref="EntryNote"/>), not the raw caller input. That is deliberate: verification re-reads
/// the stored fields, so hashing the raw input would let an entry fail to verify that
/// <see cref="Append"/> produced.
/// </para>
/// <para>
/// <b>The encoding below is not a settled cross-platform format.</b> The constants still to be
/// settled are the encoding of the record (this binary layout), the genesis hash for the first
/// entry (<see cref="GenesisHash"/>, currently 32 zero bytes), and the amount sign (payment is
/// negative) — <see cref="ComputeHash"/> hashes whatever it is given and does not interpret meaning.
/// One cross-platform question <i>is</i> settled: hashes cover the UTC instant as whole Unix
/// milliseconds, so an entry's bytes hash identically on every platform.
/// </para>
/// </remarks>
public static class AuditChain
{
    /// <summary>A chain hash is SHA-256, always 32 bytes.</summary>
    public const int HashLength = 32;

    private const int FixedLength = 8 + HashLength + 8 + 8 + 8 + 4;

    private static ReadOnlySpan<byte> Magic => "BTAUDIT1"u8;

    /// <summary>
    /// The hash of the fields' hashed form. Verification calls this with the <i>stored</i> id,
    /// time, actor, action, subject, amount and note, so it must reproduce <see cref="Append"/>'s
    /// hash from those fields alone.
    /// </summary>
    /// <param name="id">The entry's id. Covered, so renumbering breaks the chain.</param>
    /// <param name="atUtc">
    /// The UTC instant of the event, covered as Unix milliseconds. Must be UTC.
    /// </param>
    /// <param name="userId">The acting user. No foreign key by design; may not exist once covered.</param>
    /// <param name="action">The audit action.</param>
    /// <param name="subjectId">The event's sale, or <c>null</c>. Null-marked, so null and 0 differ.</param>
    /// <param name="amount">Currency minor units, or <c>null</c>. Null-marked, so null and 0 differ.</param>
    /// <param name="detail">
    /// The normalized note, or <c>null</c>. Covered as a length-prefixed, explicitly encoded
    /// <b>UTF-8</b> payload — not the runtime's hash of a .NET string — so every platform hashes
    /// identical bytes.
    /// </param>
    /// <param name="previousHash">
    /// A 32-byte <see cref="HashLength"/> buffer. Never a raw span of unknown origin: the
    /// fixed-length prefix cannot read past a short buffer, so the length is checked up front.
    /// </param>
    public static byte[] ComputeHash(long id, DateTimeOffset atUtc, long userId, AuditAction action,
        long? subjectId, long? amount, string? detail, ReadOnlySpan<byte> previousHash)
    {
        if (previousHash.Length != HashLength)
            throw new ArgumentException($"A hash is {HashLength} bytes.", nameof(previousHash));
        BusinessCalendar.RequireUtc(atUtc, nameof(atUtc));

        var detailByteCount = detail is null ? 0 : Encoding.UTF8.GetByteCount(detail);
        var buffer = new byte[checked(FixedLength
            + OptionalLength(subjectId) + OptionalLength(amount)
            + 1 + (detail is null ? 0 : 4 + detailByteCount))];
        var span = buffer.AsSpan();

        Magic.CopyTo(span);
        span = span[Magic.Length..];
        previousHash.CopyTo(span);
        span = span[HashLength..];
        span = WriteInt64(span, id);

        span = WriteInt64(span, atUtc.ToUnixTimeMilliseconds());
        span = WriteInt64(span, userId);
        BinaryPrimitives.WriteInt32BigEndian(span, (int)action);
        span = span[4..];
        span = WriteOptional(span, subjectId);
        span = WriteOptional(span, amount);

        if (detail is null)
        {
            span[0] = 0;
        }
        else
        {
            span[0] = 1;
            BinaryPrimitives.WriteInt32BigEndian(span[1..], detailByteCount);
            Encoding.UTF8.GetBytes(detail.AsSpan(), span[5..]);
        }

        return SHA256.HashData(buffer);
    }

    /// <summary>
    /// Builds the next entry from a request. Pure: it does not touch the clock — the caller
    /// supplies <paramref name="nowUtc"/>, which is truncated to whole milliseconds — and it does
    /// not persist.
    /// </summary>
    /// <param name="last">The current last-by-id entry, or <c>null</c> for the first entry.</param>
    /// <param name="request">What to record.</param>
    /// <param name="nowUtc">
    /// When the event <b>happened</b> — the caller's clock, as a UTC instant. This method has no
    /// default and deliberately never reads a real clock itself, so the result is deterministic in
    /// its inputs.
    /// </param>
    /// <returns>
    /// An entry whose <see cref="AuditEntry.PreviousHash"/> is <c>last.Hash</c>, or all zero for
    /// the first entry, and whose <see cref="AuditEntry.Hash"/> covers <c>id</c>, <c>atUtc</c>,
    /// the fields, and the previous hash. Never mutates <paramref name="last"/> — appending builds
    /// a new entry and never edits an old one.
    /// </returns>
    public static AuditEntry Append(AuditEntry? last, AuditRequest request, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(request);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));

        var id = last is null ? 1 : checked(last.Id + 1);
        var ticks = nowUtc.UtcTicks;
        var atUtc = new DateTimeOffset(ticks - ticks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero);

        AuditEntry.RequireValues(id, atUtc, request.UserId, request.Action, request.SubjectId);
        var detail = EntryNote.Normalize(request.Detail);

        var previousHash = last is null ? GenesisHash() : last.Hash.ToArray();
        var hash = ComputeHash(id, atUtc, request.UserId, request.Action,
            request.SubjectId, request.Amount, detail, previousHash);

        return new AuditEntry(id, atUtc, request.UserId, request.Action,
            request.SubjectId, request.Amount, detail, previousHash, hash);
    }

    /// <summary>
    /// Checks a chain read in id order: ids run 1, 2, 3, ..., each entry links to the hash before
    /// it (the genesis hash for the first), and each stored hash is recomputed from its fields.
    /// </summary>
    /// <returns>The first entry that fails any of these, or an intact result.</returns>
    public static AuditVerification Verify(IReadOnlyList<AuditEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ReadOnlySpan<byte> previous = GenesisHash();
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var hash = ComputeHash(entry.Id, entry.AtUtc, entry.UserId, entry.Action,
                entry.SubjectId, entry.Amount, entry.Detail, entry.PreviousHash.Span);
            if (entry.Id != index + 1
                || !entry.PreviousHash.Span.SequenceEqual(previous)
                || !entry.Hash.Span.SequenceEqual(hash))
            {
                return new AuditVerification(false, index + 1, entry.Id);
            }

            previous = entry.Hash.Span;
        }

        return new AuditVerification(true, entries.Count, null);
    }

    /// <summary>
    /// The previous hash for the first entry. <b>Not a settled constant</b>: all zero is one of
    /// several reasonable choices. Kept as one named place to change.
    /// </summary>
    public static byte[] GenesisHash()
    {
        return new byte[HashLength];
    }

    internal static void RequireHashLength(byte[] hash, string paramName)
    {
        if (hash.Length != HashLength)
            throw new ArgumentException($"A hash is {HashLength} bytes.", paramName);
    }

    private static int OptionalLength(long? value)
    {
        // 1 marker byte, then 8 value bytes only when the value is present.
        return value is null ? 1 : 1 + 8;
    }

    private static Span<byte> WriteInt64(Span<byte> span, long value)
    {
        BinaryPrimitives.WriteInt64BigEndian(span, value);
        return span[8..];
    }

    private static Span<byte> WriteOptional(Span<byte> span, long? value)
    {
        if (value is not { } number)
        {
            span[0] = 0;
            return span[1..];
        }

        span[0] = 1;
        BinaryPrimitives.WriteInt64BigEndian(span[1..], number);
        return span[9..];
    }
}
