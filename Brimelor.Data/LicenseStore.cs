using System;
using System.IO;
using System.Text;
using System.Text.Json;
using Brimelor.Core;

namespace Brimelor.Data;

/// <summary>
/// ファイル形式での計算機ライセンスの保管と置き換え。
/// ライセンスは <c>&lt;数値データベースパス&gt;.license</c> に JSON ひとつとして保つ。
/// </summary>
public static class LicenseStore
{
    // ライセンスファイルの大きさの上限。過大なファイルを読み込む前に却下して
    // メモリ上の負荷を防ぐ。
    private const int MaxFileLength = 65536;

    // 画面へ出さないように固定文言にするための文言。
    private const string DamagedFileMessage = "The license file is damaged or not a license file.";
    private const string RefusedContentMessage = "The license is not valid for this program.";

    /// <summary>
    /// 数値データベースパスから対応するライセンスファイルのパスを求める。
    /// </summary>
    public static string PathFor(string databasePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);
        // The suffix is appended, not substituted: "data.db" becomes "data.db.license".
        return databasePath + ".license";
    }

    /// <summary>
    /// 保管場所からライセンスを読み出す。ファイルが無ければ null を返す。読めない
    /// ファイルや形式を識別できないファイルの場合、画面へ出さないように固定文言
    /// だけを示す例外を投げる。
    /// </summary>
    public static ActivationLicense? Read(string databasePath)
    {
        byte[]? content = ReadFile(PathFor(databasePath));
        if (content is null)
        {
            // ファイルが無い場合は購入前の初回状態に戻す。
            return null;
        }

        if (!TryParse(content, out ActivationLicense? license))
        {
            // 画面へ出さないように固定文言だけを示す例外を投げる。
            throw new InvalidDataException(DamagedFileMessage);
        }

        return license;
    }

    /// <summary>
    /// 渡されたバイト列を解析して検証にかけ、通ったときだけ保管場所へ置く。失敗したときは保管場所に何も書かれない。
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
            // 拒否理由の区別を画面へ出さない。
            throw new InvalidDataException(RefusedContentMessage);
        }

        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // 一時ファイルへ書いてから置き換えるので、途中で電源が切れても古いファイルが
        // 残る。
        KeyEnvelope.WriteAtomically(path, content, true);
        return license;
    }

    /// <summary>
    /// ライセンスファイルを読み、判定に渡す共通経路。
    /// ファイルが無い場合は null として <see cref="LicenseVerifier.Status"/> に渡す。
    /// </summary>
    public static LicenseStatus Status(string databasePath, string deviceFingerprint, DateTimeOffset nowUtc)
    {
        byte[]? content = ReadFile(PathFor(databasePath));
        if (content is null)
        {
            return LicenseVerifier.Status(null, deviceFingerprint, nowUtc, LicenseKeys.ProductionPublicKey.Span);
        }

        // 形式を満たさないファイルは Damaged 判定にして判定層に渡す。
        // 指紋と時刻が壊れていてもその判定が保たれるように、先に両者を検証する。この順序が Read と違う点は、画面へ固定文言を
        // 出すか判定結果として機能を止めるかにある。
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
    /// ファイルの内容を、存在しない場合は null として読む。読むのは
    /// <see cref="MaxFileLength"/> を 1 バイト越えるところまでで、上限の判定は呼び出し側に任せる。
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
            // 上限を 1 バイト越えて読む。上限を超えたと分かるためだけの余分な 1 バイト。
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
    /// バイト列を厳格な JSON として解析し、形式・時刻の表現・署名の格式を満たすかを
    /// 判定する。形式を満たさない内容は既定値を補わずに
    /// 拒否し、<paramref name="license"/> に何も入れない。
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
            // 重複プロパティを弾いて、読み取り側と保管側が常に同じように解ることを使う。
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
            // JsonElement の取り出し種別の食い違いを、形式を満たさない内容の拒否にまとめる。
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// 子要素のうち文字列要素に値があるかを判定する。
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
    /// 子要素のうち整数要素に値があるかを判定する。
    /// 小数点付きの要素や真偽値は整数要素に含めない。
    /// </summary>
    private static bool TryGetInt64(JsonElement parent, string name, out long value)
    {
        value = 0;
        return parent.TryGetProperty(name, out JsonElement element)
            && element.ValueKind == JsonValueKind.Number
            && element.TryGetInt64(out value);
    }

    /// <summary>
    /// 署名の文字列を 64 バイトの生バイト列に戻す。64 バイトの
    /// 生バイト列を符号化した文字列のうち、戻したバイト列を符号化し直すと元の文字列と
    /// 完全に一致するものだけを受理する。これで、書式は違うが検証する者には同じ
    /// 署名が通って見える、という化かし方の経路を避ける。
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
