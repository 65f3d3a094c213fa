namespace Brimelor.Core;

/// <summary>
/// Ed25519 PUBLIC key this build checks activation licences against.
/// </summary>
/// <remarks>
/// To ship a different key, change the constant and recompile.
/// </remarks>
public static class LicenseKeys
{
    /// <summary>
    /// Test-only override slot: a test cannot sign against the embedded key, which
    /// has no private half here. Production never sets it.
    /// </summary>
    internal static byte[]? TestOverride { get; set; }

    /// <summary>
    /// The key in use: <see cref="TestOverride"/> when set, otherwise
    /// <see cref="EmbeddedKey"/>. Read-only, so callers cannot change it.
    /// </summary>
    public static ReadOnlyMemory<byte> ProductionPublicKey => TestOverride ?? EmbeddedKey;

    /// <summary>
    /// The embedded 32-byte public key.
    /// </summary>
    internal static readonly byte[] EmbeddedKey =
        Convert.FromHexString("cc0fb2c4d037781da315d86357412564542f3f90050f14405acda17e8e87fa2a");
}
