using System.Buffers.Binary;
using System.Text;

namespace Brimelor.Core;

/// <summary>A decoded activation licence. Immutable once constructed: the signature is
/// copied in and handed out read-only, so a licence that verified once keeps
/// verifying.</summary>
/// 
/// <remarks>
/// <para>
/// The canonical message is what Ed25519 signs, so it must be byte-for-byte what the
/// issuing side signs. This type only reads licences; it never mints them.
/// </para>
/// <para>
/// Wire format: <c>Magic "BTLIC1"</c>, <c>Format</c> (0x01), a u32 big-endian
/// <c>LicenseId</c> byte count then its UTF-8 bytes, a u32 big-endian
/// <c>DeviceFingerprint</c> byte count then its ASCII bytes, Int64 big-endian
/// <c>issuedAtUtc.ToUnixTimeMilliseconds()</c>, then Int64 big-endian
/// <c>expiresAtUtc.ToUnixTimeMilliseconds()</c> — or <c>long.MaxValue</c> for a perpetual
/// licence. Always 31 + id + fingerprint bytes; a null expiry is <c>long.MaxValue</c>,
/// never omitted, so the layout never depends on a flag.
/// </para>
/// </remarks>
public sealed class ActivationLicense
{
	/// <summary>
	/// The six bytes at the start of every canonical message, so a signature over
	/// these bytes can never be replayed as one over another format's message.
	/// </summary>
	private static readonly byte[] Magic = "BTLIC1"u8.ToArray();

	/// <summary>The single supported wire format.</summary>
	public const int Format = 1;

	/// <summary>The exact size of an Ed25519 signature.</summary>
	public const int SignatureLength = 64;

	/// <summary>
	/// The longest licence id, in characters.
	/// </summary>
	public const int MaxLicenseIdLength = 64;

	/// <param name="signature">Copied; later changes to the caller's array are not visible.</param>
	/// <exception cref="ArgumentNullException">
	/// Any required argument is null. The message names the parameter.
	/// </exception>
	/// <exception cref="ArgumentException">
	/// <para><paramref name="licenseId"/> is empty, longer than <see cref="MaxLicenseIdLength"/> characters,
	/// or has surrounding whitespace (it must already be trimmed).</para>
	/// <para><paramref name="deviceFingerprint"/> is not 64 lowercase hex characters.</para>
	/// <para><paramref name="expiresAtUtc"/> is not later than <paramref name="issuedAtUtc"/> to the millisecond.</para>
	/// <para><paramref name="signature"/> is not 64 bytes.</para>
	/// </exception>
	/// <exception cref="ArgumentOutOfRangeException">
	/// <paramref name="issuedAtUtc"/> or <paramref name="expiresAtUtc"/> is before the Unix
	/// epoch or not in whole milliseconds. The canonical message carries the times as
	/// milliseconds since the epoch.
	/// </exception>
	public ActivationLicense(string licenseId, string deviceFingerprint, DateTimeOffset issuedAtUtc,
		DateTimeOffset? expiresAtUtc, byte[] signature)
	{
		ArgumentNullException.ThrowIfNull(licenseId);
		// Surrounding whitespace is refused rather than trimmed, since trimming would change the
		// signed bytes. 64 UTF-16 characters encode to at most 192 UTF-8 bytes.
		if (licenseId.Length == 0 || licenseId.Length > MaxLicenseIdLength || licenseId != licenseId.Trim())
		{
			throw new ArgumentException(
				$"The license id must be 1..{MaxLicenseIdLength} non-empty, already-trimmed characters.",
				nameof(licenseId));
		}
		// Fully qualified because inside this class the simple name binds to the string property
		// of the same name.
		Brimelor.Core.DeviceFingerprint.Validate(deviceFingerprint);
		BusinessCalendar.RequireUtc(issuedAtUtc, nameof(issuedAtUtc));
		// Times before the epoch would give negative milliseconds in the message, so they are
		// refused.
		if (issuedAtUtc < DateTimeOffset.UnixEpoch)
		{
			throw new ArgumentOutOfRangeException(
				nameof(issuedAtUtc),
				"The issue time is not before the Unix epoch.");
		}
		// Refused, never rounded: rounding would sign a licence the client then
		// reports as issued at another time.
		if (issuedAtUtc.UtcTicks % TimeSpan.TicksPerMillisecond != 0)
		{
			throw new ArgumentOutOfRangeException(
				nameof(issuedAtUtc),
				"The issue time is in whole milliseconds.");
		}
		// A null expiry means perpetual and skips every expiry check.
		if (expiresAtUtc is { } expiry)
		{
			BusinessCalendar.RequireUtc(expiry, nameof(expiresAtUtc));
			if (expiry < DateTimeOffset.UnixEpoch)
			{
				throw new ArgumentOutOfRangeException(
					nameof(expiresAtUtc),
					"The expiry time is not before the Unix epoch.");
			}
			if (expiry.UtcTicks % TimeSpan.TicksPerMillisecond != 0)
			{
				throw new ArgumentOutOfRangeException(
					nameof(expiresAtUtc),
					"The expiry time is in whole milliseconds.");
			}
			// Both times are whole milliseconds, so this equals expiry > issued. The latest
			// DateTimeOffset is 253,402,300,799,999 ms, far below long.MaxValue, so a real expiry
			// can never be read as the perpetual marker.
			if (expiry.ToUnixTimeMilliseconds() <= issuedAtUtc.ToUnixTimeMilliseconds())
			{
				throw new ArgumentException(
					"The expiry time must be later than the issue time.", nameof(expiresAtUtc));
			}
		}
		ArgumentNullException.ThrowIfNull(signature);
		if (signature.Length != SignatureLength)
		{
			throw new ArgumentException($"The signature must be {SignatureLength} bytes.", nameof(signature));
		}

		LicenseId = licenseId;
		DeviceFingerprint = deviceFingerprint;
		IssuedAtUtc = issuedAtUtc;
		ExpiresAtUtc = expiresAtUtc;
		// The private copy is exposed only as ReadOnlyMemory, so neither the caller's array nor a
		// reader can change the signed bytes.
		Signature = signature.ToArray();
	}

