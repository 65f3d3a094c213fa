using Chaos.NaCl;

namespace Brimelor.Core;

/// <summary>
/// Verifies manifest signatures — with the same Ed25519 key that verifies licences.
///
/// It verifies only the signature: whether the manifest suits this installation (the product, the channel, a newer version) is checked separately.
/// </summary>
public static class ReleaseVerifier
{
    /// <summary>
    /// The public key's length.
    /// </summary>
    public const int PublicKeyLength = 32;

    /// <summary>
    /// Whether the manifest's signature is by the given key, over its canonical bytes.
    /// </summary>
    public static bool VerifySignature(ReleaseManifest manifest, ReadOnlySpan<byte> publicKey)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // A wrong-length key is a caller error and throws, instead of reading as a failed
        // signature.
        if (publicKey.Length != PublicKeyLength)
            throw new ArgumentException($"The public key must be {PublicKeyLength} bytes.", nameof(publicKey));

        // The canonical bytes are rebuilt from the current fields, so a different channel, URL,
        // size or any other field fails verification.
        return Ed25519.Verify(manifest.Signature.ToArray(), manifest.CanonicalMessage(), publicKey.ToArray());
    }

    /// <summary>
    /// Whether the manifest's signature is by the production key.
    /// </summary>
    public static bool VerifySignature(ReleaseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // This is the same key that verifies licences.
        return VerifySignature(manifest, LicenseKeys.ProductionPublicKey.Span);
    }

    /// <summary>
    /// Whether the manifest's version is newer than the given current version.
    /// </summary>
    public static bool IsNewer(ReleaseManifest manifest, ReleaseVersion current)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Strictly greater: an equal version is not newer.
        return manifest.Version.CompareTo(current) > 0;
    }
}
