namespace Brimelor.Data;

/// <summary>
/// One schema migration.
/// </summary>
/// <param name="Version">The version number the schema reaches once this migration is applied.</param>
/// <param name="Sql">The SQL this migration runs.</param>
internal sealed record Migration(int Version, string Sql);
