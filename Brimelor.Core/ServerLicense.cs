using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Brimelor.Core;

/// <summary>
/// A decoded activation file, before its signature has been verified.
/// </summary>
/// <remarks>
/// A file is <c>&lt;payload&gt;.&lt;signature&gt;</c>, both base64url without padding; the
/// signature is 64 bytes, so it is always 86 characters. This type does not read a file, does not
/// know which device it is checking, and does not decide whether to trust it. That split is the
/// point: Core stays runnable everywhere and trusts nothing.
///
/// The payload bytes are what the server signed, so the signature is checked over those bytes —
/// not over a re-encoding of the parsed fields. Field shapes here mirror the server's mint code
/// exactly (device, store, branch, sub, plan, seats, exp, iat, optional ends).
/// </remarks>
public sealed class ServerLicense
{
    /// <summary>The signature is an Ed25519 signature; it is always exactly this many bytes.</summary>
    public const int SignatureLength = 64;

    /// <summary>
    /// Caps the decoded payload. A real payload is well under a kilobyte; the cap only refuses
    /// absurd input before the JSON is parsed.
    /// </summary>
    public const int MaxPayloadBytes = 8192;

    private readonly string _payloadText;
    private readonly byte[] _payloadBytes;

    /// <summary>
    /// Creates a decoded license without verifying its signature.
    /// </summary>
    /// <param name="device">The lowercase hex SHA-256 device fingerprint.</param>
    /// <param name="store">The store name, if the file carries one.</param>
    /// <param name="branch">The branch name, if the file carries one.</param>
    /// <param name="sub">An opaque identity suggestion; may be empty.</param>
    /// <param name="plan">The license plan.</param>
    /// <param name="seats">The seat count.</param>
    /// <param name="endsAtUtc">When a subscription lapses, if one is recorded.</param>
    /// <param name="expiresAtUtc">When this file stops being usable.</param>
    /// <param name="issuedAtUtc">When this file was issued.</param>
    /// <param name="signature">The 64-byte signature over <paramref name="payloadText"/>.</param>
    /// <param name="payloadText">The signed payload text, verified over its UTF-8 bytes.</param>
    public ServerLicense(string device, string store, string branch, string sub, string plan,
        long seats, DateTimeOffset? endsAtUtc, DateTimeOffset expiresAtUtc, DateTimeOffset issuedAtUtc,
        byte[] signature, string payloadText)
    {
        ArgumentNullException.ThrowIfNull(device);
        var trimmedDevice = device.Trim();
        if (trimmedDevice.Length == 0)
            throw new ArgumentException(
                "The device must not be empty or whitespace.", nameof(device));
        DeviceFingerprint.Validate(trimmedDevice);
        RequireWholeMillisecondUtc(issuedAtUtc, nameof(issuedAtUtc), "issue");
        RequireWholeMillisecondUtc(expiresAtUtc, nameof(expiresAtUtc), "expiry");
        if (expiresAtUtc.ToUnixTimeMilliseconds() <= issuedAtUtc.ToUnixTimeMilliseconds())
            throw new ArgumentException(
                "The expiry time must be later than the issue time.", nameof(expiresAtUtc));
        if (endsAtUtc is { } endsAt)
        {
            RequireWholeMillisecondUtc(endsAt, nameof(endsAtUtc), "end");
            if (endsAt.ToUnixTimeMilliseconds() <= issuedAtUtc.ToUnixTimeMilliseconds())
                throw new ArgumentException(
                    "The end time must be later than the issue time.", nameof(endsAtUtc));
        }

        ArgumentNullException.ThrowIfNull(signature);
        if (signature.Length != SignatureLength)
            throw new ArgumentException(
                $"The signature must be {SignatureLength} bytes.", nameof(signature));
        ArgumentNullException.ThrowIfNull(payloadText);

        Device = trimmedDevice;
        Store = store;
        Branch = branch;
        Sub = sub;
        Plan = plan;
        Seats = seats;
        EndsAtUtc = endsAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        IssuedAtUtc = issuedAtUtc;
        Signature = signature.ToArray();

        _payloadText = payloadText;
        _payloadBytes = TryDecodeBase64(payloadText, MaxPayloadBytes, out var payloadBytes)
            ? payloadBytes
            : Encoding.UTF8.GetBytes(payloadText);
    }

