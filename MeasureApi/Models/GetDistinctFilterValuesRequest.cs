namespace MeasureApi.Models
{
    /// <summary>
    /// Asks for the distinct values of ValueField with LabelField labels, optionally grouped and
    /// filtered.
    /// </summary>
    public class GetDistinctFilterValuesRequest
    {
        public CubeDto? Cube { get; set; }
        public ProfileConnectionConfig? Profile { get; set; }

        /// <summary>
        /// ValueField and LabelField default to empty, so callers must set them.
        /// </summary>
        public string ValueField { get; set; } = string.Empty;

        public string LabelField { get; set; } = string.Empty;

        /// <summary>
        /// Optional second grouping field.
        /// </summary>
        public string? GroupField { get; set; }

        /// <summary>
        /// Optional: Caminho do arquivo .db do perfil (monta profile.Local + profile.FileName).
        /// Usado quando Profile é null.
        /// </summary>
        public string? DbPath { get; set; }
        /// <summary>
        /// Credential used only when the cube reads from Google Sheets.
        /// </summary>
        public GoogleSheetsCredential? GoogleSheetsCredential { get; set; }
        /// <summary>
        /// Condition blocks narrowing the rows before distinct values are taken.
        /// </summary>
        public List<DistinctFilterConditionBlock>? DataFilters { get; set; }
    }

    /// <summary>
    /// A named group of filter conditions.
    /// </summary>
    public class DistinctFilterConditionBlock
    {
        public string? FilterName { get; set; }

        public List<DistinctFilterConditionItem> FilterItems { get; set; } = new List<DistinctFilterConditionItem>();
    }

    /// <summary>
    /// One condition on ValueFieldName; ComparisonType is a numeric code.
    /// </summary>
    public class DistinctFilterConditionItem
    {
        public string? ValueFieldName { get; set; }

        public int? ComparisonType { get; set; }

        public string? ValueFixedString { get; set; }

        /// <summary>
        /// Structured date filter value (exact date / relative offset / period preset / custom range).
        /// The client resolves the relative/preset cases into this form before sending the request.
        /// When set, the API builds the WHERE clause on server using this value, ignoring ValueFixedString.
        /// </summary>
        public DateFilterValueDto? DateFilterValue { get; set; }
    }

    /// <summary>
    /// Data is null on failure; ExecutionTimeMs is in milliseconds.
    /// </summary>
    public class GetDistinctFilterValuesResponse
    {
        public bool Success { get; set; }

        public List<DistinctFilterValue>? Data { get; set; }

        public string? Error { get; set; }

        public double ExecutionTimeMs { get; set; }
    }

    /// <summary>
    /// One distinct option; Value stays object so numbers and text pass through unchanged.
    /// </summary>
    public class DistinctFilterValue
    {
        public object? Value { get; set; }

        public string Label { get; set; } = string.Empty;

        public string? Group { get; set; }
    }
}
