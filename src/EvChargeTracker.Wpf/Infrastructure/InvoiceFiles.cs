/*
 * Gives the desktop UI three ways to reach an invoice's stored document: an in-app viewer window,
 * the system's default app through a temporary copy, and a save dialog. Each entry point first
 * fetches the file name and bytes through LoadAsync and returns quietly when nothing is stored.
 * Any exception on these paths ends in an error message box owned by the calling window instead of
 * propagating. Temporary copies share one folder under the user's temp path, and files older than
 * a day are pruned before each new one is written.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using EvChargeTracker.Core.Services;
using Microsoft.EntityFrameworkCore;
using EvChargeTracker.Wpf.Dialogs;

namespace EvChargeTracker.Wpf.Infrastructure;

public static class InvoiceFiles
{
    private static string TempFolder => Path.Combine(Path.GetTempPath(), "Fenvefen", "Invoices");

    public static async Task OpenAsync(int invoiceId, Window owner)
    {
        try
        {
            var file = await LoadAsync(invoiceId);
            // A null result means the invoice has no stored document, so no window or message
            // appears.
            if (file is null)
                return;

            string label;
            // A second context reads only the label fields; FirstAsync throws if the invoice row
            // is gone, and the catch below reports that.
            await using (var db = AppState.NewDb())
            {
                var info = await db.Invoices.AsNoTracking()
                    .Where(i => i.Id == invoiceId)
                    .Select(i => new { i.Issuer, i.InvoiceNumber, i.InvoiceDate })
                    .FirstAsync();
                label = InvoiceLabel.Of(info.Issuer, info.InvoiceNumber, info.InvoiceDate);
            }

            new InvoiceViewerWindow(invoiceId, file.Value.FileName, file.Value.Bytes, label) { Owner = owner }.Show();
        }
        catch (Exception ex)
        {
            // GetBaseException shows the innermost cause, which is usually more telling than a
            // wrapper's message.
            MessageBox.Show(owner, ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the document in the system's default app through a temporary file.
    /// </summary>
    public static async Task OpenExternalAsync(int invoiceId, Window owner)
    {
        try
        {
            var file = await LoadAsync(invoiceId);
            if (file is null)
                return;

            Directory.CreateDirectory(TempFolder);
            // CleanUp runs only after the folder exists, so enumerating it does not fail on first
            // use.
            CleanUp();
            // The id prefix keeps same-named documents of different invoices apart, e.g. invoice
            // 42 with "a:b.pdf" becomes "42_a_b.pdf".
            var path = Path.Combine(TempFolder, $"{invoiceId}_{SafeName(file.Value.FileName)}");
            await File.WriteAllBytesAsync(path, file.Value.Bytes);
            // UseShellExecute makes Windows open the file with the app registered for its
            // extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    public static async Task SaveAsAsync(int invoiceId, Window owner)
    {
        try
        {
            var file = await LoadAsync(invoiceId);
            if (file is null)
                return;

            var ext = Path.GetExtension(file.Value.FileName);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = SafeName(file.Value.FileName),
                Filter = $"{ext.TrimStart('.').ToUpperInvariant()}|*{ext}|*.*|*.*"
            };
            if (dialog.ShowDialog(owner) == true)
                await File.WriteAllBytesAsync(dialog.FileName, file.Value.Bytes);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads the document through a database context of its own.
    /// </summary>
    public static async Task<(string FileName, byte[] Bytes)?> LoadAsync(int invoiceId)
    {
        await using var db = AppState.NewDb();
        return await InvoiceStore.ReadAsync(db, invoiceId, AppState.TenantId);
    }

    private static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // A name that is empty gets a fixed fallback so the dialog and path still have a file
        // name.
        return cleaned.Length > 0 ? cleaned : "invoice.pdf";
    }

    private static void CleanUp()
    {
        try
        {
            // Both times are UTC, so a file last written more than 24 hours ago is deleted.
            foreach (var file in Directory.GetFiles(TempFolder))
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
                    File.Delete(file);
        }
        catch
        { // cleaning up temporary files is best-effort
        }
    }
}
