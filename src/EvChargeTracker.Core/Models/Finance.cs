using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvChargeTracker.Core.Models;

/// <summary>One price row of the price matrix: network × card (optionally × connector type).</summary>
public class PriceEntry
{
    /// <summary>
    /// Primary key. The price a card pays on a network sits in the Versions rows, not here.
    /// </summary>
    public int Id { get; set; }

    public int NetworkId { get; set; }
    public ChargingNetwork? Network { get; set; }

    /// <summary>
    /// Null leaves the card open, so the row prices the network with no card restriction.
    /// </summary>
    public int? CardId { get; set; }
    public ChargeCard? Card { get; set; }

    /// <summary>Specific connector this entry is priced for (e.g. "only CCS" / "only CHAdeMO").</summary>
    public ConnectorType? Connector { get; set; }

    public string Notes { get; set; } = "";
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// A price change is a new version with a later ValidFrom; older versions stay so past sessions
    /// keep the price they were charged at.
    /// </summary>
    public List<PriceVersion> Versions { get; set; } = new();
}

/// <summary>A price set valid from a given date on, for electricity, sessions, blocking and parking.</summary>
public class PriceVersion
{
    public int Id { get; set; }

    public int PriceEntryId { get; set; }
    public PriceEntry? PriceEntry { get; set; }

    /// <summary>
    /// Each version applies from this date until the next version's ValidFrom.
    /// </summary>
    public DateOnly ValidFrom { get; set; }

    public decimal PricePerKWh { get; set; }
    public decimal SessionFee { get; set; }
    public decimal BlockingFeePerHour { get; set; }
    /// <summary>Minutes of blocking free of charge before the fee applies.</summary>
    public int BlockingFreeMinutes { get; set; }
    public decimal ParkingFeePerHour { get; set; }

    /// <summary>
    /// The amounts in this version are in this currency, not always euros.
    /// </summary>
    public string Currency { get; set; } = "EUR";
}

/// <summary>An invoice for charging cost.</summary>
public class Invoice
{
    public int Id { get; set; }

    public int TenantId { get; set; }
    public Tenant? Tenant { get; set; }

    /// <summary>
    /// Null when the invoice date isn't known.
    /// </summary>
    public DateOnly? InvoiceDate { get; set; }
    public string Issuer { get; set; } = "";
    public string InvoiceNumber { get; set; } = "";
    /// <summary>
    /// Set when the file is stored; it is separate from InvoiceDate.
    /// </summary>
    public DateTime UploadedAt { get; set; }

    /// <summary>File name the invoice was uploaded under.</summary>
    public string FileName { get; set; } = "";

    /// <summary>Stored file bytes, in the database.</summary>
    public byte[] Content { get; set; } = Array.Empty<byte>();

    /// <summary>SHA-256 of <see cref="Content"/>, hex-encoded.</summary>
    public string Sha256 { get; set; } = "";

    /// <summary>Server-local path of the stored file, if any.</summary>
    public string? StoragePath { get; set; }
}

/// <summary>A provider's bonus program: earn points on charging, spend by redeeming, track expiry.</summary>
public class BonusProgram
{
    public int Id { get; set; }

    public int TenantId { get; set; }
    public Tenant? Tenant { get; set; }

    /// <summary>Optionally tied to a card (e.g. "enBW mobility+"); null doesn't restrict that dimension.</summary>
    public int? CardId { get; set; }
    public ChargeCard? Card { get; set; }

    /// <summary>Optionally tied to a network; null doesn't restrict that dimension.</summary>
    public int? NetworkId { get; set; }
    public ChargingNetwork? Network { get; set; }

    public string Name { get; set; } = "";

    public string Unit { get; set; } = "";

    public string Notes { get; set; } = "";

    public bool IsActive { get; set; } = true;

    /// <summary>Months after which earned points expire. Null means never expire.</summary>
    public int? ExpiryMonths { get; set; }

    /// <summary>How a roll-over boundary month partially expires.</summary>
    public ExpiryRounding ExpiryRounding { get; set; }