    /// <summary>Gets the device this file claims to be for; compared, not trusted.</summary>
    public string Device { get; }

    /// <summary>Gets the store this file claims to be for, if the file carries one.</summary>
    public string? Store { get; }

    /// <summary>Gets the branch this file claims to be for, if the file carries one.</summary>
    public string? Branch { get; }

    /// <summary>Gets an opaque identity suggestion; may be empty.</summary>
    public string Sub { get; }

    /// <summary>Gets the license plan.</summary>
    public string Plan { get; }

    /// <summary>Gets the seat count.</summary>
    public long Seats { get; }

    /// <summary>Gets when a subscription lapses, if one is recorded.</summary>
    public DateTimeOffset? EndsAtUtc { get; }

    /// <summary>Gets when this file stops being usable.</summary>
    public DateTimeOffset ExpiresAtUtc { get; }

    /// <summary>Gets when this file was issued.</summary>
    public DateTimeOffset IssuedAtUtc { get; }

    /// <summary>Gets the 64-byte signature over the signed payload bytes.</summary>
    public ReadOnlyMemory<byte> Signature { get; }

    /// <summary>Returns the exact payload bytes the server signed.</summary>
    public byte[] SignedMessage()
    {
        return _payloadBytes.ToArray();
    }

    /// <summary>
    /// Returns the file form: <c>&lt;payload&gt;.&lt;signature&gt;</c>. Re-encoding the parsed
    /// fields would not reproduce either input byte-for-byte — JSON key order is the server's
    /// choice — so this returns what was actually parsed, not a fresh encoding.
    /// </summary>
    public string Encoded()
    {
        return _payloadText + "." + Base64Url.EncodeToString(Signature.Span);
    }

