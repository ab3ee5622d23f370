using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>One list line: the entity plus its display name.</summary>
public class PriceEntryItem
{
    public required PriceEntry Entity { get; init; }
    public string Name { get; set; } = "";
}

/// <summary>
/// A null Id stands for the choice that does not filter by card.
/// </summary>
public record CardChoice(int? Id, string Name);
/// <summary>
/// A null Connector stands for the choice that does not filter by connector.
/// </summary>
public record ConnectorChoice(ConnectorType? Connector, string Name);

/// <summary>One price version in the editable table. Every column is text so
/// nothing normalises while it is being entered; the version is kept apart.</summary>
public class PriceVersionRow
{
    /// <summary>
    /// Set when the row is built; the text columns are parsed back into this entity separately.
    /// </summary>
    public PriceVersion Entity { get; init; } = null!;
    public string ValidFrom { get; set; } = "";
    /// <summary>
    /// New rows start with EUR as the currency.
    /// </summary>
    public string Currency { get; set; } = "EUR";
    public string Price { get; set; } = "";
    public string SessionFee { get; set; } = "";
    public string BlockRate { get; set; } = "";
    public string FreeMinutes { get; set; } = "";
    public string ParkRate { get; set; } = "";
}
