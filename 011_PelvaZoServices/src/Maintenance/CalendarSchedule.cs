/*
 * Works out the next UTC due time of a daily, weekly or monthly job that runs at a wall-clock time
 * in a given zone. Basis chooses the reference instant; NextUtc moves it into zone time, builds a
 * first candidate for the cadence, then advances that candidate until its UTC reading falls
 * strictly after the basis. An unparsable time or unknown cadence yields null.
 */
using System;
using System.Linq;

namespace PelvaZo.Services.Maintenance;

public static class CalendarSchedule
{
    /// <summary>
    /// The later of the anchor and the last success, or the fallback when neither is set.
    /// </summary>
    public static DateTime Basis(DateTime? anchor, DateTime? last, DateTime fallback) =>
        (new DateTime?[] { anchor, last }).Where(x => x.HasValue).Select(x => x!.Value)
        .DefaultIfEmpty(fallback).Max();

    public static DateTimeOffset? NextUtc(string cadence, string time, DateTime basisUtc,
        TimeZoneInfo zone, int? dayOfWeek = null, int dayOfMonth = 1)
    {
        if (!TimeOnly.TryParse(time, out var at))
            return null;
        // Forcing the Utc kind treats the input as UTC whatever its Kind, so a Local-kinded value
        // cannot make ConvertTimeFromUtc throw.
        var basis = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(basisUtc, DateTimeKind.Utc), zone);
        var candidate = basis.Date.Add(at.ToTimeSpan());

        switch (cadence?.ToLowerInvariant())
        {
            case "daily":
                if (candidate <= basis) candidate = candidate.AddDays(1);
                break;
            case "weekly":
                if (dayOfWeek is { } dow)
                    candidate = candidate.AddDays((Math.Clamp(dow, 0, 6) - (int)basis.DayOfWeek + 7) % 7);
                if (candidate <= basis) candidate = candidate.AddDays(7);
                break;
            case "monthly":
                // Clamping to 28 makes the day exist in every month, so a requested 31 runs on the
                // 28th.
                candidate = new DateTime(basis.Year, basis.Month,
                    Math.Clamp(dayOfMonth, 1, 28)).Add(at.ToTimeSpan());
                if (candidate <= basis) candidate = candidate.AddMonths(1);
                break;
            default:
                return null;
        }

        // A gap shift or UTC conversion can leave the occurrence at or before the basis, so the
        // loop steps by cadence until it is strictly later.
        while (true)
        {
            var local = DateTime.SpecifyKind(candidate, DateTimeKind.Unspecified);
            // A spring-forward instant does not exist: due at the first minute after
            // the gap. An ambiguous fall-back instant is due at its first, earlier reading.
            while (zone.IsInvalidTime(local))
                local = local.AddMinutes(1);
            var occurrence = zone.IsAmbiguousTime(local)
                ? new DateTimeOffset(local, zone.GetAmbiguousTimeOffsets(local).Max()).ToUniversalTime()
                : new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local, zone));
            if (occurrence.UtcDateTime > DateTime.SpecifyKind(basisUtc, DateTimeKind.Utc))
                return occurrence;
            // Cadence cannot be null here, because null took the default branch and returned.
            candidate = cadence.ToLowerInvariant() switch
            {
                "daily" => candidate.AddDays(1),
                "weekly" => candidate.AddDays(7),
                _ => candidate.AddMonths(1),
            };
        }
    }
}
