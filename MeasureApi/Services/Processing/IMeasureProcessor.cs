/*
 * Computes measures over row data, either for a list of measures or for a single one. Both calls
 * take an optional week start day, and the list call also takes a preview-data flag.
 */
using MeasureApi.Models;

namespace MeasureApi.Services.Processing;

public interface IMeasureProcessor
{
    Task<MeasureProcessResult> ProcessMeasuresAsync(
        List<CustomVariableDto> measures,
        List<Dictionary<string, object?>> data,
        EWeekStartDay? weekStartDay = null,
        bool getMeasurePreviewData = false);
    Task<MeasureResult> ProcessSingleMeasureAsync(
        CustomVariableDto measure,
        List<Dictionary<string, object?>> data,
        EWeekStartDay? weekStartDay = null);
}
