namespace EvChargeTracker.Core.Models;

public enum ConnectorType
{
    /// <summary>
    /// Stored as an ordinal, so new members must be added at the end.
    /// </summary>
    AC,
    DC,
}

/// <summary>
/// Stored as an ordinal, so new members must be added at the end.
/// </summary>
public enum ExpiryRounding
{
    Exact,
    EndOfMonth,
    EndOfYear,
}

/// <summary>
/// Stored as an ordinal, so new members must be added at the end.
/// </summary>
public enum BonusBookingKind
{
    Earned,
    Promotion,
    Redeemed,
    Expired,
    Correction,
}

public static class SettingKeys
{
    /// <summary>
    /// These keys are stored setting names; renaming one orphans its existing rows.
    /// </summary>
    public const string Seeded = "Seeded";
    public const string BaseCurrency = "BaseCurrency";

    /// <summary>The installation's database schema version. Row absent means a
    /// database that predates the update system.</summary>
    public const string SchemaVersion = "SchemaVersion";

    /// <summary>Folder where archived invoice PDFs are saved.</summary>
    public const string InvoiceStorePath = "InvoiceStorePath";
}
