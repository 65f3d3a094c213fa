namespace Brimelor.Core;

/// <summary>One dirham-exchange-rate entry as it stands in the database, validated the way the database checks it.</summary>
public sealed class DirhamRate
{
	/// <summary>
	/// Requires an id of at least 1, a rate of at least 1, a UTC time and a normalized note. Unlike
	/// Purchase, the time need not be in whole milliseconds.
	/// </summary>
	public DirhamRate(long id, DateTimeOffset enteredAtUtc, long piastersPerDirham, string note)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(id, 1L);
		ArgumentOutOfRangeException.ThrowIfLessThan(piastersPerDirham, 1L);
		BusinessCalendar.RequireUtc(enteredAtUtc, nameof(enteredAtUtc));
		// The time names its business day once, from the UTC time.
		var businessDay = BusinessCalendar.DayOf(enteredAtUtc);
		EntryNote.RequireNormalized(note, nameof(note));
		Id = id;
		EnteredAtUtc = enteredAtUtc;
		BusinessDay = businessDay;
		PiastersPerDirham = piastersPerDirham;
		Note = note;
	}

	public long Id { get; }

	public DateTimeOffset EnteredAtUtc { get; }

	/// <summary>The business day the store names this entry to: the day in the store's time zone of <see cref="EnteredAtUtc" />.</summary>
	public DateOnly BusinessDay { get; }

	/// <summary>How many piasters one dirham was worth, at least one.</summary>
	public long PiastersPerDirham { get; }

	/// <summary>The note on the entry, already normalized; may be the empty string.</summary>
	public string Note { get; }
}
