/*
 * Turns date filter input into a DateFilterResolution, either a single point or an inclusive
 * start-to-end range, measured from an as-of date. TryResolve reads a structured DTO by its Kind.
 * TryResolveLegacy takes a loose scalar and tries, in a fixed order, date parsing, keywords,
 * period names, TODAY±n expressions, OFFSET:, PERIOD: and two RANGE text forms. Both paths share
 * Add for relative offsets and ResolvePeriod for calendar periods. Both report rejected input
 * through a false return and an error message. The as-of date comes from the per-call argument, or
 * else from the injected clock.
 */
using System;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

public sealed class DateFilterResolver
{
    /// <summary>
    /// Supplies the reference date when a call passes no asOf. The default reads the machine's
    /// local date on every call, so results can change at local midnight.
    /// </summary>
    private readonly Func<DateOnly> _asOfProvider;

    public DateFilterResolver(Func<DateOnly>? asOfProvider = null)
    {
        _asOfProvider = asOfProvider ?? (() => DateOnly.FromDateTime(DateTime.Today));
    }

    /// <summary>
    /// Checks only the fields the chosen Kind needs and ignores the others on the DTO. On failure,
    /// resolution stays null and error is set.
    /// </summary>
    public bool TryResolve(
        DateFilterValueDto value,
        out DateFilterResolution? resolution,
        out string? error,
        DateOnly? asOf = null)
    {
        var currentDate = asOf ?? _asOfProvider();
        resolution = null;
        error = null;

        switch (value.Kind)
        {
            case EDateFilterValueKind.Exact:
                if (!value.ExactDate.HasValue)
                {
                    error = "Exact date filter requires exactDate.";
                    return false;
                }
                resolution = DateFilterResolution.FromPoint(DateOnly.FromDateTime(value.ExactDate.Value));
                return true;

            case EDateFilterValueKind.Relative:
                if (!value.RelativeOffset.HasValue || !value.RelativeUnit.HasValue)
                {
                    error = "Relative date filter requires relativeOffset and relativeUnit.";
                    return false;
                }
                resolution = DateFilterResolution.FromPoint(Add(currentDate, value.RelativeOffset.Value, value.RelativeUnit.Value));
                return true;

            case EDateFilterValueKind.Period:
                if (!value.PeriodPreset.HasValue)
                {
                    error = "Period date filter requires periodPreset.";
                    return false;
                }
                // A preset cast from an integer that names no member is rejected here instead of
                // reaching ResolvePeriod.
                if (!Enum.IsDefined(value.PeriodPreset.Value))
                {
                    error = $"Unsupported date filter periodPreset '{value.PeriodPreset.Value}'.";
                    return false;
                }
                resolution = ResolvePeriod(value.PeriodPreset.Value, currentDate);
                return true;

            case EDateFilterValueKind.Range:
                // Both boundaries write the same error variable. If the start fails, the end is
                // never evaluated, so the message describes the first bad boundary.
                if (!TryResolveBoundary(value.RangeStart, currentDate, out var start, out error) ||
                    !TryResolveBoundary(value.RangeEnd, currentDate, out var end, out error))
                {
                    return false;
                }
                // Equal boundaries pass and give a one-day range.
                if (start > end)
                {
                    error = "Date filter rangeStart must not be after rangeEnd.";
                    return false;
                }
                resolution = DateFilterResolution.FromRange(start, end);
                return true;

            default:
                error = $"Unsupported date filter kind '{value.Kind}'.";
                return false;
        }
    }

    /// <summary>
    /// Tries each interpretation in turn and returns on the first match, so earlier forms win. For
    /// example, a valid date string is never read as a keyword.
    /// </summary>
    public bool TryResolveLegacy(
        object? rawValue,
        out DateFilterResolution? resolution,
        out string? error,
        DateOnly? asOf = null)
    {
        resolution = null;
        error = null;
        var currentDate = asOf ?? _asOfProvider();
        // JSON numbers and booleans become their raw text here, so they are tested as strings
        // below.
        var normalized = JsonScalarToString(rawValue)?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            error = "Date filter value is empty.";
            return false;
        }

        // Parses rawValue rather than normalized, so typed DateOnly, DateTime and DateTimeOffset
        // values are taken directly.
        if (TryParseDateOnly(rawValue, out var exactDateFromDate))
        {
            resolution = DateFilterResolution.FromPoint(exactDateFromDate);
            return true;
        }

