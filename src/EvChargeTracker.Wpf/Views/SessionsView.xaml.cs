/*
 * Shows the charging sessions that AppState makes visible in a grid that can be filtered by month,
 * network and card and sorted, with a line below it giving the count, the energy sum and the cost
 * sum. LoadAsync reads the sessions and their invoice labels from a new database context, turns
 * them into display rows in _all, then calls FillFilters to rebuild the three choice lists and
 * ApplyFilters to narrow _all into the grid. A user's filter choice is saved locally through
 * RememberFilters, and the first fill restores it according to the saved mode. New, edit, copy and
 * delete go through a dialog or a delete query and then reload the data. Ctrl+P opens printing for
 * the selected month.
 */
using System.ComponentModel;
using System.Globalization;
using EvChargeTracker.Wpf.Dialogs;
using EvChargeTracker.Wpf.Infrastructure;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using Microsoft.EntityFrameworkCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvChargeTracker.Wpf.Views;

public partial class SessionsView : UserControl
{
    /// <summary>
    /// Holds every loaded row, unfiltered. ApplyFilters always starts from this list, so changing a
    /// filter needs no database query.
    /// </summary>
    private List<SessionRow> _all = [];
    // applying the saved filter happens once
    private bool _fillingFilters, _startFilterApplied;

    public SessionsView()
    {
        InitializeComponent();
        Loc.ApplyHeaders(SessionGrid);
        // The four edit buttons read the permission flag once, when the view is built. A later
        // change to AppState.CanEditSessions does not update them here.
        NewButton.IsEnabled = AppState.CanEditSessions;
        EditButton.IsEnabled = AppState.CanEditSessions;
        CopyButton.IsEnabled = AppState.CanEditSessions;
        DeleteButton.IsEnabled = AppState.CanEditSessions;
        // The handler is added on Loaded and removed on Unloaded, so the static AppState event
        // does not keep a detached view alive. Each load subscribes again and reloads the data.
        Loaded += async (_, _) => { AppState.VehicleChanged += OnVehicleChanged; await LoadAsync(); };
        Unloaded += (_, _) => AppState.VehicleChanged -= OnVehicleChanged;
        InputBindings.Add(new KeyBinding(new PrintCommand(() => Print_Click(this, new RoutedEventArgs())), Key.P, ModifierKeys.Control));
    }

    /// <summary>
    /// This is async void because it is an event handler. LoadAsync catches its own exceptions and
    /// shows them in a message box.
    /// </summary>
    private async void OnVehicleChanged() => await LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            await using var db = AppState.NewDb();
            // The rows are only read and the context is disposed at the end of the method, so
            // tracking is not needed. Newest-first order matches the grid's default sort.
            var sessions = await AppState.VisibleSessions(db)
                .AsNoTracking()
                .Include(s => s.Vehicle)
                .OrderByDescending(s => s.StartedAt)
                .ToListAsync();

            // The converter is built while the context is still open, because it may need database
            // data for these sessions.
            var converter = await AppState.ConverterForAsync(db, sessions);
            // Only the distinct invoice ids used by the sessions are looked up. If there are none,
            // the query is skipped and an empty map is used.
            var invoiceIds = sessions.Where(s => s.InvoiceId.HasValue).Select(s => s.InvoiceId!.Value).Distinct().ToList();
            var invoices = invoiceIds.Count == 0
                ? new Dictionary<int, string>()
                : (await db.Invoices.AsNoTracking()
                         .Where(i => invoiceIds.Contains(i.Id))
                         .Select(i => new { i.Id, i.Issuer, i.InvoiceNumber, i.InvoiceDate })
                         .ToListAsync())
                  .ToDictionary(i => i.Id, i => InvoiceLabel.Of(i.Issuer, i.InvoiceNumber, i.InvoiceDate));

