namespace EvChargeTracker.Wpf.Views;

/// <summary>
/// Month is the number behind each choice and Name is the text the month box shows for it.
/// </summary>
public record MonthChoice(int Month, string Name);
/// <summary>
/// Every field is preformatted text for display, and each one defaults to an empty string rather
/// than null.
/// </summary>
public class TariffYearRow
{
    public string Month { get; init; } = "";
    public string Count { get; init; } = "";
    public string Energy { get; init; } = "";
    public string CostA { get; init; } = "";
    public string CostB { get; init; } = "";
    public string Difference { get; init; } = "";
    public string Cheaper { get; init; } = "";
    public string CostAAfter { get; init; } = "";
    public string CostBAfter { get; init; } = "";
    public string CheaperAfter { get; init; } = "";
}
