using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Brimelor.Core;

namespace Brimelor.Data;

/// <summary>
/// Stores and replaces the machine licence as a file.
/// The licence is kept as one JSON document in <c>&lt;database path&gt;.license</c>.
/// </summary>
public static class LicenseStore
{
    // The largest licence file accepted. An oversized file is refused before it is read, so it
    // cannot load memory.
    private const int MaxFileLength = 65536;

    // Fixed messages, so that no detail reaches the screen.
    private const string DamagedFileMessage = "The license file is damaged or not a license file.";
    private const string RefusedContentMessage = "The license is not valid for this program.";

    /// <summary>
    /// The path of the licence file that belongs to the database path.
    /// </summary>
    public static string PathFor(string databasePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);
        // The suffix is appended, not substituted: "data.db" becomes "data.db.license".
        return databasePath + ".license";
    }

    /// <summary>
    /// Reads the stored licence; null when there is no file. A file that cannot be read or
    /// whose format is not recognised throws an exception that carries only a fixed message,
    /// so no detail reaches the screen.
    /// </summary>
    public static ActivationLicense? Read(string databasePath)
    {
        byte[]? content = ReadFile(PathFor(databasePath));
        if (content is null)
        {
            // No file means the first state, before any purchase.
            return null;
        }

        if (!TryParse(content, out ActivationLicense? license))
        {
            // Only the fixed message is thrown, so no detail reaches the screen.
            throw new InvalidDataException(DamagedFileMessage);
        }

        return license;
    }

    /// <summary>
    /// Parses and verifies the given bytes and stores them only when they pass. On failure nothing is written.
    /// </summary>
    public static ActivationLicense Install(string databasePath, byte[] content)
    {
        // The path is resolved first, so an empty database path is reported before a null content.
        string path = PathFor(databasePath);
        ArgumentNullException.ThrowIfNull(content);
        // Install checks only the format and the signature; device binding and expiry are judged
        // later by Status.
        if (!TryParse(content, out ActivationLicense? license)
            || !LicenseVerifier.VerifySignature(license))
        {
            // Which reason refused it is not shown on screen.
            throw new InvalidDataException(RefusedContentMessage);
        }

        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Written to a temporary file and then swapped in, so a power cut part way leaves the old
        // file in place.
        KeyEnvelope.WriteAtomically(path, content, true);
        return license;
    }

    /// <summary>
    /// The common path that reads the licence file and hands it to the verdict.
    /// A missing file is passed to <see cref="LicenseVerifier.Status"/> as null.
    /// </summary>
    public static LicenseStatus Status(string databasePath, string deviceFingerprint, DateTimeOffset nowUtc)
    {
        byte[]? content = ReadFile(PathFor(databasePath));
        if (content is null)
        {
            return LicenseVerifier.Status(null, deviceFingerprint, nowUtc, LicenseKeys.ProductionPublicKey.Span);
        }

        // A file whose format does not hold becomes the Damaged verdict.
        // The fingerprint and the time are validated first, so bad arguments are refused as they are for a sound file. Unlike Read,
        // which throws a fixed message for the screen, a damaged file here is a verdict that stops the features.
        if (!TryParse(content, out ActivationLicense? license))
        {
            DeviceFingerprint.Validate(deviceFingerprint);
            if (nowUtc.Offset != TimeSpan.Zero)
            {
                throw new ArgumentException("Time must be in UTC (offset 0).", nameof(nowUtc));
            }

            return LicenseStatus.Damaged;
        }

        return LicenseVerifier.Status(license, deviceFingerprint, nowUtc, LicenseKeys.ProductionPublicKey.Span);
    }

    /// <summary>
    /// Reads the file's content, or null when it does not exist. Reading stops one byte past
    /// <see cref="MaxFileLength"/>; the caller judges the limit.
    /// </summary>
    private static byte[]? ReadFile(string path)
    {
        FileStream stream;
        try
        {
            // FileShare.Read lets other readers open the file at the same time but refuses writers
            // while it is open.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (FileNotFoundException)
        {
            // Only a missing file or folder counts as "no license"; other I/O errors such as
            // denied access propagate to the caller.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        using (stream)
        {
            // One byte past the limit is read, only to tell that the limit was exceeded.
            var buffer = new byte[MaxFileLength + 1];
            int used = 0;
            // At most MaxFileLength + 1 bytes are read. A 70000-byte file comes back as 65537
            // bytes and TryParse rejects it; a file of exactly 65536 bytes passes the size check.
            while (used < buffer.Length)
            {
                int read = stream.Read(buffer, used, buffer.Length - used);
                if (read <= 0)
                {
                    break;
                }

                used += read;
            }

            return buffer.AsSpan(0, used).ToArray();
        }
    }

    /// <summary>
    /// Parses the bytes as strict JSON and checks the format, the time values and the
    /// signature's form. Content that does not hold is refused without filling in defaults,
    /// and nothing is put in <paramref name="license"/>.
    /// </summary>
    private static bool TryParse(byte[] content, out ActivationLicense? license)
    {
        license = null;
        // An empty file is treated as damaged, not as missing.
        if (content.Length == 0 || content.Length > MaxFileLength)
        {
            return false;
        }

        try
        {
            // Duplicate properties are refused, so the reader and the store always read the same values.
            var options = new JsonDocumentOptions { AllowDuplicateProperties = false };
            using JsonDocument document = JsonDocument.Parse(content, options);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!root.TryGetProperty("format", out JsonElement format)
                || format.ValueKind != JsonValueKind.Number
                || !format.TryGetInt32(out int formatValue)
                || formatValue != 1)
            {
                return false;
            }

            if (!TryGetString(root, "licenseId", out string licenseId)
                || !TryGetString(root, "deviceFingerprint", out string deviceFingerprint)
                || !TryGetInt64(root, "issuedAt", out long issuedAtMillis)
                || !root.TryGetProperty("expiresAt", out JsonElement expiresAt)
                || !TryGetString(root, "signature", out string signatureText)
                || !TryDecodeSignature(signatureText, out byte[] signature))
            {
                return false;
            }

            DateTimeOffset? expiresAtUtc;
            if (expiresAt.ValueKind == JsonValueKind.Null)
            {
                expiresAtUtc = null;
            }
            else if (expiresAt.ValueKind == JsonValueKind.Number && expiresAt.TryGetInt64(out long expiresMillis))
            {
                // Out-of-range milliseconds make FromUnixTimeMilliseconds throw
                // ArgumentOutOfRangeException. The ArgumentException catch below turns that into a
                // rejection, e.g. for long.MaxValue.
                expiresAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(expiresMillis);
            }
            else
            {
                return false;
            }

            // Properties other than the ones read above are ignored and do not cause rejection.
            license = new ActivationLicense(
                licenseId,
                deviceFingerprint,
                DateTimeOffset.FromUnixTimeMilliseconds(issuedAtMillis),
                expiresAtUtc,
                signature);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            // A JsonElement read as the wrong kind is refused like any other malformed content.
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether the named child holds a string value.
    /// </summary>
    private static bool TryGetString(JsonElement parent, string name, out string value)
    {
        value = string.Empty;
        if (!parent.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        // An empty string counts as a present value here.
        value = element.GetString()!;
        return true;
    }

    /// <summary>
    /// Whether the named child holds an integer value.
    /// Numbers with a fraction and booleans are not integers.
    /// </summary>
    private static bool TryGetInt64(JsonElement parent, string name, out long value)
    {
        value = 0;
        return parent.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out value);
    }

    /// <summary>
    /// Decodes the signature text into its 64 raw bytes. Only text that re-encodes to
    /// exactly the same string is accepted, which closes the path where differently written
    /// text would pass as the same signature.
    /// </summary>
    private static bool TryDecodeSignature(string text, out byte[] signature)
    {
        signature = Array.Empty<byte>();
        // The buffer is larger than 64 bytes on purpose: text that decodes to 65–67 bytes still
        // decodes and is then rejected by the length check, and anything longer fails to decode at
        // all.
        var raw = new byte[67];
        if (!Convert.TryFromBase64String(text, raw, out int written) || written != 64)
        {
            return false;
        }

        byte[] decoded = raw.AsSpan(0, written).ToArray();
        // Only the canonical encoding is accepted. 64 bytes always encode to 88 characters ending
        // in "==", so added whitespace, a missing pad or non-zero trailing bits fail this
        // comparison.
        if (!string.Equals(Convert.ToBase64String(decoded), text, StringComparison.Ordinal))
        {
            return false;
        }

        signature = decoded;
        return true;
    }
}
