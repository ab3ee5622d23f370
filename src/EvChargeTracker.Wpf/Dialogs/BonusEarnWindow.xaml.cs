/*
 * Shows credit proposals for one bonus program over a date period, lets the user untick rows, and
 * saves the ticked ones as earned bookings. The constructor fills the period fields and runs
 * CalculateAsync once the window has loaded. CalculateAsync loads the period's sessions from a new
 * context, passes them to BonusService.Propose, and wraps each proposal in an EarnRow with
 * preformatted text. UpdateSum and Book_Click both read the Include flags of the shared _rows
 * list. Book_Click skips sessions already booked for this program, saves, and closes the dialog
 * with a true result.
 */
using System.Globalization;
using System.Windows;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>One credit proposal: the opted-in charge, what it would give, a toggle.</summary>
public sealed class EarnRow
{
    public required BonusProposal Proposal { get; init; }
    /// <summary>
    /// Include starts true, so every proposal counts toward the sum until the user unticks it.
    /// Include_Click then recomputes the sum.
    /// </summary>
    public bool Include { get; set; } = true;
    public string When { get; init; } = "";
    public string Vehicle { get; init; } = "";
    public string Where { get; init; } = "";
    public string Energy { get; init; } = "";
    public string Amount { get; init; } = "";
    public string Points { get; init; } = "";
    public string Value { get; init; } = "";
}

/// <summary>
/// Propose program credits for the charges in a period, confirm them, save as credit bookings.
/// </summary>
public partial class BonusEarnWindow : Window
{
    private readonly BonusProgram _program;
    /// <summary>
    /// Each calculation replaces _rows as a whole, so UpdateSum and Book_Click always act on the
    /// most recently calculated list.
    /// </summary>
    private List<EarnRow> _rows = [];

    public BonusEarnWindow(BonusProgram program)
    {
        InitializeComponent();
        Loc.ApplyHeaders(ProposalGrid);
        _program = program;
        ProgramText.Text = program.Name;

        var parts = new List<string>();
        if (program.Card is { } card) parts.Add(Loc.T("F_Card") + ": " + card.Name);
        if (program.Network is { } network) parts.Add(Loc.T("F_Network") + ": " + network.Name);
        RulesText.Text = Loc.F("BO_EarnHint", parts.Count == 0 ? Loc.T("BO_AllCharges") : string.Join(", ", parts));

        // From the day after the newest credit, so a charge is not proposed twice.
        var lastCredit = program.Bookings.Where(b => b.Kind == BonusBookingKind.Earned).Select(b => (DateOnly?)b.BookedOn).Max();
        // For example, if the newest earned booking falls on the 14th of a month, the period
        // starts on the 15th. With no earned booking at all, it starts on 1 January of the current
        // year.
        var from = lastCredit?.AddDays(1) ?? new DateOnly(DateTime.Today.Year, 1, 1);
        FromBox.Text = from.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        ToBox.Text = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        // Booking stays disabled until UpdateSum finds at least one ticked row and edit rights.
        BookButton.IsEnabled = false;
        // The first calculation runs on Loaded, so the grid fills without a click.
        Loaded += async (_, _) => await CalculateAsync();
    }

    private async void Calculate_Click(object sender, RoutedEventArgs e) => await CalculateAsync();

