/*
 * Names the week's starting day, numbered like System.DayOfWeek, from Sunday 0 to Saturday 6.
 */
namespace MeasureApi.Models;

public enum EWeekStartDay
{
    Sunday = 0,
    Monday = 1,
    Tuesday = 2,
    Wednesday = 3,
    Thursday = 4,
    Friday = 5,
    Saturday = 6
}
