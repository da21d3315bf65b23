/*
 * Names the value types a field can hold, coded 1 to 10.
 */
namespace MeasureApi.Models;

public enum FieldValueType
{
    MultipleChoice = 1,
    SingleChoice = 2,
    Text = 3,
    Date = 4,
    Number = 5,
    Currency = 6,
    Boolean = 7,
    Decimal = 8,
    Time = 9,
    List = 10
}
