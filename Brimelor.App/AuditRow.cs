/*
 * Immutable display rows, each carrying an identifier plus preformatted text fields.
 */
namespace Brimelor.App;

public sealed record AuditRow(long Id, string TimeText, string ActorName, string ActionText, string AmountText);
