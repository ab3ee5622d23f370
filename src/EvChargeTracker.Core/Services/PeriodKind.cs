/*
 * Period lengths from a day to a year, with fixed numbers.
 */
namespace EvChargeTracker.Core.Services;

public enum PeriodKind
{
    Day = 0,
    Week = 1,
    Month = 2,
    Quarter = 3,
    Year = 4,
}
