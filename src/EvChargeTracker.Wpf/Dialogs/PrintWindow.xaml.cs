/*
 * Builds a printable report of charging sessions and tolls for a chosen year, quarter or month and
 * vehicle, shows it in a preview and prints it on request. The constructor fills the year and
 * period boxes. Once the window has loaded it fills the vehicle box and turns on rebuilding. Every
 * kind or selection change then calls RebuildAsync, which queries sessions, tolls and their
 * invoices, can render invoice pages, and builds a FixedDocument with PrintReport.Build.
 * Print_Click prints the last document built, and the _build counter keeps an outdated rebuild
 * from overwriting a newer one.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using EvChargeTracker.Wpf.Services;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>A month, quarter or vehicle to print; Value 0 of the vehicle box means all vehicles.</summary>
public record PrintChoice(int Value, string Name);

public partial class PrintWindow : Window
{
    /// <summary>
    /// Stays false until the vehicle box is filled on Loaded, so RebuildAsync returns at once
    /// before then.
    /// </summary>
    bool _ready;
    /// <summary>
    /// Each rebuild takes the next number; a rebuild whose number is no longer current stops before
    /// touching the preview, status text or cursor.
    /// </summary>
    int _build;
    /// <summary>
    /// Kept for Print_Click, which prints the last document built under this title.
    /// </summary>
    string _title = "";
    FixedDocument? _document;

    public PrintWindow(DateTime? month = null)
    {
        InitializeComponent();
        // Only the year and month of the argument are used, to preselect the period.
        var start = month ?? DateTime.Today;
        // Lists the current year down to nine years earlier, newest first.
        YearBox.ItemsSource = Enumerable.Range(DateTime.Today.Year - 9, 10).Reverse().ToList();
        YearBox.SelectedItem = start.Year;
        FillParts(start.Month);
        Loaded += async (_, _) =>
        {
            await LoadVehiclesAsync();
            _ready = true;
            await RebuildAsync();
        };
    }

    /// <summary>
    /// Takes a month from 1 to 12; for quarters it selects index (month - 1) / 3, so month 5 gives
    /// index 1, which is Q2.
    /// </summary>
    void FillParts(int month)
    {
        // With the Year kind the field is hidden, but the box is still filled with months.
        PartField.Visibility = YearRadio.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        if (QuarterRadio.IsChecked == true)
        {
            PartLabel.Text = Loc.T("Quarter");
            PartBox.ItemsSource = Enumerable.Range(1, 4).Select(q => new PrintChoice(q, $"Q{q}")).ToList();
            PartBox.SelectedIndex = (month - 1) / 3;
        }
        else
        {
            PartLabel.Text = Loc.T("Month");
            PartBox.ItemsSource = Enumerable.Range(1, 12).Select(m => new PrintChoice(m,
                CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(m))).ToList();
            PartBox.SelectedIndex = month - 1;
        }
    }

    async Task LoadVehiclesAsync()
    {
        try
        {
            await using var db = AppState.NewDb();
            var vehicles = await AppState.VisibleVehicles(db).AsNoTracking()
                .OrderBy(v => v.Name).ToListAsync();
            var items = new List<PrintChoice> { new(0, Loc.T("AllVehicles")) };
            items.AddRange(vehicles.Select(v => new PrintChoice(v.Id, v.DisplayName)));
            VehicleBox.ItemsSource = items;
            VehicleBox.SelectedItem = items.FirstOrDefault(c => c.Value == AppState.VehicleId) ?? items[0];
        }
        catch (Exception ex) { StatusText.Text = ex.GetBaseException().Message; }
    }

    async void Kind_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent before PartBox has been assigned.
        if (PartBox == null) return;
        // The start month of the current period is kept when the kind changes, so switching from
        // May to Quarter selects Q2. The box still holds the previous kind's items here: four
        // quarters or twelve months.
        var part = (PartBox.SelectedItem as PrintChoice)?.Value ?? 1;
        // From quarters, Q3 becomes month (3 - 1) * 3 + 1 = 7, and FillParts then selects (7 - 1)
        // / 3 = index 2 if Quarter is the new kind. Month values pass through unchanged.
        FillParts(PartBox.Items.Count == 4 ? (part - 1) * 3 + 1 : part);
        await RebuildAsync();
    }

    async void Selection_Changed(object sender, RoutedEventArgs e) => await RebuildAsync();

    (DateTime From, DateTime To) Period()
    {
        // Falls back to the current year when nothing is selected, and to part 1 below.
        var year = YearBox.SelectedItem is int y ? y : DateTime.Today.Year;
        var part = (PartBox?.SelectedItem as PrintChoice)?.Value ?? 1;
        // Every range is half-open: it starts on the first day and stops before the first day of
        // the next period.
        if (YearRadio.IsChecked == true) return (new DateTime(year, 1, 1), new DateTime(year + 1, 1, 1));
        if (QuarterRadio.IsChecked == true)
        {
            // Q3 gives July 1 up to but not including October 1.
            var f = new DateTime(year, (part - 1) * 3 + 1, 1);
            return (f, f.AddMonths(3));
        }
        var m = new DateTime(year, part, 1);
        return (m, m.AddMonths(1));
    }

    string PeriodName(DateTime from)
    {
        // Gives the year alone, "Q2" followed by the year, or the month name and year in the UI
        // culture.
        if (YearRadio.IsChecked == true) return from.Year.ToString(CultureInfo.InvariantCulture);
        if (QuarterRadio.IsChecked == true) return $"Q{(from.Month - 1) / 3 + 1} {from.Year}";
        return from.ToString("MMMM yyyy", CultureInfo.CurrentUICulture);
    }

    async Task RebuildAsync()
    {
        if (!_ready) return;
        // Taking the number before any await is what lets later checks notice that a newer rebuild
        // has started.
        var build = ++_build;
        PrintButton.IsEnabled = false;
        StatusText.Text = Loc.T("PR_Building");
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var (from, to) = Period();
            var vehicleId = (VehicleBox.SelectedItem as PrintChoice)?.Value ?? 0;

            await using var db = AppState.NewDb();
            var sessionQuery = AppState.VisibleSessions(db, false).AsNoTracking()
                .Include(s => s.Vehicle)
                .Where(s => s.StartedAt >= from && s.StartedAt < to);
            if (vehicleId != 0) sessionQuery = sessionQuery.Where(s => s.VehicleId == vehicleId);
            var sessions = await sessionQuery
                .OrderBy(s => s.StartedAt)
                .ToListAsync();
            // Toll dates are whole days, so the exclusive end is turned into an inclusive last day
            // by going back one day.
            var firstDay = DateOnly.FromDateTime(from);
            var lastDay = DateOnly.FromDateTime(to.AddDays(-1));
            var tollQuery = AppState.VisibleTolls(db, false).AsNoTracking()
                .Include(t => t.Vehicle)
                .Where(t => t.Date >= firstDay && t.Date <= lastDay);
            if (vehicleId != 0) tollQuery = tollQuery.Where(t => t.VehicleId == vehicleId);
            var tolls = await tollQuery
                .OrderBy(t => t.Date).ToListAsync();
            var converter = await AppState.ConverterForAsync(db, sessions,
                tolls.Select(t => t.Date));

            // Collects each distinct invoice linked from either sessions or tolls. The query below
            // keeps only those of the current tenant.
            var invoiceIds = sessions.Where(s => s.InvoiceId != null).Select(s => s.InvoiceId!.Value)
                .Concat(tolls.Where(t => t.InvoiceId != null).Select(t => t.InvoiceId!.Value))
                .Distinct().ToList();
            var tenantId = AppState.TenantId;
            var invoices = await db.Invoices.AsNoTracking()
                .Where(i => invoiceIds.Contains(i.Id) && i.TenantId == tenantId)
                .Select(i => new { i.Id, i.Issuer, i.InvoiceNumber, i.InvoiceDate, i.UploadedAt })
                .ToListAsync();
            var names = invoices.ToDictionary(i => i.Id, i => InvoiceLabel.Of(i.Issuer, i.InvoiceNumber, i.InvoiceDate));
            var attachments = new List<PrintInvoice>();
            if (InvoiceCheck.IsChecked == true)
            {
                // Attached in order of invoice date, or upload day when there is no invoice date,
                // with ties broken by id.
                foreach (var invoice in invoices.OrderBy(i => i.InvoiceDate ?? DateOnly.FromDateTime(i.UploadedAt)).ThenBy(i => i.Id))
                {
                    // Checked on every invoice because reading and rendering are awaited, and the
                    // user may change the selection meanwhile.
                    if (build != _build) return;
                    StatusText.Text = Loc.F("PR_RenderingInvoice", names[invoice.Id]);
                    List<byte[]> pages;
                    try
                    {
                        var file = await InvoiceStore.ReadAsync(db, invoice.Id, tenantId);
                        // A missing file or a read or render error of the caught kinds gives an
                        // empty page list, so the invoice is still attached by name.
                        pages = file == null ? []
                            : await InvoiceReader.RenderPagesAsync(file.Value.Bytes, file.Value.FileName, 150);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                    {
                        pages = [];
                    }
                    attachments.Add(new PrintInvoice(names[invoice.Id], pages));
                }
            }

            if (build != _build) return;
            var vehicleName = vehicleId == 0
                ? Loc.T("AllVehicles")
                : (VehicleBox.SelectedItem as PrintChoice)?.Name ?? "";
            _title = Loc.T("PR_ReportTitle") + " " + PeriodName(from);
            // Empty parts, such as a missing tenant name, are dropped so that no stray separators
            // appear.
            var subtitle = string.Join("  ·  ", new[]
            {
                AppState.Tenant?.Name ?? "",
                vehicleName,
                from.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " – " +
                    to.AddDays(-1).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            }.Where(t => t.Length > 0));

            var files = await BonusCredits.LoadAsync(db);
            // The same inclusive first and last days as the toll query; the last flag tells
            // whether all vehicles were chosen.
            var bonusDays = BonusCredits.For(files, sessions, converter, null, null,
                DateOnly.FromDateTime(from), DateOnly.FromDateTime(to.AddDays(-1)), vehicleId == 0);
            _document = PrintReport.Build(new PrintData(_title, subtitle, sessions, converter, names,
                attachments, NetworkCheck.IsChecked == true, bonusDays, files.Count > 0, tolls));
            Preview.Document = _document;
            var pageCount = _document.Pages.Count;
            // Reports "no sessions" only when both sessions and tolls are empty.
            StatusText.Text = sessions.Count == 0 && tolls.Count == 0
                ? Loc.T("PR_NoSessions")
                : Loc.F("PR_Ready", sessions.Count, attachments.Count, pageCount);
            PrintButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            // A superseded build leaves status and cursor alone; the current build sets them
            // itself.
            if (build == _build) StatusText.Text = ex.GetBaseException().Message;
        }
        finally
        {
            // When a build returns early, the cursor stays in wait mode until the newer build
            // finishes.
            if (build == _build) Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// The print dialog lets the user choose a page range; a cancelled dialog does nothing, and
    /// print errors go to the status text.
    /// </summary>
    void Print_Click(object sender, RoutedEventArgs e)
    {
        if (_document == null) return;
        var dialog = new PrintDialog { UserPageRangeEnabled = true };
        if (dialog.ShowDialog() != true) return;
        try
        {
            dialog.PrintDocument(_document.DocumentPaginator, _title);
            StatusText.Text = Loc.T("PR_Printed");
        }
        catch (Exception ex) { StatusText.Text = ex.GetBaseException().Message; }
    }
}
