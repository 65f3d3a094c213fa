using Microsoft.Win32;

namespace Brimelor.App;

/// <summary>The machine's stable identifier, from which the device fingerprint is computed.</summary>
public interface IMachineIdentity
{
    string MachineGuid();
}

/// <summary>
/// The Windows MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography). Elsewhere, which has no
/// registry, the system's machine id (/etc/machine-id).
/// </summary>
public sealed class WindowsMachineIdentity : IMachineIdentity
{
    public string MachineGuid()
    {
        if (OperatingSystem.IsWindows())
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string
                ?? throw new InvalidOperationException("The machine has no MachineGuid.");
        }

        return File.ReadAllText("/etc/machine-id").Trim();
    }
}
