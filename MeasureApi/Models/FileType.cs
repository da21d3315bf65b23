/*
 * Names the two local file formats handled, CSV and XLSX.
 */
namespace MeasureApi.Models;

public enum FileType
{
    Csv,
    Xlsx
}
