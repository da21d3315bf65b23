/*
 * Holds the details of a database error as a plain settable object: a message that defaults to
 * empty, optional position, code, type and hint fields, two flags, and the query text before and
 * after modification.
 */
namespace MeasureApi.Services.Database
{
    public class DatabaseErrorDetails
    {
        public string Message { get; set; } = string.Empty;
        public string? OriginalMessage { get; set; }
        public int? LineNumber { get; set; }
        public int? ColumnNumber { get; set; }
        public int? ErrorCode { get; set; }
        public string? ErrorType { get; set; }
        public string? Suggestion { get; set; }
        public bool IsPaginationError { get; set; }
        public bool IsLimitError { get; set; }
        public string? OriginalQuery { get; set; }
        public string? ModifiedQuery { get; set; }
    }
}
