namespace EvChargeTracker.Core.Models;

public class Vehicle
{
    public int Id { get; set; }

    public int TenantId { get; set; }
    public Tenant? Tenant { get; set; }

    public string Name { get; set; } = "";
    /// <summary>The name the pickers and lists show.</summary>
    public string DisplayName => Name;
    public bool IsActive { get; set; } = true;

    /// <summary>Typical consumption in kWh per 100 km, low and high end; used to estimate the distance a charge covers.</summary>
    public decimal? ConsumptionLow { get; set; }
    public decimal? ConsumptionHigh { get; set; }
}

/// <summary>The operator of charge points (CPO).</summary>
public class ChargingNetwork
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>A charge card or app a session is paid with (EMP).</summary>
public class ChargeCard
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>One charging session of a vehicle, with its energy and what it cost in <see cref="Currency"/>.</summary>
public class ChargingSession
{
    public int Id { get; set; }

    public int VehicleId { get; set; }
    public Vehicle? Vehicle { get; set; }

    public DateTime StartedAt { get; set; }
    public int OdometerKm { get; set; }
    public int SocBeforePercent { get; set; }
    public int SocAfterPercent { get; set; }

    /// <summary>
    /// The names are stored beside the ids, so the lists show them without loading master data and
    /// a renamed or deleted network keeps the name the session was charged under.
    /// </summary>
    public int? NetworkId { get; set; }
    public string NetworkName { get; set; } = "";
    public int? CardId { get; set; }
    public string CardName { get; set; } = "";

    public ConnectorType Connector { get; set; }

    public decimal EnergyKWh { get; set; }
    public decimal PricePerKWhNominal { get; set; }
    /// <summary>The cost of the energy alone.</summary>
    public decimal ChargeCost { get; set; }
    public int BlockingMinutes { get; set; }
    public decimal BlockingFeePerHour { get; set; }
    public decimal BlockingFee { get; set; }
    public decimal SessionFee { get; set; }

    /// <summary>Energy, blocking and session fee together; worked out, not stored.</summary>
    public decimal TotalCost => ChargeCost + BlockingFee + SessionFee;

    /// <summary>What a kWh really cost, fees included; null without energy.</summary>
    public decimal? BilledPricePerKWh => EnergyKWh > 0 ? TotalCost / EnergyKWh : null;

    public string Currency { get; set; } = "EUR";
    /// <summary>Units of Currency per euro on the session's day; 1 for euros.</summary>
    public decimal EurRate { get; set; } = 1m;

    public string Address { get; set; } = "";
    public string? ChargePointId { get; set; }

    public int? InvoiceId { get; set; }
    public Invoice? Invoice { get; set; }
}

/// <summary>A subscription tariff (monthly fee plus a price per kWh), compared month by month.</summary>
public class Tariff
{
    public int Id { get; set; }
    public string Name { get; set; } = "";

    /// <summary>Null applies the tariff to every network.</summary>
    public int? NetworkId { get; set; }
    public ChargingNetwork? Network { get; set; }

    public bool IsActive { get; set; } = true;

    public List<TariffVersion> Versions { get; set; } = new();
}

/// <summary>The tariff's prices from ValidFrom until the next version.</summary>
public class TariffVersion
{
    public int Id { get; set; }
    public int TariffId { get; set; }
    public DateOnly ValidFrom { get; set; }
    public decimal MonthlyFee { get; set; }
    public decimal PricePerKWh { get; set; }
}
