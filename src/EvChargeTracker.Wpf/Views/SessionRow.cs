/*
 * Holds one charging session as a grid row, with the numeric and date columns also kept as raw
 * values beside their display text.
 */
namespace EvChargeTracker.Wpf.Views;

// One charging session for the grid – a type of its own, so sorting works by numbers
// (the formatted string sorts "10" before "9").
public class SessionRow
{
    public int Id { get; init; }
    /// <summary>
    /// Display text, empty rather than null when not set.
    /// </summary>
    public string Date { get; init; } = "";
    public string Vehicle { get; init; } = "";
    public string Odometer { get; init; } = "";
    public string Soc { get; init; } = "";
    public string Network { get; init; } = "";
    public string Card { get; init; } = "";
    public string Connector { get; init; } = "";
    public string Energy { get; init; } = "";
    public string PriceNominal { get; init; } = "";
    public string ChargeCost { get; init; } = "";
    public string Blocking { get; init; } = "";
    public string SessionFee { get; init; } = "";
    public string Total { get; init; } = "";
    public string BilledPrice { get; init; } = "";
    public string TotalBase { get; init; } = "";
    public string Address { get; init; } = "";
    public string ChargePoint { get; init; } = "";
    public string Invoice { get; init; } = "";
    /// <summary>
    /// Raw values paired by name with the text columns above, e.g. StartedAt with Date, EnergyValue
    /// with Energy.
    /// </summary>
    public DateTime StartedAt { get; init; }
    public int OdometerValue { get; init; }
    public decimal EnergyValue { get; init; }
    public decimal PriceValue { get; init; }
    public decimal ChargeValue { get; init; }
    public decimal BlockValue { get; init; }
    public decimal FeeValue { get; init; }
    public decimal TotalValue { get; init; }
    public decimal BilledValue { get; init; }
    public decimal BaseValue { get; init; }
    /// <summary>
    /// Kept beside BaseValue, which as a plain decimal cannot be null.
    /// </summary>
    public bool HasBaseValue { get; init; }
}