    /// <summary>True for programs where every point has the same value; false for progressive programs where
    /// redeeming more points gets a better value per point.</summary>
    public bool WholePoints { get; set; } = true;

    /// <summary>
    /// The rates for earning and redeeming points, with a new row for each change keyed by
    /// ValidFrom.
    /// </summary>
    public List<BonusRate> Rates { get; set; } = new();
    /// <summary>
    /// A ledger of bookings; summing their signed Points gives the current balance.
    /// </summary>
    public List<BonusBooking> Bookings { get; set; } = new();
}

public class BonusRate
{
    public int Id { get; set; }

    public int BonusProgramId { get; set; }
    public BonusProgram? BonusProgram { get; set; }

    /// <summary>
    /// A rate applies from this date until the next rate's ValidFrom.
    /// </summary>
    public DateOnly ValidFrom { get; set; }

    /// <summary>Value of one point in €.</summary>
    public decimal EuroPerPoint { get; set; }

    /// <summary>Points earned per kWh of charging.</summary>
    public decimal PointsPerKWh { get; set; }

    /// <summary>Points earned per €1 of charging cost; both may be set if a provider pays on both.</summary>
    public decimal PointsPerEuro { get; set; }
}

public class BonusBooking
{
    public int Id { get; set; }

    public int BonusProgramId { get; set; }
    public BonusProgram? BonusProgram { get; set; }

    /// <summary>
    /// The day the points were booked; ExpiryMonths counts from here when ExpiresOn is worked out.
    /// </summary>
    public DateOnly BookedOn { get; set; }
    public BonusBookingKind Kind { get; set; }
    /// <summary>Negative for consumed/expired.</summary>
    public decimal Points { get; set; }
    public string Description { get; set; } = "";

    /// <summary>Euro value this booking redeemed; null where not known.</summary>
    public decimal? EuroValue { get; set; }

    /// <summary>Charging session this booking is linked to, if any.</summary>
    public int? SessionId { get; set; }

    /// <summary>Expiry date of the booked points; null when they don't expire or the date is unknown.</summary>
    public DateOnly? ExpiresOn { get; set; }
}

/// <summary>One row of a daily exchange-rate table: the rate of <see cref="Currency"/> on <see cref="RateDate"/>.</summary>
public class ExchangeRate
{
    /// <summary>
    /// Composite key with RateDate first, so there is at most one rate per currency per day.
    /// </summary>
    [Key, Column(Order = 0)]
    public DateOnly RateDate { get; set; }

    [Key, Column(Order = 1)]
    public string Currency { get; set; } = "";

    /// <summary>
    /// The rate of Currency on RateDate against the base currency.
    /// </summary>
    public decimal Rate { get; set; }

    /// <summary>When the rate was downloaded (UTC).</summary>
    public DateTime FetchedAt { get; set; }
}

public class AppSetting
{
    /// <summary>
    /// The setting name is the primary key, so keys such as "Seeded" and "BaseCurrency" are unique.
    /// </summary>
    [Key]
    public string Key { get; set; } = "";

    public string Value { get; set; } = "";
}

/// <summary>A road-toll or vignette purchase for a vehicle: not part of any session, price list, or tariff.</summary>
public class TollEntry
{
    public int Id { get; set; }

    public int VehicleId { get; set; }
    public Vehicle? Vehicle { get; set; }

    public TollKind Kind { get; set; }

    public DateOnly Date { get; set; }
    public DateOnly? ValidTo { get; set; }

    public string Country { get; set; } = "";
    public string Route { get; set; } = "";
    public string Operator { get; set; } = "";

    /// <summary>
    /// The amount in Currency; Amount × EurRate gives euros, e.g. 100 × 0.9 = 90.
    /// </summary>
    public decimal Amount { get; set; }
    public string Currency { get; set; } = "EUR";
    /// <summary>
    /// Defaults to 1 because the default Currency is EUR.
    /// </summary>
    public decimal EurRate { get; set; } = 1m;

    public string Notes { get; set; } = "";

    /// <summary>Optionally linked to the invoice this purchase was billed via.</summary>
    public int? InvoiceId { get; set; }
    public Invoice? Invoice { get; set; }
}
