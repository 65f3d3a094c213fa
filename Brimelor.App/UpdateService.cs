using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json;
using Brimelor.Core;
using Brimelor.Data;

using Brimelor.App.Services;

namespace Brimelor.App;

/// <summary>
/// Checks the server for a release and, when one is there, downloads its package into a file
/// of its own and checks its hash and its signature. It never installs: a copy in use cannot
/// replace its own files, so the install is left to <see cref="VelopackUpdateInstaller"/>.
/// Every argument is required.
/// </summary>
public sealed class UpdateService : IUpdateService
{
    /// <summary>
    /// A manifest is a few hundred bytes. This bounds what is read from a server, so a body
    /// that keeps growing is not held in memory without limit.
    /// </summary>
    private const int MaxManifestBytes = 64 * 1024;

    /// <summary>
    /// Used both as the file's write buffer and as the read chunk: 80 × 1,024 = 81,920 bytes.
    /// </summary>
    private const int CopyBufferBytes = 80 * 1024;

    private readonly HttpClient _http;
    private readonly Uri _serverBaseUrl;
    private readonly ReleaseVersion _currentVersion;
    private readonly string _databasePath;
    private readonly string _downloadDirectory;
    private readonly IAuthenticodeCheck _authenticode;

    /// <summary>The version the running copy would install over, read for the day's report.</summary>
    public ReleaseVersion CurrentVersion => _currentVersion;