    private async Task CalculateAsync()
    {
        ErrorText.Text = "";
        // An unparsable field, or an end date before the start date, stops here with a message.
        // The grid and _rows keep whatever an earlier calculation put there.
        if (!DateOnly.TryParseExact(FromBox.Text.Trim(), ["d.M.yyyy", "dd.MM.yyyy"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var fromDate) ||
            !DateOnly.TryParseExact(ToBox.Text.Trim(), ["d.M.yyyy", "dd.MM.yyyy"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var toDate) || toDate < fromDate)
        {
            ErrorText.Text = Loc.F("M_Invalid", Loc.T("PR_Period"));
            return;
        }

        try
        {
            await using var db = AppState.NewDb();
            var from = fromDate.ToDateTime(TimeOnly.MinValue);
            // The upper bound is midnight after the end day and is exclusive, so sessions that
            // start at any time on the end day are included.
            var to = toDate.ToDateTime(TimeOnly.MinValue).AddDays(1);
            var sessions = await AppState.VisibleSessions(db, false)
                .AsNoTracking()
                .Include(s => s.Vehicle)
                .Where(s => s.StartedAt >= from && s.StartedAt < to)
                .ToListAsync();
            // The euro-based converter goes to the proposal step, and both the Value column and
            // the sum show amounts in EUR.
            var converter = new CurrencyConverter("EUR", RateTable.Euro);
            var proposals = BonusService.Propose(_program, sessions, converter);
            _rows = proposals.Select(p => new EarnRow
            {
                Proposal = p,
                When = p.Session.StartedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
                Vehicle = p.Session.Vehicle?.DisplayName ?? "",
                Where = string.Join(" / ", new[] { p.Session.NetworkName, p.Session.CardName }.Where(n => n.Length > 0).Distinct()),
                Energy = Num.Format(p.Session.EnergyKWh, 3, 3),
                Amount = Money.Format(p.Session.TotalCost, p.Session.Currency),
                Points = Num.Format(p.Points, 2, 0),
                Value = Money.Format(p.EuroValue, "EUR")
            }).ToList();
            ProposalGrid.ItemsSource = _rows;
            // An empty result still runs UpdateSum, so the sum shows zero rows and booking stays
            // disabled.
            if (_rows.Count == 0) ErrorText.Text = Loc.T("BO_EarnNone");
            UpdateSum();
        }
        catch (Exception ex) { ErrorText.Text = ex.GetBaseException().Message; }
    }

    private void Include_Click(object sender, RoutedEventArgs e) => UpdateSum();

    private void UpdateSum()
    {
        var chosen = _rows.Where(r => r.Include).ToList();
        SumText.Text = Loc.F("BO_EarnSum", chosen.Count, Num.Format(chosen.Sum(r => r.Proposal.Points), 2, 0),
            _program.Unit, Money.Format(chosen.Sum(r => r.Proposal.EuroValue), "EUR"));
        BookButton.IsEnabled = AppState.CanEditSessions && chosen.Count > 0;
    }

    private async void Book_Click(object sender, RoutedEventArgs e)
    {
        var chosen = _rows.Where(r => r.Include).ToList();
        if (chosen.Count == 0) return;
        // The confirmation repeats the current sum text. Any answer other than Yes leaves the
        // dialog open and changes nothing.
        if (MessageBox.Show(this, SumText.Text + "\n\n" + Loc.T("BO_EarnConfirm"), Loc.T("BO_EarnTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            await using var db = AppState.NewDb();
            var tenantId = AppState.TenantId;
            // If the program no longer exists for the current tenant, the method returns quietly
            // and the dialog stays open.
            if (!await db.BonusPrograms.AnyAsync(p => p.Id == _program.Id && p.TenantId == tenantId)) return;
            // Never book a charge twice.
            var ids = chosen.Select(r => r.Proposal.Session.Id).ToList();
            // This finds which chosen sessions already have a booking of any kind in this program.
            // Those rows are skipped below, so booking the same period again adds nothing for
            // them.
            var booked = await db.BonusBookings.Where(b => b.BonusProgramId == _program.Id && b.SessionId != null
                && ids.Contains(b.SessionId!.Value)).Select(b => b.SessionId!.Value).ToListAsync();
            foreach (var row in chosen.Where(r => !booked.Contains(r.Proposal.Session.Id)))
            {
                var s = row.Proposal.Session;
                db.BonusBookings.Add(new BonusBooking
                {
                    BonusProgramId = _program.Id,
                    BookedOn = DateOnly.FromDateTime(s.StartedAt),
                    Kind = BonusBookingKind.Earned,
                    Points = row.Proposal.Points,
                    Description = Loc.F("BO_EarnDescription", Num.Format(s.EnergyKWh, 3, 0),
                        s.NetworkName.Length > 0 ? s.NetworkName : s.CardName),
                    SessionId = s.Id,
                    ExpiresOn = BonusService.DefaultExpiry(_program, DateOnly.FromDateTime(s.StartedAt))
                });
            }
            // If every chosen session was already booked, nothing is added, but DialogResult is
            // still set to true.
            await db.SaveChangesAsync();
            DialogResult = true;
        }
        catch (Exception ex) { ErrorText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message; }
    }
}
