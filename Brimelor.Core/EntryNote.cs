namespace Brimelor.Core;

/// <summary>The one place an operation note is trimmed and measured. No mutable state.</summary>
/// <remarks>
/// A note is an explanation, not a fact: nothing in the model keys on one, so
/// nothing is checked about a note's content beyond its size.
/// </remarks>
public static class EntryNote
{
    /// <summary>The longest note after trimming, in characters.</summary>
    public const int MaxLength = 200;

    /// <summary>
    /// Resolves a raw note to what is stored: trimmed; null when the input or what
    /// it trims to is empty; rejected when longer than <see cref="MaxLength"/>.
    /// </summary>
    /// <param name="note">The raw note; may be null.</param>
    /// <returns>The trimmed note, or null when there is nothing to store.</returns>
    /// <exception cref="ArgumentException">The trimmed note is longer than <see cref="MaxLength"/>.</exception>
    public static string? Normalize(string? note)
    {
        // Null, empty and whitespace-only input all resolve to null, so a stored note is never an
        // empty string.
        if (string.IsNullOrWhiteSpace(note))
        {
            return null;
        }

        var trimmed = note.Trim();
        // The length is measured after trimming, so surrounding spaces never count against the
        // 200.
        return trimmed.Length <= MaxLength
            ? trimmed
            : throw new ArgumentException($"A note is at most {MaxLength} characters.", nameof(note));
    }

    /// <summary>
    /// Fails fast when an already-normalised note is set but would not survive
    /// <see cref="Normalize"/> unchanged, so no instance built from stored fields
    /// can carry a note that normalisation could not produce.
    /// </summary>
    /// <param name="note">The already-normalised note; null passes.</param>
    /// <param name="paramName">The argument name reported when the rule fails.</param>
    /// <exception cref="ArgumentException">
    /// The note is not the value <see cref="Normalize"/> returns for it: padded,
    /// empty in disguise, or longer than <see cref="MaxLength"/>.
    /// </exception>
    internal static void RequireNormalized(string? note, string paramName)
    {
        if (note is null)
        {
            return;
        }

        string? normalized;
        try
        {
            // An overlong note makes Normalize throw. Mapping that to null turns it into a
            // mismatch below, reported under the caller's paramName.
            normalized = Normalize(note);
        }
        catch (ArgumentException)
        {
            normalized = null;
        }

        // Ordinal equality refuses a padded note and a whitespace-only one, which normalises to
        // null.
        if (!string.Equals(normalized, note, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The note is not normalized (trimmed, non-empty, at most 200 characters).",
                paramName);
        }
    }
}