            var baseCurrency = AppState.BaseCurrency;
            _all = sessions.Select(s =>
            {
                // A null base value means no conversion exists. The row then shows "–", BaseValue
                // is 0 and HasBaseValue is false, so ApplyFilters leaves it out of the base sum
                // and counts it as skipped.
                var baseVal = converter.ToBase(s, s.TotalCost);
                // Most columns come as a pair: formatted text plus a raw number (Energy and
                // EnergyValue, for example), so sorting and sums use numbers, not text. A zero
                // blocking or session fee shows as empty text. A session without a known invoice
                // label shows "".
                return new SessionRow
                {
                    Id = s.Id,
                    StartedAt = s.StartedAt,
                    Date = s.StartedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
                    Vehicle = s.Vehicle?.DisplayName ?? "",
                    Odometer = s.OdometerKm.ToString("N0", CultureInfo.CurrentCulture) + " km",
                    OdometerValue = s.OdometerKm,
                    Soc = $"{s.SocBeforePercent} % → {s.SocAfterPercent} %",
                    Network = s.NetworkName,
                    Card = s.CardName,
                    Connector = s.Connector.ToString(),
                    Energy = Num.Format(s.EnergyKWh, 3, 3) + " kWh",
                    EnergyValue = s.EnergyKWh,
                    PriceNominal = Num.Format(s.PricePerKWhNominal, 5, 2) + " " + Money.Symbol(s.Currency),
                    PriceValue = s.PricePerKWhNominal,
                    ChargeCost = Money.Format(s.ChargeCost, s.Currency),
                    ChargeValue = s.ChargeCost,
                    Blocking = s.BlockingFee == 0 ? "" : Money.Format(s.BlockingFee, s.Currency),
                    BlockValue = s.BlockingFee,
                    SessionFee = s.SessionFee == 0 ? "" : Money.Format(s.SessionFee, s.Currency),
                    FeeValue = s.SessionFee,
                    Total = Money.Format(s.TotalCost, s.Currency),
                    TotalValue = s.TotalCost,
                    BilledPrice = s.BilledPricePerKWh is null ? "" : Num.Format(s.BilledPricePerKWh, 5, 2) + " " + Money.Symbol(s.Currency),
                    BilledValue = s.BilledPricePerKWh ?? 0,
                    TotalBase = baseVal is null ? "–" : Money.Format(baseVal.Value, baseCurrency),
                    BaseValue = baseVal ?? 0,
                    HasBaseValue = baseVal is not null,
                    Address = s.Address,
                    ChargePoint = s.ChargePointId ?? "",
                    Invoice = s.InvoiceId is int iid && invoices.TryGetValue(iid, out var invTitle) ? invTitle : "",
                };
            }).ToList();

            BaseColumn.Header = $"{Loc.T("F_Total")} ({baseCurrency})";
            // The filters must be filled before ApplyFilters runs, because ApplyFilters reads the
            // selected items of the three boxes.
            FillFilters();
            ApplyFilters();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void FillFilters()
    {
        // While this flag is set, the SelectedItem assignments in Fill do not cause
        // Filter_SelectionChanged to save settings and re-filter once for each box.
        _fillingFilters = true;
        // The current selections are kept, so a reload keeps the user's choice when it still
        // exists.
        object? keepMonth = (MonthFilter.SelectedItem as FilterChoice)?.Value;
        object? keepNetwork = (NetworkFilter.SelectedItem as FilterChoice)?.Value;
        object? keepCard = (CardFilter.SelectedItem as FilterChoice)?.Value;
        var all = Loc.T("All");
        var currentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        // on the first load, restore the remembered last filter choice, when it is available
        if (!_startFilterApplied)
        {
            _startFilterApplied = true;
            var settings = LocalSettings.Current;
            // "CurrentMonth" picks the current month. "Last" restores all three saved choices,
            // where "" means All. Any other mode keeps the current selections, which are empty on
            // the first load. An unparsable saved month leaves keepMonth unchanged.
            if (settings.SessionFilterMode == "CurrentMonth")
                keepMonth = currentMonth;
            else if (settings.SessionFilterMode == "Last")
            {
                if (DateTime.TryParseExact(settings.LastMonthFilter, "yyyy-MM", CultureInfo.InvariantCulture,
                                           DateTimeStyles.None, out var parsedMonth))
                    keepMonth = parsedMonth;
                keepNetwork = settings.LastNetworkFilter == "" ? null : settings.LastNetworkFilter;
                keepCard = settings.LastCardFilter == "" ? null : settings.LastCardFilter;
            }
        }

        var months = new List<FilterChoice> { new(null, all) };
        // The current month is always added, so it can be chosen even when it has no sessions, and
        // Distinct removes the duplicate. Example: sessions in March and January with today in May
        // give All, May, March, January.
        months.AddRange(_all.Select(r => new DateTime(r.StartedAt.Year, r.StartedAt.Month, 1))
                            .Append(currentMonth)
                            .Distinct().OrderByDescending(m => m)
                            .Select(m => new FilterChoice(m, m.ToString("MMMM yyyy", CultureInfo.CurrentUICulture))));
        var networks = new List<FilterChoice> { new(null, all) };
        // Empty names are left out, so a session with no network appears only under All.
        networks.AddRange(_all.Select(r => r.Network).Where(n => n != "").Distinct().OrderBy(n => n).Select(n => new FilterChoice(n, n)));
        var cards = new List<FilterChoice> { new(null, all) };
        cards.AddRange(_all.Select(r => r.Card).Where(n => n != "").Distinct().OrderBy(n => n).Select(n => new FilterChoice(n, n)));

        Fill(MonthFilter, months, keepMonth);
        Fill(NetworkFilter, networks, keepNetwork);
        Fill(CardFilter, cards, keepCard);
        _fillingFilters = false;
    }

