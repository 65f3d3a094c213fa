using System.IO;
using Brimelor.Core;
using Velopack;
using Velopack.Locators;

using Brimelor.App.Services;

namespace Brimelor.App;

/// <summary>
/// The real installer: Velopack looks at the copy that is running, installs the downloaded
/// release over the copy's own directory, and restarts the program. Placed in the App project
/// so the shared Client library never references a desktop-only package.
/// </summary>
public sealed class VelopackUpdateInstaller : IUpdateInstaller
{
    /// <summary>
    /// Updater hooks that must run at the very start of Main, before any window exists. On
    /// Windows, <see cref="UninstallCleanup"/> runs before the program is uninstalled.
    /// </summary>
    public static void RunStartupHooks(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        // The arguments are passed on so Velopack can recognise the hook invocations it starts the
        // program with.
        var builder = VelopackApp.Build().SetArgs(args);
        if (OperatingSystem.IsWindows())
        {
            // The uninstall hook is registered on Windows only.
            builder = builder.OnBeforeUninstallFastCallback(_ => UninstallCleanup.Run());
        }

        builder.Run();
    }

    public void Apply(string packagePath, ReleaseManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(packagePath);
        ArgumentNullException.ThrowIfNull(manifest);

        // IsCurrentSet is false when no locator was set up for this process.
        if (!VelopackLocator.IsCurrentSet)
        {
            throw new InvalidOperationException(
                "Velopack is not initialised; this copy was not installed by it.");
        }

        IVelopackLocator locator = VelopackLocator.Current;

        // A copy the locator did not recognise as installed must not hand the running program
        // to an installer, so the guard is repeated here and not left to the caller.
        if (locator.CurrentlyInstalledVersion is null || string.IsNullOrEmpty(locator.PackagesDir))
        {
            throw new InvalidOperationException("This copy was not installed by Velopack; nothing was applied.");
        }

        var manager = new UpdateManager(locator.PackagesDir, null, locator);
        if (!manager.IsInstalled)
        {
            throw new InvalidOperationException("This copy was not installed by Velopack; nothing was applied.");
        }

        // The package is copied into the packages directory under the file name Velopack
        // expects for it, once its version matches the signed release.
        var asset = VelopackAsset.FromNupkgNoChecksum(packagePath);
        // The version is reparsed so that both sides are compared as ReleaseVersion values.
        if (ReleaseVersion.Parse(asset.Version.ToString()!) != manifest.Version)
        {
            throw new InvalidDataException("The package version differs from the signed release.");
        }

        Directory.CreateDirectory(locator.PackagesDir);
        // Overwrite replaces a file of the same name left by an earlier attempt.
        File.Copy(packagePath, Path.Combine(locator.PackagesDir, asset.FileName), overwrite: true);

        // Velopack waits for this program to exit, applies the release silently and restarts it.
        manager.WaitExitThenApplyUpdates(asset, true, true, Array.Empty<string>());
    }
}
