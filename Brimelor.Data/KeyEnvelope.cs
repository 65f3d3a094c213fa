using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Brimelor.Data;

/// <summary>
/// The data key, wrapped under a key derived from the operator's password and committed to
/// with AES-GCM.
/// </summary>
/// <remarks>
/// Committed to rather than merely encrypted: a swapped, truncated or corrupted file is
/// reported as an authentication failure instead of unwrapping into a key that then fails
/// somewhere deeper with an error that says nothing about the cause.
/// </remarks>
internal sealed class KeyEnvelope {
    internal const string FormatName = "brimelor-keys";
    internal const int FormatVersion = 1;
    internal const string KdfName = "argon2id";

    private const int NonceLength = 12; // standard GCM nonce
    private const int TagLength = 16; // full GCM tag
    /// <summary>
    /// 32 + 16 = 48 bytes: ciphertext followed directly by the GCM tag.
    /// </summary>
    private const int WrappedLength = KeyDerivation.DataKeyLength + TagLength;

    /// <summary>
    /// Refuses a file that could not be an envelope rather than parsing it. Nothing ever
    /// writes 64 KiB of this JSON, so anything larger is hostile or damaged.
    /// </summary>
    internal const int MaxFileLength = 64 * 1024;

    private readonly byte[] _salt;
    private readonly byte[] _nonce;
    private readonly byte[] _wrapped;

    private KeyEnvelope(Argon2Parameters kdf, byte[] salt, byte[] nonce, byte[] wrapped) {
        Kdf = kdf;
        _salt = salt;
        _nonce = nonce;
        _wrapped = wrapped;
    }

    internal Argon2Parameters Kdf { get; }

    internal static KeyEnvelope Wrap(ReadOnlySpan<byte> dataKey, string password, Argon2Parameters kdf) {
        if (dataKey.Length != KeyDerivation.DataKeyLength) {
            throw new ArgumentException($"Data key must be {KeyDerivation.DataKeyLength} bytes.", nameof(dataKey));
        }

        // Every Wrap draws a fresh salt and nonce. Wrapping the same key under the same password
        // therefore yields a different file each time, under a different wrapping key.
        byte[] salt = RandomNumberGenerator.GetBytes(TagLength);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLength);
        byte[] wrapped = new byte[WrappedLength];

        byte[] wrappingKey = KeyDerivation.DeriveWrappingKey(password, salt, kdf);
        try {
            using var gcm = new AesGcm(wrappingKey, TagLength);
            gcm.Encrypt(
                nonce,
                dataKey,
                wrapped.AsSpan(0, KeyDerivation.DataKeyLength),
                wrapped.AsSpan(KeyDerivation.DataKeyLength, TagLength),
                AssociatedData(kdf, salt, nonce));
        } finally {
            CryptographicOperations.ZeroMemory(wrappingKey);
        }

