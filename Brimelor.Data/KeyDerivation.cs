using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;

namespace Brimelor.Data;

/// <summary>
/// Password-to-key derivation for the encrypted database.
/// </summary>
/// <remarks>
/// <para>
/// Two independent keys, not one with two roles. The data key protects the database and must
/// survive a forgotten password, so it is never derived from the password; the password key
/// only wraps it.
/// </para>
/// <para>
/// The data key is derived from the recovery key rather than generated independently, so
/// printing the recovery key is enough to rebuild it and only the wrapped data key is persisted.
/// </para>
/// <para>
/// The encoded copy of the password is cleared as soon as the wrapping key has been derived.
/// </para>
/// </remarks>
internal static class KeyDerivation {
    internal const int DataKeyLength = 32;
    internal const int WrappingKeyLength = 32;
    internal const int SaltLength = 16;

    /// <summary>
    /// Domain label for HKDF. Changing it changes every derived data key, and existing databases
    /// could then no longer be rebuilt from their recovery keys.
    /// </summary>
    private static readonly byte[] DataKeyInfo = Encoding.ASCII.GetBytes("brimelor/dek/v1");

    /// <summary>
    /// Pinned so the garbage collector cannot move the key and leave an unzeroed copy behind.
    /// </summary>
    internal static byte[] NewDataKeyBuffer() {
        return GC.AllocateArray<byte>(DataKeyLength, pinned: true);
    }

    /// <summary>
    /// Derives the data key from the recovery key. Deterministic, so re-protecting under a
    /// new password does not require storing anything that the recovery key could not rebuild.
    /// </summary>
    internal static void DeriveDataKey(ReadOnlySpan<byte> recoveryKey, Span<byte> dataKey) {
        if (dataKey.Length != DataKeyLength) {
            throw new ArgumentException($"Data key buffer must be {DataKeyLength} bytes.", nameof(dataKey));
        }

        // No salt is used. The output depends only on the recovery key and the label, which is
        // what lets the recovery key alone rebuild the data key.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, recoveryKey, dataKey, ReadOnlySpan<byte>.Empty, DataKeyInfo);
    }

    internal static byte[] DeriveWrappingKey(string password, ReadOnlySpan<byte> salt, Argon2Parameters kdf) {
        // An empty password is refused rather than wrapping under a key derived from nothing.
        ArgumentException.ThrowIfNullOrEmpty(password);
        if (salt.Length != SaltLength) {
            throw new ArgumentException($"Salt must be {SaltLength} bytes.", nameof(salt));
        }

        // Form C so that the Vietnamese composition a keyboard produces and the one a label
        // printer or a different OS produces are the same password.
        string normalized = password.Normalize(NormalizationForm.FormC);
        byte[] encoded = Encoding.UTF8.GetBytes(normalized);
        try {
            using var argon = new Argon2id(encoded) {
                Salt = salt.ToArray(),
                MemorySize = kdf.MemoryKiB,
                Iterations = kdf.Iterations,
                DegreeOfParallelism = kdf.Parallelism
            };
            // The caller owns the returned key and is expected to zero it. Wrap and TryUnwrap do
            // so in finally.
            return argon.GetBytes(WrappingKeyLength);
        } finally {
            // Runs even if Argon2 throws, so the encoded password never outlives this call.
            CryptographicOperations.ZeroMemory(encoded);
        }
    }
}
