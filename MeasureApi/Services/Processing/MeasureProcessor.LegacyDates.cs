using System.Text.Json;
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

public partial class MeasureProcessor
{
    /// <summary>
    /// Decides whether a filter value without dateFilterValue is a legacy date expression
    /// ("TODAY-7D", "CURRENTMONTH", "RANGE:a|b", ...). Only text values under a comparison
    /// DateFilterMatcher handles qualify; numbers and plain dates keep the ordinary comparison.
    /// </summary>
    private bool ShouldTreatLegacyValueAsDate(object? value, ComparisonType compType)
    {
        if (!IsNumericOrDateComparison(compType) && compType is not (ComparisonType.Equal or ComparisonType.Different))
        {
            return false;
        }

        var text = value is JsonElement { ValueKind: JsonValueKind.String } element ? element.GetString() : value as string;
        // Compacted the way DateFilterResolver compacts period names: "Current_Month()" gives CURRENTMONTH.
        var compact = LegacyDatePresetNormalizeRegex
            .Replace(LegacyDatePresetCleanupRegex.Replace(text?.Trim() ?? "", ""), "")
            .ToUpperInvariant();

        // Every legacy form starts with a letter. This also keeps number strings away from the
        // resolver, whose period parsing would accept them as enum values.
        if (compact.Length == 0 || !char.IsLetter(compact[0]))
        {
            return false;
        }

        // These prefixes mark a date expression even when it does not resolve, so a malformed one
        // is reported by the caller instead of being compared as text.
        return compact.StartsWith("OFFSET:", StringComparison.Ordinal)
            || compact.StartsWith("PERIOD:", StringComparison.Ordinal)
            || compact.StartsWith("RANGE:", StringComparison.Ordinal)
            || compact.StartsWith("RANGE(", StringComparison.Ordinal)
            || _dateFilterResolver.TryResolveLegacy(text, out _, out _);
    }
}
