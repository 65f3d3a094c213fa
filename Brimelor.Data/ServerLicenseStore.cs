using System.Text;
using Brimelor.Core;

namespace Brimelor.Data;

/// <summary>
/// The server installation's signed license file: its exact location next to the database and the way the
/// program reads, installs, and judges it.
/// </summary>
/// <remarks>
/// <para>
/// The file is a fixed part of the product's data contract because hosting is a deployment concern: the file
/// must be backed up, copied and reinstalled together with its database, which is only guessable while the rule
/// is "the database file's name plus the suffix <c>.serverlicense</c>".
/// </para>
/// <para>
/// Installation verifies first and then replaces the file atomically through the same publish used for the key
/// envelope, so a crash or a full disk leaves the old license (or nothing) and never a torn file. An installed
/// license is always a <em>verified</em> license — a file that verifies nothing is not installed, because then
/// the application would appear licensed while the trust anchor refuses it.
/// </para>
/// </remarks>
public static class ServerLicenseStore
{
    /// <summary>
    /// The longest the license file may be; 64 kilobytes bounds hostile sizes.
    /// </summary>
    private const int MaxFileLength = 64 * 1024;

    private const string DamagedFileMessage =
        "The server license file is damaged or not a server license file.";

    private const string RefusedContentMessage =
        "The server license is not valid for this program.";

    /// <summary>The exact license-file location for a database file.</summary>
    /// <exception cref="ArgumentException"><paramref name="databasePath"/> is blank.</exception>
    public static string PathFor(string databasePath)
    {
        // A null or empty path throws before any file is touched.
        ArgumentException.ThrowIfNullOrEmpty(databasePath);
        // For "shop.db" this gives "shop.db.serverlicense" in the same directory.
        return databasePath + ".serverlicense";
    }

    /// <summary>
    /// The installed license's encoded text, or <see langword="null"/> when no license file exists (a
    /// no-license installation). An exists-but-unreadable file fails the read as-is; an oversized or
    /// undecodable file is reported as damaged. The text is returned exactly as installed — validity checking
    /// is <see cref="Status"/>'s job.
    /// </summary>
    public static string? ReadEncoded(string databasePath)
    {
        var path = PathFor(databasePath);
        var content = ReadFile(path);
        if (content is null)
        {
            return null;
        }

        // ReadFile returns at most 65,537 bytes, so a length above 65,536 means the file was
        // larger than allowed.
        if (content.Length > MaxFileLength)
        {
            throw new InvalidDataException(DamagedFileMessage);
        }

        try
        {
            // Invalid UTF-8 throws instead of being replaced, so damaged bytes never become text.
            // An empty file yields an empty string, not null.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(content);
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException(DamagedFileMessage);
        }
    }

    /// <summary>
    /// The installed license parsed, or <see langword="null"/> when no file is installed.
    /// A hostile size, undecodable text and a non-license envelope are all reported as a damaged
    /// file — it is the same thing to the reader: unusable.
    /// </summary>
    public static ServerLicense? Read(string databasePath)
    {
        var encoded = ReadEncoded(databasePath);
        if (encoded is null)
        {
            return null;
        }

        // Only the envelope is parsed here; the signature, device and dates are not judged.
        if (!ServerLicense.TryParse(encoded, out ServerLicense license))
        {
            throw new InvalidDataException(DamagedFileMessage);
        }

        return license;
    }

