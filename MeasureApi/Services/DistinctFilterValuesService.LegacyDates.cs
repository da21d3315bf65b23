namespace MeasureApi.Services;

public partial class DistinctFilterValuesService
{
    /// <summary>
    /// True for the legacy date keywords and expressions DateFilterResolver understands
    /// ("TODAY", "TODAY-7D", "CURRENTMONTH", "RANGE:a|b", ...). Only values starting with a letter
    /// are tried, so number strings, which the resolver's period parsing would take as enum
    /// values, are not.
    /// </summary>
    private bool IsLegacyDateAlias(string? rawValue)
    {
        var trimmed = rawValue?.Trim();
        return !string.IsNullOrEmpty(trimmed)
            && char.IsLetter(trimmed[0])
            && _dateFilterResolver.TryResolveLegacy(trimmed, out _, out _);
    }
}
