/*
 * Holds data-only types for a WPF view: three records that pair a value (a PeriodKind, an optional
 * year, or a From/To date span) with a Name string, and three row classes built once through
 * object initializers, since every property is init-only. In each row class, most text properties
 * have a numeric partner with the same name plus "Value" (decimal, or int for Count), and
 * SummaryRow and ConsumptionRow also carry a DateTime SortKey. No methods or shared state live
 * here.
 */
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Wpf.Views;

public record PeriodChoice(PeriodKind Kind, string Name);
/// <summary>
/// Year is nullable, so a choice may carry no year at all.
/// </summary>
public record YearChoice(int? Year, string Name);
public record SpanChoice(DateTime From, DateTime To, string Name);

public class SummaryRow
{
    /// <summary>
    /// Text properties default to "" rather than null, so a row built without setting one yields an
    /// empty string.
    /// </summary>
    public string Label { get; init; } = "";
    public string Count { get; init; } = "";
    public string Energy { get; init; } = "";
    public string EnergyCost { get; init; } = "";
    public string Fees { get; init; } = "";
    public string Average { get; init; } = "";
    public string Total { get; init; } = "";
    public string Bonus { get; init; } = "";
    public string AfterBonus { get; init; } = "";
    public string AverageAfterBonus { get; init; } = "";
    public string Toll { get; init; } = "";
    public string WithToll { get; init; } = "";

    /// <summary>
    /// The numeric properties are set independently of the text ones; nothing here keeps a text and
    /// its Value in step, so whoever builds a row must fill both.
    /// </summary>
    public DateTime SortKey { get; init; }
    public int CountValue { get; init; }
    public decimal EnergyValue { get; init; }
    public decimal EnergyCostValue { get; init; }
    public decimal FeesValue { get; init; }
    public decimal AverageValue { get; init; }
    public decimal TotalValue { get; init; }
    public decimal BonusValue { get; init; }
    public decimal AfterBonusValue { get; init; }
    public decimal AverageAfterBonusValue { get; init; }
    public decimal TollValue { get; init; }
    public decimal WithTollValue { get; init; }
}

public class ConsumptionRow
{
    public string Label { get; init; } = "";

    public string Energy { get; init; } = "";
    public string Cost { get; init; } = "";
    public string Average { get; init; } = "";

    /// <summary>
    /// Each Low property has a High partner; they are separate fields and nothing here relates one
    /// to the other.
    /// </summary>
    public string KmLow { get; init; } = "";
    public string KmHigh { get; init; } = "";
    public string PerKmLow { get; init; } = "";
    public string PerKmHigh { get; init; } = "";
    public string Per100Low { get; init; } = "";
    public string Per100High { get; init; } = "";

    public string CostAfter { get; init; } = "";
    public string PerKmLowAfter { get; init; } = "";
    public string PerKmHighAfter { get; init; } = "";

    public string Toll { get; init; } = "";
    public string PerKmLowWithToll { get; init; } = "";
    public string PerKmHighWithToll { get; init; } = "";

    public DateTime SortKey { get; init; }
    public decimal EnergyValue { get; init; }
    public decimal CostValue { get; init; }
    public decimal AverageValue { get; init; }
    public decimal KmLowValue { get; init; }
    public decimal KmHighValue { get; init; }
    public decimal PerKmLowValue { get; init; }
    public decimal PerKmHighValue { get; init; }
    public decimal CostAfterValue { get; init; }
    public decimal PerKmLowAfterValue { get; init; }
    public decimal PerKmHighAfterValue { get; init; }
    public decimal TollValue { get; init; }
    public decimal PerKmLowWithTollValue { get; init; }
    public decimal PerKmHighWithTollValue { get; init; }
}

public class OperatorRow
{
    /// <summary>
    /// Operator has no numeric partner, and this row type has no SortKey.
    /// </summary>
    public string Operator { get; init; } = "";
    public string Energy { get; init; } = "";
    public string EnergyPrevious { get; init; } = "";
    public string EnergyDelta { get; init; } = "";
    public string Cost { get; init; } = "";
    public string CostPrevious { get; init; } = "";
    public string CostDelta { get; init; } = "";

    public decimal EnergyValue { get; init; }
    public decimal EnergyPreviousValue { get; init; }
    public decimal EnergyDeltaValue { get; init; }
    public decimal CostValue { get; init; }
    public decimal CostPreviousValue { get; init; }
    public decimal CostDeltaValue { get; init; }
}
