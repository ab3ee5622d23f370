using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Dialogs;
using EvChargeTracker.Wpf.Infrastructure;

namespace EvChargeTracker.Wpf.Views;

/// <summary>
/// "Which is cheaper" — compares two tariffs (A and B) for a chosen calendar month.
/// The inputs are the tariffs, the month and year, and an optional card filter; the
/// costs come from TariffComparisonService.
/// Below the chart: a per-month breakdown across the whole year.
/// </summary>
public partial class TariffView : UserControl
{
    /// <summary>
    /// Stays false while InitAsync refills the combo boxes. Each ItemsSource or SelectedItem
    /// assignment raises SelectionChanged, and this flag stops a compute from running against
    /// half-filled filters.
    /// </summary>
    private bool _ready;

    /// <summary>Number of the newest compute; an older one that finishes later shows nothing.</summary>
    private int _compute;

    public TariffView()
    {
        InitializeComponent();
        Loc.ApplyHeaders(YearGrid);
        ManageButton.Visibility = AppState.IsSystemAdmin ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) =>
        {
            // The handler is attached on Loaded and detached on Unloaded. The view is then only
            // notified while it is shown, and it picks the handler up again if it is loaded a
            // second time.
            AppState.VehicleChanged += OnVehicleChanged;
            await InitAsync();
        };
        Unloaded += (_, _) => AppState.VehicleChanged -= OnVehicleChanged;
    }

    /// <summary>The cards and years come from the vehicle's sessions, so the filters are rebuilt
    /// on every switch; the tariffs are shared by all vehicles and keep their pick.</summary>
    private async void OnVehicleChanged() => await InitAsync();

    private async void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes made during InitAsync are ignored here; InitAsync computes once itself
        // when it finishes.
        if (_ready) await ComputeAsync();
    }

    private async void Manage_Click(object sender, RoutedEventArgs e)
    {
        new TariffsWindow { Owner = Window.GetWindow(this) }.ShowDialog();
        await InitAsync();
    }

    /// <summary>Loads tariffs and cards, fills the filters and computes once.</summary>
    private async Task InitAsync()
    {
        // This is cleared before any box is touched so that the refill below cannot trigger
        // ComputeAsync.
        _ready = false;
        try
        {
            await using var db = AppState.NewDb();
            var tariffs = await db.Tariffs.AsNoTracking().Include(t => t.Versions).Include(t => t.Network)
                .Where(t => t.IsActive).OrderBy(t => t.Name).ToListAsync();
            // Distinct runs in the database; empty card names are dropped afterwards, so they
            // never become a filter choice.
            var cards = (await AppState.VisibleSessions(db).AsNoTracking().Select(s => s.CardName).Distinct().ToListAsync())
                .Where(n => n != "").OrderBy(n => n).ToList();

            // every year that has charging — newest first; the current year always present
            var years = await AppState.VisibleSessions(db).AsNoTracking().Select(s => s.StartedAt.Year).Distinct().ToListAsync();
            var today = DateTime.Today;
            // The current year is added even with no charging in it, so the year list is never
            // empty and years[0] below is valid.
            if (!years.Contains(today.Year)) years.Add(today.Year);
            years = years.OrderByDescending(y => y).ToList();

            // remember the current selection across a tariff-set change
            var previousA = (TariffABox.SelectedItem as Core.Models.Tariff)?.Id;
            var previousB = (TariffBBox.SelectedItem as Core.Models.Tariff)?.Id;
            var previousMonth = (MonthBox.SelectedItem as MonthChoice)?.Month ?? today.Month;
            var previousYear = YearBox.SelectedItem is int pickedYear ? pickedYear : today.Year;
            var previousCard = CardBox.SelectedItem as string;

            var firstDay = DateOnly.FromDateTime(today);
            // Both boxes share one list, so A and B are the same objects and the "t != A" test
            // below compares references.
            TariffABox.ItemsSource = TariffBBox.ItemsSource = tariffs;
            // defaults: the previous pick stays; otherwise A = the first tariff with a monthly
            // fee today (else the first one), B = the first tariff without a monthly fee that
            // is not A (else the last one). The user can always pick the pair they want.
            TariffABox.SelectedItem =
                tariffs.FirstOrDefault(t => t.Id == previousA) ??
                tariffs.FirstOrDefault(t => TariffComparisonService.VersionAt(t, firstDay)?.MonthlyFee > 0) ??
                tariffs.FirstOrDefault();
            // This runs after A has been assigned, because the default for B excludes whatever A
            // ended up as.
            TariffBBox.SelectedItem =
                tariffs.FirstOrDefault(t => t.Id == previousB) ??
                tariffs.FirstOrDefault(t =>
                    (TariffComparisonService.VersionAt(t, firstDay)?.MonthlyFee ?? 0) == 0 && t != TariffABox.SelectedItem) ??
                tariffs.LastOrDefault();

            var months = Enumerable.Range(1, 12).Select(m
                => new MonthChoice(m, CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(m))).ToList();
            MonthBox.ItemsSource = months;
            // First cannot throw: previousMonth is either a MonthChoice month or today's month, so
            // it is always between 1 and 12.
            MonthBox.SelectedItem = months.First(m => m.Month == previousMonth);

            YearBox.ItemsSource = years;
            YearBox.SelectedItem = years.Contains(previousYear) ? previousYear : years[0];

            // Index 0 is always the "All" entry; ComputeAsync treats SelectedIndex 0 as no card
            // filter.
            var cardChoices = new List<string> { Loc.T("All") };
            cardChoices.AddRange(cards);
            CardBox.ItemsSource = cardChoices;
            CardBox.SelectedItem = previousCard != null && cardChoices.Contains(previousCard) ? previousCard : cardChoices[0];
        }
        catch (Exception ex) { MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error); return; }

        // This is only reached on success. After an error the filters stay inert until the next
        // InitAsync.
        _ready = true;
        await ComputeAsync();
    }

    /// <summary>Loads the chosen year's sessions + bonuses and recomputes.</summary>
    private async Task ComputeAsync()
    {
        var run = ++_compute;
        // Any empty filter, for example when there are no active tariffs, clears the chart and the
        // table instead of computing.
        if (TariffABox.SelectedItem is not Core.Models.Tariff tariffA ||
            TariffBBox.SelectedItem is not Core.Models.Tariff tariffB ||
            MonthBox.SelectedItem is not MonthChoice month ||
            YearBox.SelectedItem is not int year)
        {
            VerdictText.Text = Loc.T("TA_NoData");
            Chart.SetData(null, "", "", "", "", "");
            YearGrid.ItemsSource = null;
            return;
        }

        var currency = AppState.BaseCurrency;
        var symbol = Money.Symbol(currency);
        // The whole year is loaded even though one month is compared, so the per-month table below
        // reuses the same sessions without another query.
        var from = new DateTime(year, 1, 1);
        var to = from.AddYears(1);
        var card = CardBox.SelectedIndex > 0 ? CardBox.SelectedItem as string : null;

        List<Core.Models.ChargingSession> sessions;
        List<Core.Services.BonusCredit> yearCredits;
        // Keyed by session id: each entry holds the summed credits of one charge.
        var bonusBySession = new Dictionary<int, decimal>();
        var hasCredits = false;
        try
        {
            await using var db = AppState.NewDb();
            sessions = await AppState.VisibleSessions(db).AsNoTracking()
                .Where(s => s.StartedAt >= from && s.StartedAt < to && (card == null || s.CardName == card))
                .ToListAsync();
            // A tariff bonus (a cashback on an electricity tariff) reduces the effective
            // price too — include it per charge, otherwise a user with a cashback card or a
            // tariff rebate would get a "which is cheaper" that silently ignores their real
            // cost and can point at the wrong tariff.
            yearCredits = await BonusCredits.LoadAsync(db);
            // This is true when any credit exists at all, even one outside the chosen year or
            // card. It controls whether the after-bonus texts and columns are shown.
            hasCredits = yearCredits.Count > 0;

            // credits of this year's charges, converted to the base currency on the credit's day
            var converter = await AppState.ConverterForAsync(db, sessions);
            // Only credits tied to a session loaded above count, so the year and card filters also
            // apply to bonuses.
            var inYear = sessions.Select(s => s.Id).ToHashSet();
            foreach (var c in yearCredits)
            {
                // Credits are stored in euros and converted at the credit's own day. A credit
                // whose conversion yields null is skipped.
                if (c.SessionId is int sid && inYear.Contains(sid) &&
                    converter.ToBase(c.Euro, "EUR", 1m, c.Day.ToDateTime(TimeOnly.MinValue)) is decimal inBase)
                {
                    // Several credits on one charge add up.
                    bonusBySession[sid] = bonusBySession.GetValueOrDefault(sid) + inBase;
                }
            }
        }
        catch (Exception ex) { if (run == _compute) VerdictText.Text = ex.GetBaseException().Message; return; }
        if (run != _compute) return;

        var r = TariffComparisonService.Compare(tariffA, tariffB, sessions, year, month.Month, bonusBySession);

        // -- verdict --
        var monthName = $"{month.Name} {year}";
        if (r.SessionCount == 0)
            VerdictText.Text = Loc.F("TA_NoSessions", monthName);
        else if (r.SavingWithA > 0)
            VerdictText.Text = Loc.F("TA_Verdict", tariffA.Name, monthName, Money.Format(r.SavingWithA, currency), tariffB.Name);
        else if (r.SavingWithA < 0)
            VerdictText.Text = Loc.F("TA_Verdict", tariffB.Name, monthName, Money.Format(-r.SavingWithA, currency), tariffA.Name);
        else
            VerdictText.Text = Loc.F("TA_Equal", monthName);
        // The warning colour is used only when B is cheaper and there were charges.
        VerdictText.Foreground = (System.Windows.Media.Brush)FindResource(r.SessionCount > 0 && r.SavingWithA < 0 ? "AppWarnBrush" : "AppGoodBrush");

        // -- summary --
        EnergyText.Text = $"{Num.Format(r.EnergyKWh, 3, 3)} kWh";
        CostALabel.Text = tariffA.Name;
        CostBLabel.Text = tariffB.Name;
        CostAText.Text = Money.Format(r.CostA, currency);
        CostBText.Text = Money.Format(r.CostB, currency);
        CostADetail.Text = Detail(tariffA, r.FeeA, year, month.Month, currency);
        CostBDetail.Text = Detail(tariffB, r.FeeB, year, month.Month, currency);
        DifferenceText.Text = Money.Format(Math.Abs(r.SavingWithA), currency);
        BreakEvenText.Text = r.BreakEvenKWh is decimal be ? $"{Num.Format(be, 1, 1)} kWh" : "–";
        var showBonus = hasCredits;
        CostAAfterText.Visibility = showBonus ? Visibility.Visible : Visibility.Collapsed;
        CostBAfterText.Visibility = showBonus ? Visibility.Visible : Visibility.Collapsed;
        CostAAfterText.Text = Loc.F("TA_AfterBonus", Money.Format(r.CostAAfterBonus, currency), Money.Format(r.BonusA, currency));
        CostBAfterText.Text = Loc.F("TA_AfterBonus", Money.Format(r.CostBAfterBonus, currency), Money.Format(r.BonusB, currency));
        // The bonus verdict is hidden when neither tariff got any bonus in the month, even if
        // credits exist elsewhere.
        VerdictBonusText.Visibility = showBonus && r.SessionCount > 0 && (r.BonusA != 0 || r.BonusB != 0) ? Visibility.Visible : Visibility.Collapsed;
        VerdictBonusText.Text = r.SavingWithAAfterBonus > 0
            ? Loc.F("TA_VerdictBonus", tariffA.Name, Money.Format(r.SavingWithAAfterBonus, currency))
            : r.SavingWithAAfterBonus < 0
                ? Loc.F("TA_VerdictBonus", tariffB.Name, Money.Format(-r.SavingWithAAfterBonus, currency))
                : Loc.T("TA_EqualBonus");

        // The invariant culture gives a fixed day.month form, for example 07.03., whatever the UI
        // language.
        CrossoverText.Text = r.CrossoverAt is DateTime x ? x.ToString("dd.MM.", CultureInfo.InvariantCulture) : Loc.T("TA_NoCrossover");
        Chart.SetData(r, tariffA.Name, tariffB.Name, symbol, Loc.T("TA_Crossover"), Loc.T("TA_Day"));

        // -- per-month table: Jan..last charged month (a past year: all 12) --
        CostAColumn.Header = tariffA.Name;
        CostBColumn.Header = tariffB.Name;
        CostAAfterColumn.Header = $"{tariffA.Name} · {Loc.T("TA_AfterBonusShort")}";
        CostBAfterColumn.Header = $"{tariffB.Name} · {Loc.T("TA_AfterBonusShort")}";
        CheaperAfterColumn.Header = $"{Loc.T("TA_Cheaper")} · {Loc.T("TA_AfterBonusShort")}";
        foreach (var column in new[] { CostAAfterColumn, CostBAfterColumn, CheaperAfterColumn })
            column.Visibility = showBonus ? Visibility.Visible : Visibility.Collapsed;

        var today = DateTime.Today;
        // the current year runs to the current month; a past year shows all 12
        var lastMonth = year < today.Year ? 12 : year == today.Year ? today.Month : 0;
        var yearRows = new List<TariffYearRow>();
        for (var m = 1; m <= lastMonth; m++)
        {
            // The selected month reuses the result already computed above instead of comparing it
            // again.
            var rm = m == month.Month ? r : TariffComparisonService.Compare(tariffA, tariffB, sessions, year, m, bonusBySession);
            yearRows.Add(new TariffYearRow
            {
                Month = CultureInfo.CurrentUICulture.DateTimeFormat.GetMonthName(m),
                Count = rm.SessionCount.ToString(CultureInfo.CurrentCulture),
                Energy = $"{Num.Format(rm.EnergyKWh, 3, 3)} kWh",
                CostA = Money.Format(rm.CostA, currency),
                CostB = Money.Format(rm.CostB, currency),
                Difference = Money.Format(Math.Abs(rm.SavingWithA), currency),
                Cheaper = rm.SavingWithA > 0 ? tariffA.Name : rm.SavingWithA < 0 ? tariffB.Name : "=",
                CostAAfter = Money.Format(rm.CostAAfterBonus, currency),
                CostBAfter = Money.Format(rm.CostBAfterBonus, currency),
                CheaperAfter = rm.SavingWithAAfterBonus > 0 ? tariffA.Name
                             : rm.SavingWithAAfterBonus < 0 ? tariffB.Name : "=",
            });
        }
        YearGrid.ItemsSource = yearRows;
    }

    /// <summary>Energy-cost detail line: fixed fee + price per kWh of the tariff version valid
    /// at the start of the month + network.</summary>
    private static string Detail(Core.Models.Tariff tariff, decimal fee, int year, int month, string currency)
    {
        // The version valid on the first of the month is used. When none is valid then, the rate
        // shows as a dash.
        var version = TariffComparisonService.VersionAt(tariff, new DateOnly(year, month, 1));
        var rate = version == null ? "–" : Num.Format(version.PricePerKWh, 5, 2);
        // A tariff without a network applies to all networks. One with a NetworkId but no loaded
        // Network shows an empty name.
        var network = tariff.NetworkId.HasValue ? tariff.Network?.Name ?? "" : Loc.T("TA_AllNetworks");
        return $"{Money.Format(fee, currency)} + {rate} {Money.Symbol(currency)}/kWh · {network}";
    }
}
