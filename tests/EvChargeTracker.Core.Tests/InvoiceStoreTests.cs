/*
 * Moves one invoice's bytes from the database into a folder store and back with InvoiceStore,
 * against a SQLite test database and a temporary folder. The root is checked and saved first, each
 * move returns how many invoices it moved, and ReadAsync must return the same bytes whichever side
 * holds them.
 */
using System.Security.Cryptography;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Tests;

public class InvoiceStoreTests
{
    [Fact]
    public async Task Invoices_move_to_the_store_folder_and_back()
    {
        await using var test = TestDatabase.Create(TestDatabase.Sqlite);
        await test.StartAsync();
        // The folder is removed in the finally block even when an assertion fails.
        var root = Directory.CreateTempSubdirectory("evct-store-").FullName;
        try
        {
            await using var db = test.NewDb();
            var tenantId = (await db.Tenants.SingleAsync()).Id;
            byte[] pdf = [0x25, 0x50, 0x44, 0x46, 1, 2, 3];
            var invoice = new Invoice
            {
                TenantId = tenantId, FileName = "rechnung.pdf", Content = pdf, InvoiceDate = new DateOnly(2026, 10, 3),
                Sha256 = Convert.ToHexStringLower(SHA256.HashData(pdf)),
            };
            db.Invoices.Add(invoice);
            await db.SaveChangesAsync();

            await Assert.ThrowsAsync<DirectoryNotFoundException>(() => InvoiceStore.CheckAsync(Path.Combine(root, "missing")));
            await InvoiceStore.CheckAsync(root);
            // Surrounding spaces are trimmed before the root is saved.
            await InvoiceStore.SetRootAsync(db, " " + root + " ");
            Assert.Equal(root, await InvoiceStore.RootAsync(db));

            Assert.Equal(1, await InvoiceStore.MoveToStoreAsync(db, root));
            var stored = await db.Invoices.AsNoTracking().SingleAsync();
            Assert.Empty(stored.Content);
            // The relative path joins the tenant id, the invoice date's year and the first 16 hex
            // digits of the hash before the file name, with forward slashes.
            Assert.Equal($"{tenantId}/2026/{invoice.Sha256[..16]}_rechnung.pdf", stored.StoragePath);
            var fromStore = await InvoiceStore.ReadAsync(db, invoice.Id, tenantId);
            Assert.Equal("rechnung.pdf", fromStore!.Value.FileName);
            Assert.Equal(pdf, fromStore.Value.Bytes);
            // Asking with another tenant's id gives null instead of the file.
            Assert.Null(await InvoiceStore.ReadAsync(db, invoice.Id, tenantId + 1));

            Assert.Equal(1, await InvoiceStore.MoveToDatabaseAsync(db, root));
            var back = await db.Invoices.AsNoTracking().SingleAsync();
            Assert.Null(back.StoragePath);
            Assert.Equal(pdf, (await InvoiceStore.ReadAsync(db, invoice.Id, tenantId))!.Value.Bytes);

            // a store file that went missing is reported, not read as empty
            await InvoiceStore.MoveToStoreAsync(db, root);
            // The stored path uses '/', so it is turned into the platform separator before the
            // file is deleted.
            File.Delete(Path.Combine(root, stored.StoragePath!.Replace('/', Path.DirectorySeparatorChar)));
            await Assert.ThrowsAsync<FileNotFoundException>(() => InvoiceStore.ReadAsync(db, invoice.Id, tenantId));
            await Assert.ThrowsAsync<FileNotFoundException>(() => InvoiceStore.MoveToDatabaseAsync(db, root));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
