/*
 * Computes and checks SHA-256 digests written as hex text. Sha256Hex hashes a byte span into
 * lowercase hex, and ValidateSha256 accepts exactly that form: 64 characters, each 0-9 or a-f.
 */
using System.Security.Cryptography;

namespace Brimelor.Core;

public static class ReleaseFile
{
    public const int Sha256Length = 64;

    public static void ValidateSha256(string sha256Hex)
    {
        ArgumentNullException.ThrowIfNull(sha256Hex);
        if (sha256Hex.Length != Sha256Length)
            throw new ArgumentException($"The SHA-256 must be exactly {Sha256Length} lowercase hex characters.", nameof(sha256Hex));
        // Uppercase digits fail here, e.g. 'A' is rejected even though it is a hex digit.
        foreach (char c in sha256Hex)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                throw new ArgumentException($"The SHA-256 must be exactly {Sha256Length} lowercase hex characters.", nameof(sha256Hex));
    }

    /// <summary>
    /// Convert.ToHexString yields uppercase, so lowering it keeps the output in the form
    /// ValidateSha256 accepts.
    /// </summary>
    public static string Sha256Hex(ReadOnlySpan<byte> data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
