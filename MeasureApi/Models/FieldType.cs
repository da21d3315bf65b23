/*
 * Names field kinds coded 0 to 7, from Id through CompanyId.
 */
namespace MeasureApi.Models;

public enum FieldType
{
    Id = 0,
    Date = 1,
    Value = 2,
    Category = 3,
    Items = 4,
    Relationships = 5,
    Object = 6,
    CompanyId = 7
}
