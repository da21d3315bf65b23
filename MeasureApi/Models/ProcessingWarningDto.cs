/*
 * One processing warning: its type, measure name, optional item index and details.
 */
namespace MeasureApi.Models;

public class ProcessingWarningDto
{
    public ProcessingWarningType WarningType { get; set; }
    public string MeasureName { get; set; } = string.Empty;
    public int? ItemIndex { get; set; }
    public string Details { get; set; } = string.Empty;
}
