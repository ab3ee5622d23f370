/*
 * Seeds an empty store with reference data on first run, guarded by a marker setting. SeedAsync
 * adds charging networks and cards, reuses the lowest-Id tenant or creates a default tenant with a
 * vehicle, adds two tariffs on one network, then writes the base currency and the marker, all
 * saved together in one call.
 */
using EvChargeTracker.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Data;

/// <summary>Fills an empty store, once, with the reference data — and, if no tenant exists yet, with a default
/// tenant and a vehicle.</summary>
public static class DbSeeder
{
    public const string DefaultTenantName = "Standard";

    private static readonly string[] Networks =
    {
        "enBW", "LIDL/Kaufland", "elektra", "Hamburger Energiewerke", "Ladenetz.de", "eweGo", "Ionity",
        "Aral/BP Pulse", "Shell Recharge", "EZE", "Shell Urbicity", "ALDI Nord", "ALDI Süd", "enercity",
    };

    private static readonly string[] Cards =
    {
        "eweGo", "Octopus Electroverse", "enBW mobility+", "Girocard", "eze App", "enercity easyGo",
        "Chargecloud App", "L-Drive", "Cariqa", "LIDL Plus",
    };

    public static async Task SeedAsync(EvDbContext db, CancellationToken ct = default)
    {
        // The marker row is the only guard, so a second call adds nothing and networks or cards
        // are not duplicated.
        if (await db.Settings.AnyAsync(s => s.Key == SettingKeys.Seeded, ct)) return;

        var networks = Networks.Select(n => new ChargingNetwork { Name = n }).ToList();
        db.Networks.AddRange(networks);
        // First throws if this name is removed from Networks, and both tariffs below need it.
        var enbw = networks.First(n => n.Name == "enBW");
        db.Cards.AddRange(Cards.Select(n => new ChargeCard { Name = n }));

        // Ordering by Id picks the same tenant each time when several exist; an existing tenant
        // gets no new vehicle.
        var tenant = await db.Tenants.OrderBy(t => t.Id).FirstOrDefaultAsync(ct);
        if (tenant == null)
        {
            tenant = new Tenant { Name = DefaultTenantName };
            db.Tenants.Add(tenant);
            db.Vehicles.Add(new Vehicle { Name = "Mein E-Auto", Tenant = tenant });
        }

        // Both tariff versions start on this same date.
        var day = new DateOnly(2026, 1, 1);
        db.Tariffs.Add(new Tariff
        {
            Name = "enBW mobility+ L",
            Network = enbw,
            Versions = { new TariffVersion { ValidFrom = day, MonthlyFee = 11.99m, PricePerKWh = 0.35m } },
        });
        db.Tariffs.Add(new Tariff
        {
            Name = "enBW mobility+ S",
            Network = enbw,
            Versions = { new TariffVersion { ValidFrom = day, MonthlyFee = 0m, PricePerKWh = 0.50m } },
        });

        db.Settings.Add(new AppSetting { Key = SettingKeys.BaseCurrency, Value = "EUR" });
        db.Settings.Add(new AppSetting { Key = SettingKeys.Seeded, Value = "1" });
        // One save for everything: if it fails, the marker is not stored either, so the next call
        // seeds again.
        await db.SaveChangesAsync(ct);
    }
}
