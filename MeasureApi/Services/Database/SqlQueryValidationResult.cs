/*
 * Immutable outcome of query validation, built only through its two factories. Invalid carries
 * just an error message, and Valid carries just the normalized query text. Callers check IsValid
 * to know which of the two is filled.
 */
namespace MeasureApi.Services.Database
{
    public sealed class SqlQueryValidationResult
    {
        private SqlQueryValidationResult(bool isValid, string? normalizedQuery, string? error)
        {
            IsValid = isValid;
            NormalizedQuery = normalizedQuery;
            Error = error;
        }

        public bool IsValid { get; }
        public string? NormalizedQuery { get; }
        public string? Error { get; }

        public static SqlQueryValidationResult Invalid(string error)
        {
            return new(false, null, error);
        }

        public static SqlQueryValidationResult Valid(string normalizedQuery)
        {
            return new(true, normalizedQuery, null);
        }
    }
}
