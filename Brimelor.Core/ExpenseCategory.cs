namespace Brimelor.Core;

/// <summary>One expense category: its identity, its name, its kind, and whether it accepts new entries.</summary>
/// <remarks>
/// The kind has no setter. The name is normalised on construction, so "Shop"
/// and " Shop " are one name at the source.
/// </remarks>
public sealed class ExpenseCategory
{
    /// <summary>The longest normalised category name, in characters.</summary>
    public const int MaxNameLength = 60;

    /// <param name="id">The stored id; at least one.</param>
    /// <param name="name">The raw name; normalised by <see cref="NormalizeName"/>.</param>
    /// <param name="kind">The classification.</param>
    /// <param name="isArchived">True when the category accepts no new entries.</param>
    public ExpenseCategory(long id, string name, ExpenseKind kind, bool isArchived)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        // The kind is checked before the name, so a row with both wrong reports the kind.
        CheckKind(kind);
        Id = id;
        Name = NormalizeName(name);
        Kind = kind;
        IsArchived = isArchived;
    }

    /// <summary>
    /// Trims the ends of a name and checks its length: the one naming path.
    /// </summary>
    /// <param name="name">The raw name; must not be null.</param>
    /// <returns>The normalised name, one to 60 characters.</returns>
    /// <exception cref="ArgumentException">When the normalised name is empty or longer than 60.</exception>
    public static string NormalizeName(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Only the ends are trimmed. "Shop  A" and "Shop A" stay two names, and case is kept.
        var trimmed = name.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("A category name must not be empty.", nameof(name));
        }

        // Measured after trimming, so padding never counts against the 60.
        if (trimmed.Length > MaxNameLength)
        {
            throw new ArgumentException($"A category name is at most {MaxNameLength} characters.", nameof(name));
        }

        return trimmed;
    }

    /// <summary>Fails fast when the kind is not one of the defined classifications.</summary>
    /// <param name="kind">The kind to check.</param>
    public static void CheckKind(ExpenseKind kind)
    {
        // Refuses any cast integer that names no member of ExpenseKind.
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Undefined expense kind.");
        }
    }

    /// <summary>The stored id; at least one.</summary>
    public long Id { get; }

    /// <summary>The normalised name, one to <see cref="MaxNameLength"/> characters.</summary>
    public string Name { get; }

    /// <summary>The classification.</summary>
    public ExpenseKind Kind { get; }

    /// <summary>True when the category accepts no new entries.</summary>
    public bool IsArchived { get; }
}
