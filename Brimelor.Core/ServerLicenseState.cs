namespace Brimelor.Core;

/// <summary>
/// What to do about a verified activation file as its <c>ends</c> instant approaches.
/// </summary>
/// <remarks>
/// This is separate from the 14-day thresholds: a server file's hard expiry is the file's own,
/// and an expired file stops being honoured at all, so this never returns grace. What it does
/// feed is the reminder banner — trial and subscription copy are different because of the plan.
/// </remarks>
public static class ServerLicenseState
{
    /// <summary>Classifies a file against <paramref name="nowUtc"/>.</summary>
    /// <remarks>
    /// The "Trial" wording keys off the <c>trial</c> plan string, which is assumed, not confirmed:
    /// the server's reader does not interpret <c>plan</c> at all, so the actual trial plan
    /// identifier is an open question.
    /// </remarks>
    public static LicensePhase Phase(ServerLicense license, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(license);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));

        // No end at all is not lapsed, it is a file that never lapses.
        if (license.EndsAtUtc is not { } end)
            return LicensePhase.Active;

        if (end <= nowUtc)
            return LicensePhase.Expired;

        return license.Plan == "trial" ? LicensePhase.Trial : LicensePhase.Active;
    }

    /// <summary>Calendar days until <c>ends</c>, or <c>null</c> when no end is recorded.</summary>
    /// <remarks>
    /// Rounds up, like the business-day countdown: "3 days left" reads wrong while 40 hours
    /// remain. Zero once the end has passed.
    /// </remarks>
    public static int? DaysLeft(ServerLicense license, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(license);
        BusinessCalendar.RequireUtc(nowUtc, nameof(nowUtc));

        if (license.EndsAtUtc is not { } end)
            return null;

        if (end <= nowUtc)
            return 0;

        var remaining = end.UtcTicks - nowUtc.UtcTicks;
        return (int)((remaining + TimeSpan.TicksPerDay - 1) / TimeSpan.TicksPerDay);
    }
}
