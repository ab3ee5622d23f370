/*
 * Shows toll routes and vignettes in a sortable grid, filtered by year and kind, with totals in
 * the base currency. LoadAsync reads the tolls with their vehicle and invoice, builds a currency
 * converter for their dates, rebuilds the year list and then calls Refresh. Refresh applies the
 * filters, builds TollRow objects and updates the sums, the list of vignettes valid today and the
 * skipped warning. The _ready flag stops filter events from refreshing while LoadAsync rewrites
 * the year list. New, edit and delete depend on AppState.CanEditSessions and reload afterwards.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Dialogs;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Views;

/// <summary>A row of the toll list. The columns are properties, so the data grid can sort them.</summary>
public class TollRow
{
    public int Id { get; init; }
    public int? InvoiceId { get; init; }
    public string Date { get; init; } = "";
    /// <summary>
    /// Typed copy of the date. Refresh sorts the grid by this, because the dd.MM.yyyy text in Date
    /// would sort by day first.
    /// </summary>
    public DateOnly DateValue { get; init; }
    public string Kind { get; init; } = "";
    public string Vehicle { get; init; } = "";
    public string Country { get; init; } = "";
    public string Route { get; init; } = "";
    public string Operator { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Base { get; init; } = "";
    /// <summary>
    /// Zero when the amount could not be converted, so such rows sort as zero while Base shows a
    /// dash.
    /// </summary>
    public decimal BaseValue { get; init; }
    public string Receipt { get; init; } = "";
}

/// <summary>
/// Toll routes and toll vignettes. Both kinds live in the same table and differ only in their
/// <see cref="TollEntry.Kind"/> field – a vignette accordingly has an expiry date.
/// </summary>
public partial class TollView : UserControl
{
    private List<TollEntry> _tolls = [];
    private CurrencyConverter? _converter;
    /// <summary>
    /// False while LoadAsync replaces the data and the year items, so the SelectionChanged events
    /// this causes do not run Refresh halfway through a load.
    /// </summary>
    private bool _ready;

    public TollView()
    {
        InitializeComponent();
        Loc.ApplyHeaders(TollGrid);
        // The click handlers check CanEditSessions again, so the action is blocked even if a
        // button is enabled some other way.
        NewButton.IsEnabled = AppState.CanEditSessions;
        EditButton.IsEnabled = AppState.CanEditSessions;
        DeleteButton.IsEnabled = AppState.CanEditSessions;

        KindFilter.ItemsSource = new List<FilterChoice>
        {
            new(null, Loc.T("All")),
            new(TollKind.Route, Loc.T("TK_Route")),
            new(TollKind.Vignette, Loc.T("TK_Vignette")),
        };
        // Item 0 is the "All" choice with a null value, so no kind filter applies at first.
        KindFilter.SelectedIndex = 0;

        // The handler is attached on each Loaded and removed on Unloaded, so only a shown view
        // reloads when the vehicle changes.
        Loaded += async (_, _) => { AppState.VehicleChanged += OnVehicleChanged; await LoadAsync(); };
        Unloaded += (_, _) => AppState.VehicleChanged -= OnVehicleChanged;
    }

    private async void OnVehicleChanged() => await LoadAsync();

    /// <summary>
    /// select is the id of a row to select and scroll to after the reload, if that row passes the
    /// filters.
    /// </summary>
    private async Task LoadAsync(int? select = null)
    {
        _ready = false;
        try
        {
            await using var db = AppState.NewDb();
            _tolls = await AppState.VisibleTolls(db, true)
                .Include(t => t.Vehicle).Include(t => t.Invoice)
                .AsNoTracking().ToListAsync();

            // The converter covers only the toll dates here; no charging sessions are passed.
            _converter = await AppState.ConverterForAsync(db, Array.Empty<ChargingSession>(), _tolls.Select(t => t.Date));
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            // The filters keep working on the list already shown.
            _ready = true;
            return;
        }

        // The current year choice is read before the items are replaced, so it survives the
        // reload. If that year is gone, the selection falls back to "All".
        var year = (YearBox.SelectedItem as YearChoice)?.Year;
        var years = new List<YearChoice> { new(null, Loc.T("All")) };
        // The current year is always offered. For example, tolls from two earlier years give the
        // order "All", the current year, then those two years descending.
        years.AddRange(_tolls.Select(t => t.Date.Year).Append(DateTime.Today.Year).Distinct()
            .OrderByDescending(y => y).Select(y => new YearChoice(y, y.ToString(CultureInfo.InvariantCulture))));
        YearBox.ItemsSource = years;
        YearBox.SelectedItem = years.FirstOrDefault(y => y.Year == year) ?? years[0];
        _ready = true;
        Refresh(select);
    }

    private void Filter_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_ready) Refresh();
    }

    private void Refresh(int? select = null)
    {
        // There is nothing to show until a load has produced a converter.
        if (_converter is null) return;

        var view = _tolls.AsEnumerable();
        if ((YearBox.SelectedItem as YearChoice)?.Year is { } year)
            view = view.Where(t => t.Date.Year == year);
        if ((KindFilter.SelectedItem as FilterChoice)?.Value is TollKind kind)
            view = view.Where(t => t.Kind == kind);
        var shown = view.ToList();
        var currency = AppState.BaseCurrency;

        var skipped = 0;
        decimal sum = 0, vignette = 0, route = 0;
        // The sums and the skipped count are filled inside this lambda, which runs only when
        // ToList enumerates it. They are read only after that.
        var rows = shown.Select(t =>
        {
            // A null result means the amount could not be converted. Such an entry adds nothing to
            // any sum and is counted in skipped.
            var value = TollService.ToBase(t, _converter);
            if (value is { } v)
            {
                sum += v;
                if (t.Kind == TollKind.Vignette) vignette += v; else route += v;
            }
            else
                skipped++;

            return new TollRow
            {
                Id = t.Id,
                InvoiceId = t.InvoiceId,
                Date = TollText.Period(t),
                DateValue = t.Date,
                Kind = Loc.T("TK_" + t.Kind),
                Vehicle = t.Vehicle?.DisplayName ?? "",
                Country = t.Country,
                Route = t.Route,
                Operator = t.Operator,
                Amount = Money.Format(t.Amount, t.Currency),
                Base = value is { } v2 ? Money.Format(v2, currency) : "–",
                BaseValue = value ?? 0,
                Receipt = t.Invoice is { } inv ? inv.InvoiceNumber.Length > 0 ? inv.InvoiceNumber : inv.FileName : "",
            };
        }).ToList();

        TollGrid.ItemsSource = rows;
        // Each refresh resets the sort to newest date first, replacing any column sort the user
        // chose.
        TollGrid.Items.SortDescriptions.Clear();
        TollGrid.Items.SortDescriptions.Add(new SortDescription(nameof(TollRow.DateValue), ListSortDirection.Descending));

        // If the saved entry is filtered out, nothing is selected.
        if (select is { } id && rows.FirstOrDefault(r => r.Id == id) is { } hit)
        {
            TollGrid.SelectedItem = hit;
            TollGrid.ScrollIntoView(hit);
        }
        // The base column appears only when some shown entry uses a currency other than the base
        // currency.
        BaseColumn.Visibility = shown.Any(t => t.Currency != currency) ? Visibility.Visible : Visibility.Collapsed;

        SumText.Text = Money.Format(sum, currency);
        SumRouteText.Text = Money.Format(route, currency);
        SumVignetteText.Text = Money.Format(vignette, currency);
        InfoText.Text = Loc.F("TL_Count", rows.Count);

        var today = DateOnly.FromDateTime(DateTime.Today);
        // This uses all loaded tolls, not the filtered ones, so the valid-now list ignores the
        // year and kind filters. Earliest expiry comes first. Each line is labelled with the
        // country, or the route when the country is empty.
        var validNow = _tolls
            .Where(t => t.Kind == TollKind.Vignette && TollService.ValidOn(t, today))
            .OrderBy(t => t.ValidTo)
            .Select(t => Loc.F("TL_ValidUntil", t.Country.Length > 0 ? t.Country : t.Route, (t.ValidTo ?? t.Date).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)))
            .ToList();
        ValidNowText.Text = validNow.Count == 0 ? "–" : string.Join("\n", validNow);

        // Counts only the entries skipped among the filtered rows.
        WarningText.Text = Loc.F("TL_Skipped", skipped);
        WarningText.Visibility = skipped > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private TollRow? Selected()
    {
        if (TollGrid.SelectedItem is TollRow row) return row;
        // Tells the user to select a row and returns null, so callers just stop.
        MessageBox.Show(Loc.T("M_SelectRow"), Loc.T("AppTitle"));
        return null;
    }

    private async Task EditAsync(int? id)
    {
        var dialog = new TollEditWindow(id) { Owner = Window.GetWindow(this) };
        // The list reloads only when the dialog was confirmed, and the saved entry is then
        // selected.
        if (dialog.ShowDialog() == true)
            await LoadAsync(dialog.SavedId);
    }

    private async void New_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.CanEditSessions) await EditAsync(null);
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (AppState.CanEditSessions && Selected() is { } row) await EditAsync(row.Id);
    }

    private async void TollGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Unlike Edit, a double-click with no row selected does nothing and shows no message.
        if (AppState.CanEditSessions && TollGrid.SelectedItem is TollRow row) await EditAsync(row.Id);
    }

    private async void OpenReceipt_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } row) return;
        if (row.InvoiceId is { } invoiceId)
            await InvoiceFiles.OpenAsync(invoiceId, Window.GetWindow(this));
        else
            MessageBox.Show(Loc.T("TL_NoReceipt"), Loc.T("AppTitle"));
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (!AppState.CanEditSessions || Selected() is not { } row) return;
        if (MessageBox.Show(Loc.T("M_ConfirmDelete"), Loc.T("AppTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            await using var db = AppState.NewDb();
            // The delete runs directly in the database, restricted to what VisibleTolls returns.
            // An id outside that query deletes nothing.
            await AppState.VisibleTolls(db, false).Where(t => t.Id == row.Id).ExecuteDeleteAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The list reloads even after a failed delete, so the grid matches the database.
        await LoadAsync();
    }
}

/// <summary>Formats how long a toll entry is valid.</summary>
public static class TollText
{
    /// <summary>The date, or the period up to the end. A route is valid on its day only, a vignette until it expires.</summary>
    public static string Period(TollEntry toll)
    {
        var from = toll.Date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        // Routes, vignettes without an end date, and vignettes ending on their start day show a
        // single date. A longer vignette shows "start – end", both as dd.MM.yyyy.
        if (toll.Kind != TollKind.Vignette || toll.ValidTo is not { } to || to == toll.Date) return from;
        return from + " – " + to.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    }
}