        // Removing spaces, underscores and hyphens lets 'current_date', 'Current Date' and 'today
        // ()' all match the keyword list.
        var compact = Regex.Replace(normalized, @"[\s_-]+", string.Empty).ToUpperInvariant();
        if (compact is "TODAY" or "TODAY()" or "CURRENTDATE")
        {
            resolution = DateFilterResolution.FromPoint(currentDate);
            return true;
        }
        if (compact is "YESTERDAY" or "YESTERDAY()")
        {
            resolution = DateFilterResolution.FromPoint(currentDate.AddDays(-1));
            return true;
        }
        if (compact is "TOMORROW" or "TOMORROW()")
        {
            resolution = DateFilterResolution.FromPoint(currentDate.AddDays(1));
            return true;
        }
        if (compact == "CURRENTMONTH")
        {
            resolution = ResolvePeriod(EDatePeriodPreset.ThisMonth, currentDate);
            return true;
        }

        // Covers bare preset names such as 'LastMonth' or 'previous_quarter'.
        if (TryParsePeriod(normalized, out var preset))
        {
            resolution = ResolvePeriod(preset, currentDate);
            return true;
        }

        // Matched on normalized, not compact, because the pattern needs the sign. Example: 'today
        // - 2 weeks' gives sign '-', digits '2' and unit 'weeks', so the offset is -2 in Week
        // units, fourteen days back. The regex admits only Y forms for the Year arm. A digit run
        // too long for int makes int.Parse throw.
        var relative = RelativeExpression.Match(normalized);
        if (relative.Success)
        {
            var offset = int.Parse(relative.Groups[2].Value, CultureInfo.InvariantCulture);
            if (relative.Groups[1].Value == "-") offset = -offset;
            resolution = DateFilterResolution.FromPoint(Add(currentDate, offset, relative.Groups[3].Value.ToUpperInvariant() switch
            {
                "D" or "DAY" or "DAYS" => ERelativeDateUnit.Day,
                "W" or "WEEK" or "WEEKS" => ERelativeDateUnit.Week,
                "M" or "MONTH" or "MONTHS" => ERelativeDateUnit.Month,
                _ => ERelativeDateUnit.Year,
            }));
            return true;
        }

        // 'OFFSET: -3 : months' gives -3, and ParseUnit maps 'MONTH' to Month. The regex already
        // limits the unit to the four names ParseUnit knows.
        var offsetMatch = OffsetExpression.Match(normalized);
        if (offsetMatch.Success)
        {
            var offset = int.Parse(offsetMatch.Groups[1].Value, CultureInfo.InvariantCulture);
            resolution = DateFilterResolution.FromPoint(Add(
                currentDate,
                offset,
                ParseUnit(offsetMatch.Groups[2].Value)));
            return true;
        }

        // The captured name holds only letters and underscores, so 'PERIOD:last_month' resolves
        // like 'LastMonth'. A name TryParsePeriod rejects falls through to the range forms.
        var period = PeriodExpression.Match(normalized);
        if (period.Success && TryParsePeriod(period.Groups[1].Value, out preset))
        {
            resolution = ResolvePeriod(preset, currentDate);
            return true;
        }

        // In 'RANGE:a|b' the first group is greedy, so the split falls at the last '|'. If either
        // side fails TryResolveLegacyBoundary, parsing moves on to the next form. Example:
        // 'RANGE:OFFSET:-7:DAY|TODAY()' spans seven days before asOf through asOf.
        var range = RangeExpression.Match(normalized);
        if (range.Success
            && TryResolveLegacyBoundary(range.Groups[1].Value, currentDate, out var start)
            && TryResolveLegacyBoundary(range.Groups[2].Value, currentDate, out var end))
        {
            // An inverted range is reported at once, and the remaining forms are not tried.
            if (start > end)
            {
                error = "Date filter rangeStart must not be after rangeEnd.";
                return false;
            }
            resolution = DateFilterResolution.FromRange(start, end);
            return true;
        }

        // In 'RANGE(a, b)' the lazy groups split at the first comma and drop the spaces around
        // each side.
        var canonicalRange = CanonicalRangeExpression.Match(normalized);
        if (canonicalRange.Success
            && TryResolveLegacyBoundary(canonicalRange.Groups[1].Value, currentDate, out start)
            && TryResolveLegacyBoundary(canonicalRange.Groups[2].Value, currentDate, out end))
        {
            if (start > end)
            {
                error = "Date filter rangeStart must not be after rangeEnd.";
                return false;
            }
            resolution = DateFilterResolution.FromRange(start, end);
            return true;
        }

