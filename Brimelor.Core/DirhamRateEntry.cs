namespace Brimelor.Core;

/// <summary>
/// One dirham-exchange-rate entry as the writer is about to record it, normalized and carrying the business day of the time it was
/// entered, <see cref="DirhamRate" /> without its database id.
/// </summary>
public sealed class DirhamRateEntry
{
	/// <summary>
	/// It checks nothing. DirhamRates.Compute supplies a rate of at least 1, a normalized note, and
	/// the business day of the same nowUtc. The time is kept to the tick.
	/// </summary>
	internal DirhamRateEntry(DateTimeOffset enteredAtUtc, DateOnly businessDay, long piastersPerDirham, string note)
	{
		EnteredAtUtc = enteredAtUtc;
		BusinessDay = businessDay;
		PiastersPerDirham = piastersPerDirham;
		Note = note;
	}

	public DateTimeOffset EnteredAtUtc { get; }

	/// <summary>The business day the store names this entry to: the day in the store's time zone of <see cref="EnteredAtUtc" />.</summary>
	public DateOnly BusinessDay { get; }

	/// <summary>How many piasters one dirham was worth.</summary>
	public long PiastersPerDirham { get; }

	/// <summary>The note on the entry, already normalized; may be the empty string.</summary>
	public string Note { get; }
}
