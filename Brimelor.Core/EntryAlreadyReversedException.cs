namespace Brimelor.Core;

/// <summary>An expense entry already has its single reversal.</summary>
public sealed class EntryAlreadyReversedException : InvalidOperationException
{
    /// <param name="entryId">The id of the entry that was already reversed.</param>
    public EntryAlreadyReversedException(long entryId)
        : base($"Entry {entryId} is already reversed.")
    {
        // EntryId lets a handler name the entry without parsing the message text.
        EntryId = entryId;
    }

    /// <summary>The id of the entry that was already reversed.</summary>
    public long EntryId { get; }
}
