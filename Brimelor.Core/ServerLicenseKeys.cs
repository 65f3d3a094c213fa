namespace Brimelor.Core;

/// <summary>
/// The server's public key, embedded in this build.
///
/// Same shape as <see cref="LicenseKeys"/> on purpose: an internal test-only
/// override, and one read-only <see cref="ProductionPublicKey"/> through which
/// production reads it.
/// </summary>
public static class ServerLicenseKeys
{
    /// <summary>
    /// Test-only override slot, <c>internal</c> like
    /// <see cref="LicenseKeys.TestOverride"/>: a test cannot sign against the embedded
    /// key, which has no private half here.
    /// </summary>
    internal static byte[]? TestOverride { get; set; }

    /// <summary>
    /// The key in use: <see cref="TestOverride"/> when set, otherwise
    /// <see cref="EmbeddedKey"/>. Read-only, so callers cannot change it.
    /// </summary>
    public static ReadOnlyMemory<byte> ProductionPublicKey => TestOverride ?? EmbeddedKey;

    /// <summary>
    /// The embedded public key.
    /// </summary>
    internal static readonly byte[] EmbeddedKey =
        Convert.FromBase64String("2vk4g5i6K/cPk3OtO9Zpa7VZewu11RW759cb+txr2bc=");
}
