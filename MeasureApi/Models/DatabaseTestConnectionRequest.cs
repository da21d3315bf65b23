/*
 * Request body that holds only the connection settings to try.
 */
namespace MeasureApi.Models
{
    public class DatabaseTestConnectionRequest
    {
        public DbConnectionSettings? Settings { get; set; }
    }
}
