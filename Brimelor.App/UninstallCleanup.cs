using System.IO;

namespace Brimelor.App;

/// <summary>
/// Removes the company's folder under the local application data directory
/// when the application is uninstalled.
/// </summary>
public static class UninstallCleanup
{
    public const string CompanyFolder = "BrimelorTech";

    public static void Run()
    {
        Run(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    public static void Run(string localAppData)
    {
        // GetFolderPath returns an empty string when the folder is unavailable. Path.Combine would
        // then give a relative path under the working directory.
        if (string.IsNullOrWhiteSpace(localAppData))
            return;

        var company = Path.Combine(localAppData, CompanyFolder);

        try
        {
            RemoveTree(company);
        }
        catch (Exception)
        {
            // A leftover folder must not be allowed to fail the uninstall.
        }
    }

    static void RemoveTree(string directory)
    {
        // A missing folder is a no-op, so running this twice does no harm.
        if (!Directory.Exists(directory))
            return;

        // Read-only files would make the recursive delete fail.
        foreach (var path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            File.SetAttributes(path, FileAttributes.Normal);

        Directory.Delete(directory, recursive: true);
    }
}
