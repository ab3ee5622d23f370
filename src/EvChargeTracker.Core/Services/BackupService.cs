using System.Text.Json;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Services;

/// <summary>
/// Everything the app stores, as a single JSON file.
///
/// A checkpoint outside the database, so when something goes wrong - a bad
/// running update, SaveChanges rewriting the whole graph, anything we have
/// not thought of yet - the data can be put back. This file holds every tenant,
/// every user, every vehicle, every session, every invoice, every setting in
/// one human-readable document per backup.
///
/// Restoring replaces everything: the backup is the whole truth at the moment
/// it was taken, so data added since is gone afterwards. That is what a
/// checkpoint means, and it is why taking one right before a risky change, and
/// not right after it, is the point.
/// </summary>
public static class BackupService
{
    /// <summary>
    /// Indented output keeps the checkpoint readable by a person, at the cost of a larger file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    // Tables whose ids come from the database, so a restore has to put the
    // sequences back where they were - otherwise the first new row after a
    // restore tries to reuse an id the backup already occupies.
    private static readonly string[] TablesWithIdentity =
    [
        "tenants", "users", "tenant_memberships", "vehicles", "charging_networks", "charge_cards",
        "charging_sessions", "tariffs", "tariff_versions", "price_entries", "price_versions",
        "invoices", "bonus_programs", "bonus_rates", "bonus_bookings", "tolls",
    ];

    // -------------------------------------------------------------- capture

    public static async Task<BackupData> CollectAsync(EvDbContext db, CancellationToken ct = default)
    {
        return new BackupData
        {
            CreatedAt = DateTime.Now,

            Tenants = await db.Tenants.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            Users = await db.Users.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            Memberships = await db.Memberships.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            MembershipVehicles = await db.MembershipVehicles.AsNoTracking().ToListAsync(ct),

            Vehicles = await db.Vehicles.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            Networks = await db.Networks.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            Cards = await db.Cards.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            Sessions = await db.Sessions.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),

            Tariffs = await db.Tariffs.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            TariffVersions = await db.TariffVersions.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            PriceEntries = await db.PriceEntries.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            PriceVersions = await db.PriceVersions.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),

