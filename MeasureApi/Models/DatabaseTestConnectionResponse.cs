/*
 * Result of a connection attempt: a success flag plus message and error text.
 */
namespace MeasureApi.Models
{
    public class DatabaseTestConnectionResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Error { get; set; }
    }
}
