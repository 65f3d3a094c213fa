namespace Brimelor.Core;

/// <summary>
/// The result of verifying a chain.
/// </summary>
/// <param name="IsIntact">Whether every hash and link checks out.</param>
/// <param name="EntryCount">How many entries were checked.</param>
/// <param name="FirstBrokenId">
/// The id where verification stopped the first time it broke — also the first id whose hash or
/// link is wrong. <c>null</c> when the chain is intact.
/// </param>
/// <remarks>
/// A break is distinguishable from an unchecked tail: anything <i>before</i> the break was
/// verified and is sound.
/// </remarks>
public sealed record AuditVerification(bool IsIntact, long EntryCount, long? FirstBrokenId);
