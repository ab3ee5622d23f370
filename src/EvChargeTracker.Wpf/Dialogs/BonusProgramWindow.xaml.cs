/*
 * Edits one bonus programme of the current tenant in a dialog. Loading fills the card and network
 * pickers, the form fields and a grid of dated redemption rates; saving checks that input and
 * writes it back. The grid is bound to text rows, so each grid handler commits an open row edit
 * first, and the text is parsed only on save. Saving an existing programme replaces all its stored
 * rates, can stamp expiry dates onto open credit bookings, and writes everything in one
 * SaveChanges call before reporting through SavedId and DialogResult.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>A loyalty programme and its redemption rates.</summary>
public partial class BonusProgramWindow : Window
{
    /// <summary>
    /// Null means a new programme is created; otherwise the programme with this id is loaded and
    /// overwritten.
    /// </summary>
    private readonly int? _programId;

    /// <summary>The saved (new) id after saving.</summary>
    public int? SavedId { get; private set; }

    /// <summary>
    /// Rows keep the raw grid text, so invalid input stays visible until Save reports it.
    /// </summary>
    private readonly ObservableCollection<RateRow> _rates = new();

    public BonusProgramWindow(int? programId)
    {
        InitializeComponent();
        Loc.ApplyHeaders(RateGrid);
        _programId = programId;
        RateGrid.ItemsSource = _rates;
        // The list is set before loading because LoadAsync casts ItemsSource back to this list
        // type to select the stored rounding; index 0, Exact, is the default.
        ExpiryRoundingBox.ItemsSource = new List<RoundingChoice>
        {
            new(ExpiryRounding.Exact, Loc.T("BO_RoundExact")),
            new(ExpiryRounding.EndOfMonth, Loc.T("BO_RoundMonth")),
            new(ExpiryRounding.EndOfYear, Loc.T("BO_RoundYear")),
        };
        ExpiryRoundingBox.SelectedIndex = 0;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            await using var db = AppState.NewDb();
            int tenantId = AppState.TenantId;

            // Read without tracking and filtered by tenant, so an id that does not match gives
            // null and the form shows new-programme defaults.
            BonusProgram? program = _programId is { } id
                ? await db.BonusPrograms.Include(p => p.Rates).AsNoTracking()
                    .FirstOrDefaultAsync(p => p.Id == id && p.TenantId == tenantId)
                : null;
            // Zero stands for no card or network; the queries below also keep an inactive card or
            // network that this programme still uses, e.g. inactive card 7 stays listed when
            // CardId is 7.
            int cardId = program?.CardId ?? 0, networkId = program?.NetworkId ?? 0;

            // The leading entry with id 0 means any card; saving turns id 0 back into null.
            var cards = new List<NamedChoice> { new(0, Loc.T("BO_Any")) };
            cards.AddRange(await db.Cards.AsNoTracking()
                .Where(c => c.IsActive || c.Id == cardId)
                .OrderBy(c => c.Name)
                .Select(c => new NamedChoice(c.Id, c.Name))
                .ToListAsync());
            var networks = new List<NamedChoice> { new(0, Loc.T("BO_Any")) };
            networks.AddRange(await db.Networks.AsNoTracking()
                .Where(n => n.IsActive || n.Id == networkId)
                .OrderBy(n => n.Name)
                .Select(n => new NamedChoice(n.Id, n.Name))
                .ToListAsync());

            CardBox.ItemsSource = cards;
            NetworkBox.ItemsSource = networks;

            if (program is null)
            {
                UnitBox.Text = Loc.T("BO_DefaultUnit");
                WholeCheck.IsChecked = true;
                ActiveCheck.IsChecked = true;
                CardBox.SelectedIndex = 0;
                NetworkBox.SelectedIndex = 0;
                // A new programme starts with one rate from today at 0.01 euro per point, so
                // saving without touching the grid passes the need-a-rate check.
                _rates.Add(new RateRow
                {
                    ValidFrom = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                    EuroPerPoint = Num.Format(0.01m, 6, 0),
                    PointsPerKWh = "0",
                    PointsPerEuro = "0",
                });
            }
            else
            {
                NameBox.Text = program.Name;
                UnitBox.Text = program.Unit;
                WholeCheck.IsChecked = program.WholePoints;
                ActiveCheck.IsChecked = program.IsActive;
                ExpiryMonthsBox.Text = program.ExpiryMonths?.ToString(CultureInfo.InvariantCulture) ?? "";
                // First throws if the stored rounding has no matching choice; the catch below
                // shows the message.
                ExpiryRoundingBox.SelectedItem = ((List<RoundingChoice>)ExpiryRoundingBox.ItemsSource)
                    .First(r => r.Rounding == program.ExpiryRounding);
                NotesBox.Text = program.Notes;
                // Falls back to the any entry when the stored id is not among the loaded cards.
                CardBox.SelectedItem = cards.FirstOrDefault(c => c.Id == program.CardId.GetValueOrDefault()) ?? cards[0];
                NetworkBox.SelectedItem = networks.FirstOrDefault(n => n.Id == program.NetworkId.GetValueOrDefault()) ?? networks[0];
                // Rates are shown oldest first with 6 or 4 decimals, the same precision Save
                // rounds to.
                foreach (var r in program.Rates.OrderBy(r => r.ValidFrom))
                    _rates.Add(new RateRow
                    {
                        ValidFrom = r.ValidFrom.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                        EuroPerPoint = Num.Format(r.EuroPerPoint, 6, 0),
                        PointsPerKWh = Num.Format(r.PointsPerKWh, 4, 0),
                        PointsPerEuro = Num.Format(r.PointsPerEuro, 4, 0),
                    });
            }
        }
        catch (Exception ex) { ErrorText.Text = ex.GetBaseException().Message; }
    }

    private void Expiry_Changed(object sender, RoutedEventArgs e)
    {
        // Returns early while the example text or a selected rounding is not yet available.
        if (ExpiryExampleText is null ||
            ExpiryRoundingBox?.SelectedItem is not RoundingChoice choice) return;
        decimal? months = Num.Parse(ExpiryMonthsBox.Text);
        // An empty box shows the no-expiry hint; text that is invalid, not positive or above the
        // 600 months that saving allows clears the example instead.
        if (months is null or <= 0 or > 600)
        {
            ExpiryExampleText.Text = ExpiryMonthsBox.Text.Trim().Length == 0
                                     ? Loc.T("BO_NoExpiry")
                                     : "";
            return;
        }
        // Builds a throwaway programme only to reuse the service's expiry rule on today's date;
        // the cast drops any fraction, so 2.5 is previewed as 2 months.
        DateOnly? answer = BonusService.DefaultExpiry(
            new BonusProgram { ExpiryMonths = (int)months.Value, ExpiryRounding = choice.Rounding },
            DateOnly.FromDateTime(DateTime.Today));
        ExpiryExampleText.Text = Loc.F("BO_ExpiryExample",
            answer?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
    }

    private void AddRate_Click(object sender, RoutedEventArgs e)
    {
        // Commits a pending cell edit so the copied last row holds what was typed.
        RateGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // The new row, dated today, copies the last row's values; with an empty grid it takes the
        // new-programme defaults.
        var last = _rates.LastOrDefault();
        var row = new RateRow
        {
            ValidFrom = DateTime.Today.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            EuroPerPoint = last?.EuroPerPoint ?? Num.Format(0.01m, 6, 0),
            PointsPerKWh = last?.PointsPerKWh ?? "0",
            PointsPerEuro = last?.PointsPerEuro ?? "0",
        };
        _rates.Add(row);
        RateGrid.SelectedItem = row;
    }

    private void DeleteRate_Click(object sender, RoutedEventArgs e)
    {
        RateGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Removing the last row is allowed; Save then reports that a rate is needed.
        if (RateGrid.SelectedItem is RateRow row) _rates.Remove(row);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        RateGrid.CommitEdit(DataGridEditingUnit.Row, true);
        string name = NameBox.Text.Trim();
        if (name.Length == 0) { ErrorText.Text = Loc.F("M_Invalid", Loc.T("Name")); return; }

        var rates = new List<BonusRate>();
        foreach (var row in _rates)
        {
            // Dates may be written with or without leading zeros, e.g. 5.3.2024 or 05.03.2024.
            // Euro per point must parse and not be negative; for the points values a comparison of
            // null with 0 is false, so unparsable text passes here and is stored as 0 below.
            if (!DateOnly.TryParseExact(row.ValidFrom.Trim(), new[] { "d.M.yyyy", "dd.MM.yyyy" },
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
                || Num.Parse(row.EuroPerPoint) is not { } euroPerPoint || euroPerPoint < 0
                || Num.Parse(row.PointsPerKWh) < 0
                || Num.Parse(row.PointsPerEuro) < 0)
            {
                ErrorText.Text = Loc.F("BO_InvalidRate", row.ValidFrom); return;
            }
            rates.Add(new BonusRate
            {
                ValidFrom = from,
                EuroPerPoint = decimal.Round(euroPerPoint, 6),
                PointsPerKWh = decimal.Round(Num.Parse(row.PointsPerKWh).GetValueOrDefault(), 4),
                PointsPerEuro = decimal.Round(Num.Parse(row.PointsPerEuro).GetValueOrDefault(), 4),
            });
        }
        // A programme needs at least one rate.
        if (rates.Count == 0) { ErrorText.Text = Loc.T("BO_NeedRate"); return; }

        int? expiryMonths = null;
        if (ExpiryMonthsBox.Text.Trim().Length > 0)
        {
            // Must be a whole number from 1 to 600, e.g. 2.5 or 0 is rejected; an empty box stores
            // null, meaning no default expiry.
            if (Num.Parse(ExpiryMonthsBox.Text) is not { } monthsValue
                || monthsValue <= 0 || monthsValue > 600
                || monthsValue != Math.Floor(monthsValue))
            { ErrorText.Text = Loc.F("M_Invalid", Loc.T("BO_DefaultExpiry")); return; }
            expiryMonths = (int)monthsValue;
        }
        // With nothing selected the rounding is Exact.
        ExpiryRounding expiryRounding = (ExpiryRoundingBox.SelectedItem as RoundingChoice)?.Rounding
                                       ?? ExpiryRounding.Exact;

        // Two rates with the same start date are rejected, and that date is shown in the message.
        var doubled = rates.GroupBy(r => r.ValidFrom).FirstOrDefault(g => g.Count() > 1);
        if (doubled is not null) { ErrorText.Text = Loc.F("BO_InvalidRate", doubled.Key.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)); return; }

        try
        {
            await using var db = AppState.NewDb();
            int tenantId = AppState.TenantId;
            // The any entry (id 0) becomes null.
            int? cardId = CardBox.SelectedItem is NamedChoice { Id: > 0 } c ? c.Id : null;
            int? networkId = NetworkBox.SelectedItem is NamedChoice { Id: > 0 } n ? n.Id : null;

            BonusProgram? program;
            if (_programId is { } id)
            {
                // Loaded with tracking and the tenant filter; if it is gone, the save reports
                // failure and writes nothing.
                program = await db.BonusPrograms.Include(p => p.Rates)
                    .FirstOrDefaultAsync(p => p.Id == id && p.TenantId == tenantId);
                if (program is null) { ErrorText.Text = Loc.T("M_SaveFailed"); return; }
                // Stored rates are deleted and replaced by the grid list rather than matched row
                // by row.
                db.BonusRates.RemoveRange(program.Rates);
                program.Rates.Clear();
            }
            else
            {
                program = new BonusProgram { TenantId = tenantId };
                db.BonusPrograms.Add(program);
            }
            program.Name = name;
            program.Unit = UnitBox.Text.Trim();
            program.CardId = cardId;
            program.NetworkId = networkId;
            program.WholePoints = WholeCheck.IsChecked == true;
            program.IsActive = ActiveCheck.IsChecked == true;
            program.Notes = NotesBox.Text.Trim();
            program.ExpiryMonths = expiryMonths;
            program.ExpiryRounding = expiryRounding;
            program.Rates.AddRange(rates);

            // Fills in the expiry date on existing credits (only when explicitly
            // asked for).
            if (_programId is { } existing && expiryMonths.HasValue
                && ApplyExpiryCheck.IsChecked == true)
            {
                // The database filters by programme and missing expiry; the positive-points and
                // credit-kind checks run in memory on the loaded list, and each expiry is computed
                // from the updated programme settings and the booking's own date.
                var openCredits = (await db.BonusBookings
                        .Where(b => b.BonusProgramId == existing && b.ExpiresOn == null)
                        .ToListAsync())
                    .Where(b => b.Points > 0 && BonusService.IsCredit(b.Kind));
                foreach (var booking in openCredits)
                    booking.ExpiresOn = BonusService.DefaultExpiry(program, booking.BookedOn);
            }
            // One call writes the rate removals, the new rates, the programme fields and any
            // booking expiries.
            await db.SaveChangesAsync();
            // For a new programme the id is known only after the save.
            SavedId = program.Id;
            // Setting DialogResult closes the dialog; after any error it stays open with the
            // message.
            DialogResult = true;
        }
        catch (Exception ex) { ErrorText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message; }
    }
}