    private static void Fill(ComboBox box, List<FilterChoice> choices, object? previous)
    {
        box.ItemsSource = choices;
        // Equals compares the boxed DateTime values and the strings by value. If the previous
        // value is gone, for example after a delete, the box falls back to All at index 0.
        box.SelectedItem = choices.FirstOrDefault(c => Equals(c.Value, previous)) ?? choices[0];
    }

    private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingFilters) return;   // while the choice lists are being built, the selections are not user chosen
        RememberFilters();
        ApplyFilters();
    }

    /// <summary>Remember the last filter choice (month/network/card) locally on this computer.</summary>
    private void RememberFilters()
    {
        var settings = LocalSettings.Current;
        // The month is stored as "yyyy-MM", the same format FillFilters parses. All is stored as
        // "".
        var month = (MonthFilter.SelectedItem as FilterChoice)?.Value is DateTime dt
            ? dt.ToString("yyyy-MM", CultureInfo.InvariantCulture) : "";
        var network = (NetworkFilter.SelectedItem as FilterChoice)?.Value as string ?? "";
        var card = (CardFilter.SelectedItem as FilterChoice)?.Value as string ?? "";
        // If nothing changed, the settings file is not written again.
        if (settings.LastMonthFilter == month && settings.LastNetworkFilter == network && settings.LastCardFilter == card)
            return;
        settings.LastMonthFilter = month;
        settings.LastNetworkFilter = network;
        settings.LastCardFilter = card;
        try { settings.Save(); } catch (Exception) { /* remembering the filter is only convenience */ }
    }

    private void ResetFilters_Click(object sender, RoutedEventArgs e)
    {
        // Resetting all three boxes under the flag avoids three separate re-filters. The choice is
        // then saved once and applied once.
        _fillingFilters = true;
        MonthFilter.SelectedIndex = 0;
        NetworkFilter.SelectedIndex = 0;
        CardFilter.SelectedIndex = 0;
        _fillingFilters = false;
        RememberFilters();
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        // The filters stack on top of each other. A filter whose selected value is null (All) is
        // skipped.
        IEnumerable<SessionRow> rows = _all;
        if ((MonthFilter.SelectedItem as FilterChoice)?.Value is DateTime month)
            rows = rows.Where(r => r.StartedAt.Year == month.Year && r.StartedAt.Month == month.Month);
        if ((NetworkFilter.SelectedItem as FilterChoice)?.Value is string network)
            rows = rows.Where(r => r.Network == network);
        if ((CardFilter.SelectedItem as FilterChoice)?.Value is string card)
            rows = rows.Where(r => r.Card == card);

        var list = rows.ToList();
        // Replacing ItemsSource creates a new view without sorting, so the current sort
        // descriptions are copied first.
        var sorts = SessionGrid.Items.SortDescriptions.ToList();
        SessionGrid.ItemsSource = list;
        // The default sort uses the StartedAt DateTime, not the Date text, so order is by time and
        // not by the characters of the text.
        if (sorts.Count == 0)
            sorts.Add(new SortDescription(nameof(SessionRow.StartedAt), ListSortDirection.Descending));
        // the filter change sets up a new view that stays unsorted — restore the last (or the initial) sorting
        SessionGrid.Items.SortDescriptions.Clear();
        foreach (var sort in sorts)
            SessionGrid.Items.SortDescriptions.Add(sort);
        foreach (var column in SessionGrid.Columns)
        {
            // When no sort matches a column, the default SortDescription has a null PropertyName,
            // so the column's sort arrow is cleared.
            var sort = sorts.FirstOrDefault(d => d.PropertyName == column.SortMemberPath);
            column.SortDirection = sort.PropertyName is null ? null : sort.Direction;
        }
        // Example: three rows, one without a conversion. The base sum adds two rows and the
        // warning shows 1.
        var skipped = list.Count(r => !r.HasBaseValue);
        InfoText.Text = Loc.F("FL_Sum", list.Count, Num.Format(list.Sum(r => r.EnergyValue), 3, 3),
            Money.Format(list.Where(r => r.HasBaseValue).Sum(r => r.BaseValue), AppState.BaseCurrency));
        WarningText.Text = Loc.F("M_Skipped", skipped);
        WarningText.Visibility = skipped > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void New_Click(object sender, RoutedEventArgs e) => await OpenEditorAsync(null);

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (SessionGrid.SelectedItem is SessionRow row) await OpenEditorAsync(row.Id);
        else MessageBox.Show(Loc.T("M_SelectRow"), Loc.T("AppTitle"));
    }

    private async void SessionGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click has no button to disable, so the permission is checked here.
        if (AppState.CanEditSessions && SessionGrid.SelectedItem is SessionRow row) await OpenEditorAsync(row.Id);
    }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Copying opens an empty editor (no session id) that starts from the selected session's
        // data.
        if (SessionGrid.SelectedItem is SessionRow row) await OpenEditorAsync(null, copyFromId: row.Id);
        else MessageBox.Show(Loc.T("M_SelectRow"), Loc.T("AppTitle"));
    }

    private async Task OpenEditorAsync(int? sessionId, int? copyFromId = null)
    {
        var dlg = new SessionEditWindow(sessionId, copyFromId: copyFromId) { Owner = Window.GetWindow(this) };
        // The data is reloaded only when the dialog reports success.
        if (dlg.ShowDialog() == true) await LoadAsync();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        // When All is selected the value is null, and PrintWindow gets no month.
        var month = (MonthFilter.SelectedItem as FilterChoice)?.Value as DateTime?;
        new PrintWindow(month) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SessionGrid.SelectedItem is not SessionRow row) { MessageBox.Show(Loc.T("M_SelectRow"), Loc.T("AppTitle")); return; }
        if (MessageBox.Show(Loc.T("M_ConfirmDelete"), Loc.T("AppTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var db = AppState.NewDb();
            // The delete runs as a direct query without loading the entity. Because it is limited
            // to VisibleSessions, a session outside the current visibility is not deleted.
            await AppState.VisibleSessions(db).Where(s => s.Id == row.Id).ExecuteDeleteAsync();
        }
        catch (Exception ex) { MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error); }
        // The reload runs even after a failed delete, so the grid shows what is actually stored.
        await LoadAsync();
    }
}

/// <summary>Runs the list's print action from a key binding (Ctrl+P).</summary>
public sealed class PrintCommand(Action print) : ICommand
{
    /// <summary>
    /// CanExecute always returns true, so the event is never raised and the accessors do nothing.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => print();
}
