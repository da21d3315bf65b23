/*
 * Request body that holds only the connection settings to read.
 */
namespace MeasureApi.Models
{
    public class DatabaseGetStructureRequest
    {
        public DbConnectionSettings? Settings { get; set; }
    }
}
