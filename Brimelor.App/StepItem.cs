/*
 * Immutable step entry holding two text fields and done/current flags, compared by value.
 */
namespace Brimelor.App;

public sealed record StepItem(string Number, string Title, bool IsDone, bool IsCurrent);
