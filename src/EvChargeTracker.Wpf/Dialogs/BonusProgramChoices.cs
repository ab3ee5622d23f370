using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>One rate of a bonus programme in the editor's list, as the text entered.</summary>
public sealed class RateRow
{
    public string ValidFrom { get; set; } = "";
    public string EuroPerPoint { get; set; } = "";
    public string PointsPerKWh { get; set; } = "";
    public string PointsPerEuro { get; set; } = "";
}

/// <summary>
/// Id and display name for a combo box entry.
/// </summary>
public sealed record NamedChoice(int Id, string Name);
public sealed record RoundingChoice(ExpiryRounding Rounding, string Name);
