/*
 * Lists the current tenant's invoices in a WPF grid, with the summed cost and energy of the
 * sessions or tolls linked to each, and handles import, linking, opening, saving and deletion.
 * LoadAsync loads invoices, linked sessions and linked tolls through a fresh database context,
 * groups the sessions and tolls by invoice id, and builds one display row per invoice. Import
 * hashes the chosen file with SHA-256 to catch a duplicate before it extracts text and hands a
 * draft to the link window. The import, link and delete paths all end by calling LoadAsync, so the
 * grid reflects the saved state.
 */
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Dialogs;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Views;

public partial class InvoicesView : UserControl
{
    public InvoicesView()
    {
        InitializeComponent();
        Loc.ApplyHeaders(InvoiceGrid);
        // Disabling these buttons is only the visible gate; Import_Click and Delete_Click check
        // AppState.CanEditSessions again themselves.
        ImportButton.IsEnabled = AppState.CanEditSessions;
        DeleteButton.IsEnabled = AppState.CanEditSessions;
        // Loading waits for Loaded so the grid exists first; LoadAsync catches its own exceptions,
        // so this async lambda does not throw.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            await using var db = AppState.NewDb();
            int tenantId = AppState.TenantId;
            // Only the columns the rows need are projected; the tenant id is copied to a local
            // before the query.
            var invoices = await db.Invoices.AsNoTracking()
                .Where(i => i.TenantId == tenantId)
                .Select(i => new { i.Id, i.Issuer, i.InvoiceNumber, i.InvoiceDate, i.FileName, i.UploadedAt })
                .ToListAsync();
            // Only sessions that carry an invoice id are loaded, which is why the grouping below
            // may use InvoiceId!.Value.
            var sessions = await AppState.VisibleSessions(db, false).AsNoTracking()
                .Where(s => s.InvoiceId != null)
                .ToListAsync();
            var tolls = await AppState.VisibleTolls(db, false).AsNoTracking()
                .Where(t => t.InvoiceId != null)
                .ToListAsync();
            // Built from the loaded sessions and toll dates, this converter is used only when an
            // invoice mixes currencies.
            var converter = await AppState.ConverterForAsync(db, sessions, tolls.Select(t => t.Date));
            var byInvoice = sessions.GroupBy(s => s.InvoiceId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());
            var tollsByInvoice = tolls.GroupBy(t => t.InvoiceId!.Value)
                .ToDictionary(g => g.Key, g => g.ToList());

            var rows = invoices.Select(i =>
            {
                // An invoice with no linked sessions gets an empty list, so the sums below yield
                // 0.
                var invoiceSessions = byInvoice.GetValueOrDefault(i.Id) ?? new List<ChargingSession>();
                var currencies = invoiceSessions.Select(s => s.Currency).Distinct().ToList();
                decimal value;
                string sum;
                // A single currency is summed as is; for example, sessions of 10 and 5 in one
                // currency show 15 in that currency. No sessions, or mixed currencies, take the
                // else branch.
                if (currencies.Count == 1)
                {
                    value = invoiceSessions.Sum(s => s.TotalCost);
                    sum = Money.Format(value, currencies[0]);
                }
                else
                {
                    // Each session is converted to the base currency, and a session the converter
                    // cannot convert adds 0. With no sessions the value is 0 and the shown sum
                    // stays empty.
                    value = invoiceSessions.Sum(s => converter.ToBase(s, s.TotalCost) ?? 0m);
                    sum = invoiceSessions.Count == 0 ? "" : Money.Format(value, AppState.BaseCurrency);
                }
                // A toll alone may also be billed on an invoice — without these lines the invoice total would be wrong.
                if (invoiceSessions.Count == 0
                    && tollsByInvoice.GetValueOrDefault(i.Id) is { Count: > 0 } invoiceTolls)
                {
                    // Tolls are summed only when the invoice has no linked sessions; when sessions
                    // exist, the session total stands alone.
                    var tollCurrencies = invoiceTolls.Select(t => t.Currency).Distinct().ToList();
                    if (tollCurrencies.Count == 1)
                    {
                        value = invoiceTolls.Sum(t => t.Amount);
                        sum = Money.Format(value, tollCurrencies[0]);
                    }
                    else
                    {
                        value = invoiceTolls.Sum(t => TollService.ToBase(t, converter) ?? 0m);
                        sum = Money.Format(value, AppState.BaseCurrency);
                    }
                }
                // Energy counts sessions only, so a toll-only invoice shows an empty energy cell.
                var energy = invoiceSessions.Sum(s => s.EnergyKWh);
                return new InvoiceRow
                {
                    Id = i.Id,
                    Date = i.InvoiceDate?.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                    DateValue = i.InvoiceDate ?? DateOnly.FromDateTime(i.UploadedAt),
                    Issuer = i.Issuer,
                    Number = i.InvoiceNumber,
                    Sessions = invoiceSessions.Count,
                    Energy = invoiceSessions.Count == 0 ? "" : Num.Format(energy, 3, 3) + " kWh",
                    EnergyValue = energy,
                    Sum = sum,
                    SumValue = value,
                    File = i.FileName,
                    Uploaded = i.UploadedAt.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                    UploadedValue = i.UploadedAt
                };
            }).ToList();
            InvoiceGrid.ItemsSource = rows;
            // Default order: by invoice date.
            InvoiceGrid.Items.SortDescriptions.Clear();
            // The sort uses DateValue and not the dd.MM.yyyy text, which would order by day before
            // month.
            InvoiceGrid.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(
                "DateValue", System.ComponentModel.ListSortDirection.Descending));
            // The second argument is the number of linked sessions across all rows.
            InfoText.Text = Loc.F("IN_Count", rows.Count, rows.Sum(r => r.Sessions));
        }
        catch (Exception ex)
        {
            // The innermost exception's message is shown, since database errors are often wrapped.
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Returns null after prompting the user when no row is selected; the callers then do nothing.
    /// </summary>
    private InvoiceRow? Selected()
    {
        if (InvoiceGrid.SelectedItem is InvoiceRow r) return r;
        MessageBox.Show(Loc.T("M_SelectRow"), Loc.T("AppTitle"));
        return null;
    }

    // ===== import =====================================================
    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        if (!AppState.CanEditSessions) return;
        // Each extension becomes a wildcard; for example, ".pdf" and ".png" give "*.pdf;*.png".
        string exts = string.Join(";", InvoiceReader.Extensions.Select(x => "*" + x));
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = Loc.T("IN_FileTypes") + "|" + exts + "|PDF|*.pdf",
            Multiselect = false
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        var win = Window.GetWindow(this);
        try
        {
            var fi = new FileInfo(dlg.FileName);
            // The size is checked before the whole file is read into memory.
            if (fi.Length > InvoiceReader.MaxBytes)
            {
                MessageBox.Show(win, Loc.F("IN_TooLarge", 15), Loc.T("AppTitle"));
                return;
            }
            byte[] data = await File.ReadAllBytesAsync(dlg.FileName);
            // The lowercase hex digest is compared directly with the stored Sha256, so its casing
            // must match what is stored.
            string sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

            // The context is disposed before the slow text extraction and the modal dialog.
            await using (var db = AppState.NewDb())
            {
                int tenantId = AppState.TenantId;
                var same = await db.Invoices.AsNoTracking()
                    .Where(i => i.TenantId == tenantId && i.Sha256 == sha)
                    .Select(i => new { i.Id, i.Issuer, i.InvoiceNumber, i.InvoiceDate })
                    .FirstOrDefaultAsync();
                // A file with a matching hash is not imported again; the user may open the
                // existing invoice instead, and both choices end here.
                if (same != null)
                {
                    var ok = MessageBox.Show(win,
                        Loc.F("IN_Duplicate", InvoiceLabel.Of(same.Issuer, same.InvoiceNumber, same.InvoiceDate)),
                        Loc.T("AppTitle"), MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (ok != MessageBoxResult.Yes) return;
                    await OpenLinkAsync(new InvoiceLinkWindow(same.Id));
                    return;
                }
            }

            StatusText.Text = Loc.T("IN_Reading");
            // The finally restores the cursor and the status hint even when extraction throws; the
            // outer catch then shows the error.
            Mouse.OverrideCursor = Cursors.Wait;
            InvoiceText extracted;
            try { extracted = await InvoiceReader.ReadAsync(data, fi.Name); }
            finally
            {
                Mouse.OverrideCursor = null;
                StatusText.Text = Loc.T("IN_PageHint");
            }

            // The draft is not saved here; the link window receives it, and OpenLinkAsync reloads
            // after that window closes.
            var draft = new InvoiceImport(fi.Name, data, sha, extracted);
            await OpenLinkAsync(new InvoiceLinkWindow(draft));
        }
        catch (Exception ex)
        {
            MessageBox.Show(win, ex.GetBaseException().Message, Loc.T("AppTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the link window and reloads the invoice list once it closes.
    /// </summary>
    private async Task OpenLinkAsync(InvoiceLinkWindow window)
    {
        window.Owner = Window.GetWindow(this);
        // The list reloads even when the dialog is cancelled.
        if (window.ShowDialog() == true) StatusText.Text = Loc.T("IN_Saved");
        await LoadAsync();
    }

    private async void Link_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } r) await OpenLinkAsync(new InvoiceLinkWindow(r.Id));
    }

    private async void InvoiceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Unlike Link_Click, a double-click with no selected row does nothing and shows no prompt.
        if (InvoiceGrid.SelectedItem is InvoiceRow r) await OpenLinkAsync(new InvoiceLinkWindow(r.Id));
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } r) await InvoiceFiles.OpenAsync(r.Id, Window.GetWindow(this));
    }

    private async void SaveAs_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } r) await InvoiceFiles.SaveAsAsync(r.Id, Window.GetWindow(this));
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!AppState.CanEditSessions || Selected() is not { } r) return;
        if (MessageBox.Show(Loc.T("IN_ConfirmDelete"), Loc.T("AppTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var db = AppState.NewDb();
            int tenantId = AppState.TenantId;
            // Sessions and tolls are unlinked first, so none of them keeps the id of the deleted
            // invoice. The tenant filter goes through the Invoice navigation.
            await db.Sessions.Where(s => s.InvoiceId == r.Id && s.Invoice!.TenantId == tenantId)
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.InvoiceId, (int?)null));
            await db.Tolls.Where(t => t.InvoiceId == r.Id && t.Invoice!.TenantId == tenantId)
                .ExecuteUpdateAsync(u => u.SetProperty(t => t.InvoiceId, (int?)null));
            // The storage path is read before the row is deleted, because it cannot be queried
            // afterwards.
            string? path = await db.Invoices.Where(i => i.Id == r.Id && i.TenantId == tenantId)
                .Select(i => i.StoragePath).FirstOrDefaultAsync();
            await db.Invoices.Where(i => i.Id == r.Id && i.TenantId == tenantId).ExecuteDeleteAsync();
            var storeRoot = await InvoiceStore.RootAsync(db);
            // The stored file is removed only after its database row is gone.
            InvoiceStore.TryDelete(storeRoot, path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The reload runs after both success and a shown error, so the grid matches whatever the
        // database now holds.
        await LoadAsync();
    }
}
