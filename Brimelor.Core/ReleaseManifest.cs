using System.Buffers.Binary;
using System.Text;

namespace Brimelor.Core;

/// <summary>
/// A release manifest from the update feed, with its Ed25519 signature —
/// the same key that signs licences.
///
/// The signature is over the manifest's canonical bytes (<see cref="CanonicalMessage"/>); the signer,
/// the feed and the client must all produce exactly these bytes.
/// </summary>
public sealed class ReleaseManifest
{
    /// <summary>The manifest wire format version.</summary>
    public const int Format = 1;

    /// <summary>
    /// An Ed25519 signature's length.
    /// </summary>
    public const int SignatureLength = 64;

    /// <summary>The longest product name.</summary>
    public const int MaxProductLength = 64;

    /// <summary>The longest channel name.</summary>
    public const int MaxChannelLength = 64;

    /// <summary>The longest package URL.</summary>
    public const int MaxPackageUrlLength = 2000;

    /// <summary>The default product.</summary>
    public const string DefaultProduct = "brimelor-pos";

    /// <summary>The default channel.</summary>
    public const string DefaultChannel = "stable";

    // "BTRLS1" — the manifest's magic bytes.
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("BTRLS1");

    /// <summary>
    /// Builds a manifest value from its fields, to verify against its signature.
    /// </summary>
    public ReleaseManifest(
        string product,
        string channel,
        ReleaseVersion version,
        DateTimeOffset publishedAtUtc,
        string sha256,
        string packageUrl,
        long packageSize,
        byte[] signature)
    {
        // Each string field is checked for null before its length, since the length and trim
        // checks would otherwise throw a less specific exception.
        ArgumentNullException.ThrowIfNull(product);

        // 1..MaxProductLength, already trimmed; anything else is refused.
        if (product.Length == 0 || product.Length > MaxProductLength || product != product.Trim())
            throw new ArgumentException(
                $"The product must be 1..{MaxProductLength} non-empty, already-trimmed characters.", nameof(product));

        ArgumentNullException.ThrowIfNull(channel);

        // 1..MaxChannelLength, already trimmed; anything else is refused.
        if (channel.Length == 0 || channel.Length > MaxChannelLength || channel != channel.Trim())
            throw new ArgumentException(
                $"The channel must be 1..{MaxChannelLength} non-empty, already-trimmed characters.", nameof(channel));

        // The publish time must be exactly what the canonical bytes encode: a UTC instant
        // in whole milliseconds, not before the Unix epoch.
        BusinessCalendar.RequireUtc(publishedAtUtc, nameof(publishedAtUtc));

        // The canonical bytes carry milliseconds since the epoch, so an earlier instant would be
        // written as a negative count.
        if (publishedAtUtc.ToUnixTimeMilliseconds() < 0)
            throw new ArgumentOutOfRangeException(
                nameof(publishedAtUtc), "The publish time is not before the Unix epoch.");

        // A millisecond is 10,000 ticks. A value of 10,001 ticks past a whole millisecond would be
        // encoded as that millisecond, and the held value would differ from the signed one.
        if (publishedAtUtc.UtcTicks % TimeSpan.TicksPerMillisecond != 0)
            throw new ArgumentOutOfRangeException(
                nameof(publishedAtUtc), "The publish time is in whole milliseconds.");

        ReleaseFile.ValidateSha256(sha256);

        ArgumentNullException.ThrowIfNull(packageUrl);

        // 1..MaxPackageUrlLength, already trimmed; anything else is refused.
        if (packageUrl.Length == 0 || packageUrl.Length > MaxPackageUrlLength || packageUrl != packageUrl.Trim())
            throw new ArgumentException(
                $"The package URL must be 1..{MaxPackageUrlLength} non-empty, already-trimmed characters.",
                nameof(packageUrl));

        // The size goes into the canonical bytes as a signed 64-bit number, and only zero or more
        // is accepted.
        if (packageSize < 0)
            throw new ArgumentOutOfRangeException(nameof(packageSize), "The package size must not be negative.");

        ArgumentNullException.ThrowIfNull(signature);

        // Only the length is checked here. Whether the bytes form a valid signature is decided
        // when verifying.
        if (signature.Length != SignatureLength)
            throw new ArgumentException($"The signature must be {SignatureLength} bytes.", nameof(signature));

        Product = product;
        Channel = channel;
        Version = version;
        PublishedAtUtc = publishedAtUtc;
        Sha256 = sha256;
        PackageUrl = packageUrl;
        PackageSize = packageSize;
        // The stored signature is a copy, so later writes to the caller's array do not change it.
        Signature = signature.ToArray();
    }

