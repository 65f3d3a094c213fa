/*
 * Checks the Authenticode signature of a downloaded update package, and also defines the update
 * service address and what one update check returns. On Windows only, Check resolves a full path,
 * copies a file-info block into unmanaged memory and points the trust data at it. It then calls
 * WinVerifyTrust once to verify and once more to release its state, and maps the raw result and
 * last error to Valid, NotSigned or Invalid. Other platforms get Skipped without the file being
 * read.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Brimelor.Core;
using Brimelor.Data;

namespace Brimelor.App.Services;

/// <summary>
/// Where the update service lives.
/// </summary>
public static class UpdateEndpoint
{
    /// <summary>
    /// Read once, when the type is first used: BRIMELOR_UPDATE_URL overrides the built-in address,
    /// and a value that is not an absolute URI makes the Uri constructor throw during type
    /// initialization.
    /// </summary>
    public static Uri BaseUrl { get; } = new(
        Environment.GetEnvironmentVariable("BRIMELOR_UPDATE_URL") ?? "https://updates.example/pos/");
}

/// <summary>
/// What one pass decided — nothing reached the disk when <see cref="Outcome"/> is not
/// <see cref="UpdateOutcome.Ready"/>.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateOutcome Outcome,
    string Message,
    ReleaseManifest? Manifest,
    string? PackagePath);

/// <summary>
/// Verifies a downloaded package is properly signed.
/// <para>
/// On Windows this checks the package's Authenticode signature through WinVerifyTrust.
/// On any other platform it reports <see cref="AuthenticodeStatus.Skipped"/>.
/// </para>
/// </summary>
public sealed class PlatformAuthenticodeCheck : IAuthenticodeCheck
{
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdRevocationCheckNone = 0x00000010;
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

    /// <summary>TRUST_E_NOSIGNATURE.</summary>
    private const uint TrustENoSignature = 0x800B0100;

    /// <summary>TRUST_E_SUBJECT_FORM_UNKNOWN — a file this provider does not handle at all.</summary>
    private const uint TrustESubjectFormUnknown = 0x800B0003;

    /// <summary>TRUST_E_PROVIDER_UNKNOWN.</summary>
    private const uint TrustEProviderUnknown = 0x800B0001;

    /// <summary>
    /// Sequential layout keeps the fields in declared order to match the native structure; the
    /// pointer-sized fields change its size between 32- and 64-bit processes, so CbStruct is filled
    /// from Marshal.SizeOf.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint CbStruct;
        public nint FilePath;
        public nint File;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint CbStruct;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid actionId, ref WinTrustData data);

    public AuthenticodeStatus Check(string packagePath)
    {
        ArgumentNullException.ThrowIfNull(packagePath);

        // A relative path is resolved against the current directory before it reaches native code.
        return OperatingSystem.IsWindows()
            ? CheckOnWindows(Path.GetFullPath(packagePath))
            : AuthenticodeStatus.Skipped;
    }

    private static AuthenticodeStatus CheckOnWindows(string fullPath)
    {
        // Allocated before the try, so the finally block can free it unconditionally; if this
        // allocation throws, nothing needs freeing.
        nint pathPointer = Marshal.StringToHGlobalUni(fullPath);
        nint filePointer = nint.Zero;
        try
        {
            var fileInfo = new WinTrustFileInfo
            {
                CbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = pathPointer,
                File = nint.Zero,
                KnownSubject = nint.Zero,
            };

            // The trust data holds only a pointer to the file info, so the struct is copied into
            // unmanaged memory first.
            filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, filePointer, false);

            var data = new WinTrustData
            {
                CbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                FileInfo = filePointer,
                StateAction = WtdStateActionVerify,
                ProvFlags = WtdRevocationCheckNone | WtdCacheOnlyUrlRetrieval,
            };

            Guid action = GenericVerifyV2;
            // The unchecked cast turns a negative HRESULT into its unsigned form so it can be
            // compared with the hexadecimal constants.
            uint result = unchecked((uint)WinVerifyTrust(new nint(-1), ref action, ref data));
            // Read straight after the verify call, because the closing call below can overwrite
            // the thread's last error.
            uint lastError = (uint)Marshal.GetLastPInvokeError();

            // The state data must be released even when verification succeeds.
            data.StateAction = WtdStateActionClose;
            WinVerifyTrust(new nint(-1), ref action, ref data);

            if (result == 0)
            {
                return AuthenticodeStatus.Valid;
            }

            // A package with no certificate at all is "not signed" — distinct from a
            // signature that is present but invalid.
            if (result == TrustENoSignature
                && (lastError == TrustEProviderUnknown
                    || lastError == TrustESubjectFormUnknown
                    || lastError == TrustENoSignature))
            {
                return AuthenticodeStatus.NotSigned;
            }

            // These results also mean there is no usable signature, rather than a broken one.
            if (result == TrustEProviderUnknown || result == TrustESubjectFormUnknown)
            {
                return AuthenticodeStatus.NotSigned;
            }

            // Any other result is invalid, including TRUST_E_NOSIGNATURE with a different last
            // error: 0x800B0100 with last error 0x800B0003 gives NotSigned, while the same result
            // with last error 0 ends here.
            return AuthenticodeStatus.Invalid;
        }
        finally
        {
            // Still zero if AllocHGlobal threw, so only a block that was actually allocated is
            // freed.
            if (filePointer != nint.Zero)
            {
                Marshal.FreeHGlobal(filePointer);
            }

            Marshal.FreeHGlobal(pathPointer);
        }
    }
}