	/// <summary>The trimmed, human-readable handle the shop is given.</summary>
	public string LicenseId { get; }

	/// <summary>
	/// 64 lowercase hex characters: the device the licence is bound to.
	/// </summary>
	public string DeviceFingerprint { get; }

	/// <summary>When the licence was issued. Always UTC.</summary>
	public DateTimeOffset IssuedAtUtc { get; }

	/// <summary>When the licence runs out, or <c>null</c> for one that never does. Always UTC.</summary>
	public DateTimeOffset? ExpiresAtUtc { get; }

	/// <summary>
	/// The 64 raw Ed25519 signature bytes over <see cref="CanonicalMessage"/>.
	/// </summary>
	public ReadOnlyMemory<byte> Signature { get; }

	/// <summary>
	/// Builds the exact bytes that were signed. Pure: nothing here can fail, because
	/// the constructor has already refused every value that would make the message
	/// differ from the issuer's.
	/// </summary>
	/// <remarks>
	/// Every integer is BIG-endian: these bytes are signed, and a byte order that varied
	/// with the host would make a licence valid on one machine and not on another.
	/// Do not reorder the fields — see the class remarks.
	/// </remarks>
	public byte[] CanonicalMessage()
	{
		// The length prefix is the UTF-8 byte count, not the character count: "é" is 1 character
		// but 2 bytes.
		var id = Encoding.UTF8.GetBytes(LicenseId);
		// ASCII is exact here: the constructor accepted only lowercase hex.
		var device = Encoding.ASCII.GetBytes(DeviceFingerprint);
		var expiresMilliseconds = ExpiresAtUtc is { } expiry
			? expiry.ToUnixTimeMilliseconds()
			: long.MaxValue;
		// 6 + 1 + 4 + 4 + 8 + 8 = 31 fixed bytes. With the 64-byte fingerprint and the id "A1",
		// that makes 97.
		var message = new byte[Magic.Length + 1 + 4 + id.Length + 4 + device.Length + 8 + 8];
		var target = message.AsSpan();
		Magic.AsSpan().CopyTo(target);
		target = target[Magic.Length..];
		// Format is a constant that fits in a byte, so the implicit conversion compiles and stores
		// 0x01.
		target[0] = Format;
		target = target[1..];
		BinaryPrimitives.WriteUInt32BigEndian(target, (uint)id.Length);
		target = target[4..];
		id.AsSpan().CopyTo(target);
		target = target[id.Length..];
		BinaryPrimitives.WriteUInt32BigEndian(target, (uint)device.Length);
		target = target[4..];
		device.AsSpan().CopyTo(target);
		target = target[device.Length..];
		BinaryPrimitives.WriteInt64BigEndian(target, IssuedAtUtc.ToUnixTimeMilliseconds());
		target = target[8..];
		BinaryPrimitives.WriteInt64BigEndian(target, expiresMilliseconds);
		return message;
	}
}
