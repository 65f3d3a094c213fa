namespace Brimelor.Core;

/// <summary>
/// A stored customer, already in normalized form. IsWholesaleApproved is the editor's flag.
/// </summary>
public sealed class Customer
{
    public Customer(long id, string name, string? phone, bool isWholesaleApproved, DateTimeOffset createdAtUtc)
    {
        // Stored ids start at 1.
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        BusinessCalendar.RequireUtc(createdAtUtc, nameof(createdAtUtc));

        // This reuses CustomerRequest's rules, so stored and requested forms cannot drift apart.
        // An invalid name or phone throws from here.
        var normalized = new CustomerRequest(name, phone);
        // The comparison is ordinal. "Ali  Hassan", or a phone with spaces or only spaces,
        // normalizes differently and is refused.
        if (normalized.Name != name || normalized.Phone != phone)
        {
            throw new ArgumentException("A stored customer must already be in normalized form.", nameof(name));
        }

        Id = id;
        Name = name;
        Phone = phone;
        IsWholesaleApproved = isWholesaleApproved;
        CreatedAtUtc = createdAtUtc;
    }

    public long Id { get; }

    public string Name { get; }

    public string? Phone { get; }

    public bool IsWholesaleApproved { get; }

    public DateTimeOffset CreatedAtUtc { get; }
}

/// <summary>
/// What the customer editor asks the ledger to record, validated and normalized in one place.
/// </summary>
public sealed class CustomerRequest
{
    /// <summary>Eighty characters, the catalog's ceiling for the same kind of name.</summary>
    public const int MaxNameLength = 80;

    /// <summary>Three digits: the shortest a phone can be.</summary>
    public const int MinPhoneLength = 3;

    /// <summary>Twenty characters: the longest a phone can be.</summary>
    public const int MaxPhoneLength = 20;

    /// <summary>
    /// Normalizes the name — trimmed, inner runs of spaces folded to one, which is how "Ali  Hassan" and "Ali Hassan"
    /// are the same person — and rejects a name of nothing, a name past the limit, or a phone that is not digits
    /// after an optional '+'.
    /// </summary>
    public CustomerRequest(string name, string? phone)
    {
        ArgumentNullException.ThrowIfNull(name);

        // "  Ali   Hassan " becomes "Ali Hassan". TrimEntries also drops pieces that are only
        // tabs, but tabs inside a word stay.
        name = string.Join(' ', name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Checked after folding, so 80 is the length of the folded name.
        if (name.Length is 0 or > MaxNameLength)
        {
            throw new ArgumentException($"A customer name is 1 to {MaxNameLength} characters.", nameof(name));
        }

        if (phone is not null)
        {
            // A number read out with spaces is still the number: only the spaces come out, the '+' is its sign.
            phone = phone.Replace(" ", string.Empty, StringComparison.Ordinal).Trim();
            // A phone of only spaces means no phone, not an error.
            if (phone.Length is 0)
            {
                phone = null;
            }
            else
            {
                // The '+' is skipped only for the digit check; the length still counts it. "+12"
                // passes, "+1" is too short, and "++12" fails the digit check.
                var digits = phone.StartsWith('+') ? phone[1..] : phone;
                if (phone.Length is < MinPhoneLength or > MaxPhoneLength || digits.Any(c => !char.IsAsciiDigit(c)))
                {
                    throw new ArgumentException(
                        $"A phone is {MinPhoneLength} to {MaxPhoneLength} ASCII digits, optionally after one '+'.",
                        nameof(phone));
                }
            }
        }

        Name = name;
        Phone = phone;
    }

    public string Name { get; }

    public string? Phone { get; }
}