    /// <summary>
    /// Installs the encoded license for the database: it must parse and carry a valid trust signature, only then
    /// is the file written atomically (<c>flushToDisk: true</c>), so a refused or half-done install leaves the old
    /// file intact. <paramref name="encoded"/> is stored exactly.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="encoded"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">
    /// The envelope does not parse or its trust signature is invalid; <b>the file is left untouched</b>.
    /// </exception>
    public static ServerLicense Install(string databasePath, string encoded)
    {
        // The path is computed first, so an empty database path is reported before a null license
        // text.
        var path = PathFor(databasePath);
        ArgumentNullException.ThrowIfNull(encoded);

        // Only parsing and the trust signature are checked; device and dates are left to Status. A
        // signed license for another machine, or one outside its dates, can still be installed.
        if (!ServerLicense.TryParse(encoded, out ServerLicense license)
            || !ServerLicenseVerifier.VerifySignature(license))
        {
            throw new InvalidDataException(RefusedContentMessage);
        }

        // A bare file name has no directory part and is written in the current directory.
        // CreateDirectory does nothing when the directory already exists.
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // GetBytes writes no byte-order mark, so the stored bytes decode back to exactly the
        // installed text.
        KeyEnvelope.WriteAtomically(path, Encoding.UTF8.GetBytes(encoded), replaceExisting: true);
        return license;
    }

    /// <summary>
    /// The startup decision: a missing file is <see cref="ServerLicenseStatus.Missing"/>; a file that does not
    /// parse is <see cref="ServerLicenseStatus.Invalid"/>; otherwise the verifier judges the license.
    /// <paramref name="nowUtc"/> is the UTC instant used for every date judgment; the caller must read it once per
    /// operation so the `not before` and `expires` decisions agree. <paramref name="deviceFingerprint"/> is the
    /// canonical fingerprint this machine presents.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="deviceFingerprint"/> is blank or not canonical, or
    /// <paramref name="nowUtc"/> is not in UTC (offset 0).</exception>
    /// <exception cref="IOException">The file exists but cannot be read; the caller decides what that means.</exception>
    public static ServerLicenseStatus Status(string databasePath, string deviceFingerprint, DateTimeOffset nowUtc)
    {
        var path = PathFor(databasePath);
        var content = ReadFile(path);
        if (content is null)
        {
            return ServerLicenseStatus.Missing;
        }

        if (!TryParseText(content, out ServerLicense license))
        {
            // A damaged file still refuses the caller's invalid inputs before it is reported.
            DeviceFingerprint.Validate(deviceFingerprint);
            // The offset must be exactly zero: 12:00+02:00 is refused even though it names a valid
            // instant.
            if (nowUtc.Offset != TimeSpan.Zero)
            {
                throw new ArgumentException("Time must be in UTC (offset 0).", nameof(nowUtc));
            }

            return ServerLicenseStatus.Invalid;
        }

        return ServerLicenseVerifier.Verify(license, deviceFingerprint, nowUtc);
    }

    /// <summary>
    /// The file's content, or <see langword="null"/> when the file is absent. Reading stops one byte past
    /// <see cref="MaxFileLength"/>, so an oversized file is recognizable without being read whole. An
    /// exists-but-unreadable entry throws; a file with no content at all is returned as an empty array.
    /// </summary>
    private static byte[]? ReadFile(string path)
    {
        FileStream stream;
        try
        {
            // FileShare.Read lets other readers open the file at the same time, but not writers.
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        using (stream)
        {
            // Reading one byte over the limit, 65,537 in all, is enough to tell an oversized file
            // from one exactly at the limit.
            var buffer = new byte[MaxFileLength + 1];
            var total = 0;
            int read;
            // Read may return fewer bytes than asked, so the loop continues until the buffer is
            // full or the stream ends.
            while (total < buffer.Length
                   && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }

            return buffer.AsSpan(0, total).ToArray();
        }
    }

    /// <summary>
    /// The license parsed from file content for judgment; empty, oversized and undecodable content are reported
    /// as rejection, never as success.
    /// </summary>
    private static bool TryParseText(byte[] content, out ServerLicense license)
    {
        license = null!;
        // An empty file counts as Invalid here, while ReadEncoded returns it as an empty string.
        if (content.Length == 0 || content.Length > MaxFileLength)
        {
            return false;
        }

        string text;
        try
        {
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(content);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        return ServerLicense.TryParse(text, out license);
    }
}
