/*
 * Shows the current tenant's bonus programmes in a list and, for the selected one, its balance,
 * rate, rules and bookings. Permitted users can also create, edit and delete programmes and
 * bookings here. LoadAsync reads all programmes in one query and builds list items with a balance
 * subtitle. Selecting an item runs ShowProgram, which fills the detail texts and starts
 * FillBookingsAsync for the grid. Each edit dialog closed with OK, and each delete attempt, ends
 * with another LoadAsync call, so the view is always re-read from a fresh context rather than
 * patched in place.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Dialogs;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Views;

/// <summary>Bonus programmes – charge card points: the balance and every booking at
/// a glance, together with the programme's rules.</summary>
public partial class BonusView : UserControl
{
    /// <summary>Admins and whoever may manage vehicles may change programmes.</summary>
    private static bool CanManage => AppState.IsSystemAdmin || AppState.CanManageVehicles;

    /// <summary>
    /// Snapshot from the last LoadAsync, loaded with no tracking. The list items wrap these same
    /// objects, so Current and the dialogs receive detached copies.
    /// </summary>
    private List<BonusProgram> _programs = [];

    public BonusView()
    {
        InitializeComponent();
        Loc.ApplyHeaders(BookingGrid);

        // Enabled states are set only once, when the view is built. The click handlers check the
        // same permissions again before acting.
        NewProgramButton.IsEnabled = CanManage;
        EditProgramButton.IsEnabled = CanManage;
        DeleteProgramButton.IsEnabled = CanManage;
        BookButton.IsEnabled = AppState.CanEditSessions;
        EarnButton.IsEnabled = AppState.CanEditSessions;
        EditBookingButton.IsEnabled = AppState.CanEditSessions;
        DeleteBookingButton.IsEnabled = AppState.CanEditSessions;

        // Loaded can fire again whenever the control is put back into the visual tree, so each
        // time the data is reloaded. LoadAsync without an argument keeps the current selection.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>The programme shown.</summary>
    private BonusProgram? Current => (ProgramList.SelectedItem as ProgramItem)?.Program;

    /// <summary>Loads all programmes of the tenant and shows the requested one
    /// (or the one last chosen).</summary>
    private async Task LoadAsync(int? select = null)
    {
        try
        {
            // A fresh context for each load, disposed as soon as the query has run.
            await using var db = AppState.NewDb();
            var tenantId = AppState.TenantId;
            // Descending on the bool puts active programmes (true) first, then sorts by name
            // within each group.
            _programs = await db.BonusPrograms.AsNoTracking()
                .Include(p => p.Rates)
                .Include(p => p.Bookings)
                .Include(p => p.Card).Include(p => p.Network)
                .Where(p => p.TenantId == tenantId)
                .OrderByDescending(p => p.IsActive).ThenBy(p => p.Name)
                .ToListAsync();

            var today = DateOnly.FromDateTime(DateTime.Today);
            var items = _programs.Select(p =>
            {
                // Balance is computed as of today. The subtitle reads points and unit, then the
                // euro value, plus an inactive marker for inactive programmes.
                var b = BonusService.Balance(p, today);
                var sub = $"{Num.Format(b.Points)} {p.Unit} · {Money.Format(b.EuroValue)}" +
                          (p.IsActive ? "" : " · " + Loc.T("BO_Inactive"));
                return new ProgramItem(p, p.Name, sub);
            }).ToList();

            // An explicit id wins; otherwise the current selection's id is kept. It must be read
            // before ItemsSource is replaced, because replacing the items drops the old selection.
            var keep = select ?? Current?.Id;
            ProgramList.ItemsSource = items;
            // Falls back to the first programme. With no programmes, SelectedItem becomes null and
            // ShowProgram shows the empty text.
            ProgramList.SelectedItem = items.FirstOrDefault(i => i.Program.Id == keep)
                                       ?? items.FirstOrDefault();
            // The SelectionChanged handler may already have run. Running ShowProgram again is
            // harmless because it only rereads Current.
            ShowProgram();
        }
        catch (Exception ex)
        {
            // Any failure in the query is reported with its innermost message, and the list keeps
            // its earlier contents.
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------------------------------------------------- Display

    private void ProgramList_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowProgram();

    /// <summary>The balance, the next expiry and the rules of the chosen
    /// programme; then its bookings.</summary>
    private void ShowProgram()
    {
        var p = Current;
        // Without a selection only the empty text is visible, and nothing below runs.
        EmptyText.Visibility = p == null ? Visibility.Visible : Visibility.Collapsed;
        DetailPanel.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
        if (p == null)
            return;

        var today = DateOnly.FromDateTime(DateTime.Today);
        var balance = BonusService.Balance(p, today);
        // RateAt picks the rate valid today. When it returns null, RateText shows the no-rate text
        // and the rate part of the rules stays empty.
        var rate = BonusService.RateAt(p.Rates, today);
        var unit = p.Unit;

        BalanceText.Text = Num.Format(balance.Points) + " " + unit;
        ValueText.Text = Money.Format(balance.EuroValue);
        RateText.Text = rate == null
            ? Loc.T("BO_NoRate")
            : Loc.F("BO_RateLine", Num.Format(rate.EuroPerPoint, 6, 2), unit);
        EarnedText.Text = Num.Format(balance.EarnedPoints) + " " + unit;
        RedeemedText.Text = Loc.F("BO_RedeemedLine",
            Num.Format(balance.RedeemedPoints), Money.Format(balance.EuroValueEarned));
        // Without an upcoming expiry the date shows a dash and the expiring-points text is left
        // blank.
        ExpiryText.Text = balance.NextExpiry?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "–";
        ExpiryPointsText.Text = balance.NextExpiry == null
            ? ""
            : Num.Format(balance.ExpiringPoints) + " " + unit;

        // Card and network restrict which charges earn points. If neither is set, the rules name
        // all charges instead.
        var scope = new List<string>();
        if (p.Card != null) scope.Add(Loc.T("F_Card") + ": " + p.Card.Name);
        if (p.Network != null) scope.Add(Loc.T("F_Network") + ": " + p.Network.Name);
        RulesText.Text = rate == null ? ""
            : Loc.F("BO_Rules", Num.Format(rate.PointsPerKWh, 4), Num.Format(rate.PointsPerEuro, 4), unit,
                scope.Count == 0 ? Loc.T("BO_AllCharges") : string.Join(", ", scope));
        // The expiry rule is appended only when the programme has an expiry period. Any rounding
        // other than end of month or end of year is described as exact.
        if (p.ExpiryMonths is int months)
        {
            var rounding = p.ExpiryRounding switch
            {
                ExpiryRounding.EndOfMonth => "BO_RoundMonth",
                ExpiryRounding.EndOfYear => "BO_RoundYear",
                _ => "BO_RoundExact",
            };
            RulesText.Text += " · " + Loc.F("BO_ExpiryRule", months, Loc.T(rounding));
        }

        // Not awaited, so ShowProgram stays synchronous for the selection event. A later selection
        // can overtake it, which FillBookingsAsync checks before it writes the grid.
        _ = FillBookingsAsync(p);
    }

    /// <summary>All bookings of the chosen programme.</summary>
    private async Task FillBookingsAsync(BonusProgram program)
    {
        // A short description of the linked charging sessions; if loading them
        // fails, the bookings are shown without it.
        var ids = program.Bookings.Where(b => b.SessionId != null)
                         .Select(b => b.SessionId!.Value).Distinct().ToList();
        // Stays empty when no booking links a session, and then no query is made.
        var sessions = new Dictionary<int, string>();
        if (ids.Count > 0)
        {
            try
            {
                await using var db = AppState.NewDb();
                // Only sessions returned by AppState.VisibleSessions get a description. Any linked
                // id not among them, or every id if the query fails, shows the BO_SessionGone
                // text.
                var list = await AppState.VisibleSessions(db).AsNoTracking()
                    .Where(s => ids.Contains(s.Id))
                    .Select(s => new { s.Id, s.StartedAt, s.EnergyKWh, s.NetworkName })
                    .ToListAsync();
                // Each entry is the start date and time, the energy with three decimals and "
                // kWh", and the network name only when it is not empty.
                sessions = list.ToDictionary(s => s.Id, s => s.StartedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
                    + " · " + Num.Format(s.EnergyKWh, 3) + " kWh"
                    + (s.NetworkName.Length > 0 ? " · " + s.NetworkName : ""));
            }
            catch
            {
                // A failed session lookup only drops the descriptions; the bookings are still
                // listed.
                sessions = [];
            }
        }

        // Another programme was selected while the sessions loaded, so these rows would be stale
        // and are dropped.
        if (Current?.Id != program.Id)
            return;
        var rows = program.Bookings.Select(b =>
        {
            // The euro value of each booking is derived from the programme's rates.
            var value = BonusService.EuroValue(b, program.Rates);
            return new BookingRow
            {
                Id = b.Id,
                Date = b.BookedOn.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                DateValue = b.BookedOn,
                Kind = Loc.T("BK_" + b.Kind),
                Points = (b.Points > 0 ? "+" : "") + Num.Format(b.Points),
                PointsValue = b.Points,
                Value = Money.Format(value),
                EuroValue = value,
                Description = b.Description,
                Session = b.SessionId is int sid
                    ? (sessions.TryGetValue(sid, out var s) ? s : Loc.T("BO_SessionGone"))
                    : "",
                Expires = b.ExpiresOn?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "",
            };
        }).ToList();
        BookingGrid.ItemsSource = rows;
        // Cleared first so the sort descriptions do not pile up across reloads. Sorting uses
        // DateValue because the dd.MM.yyyy text does not sort chronologically.
        BookingGrid.Items.SortDescriptions.Clear();
        BookingGrid.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(
            "DateValue", System.ComponentModel.ListSortDirection.Descending));
        InfoText.Text = Loc.F("BO_Count", rows.Count);
    }

    // ---------------------------------------------------------- Programme

    private async void NewProgram_Click(object sender, RoutedEventArgs e) => await EditProgramAsync(null);
    private async void EditProgram_Click(object sender, RoutedEventArgs e)
    {
        if (Current is { } p)
            await EditProgramAsync(p.Id);
    }

    private async void ProgramList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (CanManage && Current is { } p)
            await EditProgramAsync(p.Id);
    }

    private async Task EditProgramAsync(int? id)
    {
        if (!CanManage)
            return;
        // A null id opens the dialog for a new programme.
        var w = new BonusProgramWindow(id) { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() == true)
            await LoadAsync(w.SavedId);
    }

    private async void DeleteProgram_Click(object sender, RoutedEventArgs e)
    {
        if (!CanManage || Current is not { } p)
            return;
        // The confirmation names the programme and how many bookings it has.
        if (MessageBox.Show(Loc.F("BO_ConfirmDeleteProgram", p.Name, p.Bookings.Count),
                Loc.T("AppTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            await using var db = AppState.NewDb();
            var tenantId = AppState.TenantId;
            // Deletes directly in the database, without loading the entity. The tenant filter
            // keeps the delete inside the current tenant.
            await db.BonusPrograms.Where(x => x.Id == p.Id && x.TenantId == tenantId).ExecuteDeleteAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Runs even after a failed delete. The deleted id is no longer found, so the selection
        // falls back to the first programme.
        await LoadAsync();
    }

    // ---------------------------------------------------------- Bookings

    private async void Book_Click(object sender, RoutedEventArgs e)
    {
        if (!AppState.CanEditSessions || Current is not { } p)
            return;
        await EditBookingAsync(p, null);
    }

    private async void EditBooking_Click(object sender, RoutedEventArgs e)
    {
        // The hint appears only when no row is selected. Without permission, a selected row does
        // nothing.
        if (AppState.CanEditSessions && Current is { } p && BookingGrid.SelectedItem is BookingRow row)
            await EditBookingAsync(p, row.Id);
        else if (BookingGrid.SelectedItem == null)
            MessageBox.Show(Loc.T("M_SelectRow"), Loc.T("AppTitle"));
    }

    private async void BookingGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (AppState.CanEditSessions && Current is { } p && BookingGrid.SelectedItem is BookingRow row)
            await EditBookingAsync(p, row.Id);
    }

    private async Task EditBookingAsync(BonusProgram program, int? bookingId)
    {
        // The dialog receives the detached programme. Only a confirmed dialog triggers the reload.
        var w = new BonusBookingWindow(program, bookingId) { Owner = Window.GetWindow(this) };
        if (w.ShowDialog() == true)
            await LoadAsync(program.Id);
    }

    private async void DeleteBooking_Click(object sender, RoutedEventArgs e)
    {
        if (!AppState.CanEditSessions || Current is not { } p || BookingGrid.SelectedItem is not BookingRow row)
            return;
        if (MessageBox.Show(Loc.T("M_ConfirmDelete"), Loc.T("AppTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            await using var db = AppState.NewDb();
            var tenantId = AppState.TenantId;
            // The booking must also belong to the shown programme and the current tenant,
            // otherwise nothing is deleted.
            await db.BonusBookings.Where(b => b.Id == row.Id && b.BonusProgramId == p.Id
                                              && b.BonusProgram.TenantId == tenantId).ExecuteDeleteAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Reloads even after a failure, keeping the same programme selected.
        await LoadAsync(p.Id);
    }

    /// <summary>Books the points for charging sessions by the programme's rule.</summary>
    private async void Earn_Click(object sender, RoutedEventArgs e)
    {
        if (!AppState.CanEditSessions || Current is not { } program)
            return;
        // Points are booked by the dialog itself; this view only reloads when the dialog is
        // confirmed.
        if (new BonusEarnWindow(program) { Owner = Window.GetWindow(this) }.ShowDialog() == true)
            await LoadAsync(program.Id);
    }

    /// <summary>A table row of the booking list.</summary>
    private sealed class BookingRow
    {
        public int Id { get; set; }
        public string Date { get; set; } = "";
        /// <summary>
        /// The date as a value, used by the default sort set in FillBookingsAsync.
        /// </summary>
        public DateOnly DateValue { get; set; }
        public string Kind { get; set; } = "";
        public string Points { get; set; } = "";
        /// <summary>
        /// Numeric counterpart of the formatted Points text.
        /// </summary>
        public decimal PointsValue { get; set; }
        public string Value { get; set; } = "";
        /// <summary>
        /// Numeric counterpart of the formatted Value text.
        /// </summary>
        public decimal EuroValue { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// Empty when the booking has no session; otherwise the session description or the
        /// BO_SessionGone text.
        /// </summary>
        public string Session { get; set; } = "";
        public string Expires { get; set; } = "";
    }
}
