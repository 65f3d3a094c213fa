using System;

namespace Brimelor.Data;

/// <summary>
/// 移行の適用が失敗したときの例外。
/// </summary>
public sealed class MigrationFailedException : Exception
{
    /// <summary>適用に失敗した移行の番号。</summary>
    public int FailedVersion { get; }

    internal MigrationFailedException(int version, Exception? inner)
        : base($"Migration {version} failed.", inner)
    {
        FailedVersion = version;
    }
}