        error = $"Date filter value '{normalized}' is invalid.";
        return false;
    }

    /// <summary>
    /// Shared with DateFilterMatcher, so row values and filter text follow the same date rules. Any
    /// time of day is discarded.
    /// </summary>
    public static bool TryParseDateOnly(object? rawValue, out DateOnly date)
    {
        date = default;
        if (rawValue is null) return false;
        if (rawValue is DateOnly directDateOnly)
        {
            date = directDateOnly;
            return true;
        }
        if (rawValue is DateTime dateTime)
        {
            date = DateOnly.FromDateTime(dateTime);
            return true;
        }
        if (rawValue is DateTimeOffset dateTimeOffset)
        {
            // DateTimeOffset.DateTime is the clock time at its own offset, so the calendar date
            // stays as written rather than being shifted to local or UTC.
            date = DateOnly.FromDateTime(dateTimeOffset.DateTime);
            return true;
        }

        if (rawValue is JsonElement jsonElement)
        {
            // JSON numbers, booleans and nulls are not accepted as dates.
            if (jsonElement.ValueKind != JsonValueKind.String) return false;
            rawValue = jsonElement.GetString();
        }

        var normalized = rawValue?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(normalized)) return false;
        // Formats are tried in the listed order, so an ambiguous slash date such as 03/04 followed
        // by a year reads as day 3 of month 4. MM/dd applies only when dd/MM fails, for example
        // 12/25.
        var formats = new[]
        {
            "yyyy-MM-dd",
            "yyyy/MM/dd",
            "dd/MM/yyyy",
            "MM/dd/yyyy",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFFK",
        };
        // AssumeLocal only supplies an offset for strings without one. The date taken below is
        // still the written clock date.
        if (DateTimeOffset.TryParseExact(
            normalized,
            formats,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
            out var parsed))
        {
            date = DateOnly.FromDateTime(parsed.DateTime);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Any Kind other than Exact is treated as relative to asOf.
    /// </summary>
    private static bool TryResolveBoundary(
        DateFilterBoundaryDto? boundary,
        DateOnly asOf,
        out DateOnly date,
        out string? error)
    {
        date = default;
        error = null;
        if (boundary is null)
        {
            error = "Date filter range requires both boundaries.";
            return false;
        }
        if (boundary.Kind == EDateFilterBoundaryKind.Exact)
        {
            if (!boundary.ExactDate.HasValue)
            {
                error = "Exact range boundary requires exactDate.";
                return false;
            }
            date = DateOnly.FromDateTime(boundary.ExactDate.Value);
            return true;
        }
        if (!boundary.RelativeOffset.HasValue || !boundary.RelativeUnit.HasValue)
        {
            error = "Relative range boundary requires relativeOffset and relativeUnit.";
            return false;
        }
        date = Add(asOf, boundary.RelativeOffset.Value, boundary.RelativeUnit.Value);
        return true;
    }

    /// <summary>
    /// Week multiplies in checked arithmetic, so an offset beyond int.MaxValue / 7 throws
    /// OverflowException. Results outside DateOnly's range make AddDays, AddMonths and AddYears
    /// throw. AddMonths clamps to the month end, so day 31 plus one month lands on day 30 of a
    /// 30-day month. An unlisted unit returns the date unchanged.
    /// </summary>
    private static DateOnly Add(DateOnly date, int offset, ERelativeDateUnit unit) => unit switch
    {
        ERelativeDateUnit.Day => date.AddDays(offset),
        ERelativeDateUnit.Week => date.AddDays(checked(offset * 7)),
        ERelativeDateUnit.Month => date.AddMonths(offset),
        ERelativeDateUnit.Year => date.AddYears(offset),
        _ => date,
    };

    /// <summary>
    /// Stripping a trailing s or S lets 'days' and 'Day' both map to Day. Unrecognised text throws
    /// instead of yielding a default.
    /// </summary>
    private static ERelativeDateUnit ParseUnit(string value) => value.Trim().TrimEnd('s', 'S').ToUpperInvariant() switch
    {
        "DAY" => ERelativeDateUnit.Day,
        "WEEK" => ERelativeDateUnit.Week,
        "MONTH" => ERelativeDateUnit.Month,
        "YEAR" => ERelativeDateUnit.Year,
        _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
    };

    /// <summary>
    /// Strips a trailing '()' and then the separators, so 'previous_month()' compacts to
    /// PREVIOUSMONTH. The CURRENT and PREVIOUS aliases map onto the This and Last presets; any
    /// other text must name a preset directly.
    /// </summary>
    private static bool TryParsePeriod(string value, out EDatePeriodPreset preset)
    {
        var compact = Regex.Replace(value.Trim(), @"\(\)$", string.Empty);
        compact = Regex.Replace(compact, @"[\s_-]+", string.Empty).ToUpperInvariant();
        preset = compact switch
        {
            "CURRENTWEEK" => EDatePeriodPreset.ThisWeek,
            "PREVIOUSWEEK" => EDatePeriodPreset.LastWeek,
            "CURRENTMONTH" => EDatePeriodPreset.ThisMonth,
            "PREVIOUSMONTH" => EDatePeriodPreset.LastMonth,
            "CURRENTQUARTER" => EDatePeriodPreset.ThisQuarter,
            "PREVIOUSQUARTER" => EDatePeriodPreset.LastQuarter,
            "CURRENTYEAR" => EDatePeriodPreset.ThisYear,
            "PREVIOUSYEAR" => EDatePeriodPreset.LastYear,
            _ when Enum.TryParse<EDatePeriodPreset>(compact, ignoreCase: true, out var parsed) => parsed,
            _ => default,
        };
        // Success is the alias list or Enum.TryParse. Enum.TryParse also accepts numeric strings
        // such as "3", so a number string can select a preset; a number that names no preset,
        // such as a year, fails.
        return compact is "CURRENTWEEK" or "CURRENTMONTH" or "CURRENTQUARTER" or "CURRENTYEAR"
            or "PREVIOUSWEEK" or "PREVIOUSMONTH" or "PREVIOUSQUARTER" or "PREVIOUSYEAR"
            || Enum.TryParse(compact, ignoreCase: true, out preset) && Enum.IsDefined(preset);
    }

    /// <summary>
    /// Tries, in order, a plain date, 'EXACT:yyyy-MM-dd', OFFSET:, TODAY±n, then 'TODAY()'. A bare
    /// 'TODAY' without parentheses matches none of these and fails. No error text is produced here;
    /// when both range forms fail, the caller reports the whole value as invalid.
    /// </summary>
    private static bool TryResolveLegacyBoundary(string raw, DateOnly asOf, out DateOnly date)
    {
        date = default;
        raw = raw.Trim();
        if (TryParseDateOnly(raw, out date)) return true;

        var exact = Regex.Match(raw, @"^EXACT:(\d{4}-\d{2}-\d{2})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (exact.Success && TryParseDateOnly(exact.Groups[1].Value, out date))
        {
            return true;
        }

        var offsetBoundary = OffsetExpression.Match(raw);
        if (offsetBoundary.Success)
        {
            date = Add(
                asOf,
                int.Parse(offsetBoundary.Groups[1].Value, CultureInfo.InvariantCulture),
                ParseUnit(offsetBoundary.Groups[2].Value));
            return true;
        }

        var relative = RelativeExpression.Match(raw);
        if (relative.Success)
        {
            var offset = int.Parse(relative.Groups[2].Value, CultureInfo.InvariantCulture);
            if (relative.Groups[1].Value == "-") offset = -offset;
            date = Add(asOf, offset, relative.Groups[3].Value.ToUpperInvariant() switch
            {
                "D" or "DAY" or "DAYS" => ERelativeDateUnit.Day,
                "W" or "WEEK" or "WEEKS" => ERelativeDateUnit.Week,
                "M" or "MONTH" or "MONTHS" => ERelativeDateUnit.Month,
                _ => ERelativeDateUnit.Year,
            });
            return true;
        }

        if (Regex.Replace(raw, @"\s+", string.Empty).Equals("TODAY()", StringComparison.OrdinalIgnoreCase))
        {
            date = asOf;
            return true;
        }
        return false;
    }

    private static DateFilterResolution ResolvePeriod(EDatePeriodPreset preset, DateOnly asOf)
    {
        // (DayOfWeek + 6) % 7 counts the days since Monday: Sunday 0 gives 6 and Monday 1 gives 0.
        // Weeks therefore run Monday to Sunday.
        var monday = asOf.AddDays(-(((int)asOf.DayOfWeek + 6) % 7));
        var month = new DateOnly(asOf.Year, asOf.Month, 1);
        // Month 5 gives (4 / 3) * 3 + 1 = 4, the first month of its quarter.
        var quarter = new DateOnly(asOf.Year, ((asOf.Month - 1) / 3) * 3 + 1, 1);
        var year = new DateOnly(asOf.Year, 1, 1);
        // Each end is the day before the next period starts, so every range is inclusive. ToDate
        // ranges end at asOf itself, and values not listed here throw.
        return preset switch
        {
            EDatePeriodPreset.Today => DateFilterResolution.FromPoint(asOf),
            EDatePeriodPreset.Yesterday => DateFilterResolution.FromPoint(asOf.AddDays(-1)),
            EDatePeriodPreset.Tomorrow => DateFilterResolution.FromPoint(asOf.AddDays(1)),
            EDatePeriodPreset.ThisWeek => Range(monday, monday.AddDays(6)),
            EDatePeriodPreset.ThisWeekToDate => Range(monday, asOf),
            EDatePeriodPreset.LastWeek => Range(monday.AddDays(-7), monday.AddDays(-1)),
            EDatePeriodPreset.NextWeek => Range(monday.AddDays(7), monday.AddDays(13)),
            EDatePeriodPreset.ThisMonth => Range(month, month.AddMonths(1).AddDays(-1)),
            EDatePeriodPreset.ThisMonthToDate => Range(month, asOf),
            EDatePeriodPreset.LastMonth => Range(month.AddMonths(-1), month.AddDays(-1)),
            EDatePeriodPreset.NextMonth => Range(month.AddMonths(1), month.AddMonths(2).AddDays(-1)),
            EDatePeriodPreset.ThisQuarter => Range(quarter, quarter.AddMonths(3).AddDays(-1)),
            EDatePeriodPreset.ThisQuarterToDate => Range(quarter, asOf),
            EDatePeriodPreset.LastQuarter => Range(quarter.AddMonths(-3), quarter.AddDays(-1)),
            EDatePeriodPreset.NextQuarter => Range(quarter.AddMonths(3), quarter.AddMonths(6).AddDays(-1)),
            EDatePeriodPreset.ThisYear => Range(year, year.AddYears(1).AddDays(-1)),
            EDatePeriodPreset.ThisYearToDate => Range(year, asOf),
            EDatePeriodPreset.LastYear => Range(year.AddYears(-1), year.AddDays(-1)),
            EDatePeriodPreset.NextYear => Range(year.AddYears(1), year.AddYears(2).AddDays(-1)),
            _ => throw new ArgumentOutOfRangeException(nameof(preset), preset, null),
        };
    }

    private static DateFilterResolution Range(DateOnly start, DateOnly end)
        => DateFilterResolution.FromRange(start, end);

    /// <summary>
    /// A JSON string yields its unquoted content. Any other JSON kind yields its raw text, so the
    /// number 5 becomes '5'.
    /// </summary>
    private static string? JsonScalarToString(object? value)
    {
        if (value is JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }
        return value?.ToString();
    }

    /// <summary>
    /// Needs an explicit sign and must start with TODAY, TODAY() or CURRENTDATE, as in
    /// 'CURRENTDATE+1M'.
    /// </summary>
    private static readonly Regex RelativeExpression = new(
        @"^(?:TODAY(?:\(\))?|CURRENTDATE)\s*([+-])\s*(\d+)\s*(D|DAY|DAYS|W|WEEK|WEEKS|M|MONTH|MONTHS|Y|YEAR|YEARS)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The sign is optional, so 'OFFSET:5:DAY' adds five days.
    /// </summary>
    private static readonly Regex OffsetExpression = new(
        @"^OFFSET:\s*([+-]?\d+)\s*:\s*(DAY|WEEK|MONTH|YEAR)S?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex PeriodExpression = new(
        @"^PERIOD:\s*([A-Z_]+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex RangeExpression = new(
        @"^RANGE:(.+)\|(.+)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex CanonicalRangeExpression = new(
        @"^RANGE\(\s*(.+?)\s*,\s*(.+?)\s*\)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
