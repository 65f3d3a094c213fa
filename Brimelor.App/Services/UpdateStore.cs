using System.Security.Cryptography;
using System.Text.Json;
using Brimelor.Core;

namespace Brimelor.App.Services;

/// <summary>How one update check ended.</summary>
public enum UpdateOutcome
{
    NoRelease,
    UpToDate,
    Ready,
    Failed,
    ServerError,
    Rejected,
    HashMismatch,
    AuthenticodeInvalid,
}

/// <summary>The result of checking a package's Authenticode signature.</summary>
public enum AuthenticodeStatus
{
    Valid,
    NotSigned,
    Invalid,
    Skipped,
}

public interface IAuthenticodeCheck
{
    AuthenticodeStatus Check(string packagePath);
}

/// <summary>Checks for a newer release and downloads it.</summary>
public interface IUpdateService
{
    ReleaseVersion CurrentVersion { get; }

    Task<UpdateCheckResult> CheckAndDownloadAsync(CancellationToken cancellationToken);
}

/// <summary>Applies a downloaded, verified package.</summary>
public interface IUpdateInstaller
{
    void Apply(string packagePath, ReleaseManifest manifest);
}

/// <summary>
/// The release manifest staged beside the shop file while its update waits to install. A manifest
/// is a JSON object whose fields follow <see cref="ReleaseManifest"/>'s members, the signature in
/// base64.
/// </summary>
public static class UpdateStore
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static string PathFor(string databasePath) => databasePath + ".update.json";

    /// <summary>Parses the manifest and keeps a copy of it beside the shop file.</summary>
    /// <exception cref="InvalidDataException">The body is not a release manifest.</exception>
    public static ReleaseManifest Stage(string databasePath, byte[] body)
    {
        ArgumentNullException.ThrowIfNull(databasePath);
        ArgumentNullException.ThrowIfNull(body);
        ReleaseManifest manifest;
        try
        {
            var fields = JsonSerializer.Deserialize<ManifestBody>(body, Json)
                ?? throw new InvalidDataException("The release manifest is empty.");
            manifest = new ReleaseManifest(fields.Product!, fields.Channel!, ReleaseVersion.Parse(fields.Version!),
                fields.PublishedAtUtc.ToUniversalTime(), fields.Sha256!, fields.PackageUrl!, fields.PackageSize,
                Convert.FromBase64String(fields.Signature!));
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException or OverflowException)
        {
            throw new InvalidDataException("The body is not a release manifest.", exception);
        }

        File.WriteAllBytes(PathFor(databasePath), body);
        return manifest;
    }

    /// <summary>Whether the downloaded file has the manifest's size and SHA-256.</summary>
    public static bool MatchesPackage(ReleaseManifest manifest, string packagePath)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        using var stream = File.OpenRead(packagePath);
        return stream.Length == manifest.PackageSize
            && manifest.MatchesSha256(Convert.ToHexStringLower(SHA256.HashData(stream)));
    }

    public static void Clear(string databasePath) => File.Delete(PathFor(databasePath));

    private sealed record ManifestBody(string? Product, string? Channel, string? Version, DateTimeOffset PublishedAtUtc,
        string? Sha256, string? PackageUrl, long PackageSize, string? Signature);
}
