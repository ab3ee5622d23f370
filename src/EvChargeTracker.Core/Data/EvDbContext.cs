using EvChargeTracker.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Data;

/// <summary>
/// The app's database, on any of the four providers. Tables and columns are snake_case, as the SQL of
/// <see cref="SchemaUpdater"/> and <see cref="Services.BackupService"/> names them.
/// </summary>
public class EvDbContext(DbContextOptions<EvDbContext> options) : DbContext(options)
{
    /// <summary>A fixed server version, so a new context never has to ask the server for it.</summary>
    private static readonly ServerVersion MariaDbVersion = new MariaDbServerVersion(new Version(10, 11, 0));

    static EvDbContext()
    {
        // Session times are local wall-clock times; PostgreSQL keeps them as "timestamp without time zone".
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
    }

    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<AppUser> Users => Set<AppUser>();
    public DbSet<TenantMembership> Memberships => Set<TenantMembership>();
    public DbSet<MembershipVehicle> MembershipVehicles => Set<MembershipVehicle>();
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();
    public DbSet<ChargingNetwork> Networks => Set<ChargingNetwork>();
    public DbSet<ChargeCard> Cards => Set<ChargeCard>();
    public DbSet<ChargingSession> Sessions => Set<ChargingSession>();
    public DbSet<Tariff> Tariffs => Set<Tariff>();
    public DbSet<TariffVersion> TariffVersions => Set<TariffVersion>();
    public DbSet<PriceEntry> PriceEntries => Set<PriceEntry>();
    public DbSet<PriceVersion> PriceVersions => Set<PriceVersion>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<BonusProgram> BonusPrograms => Set<BonusProgram>();
    public DbSet<BonusRate> BonusRates => Set<BonusRate>();
    public DbSet<BonusBooking> BonusBookings => Set<BonusBooking>();
    public DbSet<TollEntry> Tolls => Set<TollEntry>();
    public DbSet<ExchangeRate> ExchangeRates => Set<ExchangeRate>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();

    public static EvDbContext Create(DatabaseProvider provider, string connectionString)
    {
        var options = new DbContextOptionsBuilder<EvDbContext>();
        _ = provider switch
        {
            DatabaseProvider.LocalFile => options.UseSqlite(connectionString),
            DatabaseProvider.SqlServer => options.UseSqlServer(connectionString),
            DatabaseProvider.MariaDb => options.UseMySql(connectionString, MariaDbVersion),
            _ => options.UseNpgsql(connectionString),
        };
        options.UseSnakeCaseNamingConvention();
        return new EvDbContext(options.Options);
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Prices per kWh carry five decimals; amounts are rounded to cents before they are stored.
        configurationBuilder.Properties<decimal>().HavePrecision(12, 5);
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<Tenant>(e =>
        {
            e.ToTable("tenants");
            e.Property(t => t.Name).HasMaxLength(100);
        });
        b.Entity<AppUser>(e =>
        {
            e.ToTable("users");
            e.Property(u => u.UserName).HasMaxLength(60);
            e.Property(u => u.DisplayName).HasMaxLength(100);
            e.Property(u => u.PasswordHash).HasMaxLength(200);
            e.HasIndex(u => u.UserName).IsUnique();
        });
        b.Entity<TenantMembership>(e =>
        {
            e.ToTable("tenant_memberships");
            e.Property(m => m.Role).HasConversion<string>().HasMaxLength(10);
            e.HasOne<AppUser>().WithMany(u => u.Memberships).HasForeignKey(m => m.UserId);
            e.HasOne<Tenant>().WithMany().HasForeignKey(m => m.TenantId);
            e.HasIndex(m => new { m.UserId, m.TenantId }).IsUnique();
        });
        b.Entity<MembershipVehicle>(e =>
        {
            e.ToTable("membership_vehicles");
            e.HasKey(v => new { v.MembershipId, v.VehicleId });
            e.HasOne<TenantMembership>().WithMany(m => m.Vehicles).HasForeignKey(v => v.MembershipId);
            e.HasOne<Vehicle>().WithMany().HasForeignKey(v => v.VehicleId);
        });
        b.Entity<Vehicle>(e =>
        {
            e.ToTable("vehicles");
            e.HasOne(v => v.Tenant).WithMany().HasForeignKey(v => v.TenantId).OnDelete(DeleteBehavior.Restrict);
            e.Property(v => v.ConsumptionLow).HasPrecision(6, 2);
            e.Property(v => v.ConsumptionHigh).HasPrecision(6, 2);
        });
        b.Entity<ChargingNetwork>().ToTable("charging_networks");
        b.Entity<ChargeCard>().ToTable("charge_cards");
        // Euro rates and point values carry six decimals.
        b.Entity<ChargingSession>().ToTable("charging_sessions").Property(s => s.EurRate).HasPrecision(12, 6);
        b.Entity<Tariff>(e =>
        {
            e.ToTable("tariffs");
            e.HasOne(t => t.Network).WithMany().HasForeignKey(t => t.NetworkId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<TariffVersion>().ToTable("tariff_versions");
        b.Entity<PriceEntry>(e =>
        {
            e.ToTable("price_entries");
            e.Property(p => p.Connector).HasConversion<string>().HasMaxLength(2);
            e.Property(p => p.Notes).HasMaxLength(500);
            e.HasOne(p => p.Card).WithMany().HasForeignKey(p => p.CardId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<PriceVersion>(e =>
        {
            e.ToTable("price_versions");
            e.Property(p => p.Currency).HasMaxLength(3);
            e.Property(p => p.SessionFee).HasPrecision(12, 2);
            e.HasIndex(p => new { p.PriceEntryId, p.ValidFrom });
        });
        b.Entity<Invoice>().ToTable("invoices");
        b.Entity<BonusProgram>().ToTable("bonus_programs");
        b.Entity<BonusRate>().ToTable("bonus_rates").Property(r => r.EuroPerPoint).HasPrecision(12, 6);
        b.Entity<BonusBooking>().ToTable("bonus_bookings");
        b.Entity<TollEntry>().ToTable("tolls").Property(t => t.EurRate).HasPrecision(12, 6);
        b.Entity<ExchangeRate>(e =>
        {
            e.ToTable("exchange_rates");
            e.HasKey(r => new { r.RateDate, r.Currency });
            e.Property(r => r.Currency).HasMaxLength(3);
        });
        b.Entity<AppSetting>(e =>
        {
            e.ToTable("settings");
            e.Property(s => s.Key).HasMaxLength(100);
        });
    }
}