    /// <summary>The product the manifest belongs to.</summary>
    public string Product { get; }

    /// <summary>
    /// The release channel. Travels in the manifest's signed bytes, so a manifest cannot
    /// be passed off under another channel without breaking the signature.
    /// </summary>
    public string Channel { get; }

    /// <summary>The manifest's version.</summary>
    public ReleaseVersion Version { get; }

    /// <summary>When the package was published (UTC).</summary>
    public DateTimeOffset PublishedAtUtc { get; }

    /// <summary>The package's declared hex SHA-256; the downloading process computes the actual
    /// digest and compares.</summary>
    public string Sha256 { get; }

    /// <summary>The package's URL.</summary>
    public string PackageUrl { get; }

    /// <summary>The package's size in bytes.</summary>
    public long PackageSize { get; }

    /// <summary>
    /// The Ed25519 signature.
    /// </summary>
    public ReadOnlyMemory<byte> Signature { get; }

    /// <summary>
    /// The canonical bytes the signature is over: the magic bytes, the format, then each field in order, strings length-prefixed, all numbers big-endian.
    /// </summary>
    public byte[] CanonicalMessage()
    {
        var product = Encoding.UTF8.GetBytes(Product);
        var channel = Encoding.UTF8.GetBytes(Channel);
        // The version is signed in its text form. A parsed "1.02.3" is written here as "1.2.3".
        var version = Encoding.ASCII.GetBytes(Version.ToString());
        // The hex digest is signed exactly as written, so its letter case is part of the signed
        // bytes.
        var sha256 = Encoding.ASCII.GetBytes(Sha256);
        var url = Encoding.UTF8.GetBytes(PackageUrl);

        // Fixed part: 6 magic + 1 format + five 4-byte prefixes + two 8-byte numbers = 43. With
        // "brimelor-pos" (11), "stable" (6), "1.2.3" (5), a 64-character hash and a 30-byte URL,
        // that is 43 + 116 = 159 bytes.
        int total = Magic.Length + 1 + 4 + product.Length + 4 + channel.Length
                    + 4 + version.Length + 8 + 4 + sha256.Length + 4 + url.Length + 8;

        var result = new byte[total];
        var span = result.AsSpan();

        Magic.CopyTo(span);

        span = span[Magic.Length..];
        // Format is 1 and fits the single byte reserved for it.
        span[0] = Format;

        span = span[1..];
        // Each prefix is the encoded byte count, not the character count; a non-ASCII character
        // takes two or more UTF-8 bytes.
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)product.Length);

        span = span[4..];
        product.CopyTo(span);

        span = span[product.Length..];
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)channel.Length);

        span = span[4..];
        channel.CopyTo(span);

        span = span[channel.Length..];
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)version.Length);

        span = span[4..];
        version.CopyTo(span);

        span = span[version.Length..];
        // This is never negative, because the constructor refuses earlier instants.
        BinaryPrimitives.WriteInt64BigEndian(span, PublishedAtUtc.ToUnixTimeMilliseconds());

        span = span[8..];
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)sha256.Length);

        span = span[4..];
        sha256.CopyTo(span);

        span = span[sha256.Length..];
        BinaryPrimitives.WriteUInt32BigEndian(span, (uint)url.Length);

        span = span[4..];
        url.CopyTo(span);

        span = span[url.Length..];
        BinaryPrimitives.WriteInt64BigEndian(span, PackageSize);

        // Every byte of the array has now been written; the span is empty only if the total above
        // matches the writes.
        return result;
    }

    /// <summary>
    /// Whether the package's computed hash matches the manifest's declared one — the criterion the downloading process applies after computing the download's hash, before it runs. Ordinal comparison: the computed hash must be written exactly as the declared one.
    /// </summary>
    public bool MatchesSha256(string computedSha256Hex)
    {
        // A null argument returns false rather than throwing.
        return string.Equals(computedSha256Hex, Sha256, StringComparison.Ordinal);
    }
}
