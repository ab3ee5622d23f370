/*
 * Starts each test database and checks the seeded data, then strips the schema stamp and two
 * columns from a PostgreSQL database and lets SchemaUpdater restore them. The counts and names
 * asserted are those of the seeding.
 */
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Tests;

public class StartupTests
{
    [SkippableTheory]
    [InlineData(TestDatabase.Sqlite)]
    [InlineData(TestDatabase.PostgreSql)]
    [InlineData(TestDatabase.MariaDb)]
    public async Task First_start_creates_and_seeds_once(string provider)
    {
        await using var test = TestDatabase.Create(provider);

        // The first start creates the database and reports true; the second reports false, and the
        // counts below show nothing was seeded twice.
        Assert.True(await test.StartAsync());
        Assert.False(await test.StartAsync());

        await using var db = test.NewDb();
        Assert.Equal(14, await db.Networks.CountAsync());
        Assert.Equal(10, await db.Cards.CountAsync());
        var tenant = await db.Tenants.SingleAsync();
        Assert.Equal(DbSeeder.DefaultTenantName, tenant.Name);
        Assert.Equal(tenant.Id, (await db.Vehicles.SingleAsync()).TenantId);
        // Ordered by name, L comes before S, so its single version carries the 11.99 monthly fee.
        var tariffs = await db.Tariffs.Include(t => t.Versions).Include(t => t.Network).OrderBy(t => t.Name).ToListAsync();
        Assert.Equal(["enBW mobility+ L", "enBW mobility+ S"], tariffs.Select(t => t.Name));
        Assert.All(tariffs, t => Assert.Equal("enBW", t.Network!.Name));
        Assert.Equal(11.99m, tariffs[0].Versions.Single().MonthlyFee);
        var settings = await db.Settings.ToDictionaryAsync(s => s.Key, s => s.Value);
        Assert.Equal(SchemaUpdater.CurrentVersion.ToString(), settings[SettingKeys.SchemaVersion]);
        Assert.Equal("EUR", settings[SettingKeys.BaseCurrency]);
    }

    [SkippableFact]
    public async Task An_unstamped_PostgreSql_database_gets_the_legacy_catch_up()
    {
        await using var test = TestDatabase.Create(TestDatabase.PostgreSql);
        await test.StartAsync();
        await using (var db = test.NewDb())
        {
            // Without the stamp and the two columns the database looks older than the current
            // schema.
            await db.Settings.Where(s => s.Key == SettingKeys.SchemaVersion).ExecuteDeleteAsync();
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE vehicles DROP COLUMN consumption_low, DROP COLUMN consumption_high");
        }

        // With justCreated false the updater treats this as an existing database.
        await using (var db = test.NewDb())
            await SchemaUpdater.ApplyAsync(db, justCreated: false);

        await using var check = test.NewDb();
        var vehicle = await check.Vehicles.SingleAsync();
        // Saving and reading back ConsumptionLow proves the column was added again; the stamp is
        // checked after.
        vehicle.ConsumptionLow = 16.5m;
        await check.SaveChangesAsync();
        Assert.Equal(16.5m, (await check.Vehicles.AsNoTracking().SingleAsync()).ConsumptionLow);
        var version = await check.Settings.SingleAsync(s => s.Key == SettingKeys.SchemaVersion);
        Assert.Equal(SchemaUpdater.CurrentVersion.ToString(), version.Value);
    }
}