    /// <summary>
    /// The base URL is stored with a trailing slash added when it lacks one. Every reference
    /// argument throws ArgumentNullException when null.
    /// </summary>
    public UpdateService(
        HttpClient http,
        Uri serverBaseUrl,
        ReleaseVersion currentVersion,
        string databasePath,
        string downloadDirectory,
        IAuthenticodeCheck authenticode)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        ArgumentNullException.ThrowIfNull(serverBaseUrl);
        _currentVersion = currentVersion;
        _databasePath = databasePath ?? throw new ArgumentNullException(nameof(databasePath));
        _downloadDirectory = downloadDirectory ?? throw new ArgumentNullException(nameof(downloadDirectory));
        _authenticode = authenticode ?? throw new ArgumentNullException(nameof(authenticode));
        var text = serverBaseUrl.ToString();
        // Without the slash, a relative path replaces the last segment. For example, a base ending
        // in /api resolves releases/latest to /releases/latest and drops api, while /api/ gives
        // /api/releases/latest.
        _serverBaseUrl = text.EndsWith('/') ? serverBaseUrl : new Uri(text + "/", UriKind.Absolute);
    }

    /// <summary>
    /// Every failure comes back as an UpdateCheckResult. The only thing that escapes is
    /// cancellation through this token. A manifest that fails its checks never reaches the
    /// download.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAndDownloadAsync(CancellationToken cancellationToken)
    {
        // This stops before any request is sent when the check is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();

        // 1. Ask the server which release is current.
        byte[] manifestBody;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_serverBaseUrl, "releases/latest"));
            // ResponseHeadersRead leaves the body unread here, so MaxManifestBytes can be enforced
            // while it streams in.
            using var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // This is tested before the body is read, so a 404 costs no body download.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // Nothing published yet.
                return Result(UpdateOutcome.NoRelease, "لا توجد نسخة جديدة منشورة");
            }

            // The body is read for non-200 replies too, so a refusal message can be shown. It is
            // null once it would exceed MaxManifestBytes.
            var body = await ReadLimitedAsync(response.Content, cancellationToken).ConfigureAwait(false);

            // The server's own refusals carry a message to show; everything else stays vague.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // An oversized refusal body has no message to show, so it falls back to Failed.
                var message = body is null ? null : ServerMessage(body);
                return message is null
                    ? Result(UpdateOutcome.Failed, "تعذّر التحقق من التحديث الآن؛ يعمل البرنامج بنسخته الحالية")
                    : Result(UpdateOutcome.ServerError, message);
            }

            // A 200 body over the limit counts as untrusted (Rejected), not as a network failure.
            if (body is null)
            {
                return Result(UpdateOutcome.Rejected, "رُفض التحديث لأنه غير موثوق؛ يعمل البرنامج بنسخته الحالية");
            }

            manifestBody = body;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The check was cancelled, so there is no result to give back; let the caller see that.
            throw;
        }
        catch (Exception)
        {
            return Result(UpdateOutcome.Failed, "تعذّر التحقق من التحديث الآن؛ يعمل البرنامج بنسخته الحالية");
        }

        // 2. Parse the manifest, then check its product, channel and signature before trusting it.
        ReleaseManifest manifest;
        try
        {
            // Null means the body is not a valid manifest. Any other exception from staging is
            // reported as Failed below.
            var verified = ParseAndVerify(manifestBody);
            if (verified is null)
            {
                return Result(UpdateOutcome.Rejected, "رُفض التحديث لأنه غير موثوق؛ يعمل البرنامج بنسخته الحالية");
            }

            manifest = verified;
        }
        catch (Exception)
        {
            return Result(UpdateOutcome.Failed, "تعذّر التحقق من التحديث الآن؛ يعمل البرنامج بنسخته الحالية");
        }

        // Product and channel must match ordinally, and the signature must hold, before the
        // version is looked at. An unverified manifest can therefore never report UpToDate.
        if (!string.Equals(manifest.Product, "brimelor-pos", StringComparison.Ordinal)
            || !string.Equals(manifest.Channel, "stable", StringComparison.Ordinal)
            || !ReleaseVerifier.VerifySignature(manifest))
        {
            return Result(UpdateOutcome.Rejected, "رُفض التحديث لأنه غير موثوق؛ يعمل البرنامج بنسخته الحالية");
        }

        // UpToDate carries the manifest but no package path, since nothing was downloaded.
        if (!ReleaseVerifier.IsNewer(manifest, _currentVersion))
        {
            return new UpdateCheckResult(UpdateOutcome.UpToDate, "البرنامج محدّث بآخر نسخة", manifest, null);
        }

        // The package URL must be absolute and use HTTPS.
        if (!Uri.TryCreate(manifest.PackageUrl, UriKind.Absolute, out var packageUri)
            || packageUri.Scheme != Uri.UriSchemeHttps)
        {
            return Result(UpdateOutcome.Rejected, "رُفض التحديث لأنه غير موثوق؛ يعمل البرنامج بنسخته الحالية");
        }

        // The raw bytes are passed on so staging stores the same body that was parsed and checked
        // here.
        return await DownloadAsync(manifest, packageUri, manifestBody, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The part of a check that writes a file: the package into a file of its own name, then
    /// its hash and its signature before its manifest is taken into staging. A check that stops
    /// at any step deletes the package it wrote.
    /// </summary>
    private async Task<UpdateCheckResult> DownloadAsync(
        ReleaseManifest manifest,
        Uri packageUri,
        byte[] manifestBody,
        CancellationToken cancellationToken)
    {
        // A name of its own, so a check never writes over a file another one left behind.
        var packagePath = Path.Combine(
            _downloadDirectory,
            string.Create(
                CultureInfo.InvariantCulture,
                $"{manifest.Product}-{manifest.Version}-{Guid.NewGuid():N}.nupkg"));
        // This is set only after Stage returns. Every other exit, including a thrown cancellation,
        // deletes the package in the finally block.
        var staged = false;
        try
        {
            Directory.CreateDirectory(_downloadDirectory);

            using (var request = new HttpRequestMessage(HttpMethod.Get, packageUri))
            using (var response = await _http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false))
            {
                // Any status but 200 is a Failed download, not a rejection.
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return Result(UpdateOutcome.Failed, "تعذّر التحقق من التحديث الآن؛ يعمل البرنامج بنسخته الحالية");
                }

                // False means the body ran past the signed size. A body shorter than the signed
                // size still passes this step.
                if (!await CopyToFileAsync(response.Content, packagePath, manifest.PackageSize, cancellationToken)
                        .ConfigureAwait(false))
                {
                    return Result(UpdateOutcome.HashMismatch, "الملف المنزّل تالف أو عُبث به؛ لم يُثبَّت شيء");
                }
            }

            // This runs on the closed file, because CopyToFileAsync disposes its stream before
            // returning.
            if (!UpdateStore.MatchesPackage(manifest, packagePath))
            {
                return Result(UpdateOutcome.HashMismatch, "الملف المنزّل تالف أو عُبث به؛ لم يُثبَّت شيء");
            }

            // A signature check that fails outright counts as an invalid signature.
            AuthenticodeStatus authenticode;
            try
            {
                authenticode = _authenticode.Check(packagePath);
            }
            catch (Exception)
            {
                return Result(UpdateOutcome.AuthenticodeInvalid, "توقيع ملف التحديث غير صالح؛ لم يُثبَّت شيء");
            }

            // Only Invalid stops the package. Any other status lets it through to staging.
            if (authenticode == AuthenticodeStatus.Invalid)
            {
                return Result(UpdateOutcome.AuthenticodeInvalid, "توقيع ملف التحديث غير صالح؛ لم يُثبَّت شيء");
            }

            // If Stage throws, staged stays false, the result is Failed, and the package is
            // deleted.
            var staging = UpdateStore.Stage(_databasePath, manifestBody);
            staged = true;
            return new UpdateCheckResult(
                UpdateOutcome.Ready,
                "نسخة جديدة جاهزة، وستُثبَّت بعد إغلاق الفاتورة المفتوحة",
                staging,
                packagePath);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The check was cancelled, so there is no result to give back; let the caller see that.
            throw;
        }
        catch (Exception)
        {
            return Result(UpdateOutcome.Failed, "تعذّر التحقق من التحديث الآن؛ يعمل البرنامج بنسخته الحالية");
        }
        finally
        {
            if (!staged)
            {
                TryDeletePackage(packagePath);
            }
        }
    }

    /// <summary>
    /// Parses a manifest body by staging it in a throwaway directory; a body that is not a
    /// valid manifest gives null.
    /// </summary>
    private static ReleaseManifest? ParseAndVerify(byte[] body)
    {
        // Staged in a directory of its own, which is removed again afterwards.
        var directory = Path.Combine(
            Path.GetTempPath(),
            "brimelor-update-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            // Staging is reused as the parser. InvalidDataException means "not a manifest"; any
            // other exception propagates to the caller.
            return UpdateStore.Stage(Path.Combine(directory, "check"), body);
        }
        catch (InvalidDataException)
        {
            return null;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the parse result or the
            // exception already in flight.
            try
            {
                Directory.Delete(directory, recursive: true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Returns the whole body, or null as soon as it would go over MaxManifestBytes. A body of
    /// exactly 65,536 bytes is accepted.
    /// </summary>
    private static async Task<byte[]?> ReadLimitedAsync(HttpContent content, CancellationToken cancellationToken)
    {
        var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // The limit is checked before writing, so the buffer never grows past the limit.
                // For example, 60,000 bytes held plus an 8,192-byte chunk gives 68,192 > 65,536,
                // which returns null.
                if (buffer.Length + read > MaxManifestBytes)
                {
                    return null;
                }

                buffer.Write(chunk, 0, read);
            }

            return buffer.ToArray();
        }
        finally
        {
            await stream.DisposeAsync();
        }
    }

    /// <summary>
    /// Copies a body to its own file, refusing to grow it when it runs over the size the
    /// manifest says it is supposed to be.
    /// </summary>
    private static async Task<bool> CopyToFileAsync(
        HttpContent content, string packagePath, long signedSize, CancellationToken cancellationToken)
    {
        var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // CreateNew, so a file that already has the name is refused rather than written over.
            await using var target = new FileStream(
                packagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferBytes, useAsync: true);
            var chunk = new byte[CopyBufferBytes];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
            {
                // Bytes are counted before they are written, so the file never holds more than
                // signedSize bytes. With a size of 1,000, a read reaching 1,001 returns false and
                // that chunk is not written. The partial file is left for the caller to delete.
                written += read;
                if (written > signedSize)
                {
                    return false;
                }

                await target.WriteAsync(chunk.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }

            return true;
        }
        finally
        {
            await source.DisposeAsync();
        }
    }

    /// <summary>The server's own message when a non-200 body is in its refusal shape.</summary>
    private static string? ServerMessage(byte[] body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            var root = json.RootElement;
            // Both "error" and "message" must be strings. A blank message yields null, which the
            // caller shows as the generic failure.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("error", out var code)
                && code.ValueKind == JsonValueKind.String
                && root.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String)
            {
                var text = message.GetString();
                return string.IsNullOrWhiteSpace(text) ? null : text;
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Deletion for failure paths: a file that will not go (already gone, or in use elsewhere)
    /// is left as it is.
    /// </summary>
    private static void TryDeletePackage(string packagePath)
    {
        try
        {
            File.Delete(packagePath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Results built here carry no manifest and no package path.
    /// </summary>
    private static UpdateCheckResult Result(UpdateOutcome outcome, string message)
        => new(outcome, message, null, null);
}
