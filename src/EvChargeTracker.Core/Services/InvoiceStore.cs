using System.Security.Cryptography;

using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;

using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Services;

/// <summary>
/// Where an invoice's file lives. By default invoices are stored in the database, which is reachable from every
/// instance that shares it — even two instances in different countries. An instance that shares no database can
/// instead be pointed at a shared folder (e.g. an SMB/NAS mount): additional instances in that situation then show
/// exactly the same invoices without each instance importing its own copy.
/// <para>
/// The root lives in app settings, so instances that already share a database (and must share a root) find the
/// source with no per-machine configuration at all once the root has been set from one of them.
/// </para>
/// </summary>
public static class InvoiceStore
{
    public static async Task<string?> RootAsync(EvDbContext db, CancellationToken ct = default)
    {
        // A blank or whitespace value means no store is set, and the database holds the files.
        var path = await db.Settings.AsNoTracking().Where(s => s.Key == SettingKeys.InvoiceStorePath).Select(s => s.Value).FirstOrDefaultAsync(ct);
        return string.IsNullOrWhiteSpace(path) ? null : path.Trim();
    }

    public static async Task SetRootAsync(EvDbContext db, string? root, CancellationToken ct = default)
    {
        var setting = await db.Settings.FirstOrDefaultAsync(s => s.Key == SettingKeys.InvoiceStorePath, ct);
        // Clearing the root stores an empty string rather than deleting the row. RootAsync reads
        // that back as null.
        var path = root?.Trim() ?? "";
        if (setting is null)
        {
            db.Settings.Add(new AppSetting { Key = SettingKeys.InvoiceStorePath, Value = path });
        }
        else
        {
            setting.Value = path;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Verifies the folder is an existing, writable directory — read and write share one root, so reading mostly
    /// means a probe write.
    /// </summary>
    public static async Task CheckAsync(string root, CancellationToken ct = default)
    {
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException(root);
        }
        // The probe name is unique per call, so instances checking the same folder at once do not
        // collide.
        var probe = Path.Combine(root, $".fenvefen-test-{Guid.NewGuid():N}.tmp");
        await File.WriteAllTextAsync(probe, "Fenvefen", ct);
        File.Delete(probe);
    }

    /// <summary>Writes the bytes and returns their store-relative location.</summary>
    public static async Task<string> WriteAsync(string root, int tenantId, DateOnly? invoiceDate, string sha256, string fileName, byte[] content, CancellationToken ct = default)
    {
        var year = invoiceDate ?? DateOnly.FromDateTime(DateTime.Today);
        // For example, tenant 3 with an invoice year of 2023 gives "3/2023/<first 16 hash
        // chars>_<name>". The hash prefix keeps different files with the same name apart.
        var relative = $"{tenantId}/{year.Year}/{sha256[..Math.Min(16, sha256.Length)]}_{SafeName(fileName)}";
        var full = FullPath(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        // The ".part" file is only renamed into place once fully written. A reader sees either the
        // previous file or the complete new one.
        var temporary = full + ".part"; // a second instance never sees a half-written invoice
        await File.WriteAllBytesAsync(temporary, content, ct);
        // Overwriting is allowed because the same hash and name give the same path, so a re-run of
        // the same content replaces identical bytes.
        File.Move(temporary, full, overwrite: true);
        return relative;
    }

    /// <summary>Reads an invoice file, wherever it lives.</summary>
    public static async Task<(string FileName, byte[] Bytes)?> ReadAsync(EvDbContext db, int invoiceId, int tenantId, CancellationToken ct = default)
    {
        var invoice = await db.Invoices.AsNoTracking().Where(i => i.Id == invoiceId && i.TenantId == tenantId).Select(i => new { i.FileName, i.StoragePath }).FirstOrDefaultAsync(ct);
        if (invoice is null)
        {
            return null;
        }
        // A non-empty StoragePath means the bytes live in the folder. Otherwise they are in the
        // Content column.
        if (invoice.StoragePath is { Length: > 0 } relative)
        {
            var root = await RootAsync(db, ct) ?? throw new InvalidOperationException("The invoice is in the invoice store, but no store folder is set (Settings → Invoice store).");
            var full = FullPath(root, relative);
            if (!File.Exists(full))
            {
                throw new FileNotFoundException("The invoice file is missing in the invoice store.", full);
            }
            return (invoice.FileName, await File.ReadAllBytesAsync(full, ct));
        }
        var bytes = await db.Invoices.AsNoTracking().Where(i => i.Id == invoiceId).Select(i => i.Content).FirstAsync(ct);
        return (invoice.FileName, bytes);
    }

    /// <summary>
    /// Removes an invoice file from the store.
    /// Callers decide when removal is safe (another invoice may still reference the file).
    /// </summary>
    public static void TryDelete(string? root, string? relative)
    {
        if (root is null || string.IsNullOrEmpty(relative))
        {
            return;
        }
        try
        {
            var full = FullPath(root, relative);
            if (File.Exists(full))
            {
                File.Delete(full);
            }
        }
        catch (Exception)
        {
            // best-effort — a locked or missing file is not an error for the caller
        }
    }

    /// <summary>
    /// Moves invoices kept in the database into the store, one readback-verified copy at a time. Returns how many
    /// were moved; <paramref name="progress"/> reports the number moved so far.
    /// <para>
    /// Every moved invoice is verified before its database copy is
    /// cleared, so a failure mid-way leaves the affected rows unchanged.
    /// </para>
    /// </summary>
    public static async Task<int> MoveToStoreAsync(EvDbContext db, string root, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        // Ids are read up front so each invoice's content is loaded one at a time, not all at
        // once.
        var ids = await db.Invoices.Where(i => i.StoragePath == null).Select(i => i.Id).ToListAsync(ct);
        var moved = 0;
        foreach (var id in ids)
        {
            var invoice = await db.Invoices.FirstAsync(i => i.Id == id, ct);
            var relative = await WriteAsync(root, invoice.TenantId, invoice.InvoiceDate, invoice.Sha256, invoice.FileName, invoice.Content, ct);

            var readBack = await File.ReadAllBytesAsync(FullPath(root, relative), ct);
            // The bytes are read back from disk before the database copy is dropped. A mismatch
            // aborts before this row changes, and earlier rows stay moved.
            if (!readBack.AsSpan().SequenceEqual(invoice.Content))
            {
                throw new IOException("The copy of " + invoice.FileName + " in the invoice store differs from the original.");
            }

            invoice.StoragePath = relative;
            // Content is emptied only after verification. An interrupted run leaves this row still
            // in the database, and a re-run picks it up again.
            invoice.Content = [];
            await db.SaveChangesAsync(ct);
            // Without clearing, every loaded invoice with its bytes would stay tracked for the
            // whole run.
            db.ChangeTracker.Clear(); // keeps a long migration's memory flat

            moved++;
            progress?.Report(moved);
        }
        return moved;
    }

    /// <summary>
    /// Moves invoices from the store back into the database (e.g. when storing in the database again, or before
    /// switching this instance to its own separate database with no shared folder). Returns how many were moved.
    /// </summary>
    public static async Task<int> MoveToDatabaseAsync(EvDbContext db, string root, IProgress<int>? progress = null, CancellationToken ct = default)
    {
        var ids = await db.Invoices.Where(i => i.StoragePath != null).Select(i => i.Id).ToListAsync(ct);
        var moved = 0;
        foreach (var id in ids)
        {
            var invoice = await db.Invoices.FirstAsync(i => i.Id == id, ct);
            // A missing file throws here before this row is saved, so its StoragePath is kept. The
            // file itself is left in the folder.
            invoice.Content = await File.ReadAllBytesAsync(FullPath(root, invoice.StoragePath!), ct);
            invoice.StoragePath = null;
            await db.SaveChangesAsync(ct);
            db.ChangeTracker.Clear();

            moved++;
            progress?.Report(moved);
        }
        return moved;
    }

    public static string FullPath(string root, string relative) => Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string([.. name.Select(c => invalid.Contains(c) ? '_' : c)]).Trim();
        // Long names keep their last 120 characters so the extension survives. A name made only of
        // whitespace falls back to "invoice.pdf".
        return safe.Length == 0 ? "invoice.pdf" : safe.Length > 120 ? safe[^120..] : safe;
    }
}