        return new KeyEnvelope(kdf, salt, nonce, wrapped);
    }

    /// <summary>
    /// Unwraps into the caller's buffer. Returns false for a wrong password and for a tampered
    /// file alike: the two cannot be told apart by an authenticated cipher, and the operator's
    /// next move is the same either way.
    /// </summary>
    internal bool TryUnwrap(string password, Span<byte> dataKey) {
        if (dataKey.Length != KeyDerivation.DataKeyLength) {
            throw new ArgumentException($"Data key buffer must be {KeyDerivation.DataKeyLength} bytes.", nameof(dataKey));
        }

        byte[] wrappingKey = KeyDerivation.DeriveWrappingKey(password, _salt, Kdf);
        try {
            using var gcm = new AesGcm(wrappingKey, TagLength);
            gcm.Decrypt(
                _nonce,
                _wrapped.AsSpan(0, KeyDerivation.DataKeyLength),
                _wrapped.AsSpan(KeyDerivation.DataKeyLength, TagLength),
                dataKey,
                AssociatedData(Kdf, _salt, _nonce));
            return true;
        } catch (AuthenticationTagMismatchException) {
            // A false return always leaves the caller's buffer all zero. Other failures, such as
            // an empty password, propagate as exceptions rather than false.
            CryptographicOperations.ZeroMemory(dataKey);
            return false;
        } finally {
            CryptographicOperations.ZeroMemory(wrappingKey);
        }
    }

    internal byte[] Serialize() {
        using var stream = new MemoryStream();
        var options = new JsonWriterOptions {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        using (var writer = new Utf8JsonWriter(stream, options)) {
            writer.WriteStartObject();
            writer.WriteString("format", FormatName);
            writer.WriteNumber("version", FormatVersion);
            writer.WriteStartObject("kdf");
            writer.WriteString("alg", KdfName);
            writer.WriteNumber("memoryKiB", Kdf.MemoryKiB);
            writer.WriteNumber("iterations", Kdf.Iterations);
            writer.WriteNumber("parallelism", Kdf.Parallelism);
            writer.WriteEndObject();
            writer.WriteString("salt", Convert.ToBase64String(_salt));
            writer.WriteString("nonce", Convert.ToBase64String(_nonce));
            writer.WriteString("wrapped", Convert.ToBase64String(_wrapped));
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Parses an envelope. Returns false for anything that is not one, so the caller can offer
    /// a better answer than a crash when the file is missing, damaged or somebody's JSON.
    /// </summary>
    internal static bool TryParse(byte[] content, out KeyEnvelope? envelope) {
        envelope = null;
        // Size is checked before parsing, so an oversized or empty file is never handed to the
        // JSON parser.
        if (content.Length == 0 || content.Length > MaxFileLength) {
            return false;
        }

        try {
            using JsonDocument document = JsonDocument.Parse(content);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !TryGetString(root, "format", out string format) || format != FormatName
                || !TryGetInt64(root, "version", out long version) || version != FormatVersion
                || !root.TryGetProperty("kdf", out JsonElement kdf) || kdf.ValueKind != JsonValueKind.Object
                || !TryGetString(kdf, "alg", out string algorithm) || algorithm != KdfName
                || !TryGetInt64(kdf, "memoryKiB", out long memory)
                || !TryGetInt64(kdf, "iterations", out long iterations)
                || !TryGetInt64(kdf, "parallelism", out long parallelism)
                || !Argon2Parameters.IsValid(memory, iterations, parallelism)
                || !TryGetBase64(root, "salt", TagLength, out byte[] salt)
                || !TryGetBase64(root, "nonce", NonceLength, out byte[] nonce)
                || !TryGetBase64(root, "wrapped", WrappedLength, out byte[] wrapped))
            {
                return false;
            }

            // The narrowing casts rely on IsValid having accepted the three values above.
            var parameters = new Argon2Parameters((int)memory, (int)iterations, (int)parallelism);
            envelope = new KeyEnvelope(parameters, salt, nonce, wrapped);
            return true;
        } catch (JsonException) {
            return false;
        }
    }

    /// <summary>
    /// The envelope rides beside the database it protects, so a file copy of the data directory
    /// is recoverable and a backup without the envelope is not mistaken for healthy.
    /// </summary>
    internal static string PathFor(string databasePath) {
        // Example: "ledger.db" pairs with "ledger.db.keys".
        return databasePath + ".keys";
    }

    internal static void WriteAtomically(string keysPath, ReadOnlySpan<byte> content, bool replaceExisting) {
        // The temporary file sits in the same directory so that the final Move is a rename and
        // readers see either the old envelope or the new one.
        string temporary = keysPath + ".tmp";
        bool wrote = false;
        try {
            using (var stream = new FileStream(
                temporary,
                replaceExisting ? FileMode.Create : FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                // Set only after the temporary file was opened by this call. If opening fails, for
                // example because CreateNew finds a leftover, that file is not deleted.
                wrote = true;
                stream.Write(content);
                // Flushed to disk before the rename, so the renamed file already holds its full
                // content.
                stream.Flush(flushToDisk: true);
            }

            // With replaceExisting false, both CreateNew and Move refuse an existing target, so an
            // existing envelope is never overwritten.
            File.Move(temporary, keysPath, replaceExisting);
        } catch {
            if (wrote) {
                FileCleanup.DeleteIfPresent(temporary);
            }

            throw;
        }
    }

    /// <summary>
    /// Changing any field, its order or the separator makes every existing envelope fail to unwrap.
    /// Base64 never contains '\n', so fields cannot run into each other, and invariant formatting
    /// keeps the bytes identical across locales.
    /// </summary>
    private static byte[] AssociatedData(Argon2Parameters kdf, byte[] salt, byte[] nonce) {
        // Every header field and both public values rides along: a tampered version, algorithm
        // or cost parameter becomes an authentication failure rather than a weaker key.
        return Encoding.UTF8.GetBytes(string.Join(
            '\n',
            FormatName,
            FormatVersion.ToString(CultureInfo.InvariantCulture),
            KdfName,
            kdf.MemoryKiB.ToString(CultureInfo.InvariantCulture),
            kdf.Iterations.ToString(CultureInfo.InvariantCulture),
            kdf.Parallelism.ToString(CultureInfo.InvariantCulture),
            Convert.ToBase64String(salt),
            Convert.ToBase64String(nonce)));
    }

    private static bool TryGetString(JsonElement parent, string name, out string value) {
        value = string.Empty;
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String) {
            return false;
        }

        value = element.GetString() ?? string.Empty;
        return true;
    }

    private static bool TryGetInt64(JsonElement parent, string name, out long value) {
        value = 0;
        return parent.TryGetProperty(name, out JsonElement element)
               && element.ValueKind == JsonValueKind.Number
               && element.TryGetInt64(out value);
    }

    /// <summary>
    /// Only the exact length the format calls for is accepted, so a truncated file fails here
    /// instead of surviving as a shorter key.
    /// </summary>
    private static bool TryGetBase64(JsonElement parent, string name, int length, out byte[] value) {
        value = Array.Empty<byte>();
        if (!TryGetString(parent, name, out string text)) {
            return false;
        }

        var bytes = new byte[length];
        // The buffer is exactly the expected length, so over-long input fails the decode and short
        // input fails the length check. Example: a 12-byte nonce is 16 base64 characters.
        if (!Convert.TryFromBase64String(text, bytes, out int written) || written != length) {
            return false;
        }

        value = bytes;
        return true;
    }
}
