namespace Brimelor.Data;

/// <summary>
/// スキーマ移行の 1 件。
/// </summary>
/// <param name="Version">この移行を適用すると上がる版の番号。</param>
/// <param name="Sql">この移行で実行する SQL 文。</param>
internal sealed record Migration(int Version, string Sql);