            Invoices = await db.Invoices.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            BonusPrograms = await db.BonusPrograms.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            BonusRates = await db.BonusRates.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            BonusBookings = await db.BonusBookings.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),
            Tolls = await db.Tolls.AsNoTracking().OrderBy(x => x.Id).ToListAsync(ct),

            ExchangeRates = await db.ExchangeRates.AsNoTracking().ToListAsync(ct),

            Settings = await db.Settings.AsNoTracking().ToListAsync(ct),
        };
    }

    // --------------------------------------------------------- write / read

    public static Task WriteAsync(BackupData data, Stream stream, CancellationToken ct = default) =>
        JsonSerializer.SerializeAsync(stream, data, Json, ct);

    /// <summary>
    /// Writes a backup to a file - including, for every invoice kept in the
    /// invoice store, the document itself.
    ///
    /// A restore into another installation (change of server, rebuilt machine)
    /// has no store to read the documents from - the backup file is all it has.
    /// Without the files the restore would put back every record pointing at a
    /// document that is not there. Files are only added when `includeStoreFiles`
    /// is set - a second copy of everything is wanted for an installation change,
    /// not for an in-place restore that has the store anyway and would only get
    /// bigger.
    /// </summary>
    public static async Task<BackupSummary> ExportAsync(EvDbContext db, string path, bool includeStoreFiles = true, CancellationToken ct = default)
    {
        var data = await CollectAsync(db, ct);
        // The documents are read after the records, so only invoices in this snapshot are looked
        // up.
        if (includeStoreFiles)
            await CollectStoreFilesAsync(db, data, ct);
        // The backup is written to a temporary file and then moved over the target. An interrupted
        // write leaves the previous backup at the path intact rather than a truncated file.
        var tmp = path + ".tmp";
        await using (var stream = File.Create(tmp))
            await JsonSerializer.SerializeAsync(stream, data, Json, ct);
        File.Move(tmp, path, overwrite: true);
        return Summarize(data);
    }

    public static async Task<BackupData> ReadAsync(string path, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        return await ReadAsync(stream, ct);
    }

    public static async Task<BackupData> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        var data = await JsonSerializer.DeserializeAsync<BackupData>(stream, Json, ct)
            ?? throw new InvalidDataException("empty backup file");
        // Only format 1 is accepted. A file with no users or no tenants is refused before a
        // restore could wipe the database with it.
        if (data.Format != BackupData.CurrentFormat)
            throw new InvalidDataException($"unknown backup format {data.Format}");
        // Checked here and not in RestoreAsync, so data passed to RestoreAsync directly skips this
        // check.
        if (data.Users.Count == 0 || data.Tenants.Count == 0)
            throw new InvalidDataException("the backup contains no users or no tenants");
        return data;
    }

    public static BackupSummary Summarize(BackupData data) =>
        new(data.CreatedAt, data.Tenants.Count, data.Users.Count, data.Vehicles.Count,
            data.Sessions.Count, data.InvoiceFiles.Count, data.MissingInvoiceFiles);

    // --------------------------------------------------- invoice documents ---

    /// <summary>
    /// Reads the invoices that are in the store off disk, so they can travel in
    /// the backup. An invoice whose file is missing is counted, not fabricated -
    /// it was already missing before the backup was taken.
    /// </summary>
    private static async Task CollectStoreFilesAsync(EvDbContext db, BackupData data, CancellationToken ct)
    {
        // Only invoices with a store path have a file to read. Invoices whose content is held in
        // the database are already inside the records.
        var stored = data.Invoices.Where(i => !string.IsNullOrEmpty(i.StoragePath)).ToList();
        if (stored.Count == 0) return;

        var root = await InvoiceStore.RootAsync(db, ct);
        foreach (var invoice in stored)
        {
            // A missing store root makes every stored invoice count as missing.
            var path = root is null ? null : InvoiceStore.FullPath(root, invoice.StoragePath);
            if (path is null || !File.Exists(path))
            {
                // A missing file is only counted, so a backup still succeeds and reports the gap
                // in its summary.
                data.MissingInvoiceFiles++;
                continue;
            }
            data.InvoiceFiles.Add(new BackupFile { InvoiceId = invoice.Id, Content = await File.ReadAllBytesAsync(path, ct) });
        }
    }

    /// <summary>
    /// Puts the documents back before the records are restored, so every record
    /// that points at one finds it - and says afterwards how many did not
    /// arrive. Goes to the store the settings name, or - when there is none or
    /// it cannot be reached - into the database.
    /// </summary>
    private static async Task<RestoreResult> PlaceStoreFilesAsync(BackupData data, CancellationToken ct)
    {
        var stored = data.Invoices.Where(i => !string.IsNullOrEmpty(i.StoragePath)).ToList();
        // The store root is taken from the backup's settings, not from the current database,
        // because those are the settings that will be in force after the restore.
        var root = data.Settings.FirstOrDefault(s => s.Key == SettingKeys.InvoiceStorePath)?.Value?.Trim();
        if (string.IsNullOrEmpty(root)) root = null;

        // The reported root and reachable flag here only show whether a root is set. With nothing
        // to place, the store is not checked.
        if (stored.Count == 0)
            return new RestoreResult(0, 0, 0, root, root is not null);

        var reachable = false;
        if (root is not null)
        {
            // Any failure in the store check, of any kind, sends the documents to the database
            // rather than stopping the restore.
            try { await InvoiceStore.CheckAsync(root, ct); reachable = true; }
            catch (Exception) { /* the invoices will go into the database instead */ }
        }

        // Duplicate entries for the same invoice id are tolerated; the first one wins.
        var files = data.InvoiceFiles.GroupBy(f => f.InvoiceId).ToDictionary(g => g.Key, g => g.First().Content);
        var toStore = 0; var toDatabase = 0; var missing = 0;
        foreach (var invoice in stored)
        {
            // A reachable store is not enough. A stored path that is rooted or contains a ".."
            // segment is not written to the store, so its document goes into the database instead.
            var path = reachable && IsWithinStore(invoice.StoragePath!) ? InvoiceStore.FullPath(root!, invoice.StoragePath) : null;
            if (files.TryGetValue(invoice.Id, out var bytes))
            {
                if (path is not null)
                {
                    // A file that already exists in the store is kept and not overwritten, but it
                    // still counts as placed in the store.
                    if (!File.Exists(path))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        await File.WriteAllBytesAsync(path, bytes, ct);
                    }
                    toStore++;
                }
                else
                {
                    // No store to open - the document has to live somewhere the
                    // application can reach on its own.
                    invoice.Content = bytes;
                    invoice.StoragePath = null;
                    toDatabase++;
                }
            }
            else if (path is null || !File.Exists(path))
                missing++;
        }
        return new RestoreResult(toStore, toDatabase, missing, root, reachable);
    }

    // A stored path names a file below the store root: relative, and never
    // stepping up out of it.
    private static bool IsWithinStore(string relative) =>
        !Path.IsPathRooted(relative) && !relative.Split('/', '\\').Any(s => s == "..");

    // ----------------------------------------------------------- restore ---

    /// <remarks>
    /// Replaces the contents of the database with what a backup holds.
    ///
    /// Everything is removed first, so the result is exactly the backup and not
    /// a mixture of the two. The removal is listed dependency-first - deleting a
    /// tenant first would be refused, since tariffs and sessions still point at
    /// it. The whole thing runs in one transaction, so a failure puts the
    /// previous contents back rather than leaving them half-replaced.
    /// </remarks>
    /// <summary>
    /// Puts a backup's documents back and replaces the database with the
    /// backup's records. The two halves are reported together - which documents
    /// arrived, and which records then pointed at nothing.
    /// </summary>
    public static async Task<RestoreResult> RestoreAsync(EvDbContext db, BackupData data, CancellationToken ct = default)
    {
        // Documents first - a restore that ran without them would establish
        // record-to-document links that all point at nothing.
        var files = await PlaceStoreFilesAsync(data, ct);

        // The connection is held open across the whole restore. SET IDENTITY_INSERT applies per
        // session, and the raw SQL, SaveChanges and the transaction all have to run on this one
        // connection.
        await db.Database.OpenConnectionAsync(ct);
        try
        {
            await using var transaction = await db.Database.BeginTransactionAsync(ct);

            // 1. clear, children first
            await db.Tolls.ExecuteDeleteAsync(ct);
            await db.BonusBookings.ExecuteDeleteAsync(ct);
            await db.BonusRates.ExecuteDeleteAsync(ct);
            await db.BonusPrograms.ExecuteDeleteAsync(ct);
            await db.MembershipVehicles.ExecuteDeleteAsync(ct);
            await db.Memberships.ExecuteDeleteAsync(ct);
            await db.Sessions.ExecuteDeleteAsync(ct);
            await db.Invoices.ExecuteDeleteAsync(ct);
            await db.TariffVersions.ExecuteDeleteAsync(ct);
            await db.Tariffs.ExecuteDeleteAsync(ct);
            await db.PriceVersions.ExecuteDeleteAsync(ct);
            await db.PriceEntries.ExecuteDeleteAsync(ct);
            await db.Vehicles.ExecuteDeleteAsync(ct);
            await db.Cards.ExecuteDeleteAsync(ct);
            await db.Networks.ExecuteDeleteAsync(ct);
            await db.Users.ExecuteDeleteAsync(ct);
            await db.Tenants.ExecuteDeleteAsync(ct);
            // Exchange rates and settings are cleared last and reloaded from the backup like
            // everything else, so settings present in the database but absent from the backup are
            // gone.
            await db.ExchangeRates.ExecuteDeleteAsync(ct);
            await db.Settings.ExecuteDeleteAsync(ct);

            // 2. insert, parents first. Identifiers are kept as they are so
            //    references between rows stay valid; the sequences are then
            //    moved past the largest one.
            await InsertAsync(db, data.Tenants, "tenants", ct);
            await InsertAsync(db, data.Users, "users", ct);
            await InsertAsync(db, data.Networks, "charging_networks", ct);
            await InsertAsync(db, data.Cards, "charge_cards", ct);
            await InsertAsync(db, data.Vehicles, "vehicles", ct);
            await InsertAsync(db, data.Memberships, "tenant_memberships", ct);
            // Membership vehicles get no identity handling here; they are not in
            // TablesWithIdentity.
            await InsertAsync(db, data.MembershipVehicles, null, ct);
            await InsertAsync(db, data.Tariffs, "tariffs", ct);
            await InsertAsync(db, data.TariffVersions, "tariff_versions", ct);
            await InsertAsync(db, data.PriceEntries, "price_entries", ct);
            await InsertAsync(db, data.PriceVersions, "price_versions", ct);
            await InsertAsync(db, data.Invoices, "invoices", ct);
            // Sessions are inserted after invoices, although they were deleted before them, which
            // is consistent with sessions referring to invoices.
            await InsertAsync(db, data.Sessions, "charging_sessions", ct);
            await InsertAsync(db, data.BonusPrograms, "bonus_programs", ct);
            await InsertAsync(db, data.BonusRates, "bonus_rates", ct);
            await InsertAsync(db, data.BonusBookings, "bonus_bookings", ct);
            await InsertAsync(db, data.Tolls, "tolls", ct);
            await InsertAsync(db, data.ExchangeRates, null, ct);
            // Any SchemaVersion in the backup is dropped here, so that only the single row added
            // below exists.
            await InsertAsync(db, data.Settings.Where(s => s.Key != SettingKeys.SchemaVersion).ToList(), null, ct);

            // The stored schema version is replaced with the one this build
            // knows, written raw like the other settings.
            await InsertAsync(db, new List<AppSetting>
            {
                new() { Key = SettingKeys.SchemaVersion, Value = SchemaUpdater.CurrentVersion.ToString(System.Globalization.CultureInfo.InvariantCulture) },
            }, null, ct);

            if (db.Database.IsNpgsql())
            {
                // The third argument of setval says whether the value was already used. With rows
                // and a MAX of 42, the next id is 43. With an empty table, the sequence is set to
                // 1 as unused, so the next id is 1.
                foreach (var table in TablesWithIdentity)
                    await db.Database.ExecuteSqlRawAsync(
                        $"SELECT setval(pg_get_serial_sequence('{table}', 'id'), " +
                        $"COALESCE((SELECT MAX(id) FROM {table}), 1), (SELECT MAX(id) FROM {table}) IS NOT NULL)", ct);
            }

            // A failure or cancellation before the commit disposes of the transaction without
            // committing, which rolls back the database. Documents already written to the store by
            // PlaceStoreFilesAsync stay where they are.
            await transaction.CommitAsync(ct);
            return files;
        }
        finally
        {
            // Runs on success and failure alike; cancellation is not passed here, so the
            // connection is always closed.
            await db.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// Inserts rows with their identifiers intact. SQL Server will not accept
    /// an explicit identifier unless identity insert is switched on, so the
    /// restore brackets those tables - in PostgreSQL the sequences are moved
    /// afterwards instead.
    /// </summary>
    private static async Task InsertAsync<T>(EvDbContext db, List<T> rows, string? identityTable, CancellationToken ct)
        where T : class
    {
        // An empty list returns before identity insert is switched on, so no table is left with it
        // on.
        if (rows.Count == 0)
            return;
        // Only SQL Server needs the identity-insert switch, and only for tables with a
        // database-generated id. Tables passed with a null name (membership vehicles, exchange
        // rates, settings) are inserted without it. SQL Server allows IDENTITY_INSERT on one table
        // per session at a time, so each call turns it off again before the next table.
        var identityInsert = identityTable is not null && db.Database.IsSqlServer();
        if (identityInsert)
            await db.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT [{identityTable}] ON", ct);

        db.Set<T>().AddRange(rows);
        await db.SaveChangesAsync(ct);
        // The tracker is emptied after every table so that the next AddRange starts clean and rows
        // from earlier tables are not saved again.
        db.ChangeTracker.Clear();

        if (identityInsert)
            await db.Database.ExecuteSqlRawAsync($"SET IDENTITY_INSERT [{identityTable}] OFF", ct);
    }
}
