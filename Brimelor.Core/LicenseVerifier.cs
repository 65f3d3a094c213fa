using Chaos.NaCl;

namespace Brimelor.Core;

/// <summary>
/// Decides whether an <see cref="ActivationLicense"/> entitles a device — offline, ed25519,
/// one shipped PUBLIC key, one device.
/// </summary>
/// <remarks>
/// <para>
/// Has no UI: verification is a pure function of the license, the key and the time,
/// so every state (activated, expired, invalid signature, device mismatch, missing)
/// can be tested directly.
/// </para>
/// <para>
/// Uses the Ed25519 implementation from Chaos.NaCl.
/// </para>
/// </remarks>
public static class LicenseVerifier
{
	/// <summary>The only key length Ed25519 accepts.</summary>
	public const int PublicKeyLength = 32;

	/// <summary>
	/// The signature is checked against the license's
	/// <see cref="ActivationLicense.CanonicalMessage"/>, so a signature lifted from
	/// one issued licence cannot be replayed on another that names a different
	/// device.
	///
	/// Throws <see cref="ArgumentNullException"/> when <paramref name="license"/> is
	/// null, <see cref="ArgumentException"/> when <paramref name="publicKey"/> is not
	/// <see cref="PublicKeyLength"/> bytes.
	/// </summary>
	public static bool VerifySignature(ActivationLicense license, ReadOnlySpan<byte> publicKey)
	{
		ArgumentNullException.ThrowIfNull(license);
		if (publicKey.Length != PublicKeyLength)
		{
			throw new ArgumentException($"The public key must be {PublicKeyLength} bytes.", nameof(publicKey));
		}
		// The message is rebuilt from the licence's fields on every call, so the signature covers
		// exactly those fields. Chaos.NaCl takes arrays, hence the copies.
		return Ed25519.Verify(license.Signature.ToArray(), license.CanonicalMessage(), publicKey.ToArray());
	}

	/// <summary>
	/// <see cref="VerifySignature(ActivationLicense, ReadOnlySpan{byte})"/> against
	/// <see cref="LicenseKeys.ProductionPublicKey"/>.
	/// </summary>
	public static bool VerifySignature(ActivationLicense license)
	{
		ArgumentNullException.ThrowIfNull(license);
		// The key may be the test override. Its length is still checked by the span overload.
		return VerifySignature(license, LicenseKeys.ProductionPublicKey.Span);
	}

	/// <summary>
	/// Whether the license entitles THIS device.
	/// </summary>
	/// <param name="license">The decoded license, or <c>null</c> when there is none.</param>
	/// <param name="deviceFingerprint">From <see cref="DeviceFingerprint.Compute"/>.</param>
	/// <param name="nowUtc">
	/// The comparison is strict: a licence whose expiry is exactly <paramref name="nowUtc"/> is
	/// already expired.
	/// </param>
	/// <param name="publicKey">Exactly <see cref="PublicKeyLength"/> bytes.</param>
	/// <remarks>
	/// Checks run in a fixed order — signature, then device, then expiry — and the order
	/// is itself a decision (see the inline comments): an expired licence for another
	/// device reports the mistake that is correctable, and an invalid one reports
	/// nothing about the licence at all.
	/// </remarks>
	/// <exception cref="ArgumentNullException"><paramref name="deviceFingerprint"/> is null.</exception>
	/// <exception cref="ArgumentException">
	/// <paramref name="deviceFingerprint"/> is not 64 lowercase hex characters, or
	/// <paramref name="publicKey"/> is not <see cref="PublicKeyLength"/> bytes.
	/// A wrong device is a STATUS; a bad fingerprint argument is a caller bug and is not
	/// disguised as one of the licence's states.
	/// </exception>
	/// <exception cref="ArgumentOutOfRangeException">
	/// <paramref name="nowUtc"/> is not UTC.
	/// </exception>
	public static LicenseStatus Status(ActivationLicense? license, string deviceFingerprint,
		DateTimeOffset nowUtc, ReadOnlySpan<byte> publicKey)
	{
		// With no licence, Missing is returned before the other arguments are validated, so a bad
		// fingerprint or a non-UTC time does not throw here.
		if (license is null)
		{
			return LicenseStatus.Missing;
		}

		// Validated so that the ordinal comparison below sees two lowercase hex strings, and a
		// mismatch is a different device, never a difference of case.
		DeviceFingerprint.Validate(deviceFingerprint);
		BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));
		if (publicKey.Length != PublicKeyLength)
		{
			throw new ArgumentException($"The public key must be {PublicKeyLength} bytes.", nameof(publicKey));
		}

		// SIGNATURE FIRST. A field that has not been authenticated is attacker input:
		// comparing the expiry before the signature would let a licence the issuer
		// never signed pick the status a caller is shown.
		if (!VerifySignature(license, publicKey))
		{
			return LicenseStatus.InvalidSignature;
		}

		// DEVICE BEFORE EXPIRY. Reporting a device mismatch for an expired licence
		// gives the caller the mistake that can still be corrected. The signature
		// already establishes that this is the issuer's licence, so nothing is
		// disclosed by the order.
		if (!string.Equals(license.DeviceFingerprint, deviceFingerprint, StringComparison.Ordinal))
		{
			return LicenseStatus.DeviceMismatch;
		}
		// An expiry equal to nowUtc is already expired, matching IsLocked, where the end instant
		// is also over. A perpetual licence never reaches Expired.
		if (license.ExpiresAtUtc is { } expiry && nowUtc >= expiry)
		{
			return LicenseStatus.Expired;
		}
		return LicenseStatus.Activated;
	}

	/// <summary>
	/// <see cref="Status(ActivationLicense?, string, DateTimeOffset, ReadOnlySpan{byte})"/>
	/// against <see cref="LicenseKeys.ProductionPublicKey"/>.
	/// </summary>
	public static LicenseStatus Status(ActivationLicense? license, string deviceFingerprint, DateTimeOffset nowUtc)
	{
		return Status(license, deviceFingerprint, nowUtc, LicenseKeys.ProductionPublicKey.Span);
	}
}
