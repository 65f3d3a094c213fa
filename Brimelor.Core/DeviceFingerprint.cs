using System.Security.Cryptography;
using System.Text;

namespace Brimelor.Core;

/// <summary>
/// Turns a machine GUID into the value a licence is bound to. A raw GUID is never
/// embedded in a licence: the fingerprint is a one-way SHA-256.
/// </summary>
/// <remarks>
/// The value is the 32 hash bytes hex-encoded lowercase; a licence is valid on a
/// machine only if that machine computes exactly the same string.
/// </remarks>
public static class DeviceFingerprint
{
	/// <summary>Hex characters in a fingerprint: SHA-256's 32 bytes, hex-encoded lowercase.</summary>
	public const int Length = 64;

	/// <summary>
	/// The value a licence is bound to, as 64 lowercase hex characters.
	/// </summary>
	/// <param name="machineGuid">
	/// The machine GUID. It is trimmed and lowercased before hashing, so case and
	/// surrounding whitespace cannot change the fingerprint of a machine.
	/// </param>
	/// <exception cref="ArgumentNullException"><paramref name="machineGuid"/> is null.</exception>
	/// <exception cref="ArgumentException">
	/// <paramref name="machineGuid"/> is empty or whitespace. An empty input would
	/// produce the SHA-256 of nothing — a stable, bogus fingerprint every machine shares.
	/// </exception>
	public static string Compute(string machineGuid)
	{
		ArgumentNullException.ThrowIfNull(machineGuid);
		// Trimming comes before the empty check, so "   " is refused like "".
		var normalized = machineGuid.Trim();
		if (normalized.Length == 0)
		{
			throw new ArgumentException("The machine identifier is empty or whitespace.", nameof(machineGuid));
		}

		// Lowercased before hashing, so "ABC-1" and "abc-1" give one fingerprint.
		var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized.ToLowerInvariant()));
		// Convert.ToHexString returns uppercase. Lowering it here is what lets the result pass
		// Validate.
		return Convert.ToHexString(bytes).ToLowerInvariant();
	}

	/// <summary>
	/// Checks that a string is a well-formed fingerprint: exactly
	/// <see cref="Length"/> lowercase hex characters.
	/// </summary>
	/// <remarks>
	/// Strict about case as well as length. A licence signed against
	/// "ABC" and one signed against "abc" are different bytes under the signature, so
	/// accepting both would give one fingerprint two spellings.
	/// </remarks>
	/// <exception cref="ArgumentNullException"><paramref name="fingerprint"/> is null.</exception>
	/// <exception cref="ArgumentException">Not exactly <see cref="Length"/> lowercase hex characters.</exception>
	public static void Validate(string fingerprint)
	{
		ArgumentNullException.ThrowIfNull(fingerprint);
		// Length is checked first, so the character loop always sees exactly 64 characters.
		if (fingerprint.Length != Length)
		{
			throw new ArgumentException(
				$"The fingerprint must be exactly {Length} lowercase hex characters.", nameof(fingerprint));
		}
		foreach (var c in fingerprint)
		{
			// 'and' binds tighter than 'or': below '0', between '9' and 'a', or above 'f'.
			// Uppercase 'A' to 'F' fall in the middle band and are refused.
			if (c is < '0' or > '9' and < 'a' or > 'f')
			{
				throw new ArgumentException(
					$"The fingerprint must be exactly {Length} lowercase hex characters.", nameof(fingerprint));
			}
		}
	}
}
