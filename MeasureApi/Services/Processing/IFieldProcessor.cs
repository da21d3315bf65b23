/*
 * Processes raw rows against a cube's field definitions, either one row at a time with its index
 * or as a whole batch. An optional connection type can be passed with either call.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

public interface IFieldProcessor
{
    RowProcessResult ProcessRow(
        Dictionary<string, object?> row,
        List<CubeFieldDto> fields,
        int rowIndex,
        ConnectionType? cubeType = null);
    
    RowsProcessResult ProcessRows(
        List<Dictionary<string, object?>> rows,
        List<CubeFieldDto> fields,
        ConnectionType? cubeType = null);
}
