namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>Values prefilled into the charging session dialog (e.g. transferred from an invoice matched against the loading record).</summary>
public sealed record SessionPrefill(
    DateTime StartedAt,
    decimal? EnergyKWh,
    decimal? PricePerKWh,
    decimal? EnergyAmount,
    decimal? BlockingFee,
    int? BlockingMinutes,
    decimal? OtherFees,
    string? Connector,
    string? ChargePointId,
    string? Issuer,
    int? InvoiceId);
