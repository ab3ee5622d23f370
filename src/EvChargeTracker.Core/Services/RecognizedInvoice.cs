namespace EvChargeTracker.Core.Services;

/// <summary>
/// One charging session as recognized from an invoice or charge log.
/// </summary>
public sealed record RecognizedCharge
{
    public DateTime? Start { get; init; }

    /// <summary>
    /// True when <see cref="Start"/> carries a time-of-day (a charge log); false when the log only
    /// had dates (or the invoice only a date), and <see cref="Start"/> is midnight as a placeholder.
    /// Callers use this to mark the time as unknown instead of stating a misleading "00:00".
    /// </summary>
    public bool HasTime { get; init; }

    /// <summary>
    /// Null when the source gives no end; like Start, it may be a date with midnight as a
    /// placeholder.
    /// </summary>
    public DateTime? End { get; init; }
    public decimal? EnergyKWh { get; init; }
    /// <summary>
    /// Excludes OtherFees, which are kept apart so they are not counted twice.
    /// </summary>
    public decimal? EnergyAmount { get; init; }
    public decimal? BlockingFee { get; init; }
    public int? BlockingMinutes { get; init; }

    /// <summary>Charges not included in the energy amount.</summary>
    public decimal? OtherFees { get; init; }

    /// <summary>
    /// Each amount is null when not printed, rather than zero, so a missing figure is not read as
    /// free.
    /// </summary>
    public decimal? Amount { get; init; }

    /// <summary>"Power" € per kWh — the session's energy price, taken from an invoice.</summary>
    public decimal? PricePerKWh { get; init; }

    public string? Connector { get; init; }

    /// <summary>
    /// Null when the source names no charge point; SourceText stays the field for tying a session
    /// back to its invoice or charger.
    /// </summary>
    public string? ChargePointId { get; init; }

    /// <summary>Invoice id or charger id the session belongs to (for display / round-checking).</summary>
    public string SourceText { get; init; } = "";
}

/// <summary>
/// The period an invoice claims sessions for, with the pricing the issuer prints up-front
/// ("Power" € per kWh).
/// </summary>
public sealed class RecognizedPeriod
{
    /// <summary>First day the invoice covers.</summary>
    public DateOnly From { get; init; }

    /// <summary>Last day the invoice covers.</summary>
    public DateOnly To { get; init; }

    /// <summary>Total kWh the issuer charged for the period, when printed up-front.</summary>
    public decimal? EnergyKWh { get; init; }

    /// <summary>"Power" € per kWh the issuer charged for the period, when printed.</summary>
    public decimal? PricePerKWh { get; init; }

    /// <summary>Free text describing the period.</summary>
    public string SourceText { get; init; } = "";
}

/// <summary>
/// Charges recognized from an invoice, plus — when recognizable — the invoice issuer / number /
/// date / total.
/// </summary>
public sealed class RecognizedInvoice
{
    public string? Issuer { get; init; }
    public string? InvoiceNumber { get; init; }
    public DateOnly? InvoiceDate { get; init; }
    /// <summary>
    /// Null when no total was recognized.
    /// </summary>
    public decimal? Total { get; init; }

    /// <summary>
    /// Period and per-period pricing the issuer prints up-front, when recognized.
    /// </summary>
    public RecognizedPeriod? Period { get; init; }

    /// <summary>
    /// Starts empty rather than null, so an invoice with no recognized sessions yields an empty
    /// list callers can iterate without a null check.
    /// </summary>
    public List<RecognizedCharge> Charges { get; init; } = new();
}
