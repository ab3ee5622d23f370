using System.Text.Json;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Tests;

public class BackupTests
{
    /// <summary>
    /// SkippableTheory lets a run skip a server provider instead of failing it.
    /// </summary>
    [SkippableTheory]
    [InlineData(TestDatabase.Sqlite)]
    [InlineData(TestDatabase.PostgreSql)]
    [InlineData(TestDatabase.MariaDb)]
    public async Task Export_then_restore_gives_the_same_rows_and_ids(string provider)
    {
        await using var source = TestDatabase.Create(provider);
        await using var target = TestDatabase.Create(provider);
        await source.StartAsync();
        await target.StartAsync();
        var file = Path.Combine(Path.GetTempPath(), $"evct-backup-{Guid.NewGuid():N}.json");
        try
        {
            await using (var db = source.NewDb())
            {
                await AuthService.CreateFirstAdminAsync(db, "admin", "Admin", "pw");
                var vehicle = await db.Vehicles.SingleAsync();
                var network = await db.Networks.FirstAsync();
                // The invoice bytes travel inside the backup, so they take part in the snapshot
                // comparison.
                var invoice = new Invoice { TenantId = vehicle.TenantId, Issuer = "enBW", InvoiceNumber = "R-1", FileName = "r1.pdf", Content = [1, 2, 3], Sha256 = "ab" };
                db.Invoices.Add(invoice);
                var session = new ChargingSession
                {
                    VehicleId = vehicle.Id, StartedAt = new DateTime(2026, 3, 2, 18, 30, 0), NetworkId = network.Id, NetworkName = network.Name,
                    EnergyKWh = 21.5m, PricePerKWhNominal = 0.59m, ChargeCost = 12.69m, SessionFee = 0.5m, Invoice = invoice, Currency = "DKK", EurRate = 7.458612m,
                };
                db.Sessions.Add(session);
                var program = new BonusProgram { TenantId = vehicle.TenantId, Name = "Punkte", Rates = { new BonusRate { ValidFrom = new DateOnly(2026, 1, 1), EuroPerPoint = 0.012345m, PointsPerKWh = 1 } } };
                db.BonusPrograms.Add(program);
                db.Tolls.Add(new TollEntry { VehicleId = vehicle.Id, Kind = TollKind.Vignette, Date = new DateOnly(2026, 3, 1), ValidTo = new DateOnly(2026, 3, 10), Country = "AT", Amount = 12.4m });
                // Saving first gives the session its Id, which the booking's SessionId needs.
                await db.SaveChangesAsync();
                program.Bookings.Add(new BonusBooking { BookedOn = new DateOnly(2026, 3, 2), Kind = BonusBookingKind.Earned, Points = 21, SessionId = session.Id });
                await db.SaveChangesAsync();
                // a gap in the ids, which the restore must keep
                db.Tolls.Remove(await db.Tolls.SingleAsync());
                db.Tolls.Add(new TollEntry { VehicleId = vehicle.Id, Date = new DateOnly(2026, 3, 3), Route = "A13", Amount = 11m, Currency = "CHF", EurRate = 0.936541m });
                await db.SaveChangesAsync();
                await BackupService.ExportAsync(db, file);
            }

            // The file is read back through ReadAsync, so its validation runs as well.
            var data = await BackupService.ReadAsync(file);
            await using (var db = target.NewDb())
                await BackupService.RestoreAsync(db, data);

            await using var before = source.NewDb();
            await using var after = target.NewDb();
            Assert.Equal(await Snapshot(before), await Snapshot(after));
            Assert.Equal(2, (await after.Tolls.SingleAsync()).Id);
            // six-decimal rates and point values come back whole
            Assert.Equal(7.458612m, (await after.Sessions.SingleAsync()).EurRate);
            Assert.Equal(0.936541m, (await after.Tolls.SingleAsync()).EurRate);
            Assert.Equal(0.012345m, (await after.BonusRates.SingleAsync()).EuroPerPoint);

            // Rows restored with explicit ids must push the identity sequence past them. Otherwise
            // the next insert would reuse an id, and here it gets 3.
            if (provider == TestDatabase.PostgreSql)
            {
                // the sequences moved past the restored ids
                var vehicle = await after.Vehicles.SingleAsync();
                var toll = new TollEntry { VehicleId = vehicle.Id, Date = new DateOnly(2026, 4, 1), Amount = 5m };
                after.Tolls.Add(toll);
                await after.SaveChangesAsync();
                Assert.Equal(3, toll.Id);
            }
        }
        finally
        {
            // Runs even when an assert fails, so no backup file is left in the temp folder.
            File.Delete(file);
        }
    }

    private static async Task<string> Snapshot(EvDbContext db)
    {
        var data = await BackupService.CollectAsync(db);
        // CreatedAt differs between the two collections and settings come back in no fixed order.
        // Both are neutralised so that only row data is compared.
        data.CreatedAt = default;
        data.Settings = data.Settings.OrderBy(s => s.Key).ToList();
        return JsonSerializer.Serialize(data);
    }

    [Fact]
    public async Task A_backup_without_users_is_refused()
    {
        using var stream = new MemoryStream();
        // The backup holds a tenant but no user, and reading it must throw InvalidDataException.
        await BackupService.WriteAsync(new BackupData { Tenants = [new Tenant { Id = 1, Name = "T" }] }, stream);
        stream.Position = 0;
        await Assert.ThrowsAsync<InvalidDataException>(() => BackupService.ReadAsync(stream));
    }
}
