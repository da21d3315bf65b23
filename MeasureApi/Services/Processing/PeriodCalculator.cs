using System.Globalization;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

/// <summary>
/// Utility class for calculating and classifying periods in different formats.
/// </summary>
public static class PeriodCalculator
{
    private static readonly Calendar Calendar = CultureInfo.InvariantCulture.Calendar;

    /// <summary>
    /// Represents a period with year and period number.
    /// </summary>
    public record DatePeriod(int Year, int PeriodNumber, int? Day = null);

    /// <summary>
    /// Gets the period number and year for a given date based on the period type.
    /// </summary>
    public static DatePeriod GetPeriod(DateTime date, EReportPeriod periodType, EWeekStartDay weekStartDay)
    {
        return periodType switch
        {
            EReportPeriod.Day => new DatePeriod(date.Year, date.Month, date.Day),
            EReportPeriod.Week => CalculateWeekPeriod(date, weekStartDay),
            EReportPeriod.Mensal => new DatePeriod(date.Year, date.Month),
            EReportPeriod.Bimestral => new DatePeriod(date.Year, ((date.Month - 1) / 2) + 1),
            EReportPeriod.Quarter => new DatePeriod(date.Year, ((date.Month - 1) / 3) + 1),
            EReportPeriod.Semestral => new DatePeriod(date.Year, ((date.Month - 1) / 6) + 1),
            EReportPeriod.Anual => new DatePeriod(date.Year, 1),
            _ => new DatePeriod(date.Year, date.Month)
        };
    }

    /// <summary>
    /// Calculates the week number and year for a given date, shifting the date by the
    /// configured week start day and reassigning weeks that straddle a year boundary.
    /// </summary>
    private static DatePeriod CalculateWeekPeriod(DateTime date, EWeekStartDay weekStartDay)
    {
        var startOfWeek = (int)weekStartDay;

        // Offset: how many days to shift the date to align it with the configured week start.
        var offset = (1 - startOfWeek + 7) % 7;

        // Guard against DateTime overflow (DateTime.MaxValue is 31 Dec 9999).
        // When the week would cross into year 10000, use the year/week of the
        // original date directly without applying the week-start alignment.
        if (date > DateTime.MaxValue.AddDays(-offset))
        {
            return new DatePeriod(date.Year, Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday));
        }

        // Date aligned to the configured week start
        var firstDayOfWeek = date.AddDays(offset);

        // ── Determine the week number and the year it belongs to ──────────────
        var week = ISOWeek.GetWeekOfYear(firstDayOfWeek);
        var year = firstDayOfWeek.Year;

        // Example: Friday 1 Jan 2021 is week 53 of the calendar, so it is credited to 2020.
        if (firstDayOfWeek.Month == 1 && week > 50)
        {
            // Week 52/53 falling in January belongs to the previous year.
            year--;
        }
        else if (firstDayOfWeek.Month == 12 && week == 1)
        {
            // Week 1 falling in December belongs to the next year.
            year++;
        }

        return new DatePeriod(year, week);
    }

    /// <summary>
    /// Gets the start date of a period given the period identifier and type.
    /// </summary>
    public static DateTime GetPeriodStartDate(DatePeriod period, EReportPeriod periodType, EWeekStartDay weekStartDay)
    {
        // Periods outside the month range for their type throw from the DateTime constructor, e.g.
        // quarter 5 gives month 13.
        return periodType switch
        {
            EReportPeriod.Day => new DateTime(period.Year, period.PeriodNumber, period.Day ?? 1),
            EReportPeriod.Week => CalculateWeekStartDate(period, weekStartDay),
            EReportPeriod.Mensal => new DateTime(period.Year, period.PeriodNumber, 1),
            EReportPeriod.Bimestral => new DateTime(period.Year, (period.PeriodNumber - 1) * 2 + 1, 1),
            EReportPeriod.Quarter => new DateTime(period.Year, (period.PeriodNumber - 1) * 3 + 1, 1),
            EReportPeriod.Semestral => new DateTime(period.Year, (period.PeriodNumber - 1) * 6 + 1, 1),
            EReportPeriod.Anual => new DateTime(period.Year, 1, 1),
            _ => new DateTime(period.Year, period.PeriodNumber, 1)
        };
    }

    private static DateTime CalculateWeekStartDate(DatePeriod period, EWeekStartDay weekStartDay)
    {
        var startOfWeek = (int)weekStartDay;

        //truque para adaptar o calendario para poder considerar o dia de inicio da semana.
        var offset = (1 - startOfWeek + 7) % 7;

        // Start from January 4 of the year (always in week 1)
        var jan4 = new DateTime(period.Year, 1, 4);

        // Find the start of the week containing January 4
        var dayOfWeekJan4 = ((int)jan4.DayOfWeek - 1 + 7) % 7; // 0 = Monday, 6 = Sunday
        var week1Start = jan4.AddDays(-dayOfWeekJan4);

        // ── Calculate period start date ───────────────────────────────────────
        var candidate = week1Start.AddDays((period.PeriodNumber - 1) * 7);

        // Guard against DateTime underflow (DateTime.MinValue is 01 Jan 0001).
        // The shifted candidate may land before year 1, which would make AddDays throw.
        // Clamp to the earliest supported date.
        if (candidate < DateTime.MinValue.AddDays(offset))
        {
            return DateTime.MinValue;
        }

        // Undoes the forward shift applied when the week number was computed, so the result falls
        // on the configured start day.
        return candidate.AddDays(-offset);
    }

    /// <summary>
    /// Formats a date to be used as a filter value in queries.
    /// </summary>
    public static string FormatPeriodDate(DateTime date)
    {
        // The invariant culture keeps the Gregorian calendar, whatever the process culture.
        return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
