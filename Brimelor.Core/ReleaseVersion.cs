using System.Globalization;

namespace Brimelor.Core;

/// <summary>
/// A three-part version, 'major.minor.patch', three non-negative integers. Compared numerically part by part – 1.10.0 is newer than 1.9.3 (no string comparison).
/// Parsing is strict: no leading or trailing whitespace, no signs, exactly three parts, no empty or non-numeric part.
/// </summary>
public readonly struct ReleaseVersion : IEquatable<ReleaseVersion>, IComparable<ReleaseVersion>
{
    /// <summary>
    /// Parses a version text by the rule above, or throws.
    /// </summary>
    public static ReleaseVersion Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Whitespace is not trimmed: a padded text is malformed.
        if (text.Length == 0 || text != text.Trim())
            throw new ArgumentException(
                "The version must be 'major.minor.patch' with no leading or trailing whitespace.", nameof(text));

        // Split keeps empty entries: "1..3" gives three parts with an empty middle, and "1.2.3."
        // gives four parts.
        var parts = text.Split('.');

        if (parts.Length != 3)
            throw new ArgumentException("The version must have exactly three parts.", nameof(text));

        // Parse directly into a fixed three-slot buffer, so nothing is allocated on the heap.
        Span<int> components = stackalloc int[3];

        // A part above int.MaxValue, such as "2147483648", fails TryParse and is refused like a
        // non-numeric part.
        for (var i = 0; i < parts.Length; i++)
        {
            var part = parts[i];

            // Empty parts get their own message before integer parsing.
            if (part.Length == 0)
                throw new ArgumentException("The version parts must not be empty.", nameof(text));

            // NumberStyles.None: digits only — Integer would admit surrounding whitespace and a sign.
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out components[i]))
                throw new ArgumentException($"The version part '{part}' is not a non-negative integer.", nameof(text));
        }

        // Leading zeros are accepted and dropped: "01.2.3" gives the same value as "1.2.3".
        return new ReleaseVersion(components[0], components[1], components[2]);
    }

    /// <summary>
    /// A version from its three components.
    /// </summary>
    public ReleaseVersion(int major, int minor, int patch)
    {
        // The constructor refuses negatives, while default(ReleaseVersion) is 0.0.0, which is also
        // valid.
        ArgumentOutOfRangeException.ThrowIfNegative(major);
        ArgumentOutOfRangeException.ThrowIfNegative(minor);
        ArgumentOutOfRangeException.ThrowIfNegative(patch);

        Major = major;
        Minor = minor;
        Patch = patch;
    }

    /// <summary>
    /// The major component.
    /// </summary>
    public int Major { get; }

    /// <summary>
    /// The minor component.
    /// </summary>
    public int Minor { get; }

    /// <summary>
    /// The patch component.
    /// </summary>
    public int Patch { get; }

    /// <summary>
    /// Numeric comparison, part by part — never string comparison, never parse round-trips.
    /// </summary>
    public int CompareTo(ReleaseVersion other)
    {
        // Major decides first: 2.0.0 is newer than 1.99.99, whatever the later parts are.
        var result = Major.CompareTo(other.Major);

        if (result != 0)
            return result;

        result = Minor.CompareTo(other.Minor);

        if (result != 0)
            return result;

        return Patch.CompareTo(other.Patch);
    }

    /// <summary>
    /// The plain text form, 'major.minor.patch'.
    /// </summary>
    public override string ToString() => $"{Major}.{Minor}.{Patch}";

    /// <summary>
    /// Component equality.
    /// </summary>
    public bool Equals(ReleaseVersion other) => CompareTo(other) == 0;

    /// <summary>
    /// Component equality.
    /// </summary>
    public override bool Equals(object? obj) => obj is ReleaseVersion other && Equals(other);

    /// <summary>
    /// A hash over the components.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);

    /// <summary>
    /// Component equality.
    /// </summary>
    public static bool operator ==(ReleaseVersion left, ReleaseVersion right) => left.Equals(right);

    /// <summary>
    /// Component inequality.
    /// </summary>
    public static bool operator !=(ReleaseVersion left, ReleaseVersion right) => !left.Equals(right);
}