    /// <summary>
    /// Tries to decode a <c>&lt;payload&gt;.&lt;signature&gt;</c> file. A wrong count of dots, a
    /// payload that is not base64url JSON, or a body that is not exactly one object, is a refusal —
    /// never a partial read. Duplicate keys are refused: JSON is a trap, and a second
    /// <c>"exp"</c> is not something a caller may silently win with.
    /// </summary>
    /// <remarks>
    /// The JSON body is the bundle file itself: one object with <c>device</c>, <c>sub</c>,
    /// <c>plan</c>, <c>seats</c>, <c>iat</c>, <c>exp</c>, and an optional <c>ends</c>.
    /// </remarks>
    public static bool TryParse(string? text, out ServerLicense? license)
    {
        license = null;
        if (text is null)
            return false;

        var dot = text.IndexOf('.');
        if (dot <= 0 || dot == text.Length - 1 || text.IndexOf('.', dot + 1) >= 0)
            return false;

        var payloadText = text[..dot];
        var signatureText = text[(dot + 1)..];

        if (!TryDecodePayload(payloadText, out var payloadBytes))
            return false;
        if (!TryDecodeSignature(signatureText, out var signature))
            return false;

        try
        {
            using var document = JsonDocument.Parse(payloadBytes,
                new JsonDocumentOptions { AllowDuplicateProperties = false });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !TryGetRequiredString(root, "device", out var device)
                || !TryGetOptionalString(root, "store", out var store)
                || !TryGetOptionalString(root, "branch", out var branch)
                || !TryGetOptionalString(root, "sub", out var sub)
                || !TryGetOptionalString(root, "plan", out var plan)
                || !TryGetInt64(root, "seats", out var seats)
                || !TryGetOptionalInt64(root, "ends", out var ends)
                || !TryGetInt64(root, "exp", out var exp)
                || !TryGetInt64(root, "iat", out var iat))
            {
                return false;
            }

            var issuedAt = FromUnixTime(iat);
            var expiresAt = FromUnixTime(exp);
            DateTimeOffset? endsAt = ends is { } endsSeconds
                ? FromUnixTime(endsSeconds)
                : null;

            license = new ServerLicense(device, store, branch, sub, plan, seats, endsAt,
                expiresAt, issuedAt, signature, payloadText);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static void RequireWholeMillisecondUtc(DateTimeOffset value, string paramName, string description)
    {
        BusinessCalendar.RequireUtc(value, paramName);
        if (value < DateTimeOffset.UnixEpoch)
            throw new ArgumentOutOfRangeException(paramName,
                "The " + description + " time must not be before the Unix epoch.");
        if (value.UtcTicks % TimeSpan.TicksPerMillisecond != 0)
            throw new ArgumentOutOfRangeException(paramName,
                "The " + description + " time is in whole milliseconds.");
    }

    private static bool TryDecodePayload(string text, out byte[] payload)
    {
        payload = Array.Empty<byte>();
        if (text.Length == 0)
            return false;
        if (!TryDecodeBase64(text, MaxPayloadBytes, out var decoded))
            return false;
        payload = decoded;
        return true;
    }

    private static bool TryDecodeSignature(string text, out byte[] signature)
    {
        signature = Array.Empty<byte>();
        if (text.Length == 0)
            return false;
        if (!TryDecodeBase64(text, SignatureLength + 1, out var decoded)
            || decoded.Length != SignatureLength)
        {
            return false;
        }
        signature = decoded;
        return true;
    }

    private static bool TryDecodeBase64(string text, int maxBytes, out byte[] decoded)
    {
        decoded = Array.Empty<byte>();
        if (text.Length == 0)
            return false;

        // Byte-for-byte round trip: base64url, then standard base64, is accepted only when
        // re-encoding what it produced gives back exactly the same text.
        byte[] buffer = new byte[maxBytes];
        var status = Base64Url.DecodeFromChars(text.AsSpan(), buffer, out var consumed, out var written, true);
        if (status == OperationStatus.Done)
        {
            var candidate = buffer.AsSpan(0, written).ToArray();
            if (string.Equals(Base64Url.EncodeToString(candidate), text, StringComparison.Ordinal))
            {
                decoded = candidate;
                return true;
            }
        }

        if (Convert.TryFromBase64String(text, buffer, out written))
        {
            var candidate = buffer.AsSpan(0, written).ToArray();
            if (string.Equals(Convert.ToBase64String(candidate), text, StringComparison.Ordinal))
            {
                decoded = candidate;
                return true;
            }
        }

        return false;
    }

    private static bool TryGetRequiredString(JsonElement parent, string name, out string value)
    {
        value = string.Empty;
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
            return false;
        // GetString throws on a null string value; the kind check above makes it safe.
        var text = element.GetString();
        value = text!;
        return true;
    }

    private static DateTimeOffset FromUnixTime(long value)
    {
        // Values from 10^11 upwards are read as milliseconds, smaller ones as seconds.
        return value >= 100_000_000_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(value)
            : DateTimeOffset.FromUnixTimeSeconds(value);
    }

    private static bool TryGetOptionalString(JsonElement parent, string name, out string? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
            return true;
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var number))
        {
            value = number.ToString(CultureInfo.InvariantCulture);
            return true;
        }
        if (element.ValueKind != JsonValueKind.String)
            return false;
        // GetString throws on a null string value; the kind check above makes it safe.
        var text = element.GetString();
        value = text!;
        return true;
    }

    private static bool TryGetInt64(JsonElement parent, string name, out long value)
    {
        value = 0;
        return parent.TryGetProperty(name, out var element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out value);
    }

    private static bool TryGetOptionalInt64(JsonElement parent, string name, out long? value)
    {
        value = null;
        if (!parent.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
            return true;
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out var number))
            return false;
        value = number;
        return true;
    }
}
