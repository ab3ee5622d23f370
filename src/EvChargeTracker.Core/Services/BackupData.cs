namespace EvChargeTracker.Core.Services;

/// <summary>
/// A complete, portable snapshot of the application: the whole database plus every stored invoice
/// file.
/// </summary>
public class BackupData
{
    /// <summary>
    /// Written into every new backup; a reader can compare Format against this value before
    /// restoring.
    /// </summary>
    public const int CurrentFormat = 1;

    public int Format { get; set; } = CurrentFormat;
    /// <summary>
    /// Filled in by the exporter; left unset it stays DateTime.MinValue.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Each list holds rows of one table, so restoring means inserting in an order that satisfies
    /// foreign keys, with tenants and users before the rows that reference them.
    /// </summary>
    public List<Models.Tenant> Tenants { get; set; } = new();
    public List<Models.AppUser> Users { get; set; } = new();
    public List<Models.TenantMembership> Memberships { get; set; } = new();
    public List<Models.MembershipVehicle> MembershipVehicles { get; set; } = new();
    public List<Models.Vehicle> Vehicles { get; set; } = new();
    public List<Models.ChargingNetwork> Networks { get; set; } = new();
    public List<Models.ChargeCard> Cards { get; set; } = new();
    public List<Models.ChargingSession> Sessions { get; set; } = new();
    public List<Models.Tariff> Tariffs { get; set; } = new();
    public List<Models.TariffVersion> TariffVersions { get; set; } = new();
    public List<Models.PriceEntry> PriceEntries { get; set; } = new();
    public List<Models.PriceVersion> PriceVersions { get; set; } = new();
    public List<Models.Invoice> Invoices { get; set; } = new();
    public List<Models.BonusProgram> BonusPrograms { get; set; } = new();
    public List<Models.BonusRate> BonusRates { get; set; } = new();
    public List<Models.BonusBooking> BonusBookings { get; set; } = new();
    public List<Models.TollEntry> Tolls { get; set; } = new();
    public List<Models.ExchangeRate> ExchangeRates { get; set; } = new();
    public List<Models.AppSetting> Settings { get; set; } = new();

    /// <summary>Stored invoice files, base64-encoded inside the JSON.</summary>
    public List<BackupFile> InvoiceFiles { get; set; } = new();

    /// <summary>Invoices that were flagged as having a file but were no longer readable when exporting.</summary>
    public int MissingInvoiceFiles { get; set; }
}

/// <summary>
/// Links to its invoice only through InvoiceId, so a restore must keep invoice ids unchanged for
/// files to match.
/// </summary>
public class BackupFile
{
    public int InvoiceId { get; set; }

    /// <summary>Base64-encoded bytes (JSON has no native binary type).</summary>
    public byte[] Content { get; set; } = Array.Empty<byte>();
}

/// <summary>
/// Outcome of a restore.
/// </summary>
public record RestoreResult(int FilesToStore, int FilesToDatabase, int FilesMissing, string? StorePath, bool StoreReachable);

/// <summary>What sits in a backup file without restoring it.</summary>
public record BackupSummary(DateTime CreatedAt, int Tenants, int Users, int Vehicles, int Sessions,
    int InvoiceFiles = 0, int MissingInvoiceFiles = 0);
