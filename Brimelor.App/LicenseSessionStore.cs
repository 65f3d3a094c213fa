using System.Security.Cryptography;
using System.Text;

namespace Brimelor.App;

/// <summary>
/// Seals the account's bearer token for the current Windows user (DPAPI). Windows only: elsewhere
/// it throws <see cref="PlatformNotSupportedException"/>, and the token lives for the run only.
/// </summary>
public sealed class WindowsDpapiTokenProtector
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Brimelor.LicenseSession");

    public byte[] Protect(byte[] plain) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser)
        : throw new PlatformNotSupportedException("The session token is sealed with Windows DPAPI.");

    public byte[] Unprotect(byte[] sealedBytes) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(sealedBytes, Entropy, DataProtectionScope.CurrentUser)
        : throw new PlatformNotSupportedException("The session token is sealed with Windows DPAPI.");
}

/// <summary>Keeps the account's bearer token between runs, sealed, in the data folder.</summary>
public sealed class LicenseSessionStore
{
    private readonly string _path;
    private readonly WindowsDpapiTokenProtector _protector;

    public LicenseSessionStore(AppPaths paths, WindowsDpapiTokenProtector protector)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _path = Path.Combine(paths.DataDirectory, "session.token");
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
    }

    /// <summary>The saved token, or null when none is saved or it cannot be unsealed here.</summary>
    public string? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }

        try
        {
            return Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path)));
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException or IOException)
        {
            return null;
        }
    }

    public void Save(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        var sealedBytes = _protector.Protect(Encoding.UTF8.GetBytes(token));
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(_path, sealedBytes);
    }
}
