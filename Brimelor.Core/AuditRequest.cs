namespace Brimelor.Core;

/// <summary>
/// What to record, before the log has assigned it an identity or joined the chain.
/// </summary>
public sealed record AuditRequest(long UserId, AuditAction Action,
    long? SubjectId, long? Amount = null, string? Detail = null);
