using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Brimelor.Core;

/// <summary>
/// PKCE (RFC 7636): the client proves it is the party that started the sign-in,
/// without a client secret, by sending a hash of a value it kept secret.
///
/// The verifier is 32 random bytes, base64url-encoded, and the challenge is the
/// S256 method over it: no "plain" fallback.
/// </summary>
public static class OAuthPkce
{
	/// <summary>32 bytes: 256 bits of entropy.</summary>
	private const int VerifierByteLength = 32;

	/// <summary>
	/// A fresh verifier from a cryptographic random number generator.
	/// </summary>
	public static string NewVerifier()
	{
		// 32 bytes encode to 43 unpadded base64url characters.
		return Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(VerifierByteLength));
	}

	/// <summary>
	/// BASE64URL(SHA256(verifier)), padding stripped (RFC 7636 §4.2).
	///
	/// Throws <see cref="ArgumentNullException"/> when <paramref name="verifier"/> is null,
	/// <see cref="ArgumentException"/> when it is empty or whitespace.
	/// </summary>
	public static string Challenge(string verifier)
	{
		ArgumentNullException.ThrowIfNull(verifier);
		// Whitespace is refused as well as empty, so the challenge is never the hash of blanks.
		if (string.IsNullOrWhiteSpace(verifier))
		{
			throw new ArgumentException("The code verifier is empty or whitespace.", nameof(verifier));
		}
		// Hashes the verifier's UTF-8 bytes. The 32-byte digest encodes to 43 characters with no
		// padding.
		return Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));
	}
}
