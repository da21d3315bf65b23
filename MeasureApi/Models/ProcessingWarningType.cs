namespace MeasureApi.Models;

/// <summary>
/// Represents the different types of warnings that can occur during cube item processing.
/// </summary>
public enum ProcessingWarningType
{
    /// <summary>
    /// Only this member has an explicit value; the others follow on from 0, so the order of members
    /// sets their numeric values.
    /// </summary>
    ConfigurationError = 0,

    /// <summary>
    /// The items is not in the expected format.
    /// </summary>
    InvalidItemStructure,

    /// <summary>
    /// The date could not be parsed in any of the supported formats or the value is invalid.
    /// </summary>
    InvalidItemDate,

    /// <summary>
    /// The value after being cleaned still contains empty/invalid-character values and cannot be used.
    /// </summary>
    InvalidItemValue,

    /// <summary>
    /// The field was not found in the row or its value was empty.
    /// </summary>
    MissingItemValue,

    /// <summary>
    /// A timestamped filter date did not match the configured date format or could not be parsed.
    /// </summary>
    InvalidFilterDate,

    /// <summary>
    /// A filter value did not match the declared comparisonType (e.g. Between missing secondaryValue,
    /// DifferentsMonthsPeriods without month/year pair).
    /// </summary>
    InconsistentFilterComparison,
}
