using Chaos.NaCl;

namespace Brimelor.Core;

/// <summary>
/// Verifies a decoded activation file the way the server's reader does, but against a key this
/// device holds rather than one read off disk.
/// </summary>
/// <remarks>
/// The reader this mirrors checks, in order: the length envelope, then the Ed25519 signature over
/// the signed payload bytes, then the device match, then expiry — and treats every step before the
/// signature, including the device match, as untrusted, because the payload is only signed once the
/// signature passes. This class keeps that order and that definition of trust.
///
/// Two things are deliberately not done here: no clock-rollback guard, and no grandfather
/// window.
/// </remarks>
public static class ServerLicenseVerifier
{
    /// <summary>An Ed25519 public key is always 32 bytes.</summary>
    public const int PublicKeyLength = 32;

    /// <summary>
    /// Checks the signature only; the caller still decides what a valid signature means for the
    /// file's other fields.
    /// </summary>
    public static bool VerifySignature(ServerLicense license, ReadOnlySpan<byte> publicKey)
    {
        ArgumentNullException.ThrowIfNull(license);
        if (publicKey.Length != PublicKeyLength)
            throw new ArgumentException(
                $"The public key must be {PublicKeyLength} bytes.", nameof(publicKey));

        return Ed25519.Verify(license.Signature.ToArray(), license.SignedMessage(), publicKey.ToArray());
    }

    /// <inheritdoc cref="VerifySignature(ServerLicense, ReadOnlySpan{byte})"/>
    public static bool VerifySignature(ServerLicense license)
    {
        ArgumentNullException.ThrowIfNull(license);
        return VerifySignature(license, ServerLicenseKeys.ProductionPublicKey.Span);
    }

    /// <summary>Verifies the file against a device and a clock, using a public key explicitly.</summary>
    /// <param name="license">The decoded license.</param>
    /// <param name="deviceFingerprint">
    /// This device's fingerprint, <c>SHA-256(CurrentIdentityString())</c>.
    /// </param>
    /// <param name="nowUtc">The caller's clock. There is no safe default.</param>
    /// <param name="publicKey">The 32-byte key to verify against.</param>
    public static ServerLicenseStatus Verify(ServerLicense license, string deviceFingerprint,
        DateTimeOffset nowUtc, ReadOnlySpan<byte> publicKey)
    {
        ArgumentNullException.ThrowIfNull(license);
        DeviceFingerprint.Validate(deviceFingerprint);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
        if (publicKey.Length != PublicKeyLength)
            throw new ArgumentException(
                $"The public key must be {PublicKeyLength} bytes.", nameof(publicKey));

        if (!VerifySignature(license, publicKey))
            return ServerLicenseStatus.InvalidSignature;

        if (!string.Equals(license.Device, deviceFingerprint, StringComparison.Ordinal))
            return ServerLicenseStatus.DeviceMismatch;

        // Past exp, not inside it, is what expires: a file is valid at exp minus one millisecond.
        if (nowUtc >= license.ExpiresAtUtc)
            return ServerLicenseStatus.Expired;

        return ServerLicenseStatus.Valid;
    }

    /// <inheritdoc cref="Verify(ServerLicense, string, DateTimeOffset, ReadOnlySpan{byte})"/>
    public static ServerLicenseStatus Verify(ServerLicense license, string deviceFingerprint,
        DateTimeOffset nowUtc)
    {
        return Verify(license, deviceFingerprint, nowUtc, ServerLicenseKeys.ProductionPublicKey.Span);
    }
}
