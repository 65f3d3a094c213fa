using System;

namespace Brimelor.Data;

/// <summary>
/// Thrown when applying a migration fails.
/// </summary>
public sealed class MigrationFailedException : Exception
{
    /// <summary>The version of the migration that failed.</summary>
    public int FailedVersion { get; }

    internal MigrationFailedException(int version, Exception? inner)
        : base($"Migration {version} failed.", inner)
    {
        FailedVersion = version;
    }
}
