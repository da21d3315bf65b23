/*
 * Names report period granularities; code 4 is skipped, so Anual is 5.
 */
namespace MeasureApi.Models;

public enum EReportPeriod
{
    Mensal = 0,
    Bimestral = 1,
    Quarter = 2,
    Semestral = 3,
    Anual = 5,
    Week = 6,
    Day = 7
}
