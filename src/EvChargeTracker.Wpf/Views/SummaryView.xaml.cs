/*
 * Builds the summary screen from sessions, tolls, bonus credits and vehicles loaded in one pass,
 * then recomputes three views from that in-memory snapshot whenever a selection changes. The three
 * views are a per-period spending table with a bar chart, a per-operator comparison of a chosen
 * month or quarter against the same span a year earlier, and a consumption table that estimates
 * driven kilometres from each car's typical consumption. LoadAsync fills the lists and rebuilds
 * the filter boxes. Refresh then applies the network and card filters and hands the result to
 * RefreshPeriods, RefreshOperators and RefreshConsumption. The _ready and _filling flags keep
 * selection handlers from refreshing during a load or while code is repopulating boxes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Controls;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Views;

public partial class SummaryView : UserControl
{
    /// <summary>
    /// The bar chart takes only the first 24 periods in the order SummaryService returns them.
    /// </summary>
    private const int MaxBars = 24;
    /// <summary>
    /// Operators beyond the seven with the most energy over all loaded sessions get no slot of
    /// their own and are summed into the "other" pie slice.
    /// </summary>
    private const int MaxOperators = 7;

    /// <summary>
    /// Replaced on each load; every refresh filters these lists in memory instead of querying
    /// again.
    /// </summary>
    private List<ChargingSession> _sessions = [];
    private List<BonusCredit> _credits = [];
    private List<TollEntry> _tolls = [];
    /// <summary>
    /// Keyed by vehicle Id; a session whose vehicle is not in here is treated as having no
    /// consumption figures and is counted as skipped.
    /// </summary>
    private Dictionary<int, Vehicle> _vehicles = [];
    /// <summary>
    /// Stays null until the first successful load, and Refresh does nothing while it is null.
    /// </summary>
    private CurrencyConverter? _converter;
    /// <summary>
    /// False during a load, so selection events raised while the boxes are rebuilt are ignored; it
    /// becomes true only after every box is filled.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// True while code sets ItemsSource or SelectedItem, so the SelectionChanged events this causes
    /// do not start a refresh halfway through setup.
    /// </summary>
    private bool _filling;

    public SummaryView()
    {
        InitializeComponent();
        Loc.ApplyHeaders(SummaryGrid);
        Loc.ApplyHeaders(OperatorGrid);

        // The boxes are filled with _filling set, and _ready is still false, so the initial
        // selections trigger no refresh.
        _filling = true;
        PeriodBox.ItemsSource = new List<PeriodChoice>
        {
            new(PeriodKind.Day, Loc.T("P_Day")),
            new(PeriodKind.Week, Loc.T("P_Week")),
            new(PeriodKind.Month, Loc.T("P_Month")),
            new(PeriodKind.Quarter, Loc.T("P_Quarter")),
            new(PeriodKind.Year, Loc.T("P_Year")),
        };
        // Index 2 selects Month as the default grouping of the period table.
        PeriodBox.SelectedIndex = 2;

        SpanKindBox.ItemsSource = new List<PeriodChoice>
        {
            new(PeriodKind.Month, Loc.T("Month")),
            new(PeriodKind.Quarter, Loc.T("Quarter")),
        };
        // Month is the default span kind for the operator comparison.
        SpanKindBox.SelectedIndex = 0;

        ConsumptionPeriodBox.ItemsSource = new List<PeriodChoice>
        {
            new(PeriodKind.Week, Loc.T("P_Week")),
            new(PeriodKind.Month, Loc.T("P_Month")),
            new(PeriodKind.Quarter, Loc.T("P_Quarter")),
            new(PeriodKind.Year, Loc.T("P_Year")),
        };
        // Index 1 selects Month here as well.
        ConsumptionPeriodBox.SelectedIndex = 1;
        Loc.ApplyHeaders(ConsumptionGrid);
        _filling = false;

        // Subscribing on Loaded and unsubscribing on Unloaded stops a view that has left the
        // visual tree from reloading on vehicle changes; each Loaded reloads from the database.
        Loaded += async (_, _) => { AppState.VehicleChanged += OnVehicleChanged; await LoadAsync(); };
        Unloaded += (_, _) => AppState.VehicleChanged -= OnVehicleChanged;
    }

    /// <summary>
    /// Errors from the database are caught inside LoadAsync, so this async void handler does not
    /// throw them.
    /// </summary>
    private async void OnVehicleChanged() => await LoadAsync();

    /// <summary>
    /// A plain filter change only recomputes from the loaded snapshot; nothing is read from the
    /// database.
    /// </summary>
    private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (_ready && !_filling) Refresh(); }

    /// <summary>
    /// The span list must be rebuilt before refreshing, because the current span belongs to the
    /// previous kind; FillSpans keeps the selection only if a span with the same start exists.
    /// </summary>
    private void SpanKind_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || _filling)
            return;

        FillSpans();
        Refresh();
    }

    /// <summary>
    /// Reads everything through one context, then repopulates the filter boxes, keeping each
    /// previous selection by value, and finally refreshes. On an exception an error box is shown
    /// and _ready stays false, so filter changes do nothing until a later load succeeds.
    /// </summary>
    private async Task LoadAsync()
    {
        _ready = false;
        try
        {
            await using var db = AppState.NewDb();
            // Entities are read without change tracking; the context is disposed when the try
            // block ends.
            _sessions = await AppState.VisibleSessions(db).AsNoTracking().ToListAsync();
            _tolls = await AppState.VisibleTolls(db).AsNoTracking().ToListAsync();
            // The converter is built from the loaded sessions and the toll dates, so it must come
            // after both lists are read.
            _converter = await AppState.ConverterForAsync(db, _sessions, _tolls.Select(t => t.Date));
            _vehicles = await AppState.VisibleVehicles(db).AsNoTracking().ToDictionaryAsync(v => v.Id);
            _credits = await BonusCredits.LoadAsync(db);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        _filling = true;
        var all = Loc.T("All");
        // The old selection is read before ItemsSource is replaced; a null value stands for All.
        var network = (NetworkFilter.SelectedItem as FilterChoice)?.Value;
        var networks = new List<FilterChoice> { new(null, all) };
        // Empty network names get no entry of their own and are only covered by All.
        networks.AddRange(_sessions.Select(s => s.NetworkName).Where(n => n != "").Distinct().OrderBy(n => n).Select(n => new FilterChoice(n, n)));
        NetworkFilter.ItemsSource = networks;
        // Restores the previous network if it still occurs in the new data, otherwise falls back
        // to All at index 0; Equals also matches null to null, so All stays selected.
        NetworkFilter.SelectedItem = networks.FirstOrDefault(c => Equals(c.Value, network)) ?? networks[0];

        var card = (CardFilter.SelectedItem as FilterChoice)?.Value;
        var cards = new List<FilterChoice> { new(null, all) };
        cards.AddRange(_sessions.Select(s => s.CardName).Where(n => n != "").Distinct().OrderBy(n => n).Select(n => new FilterChoice(n, n)));
        CardFilter.ItemsSource = cards;
        CardFilter.SelectedItem = cards.FirstOrDefault(c => Equals(c.Value, card)) ?? cards[0];

        var year = (YearBox.SelectedItem as YearChoice)?.Year;
        var years = new List<YearChoice> { new(null, all) };
        // Years are listed newest first and formatted with the invariant culture, so they show no
        // digit grouping.
        years.AddRange(_sessions.Select(s => s.StartedAt.Year).Distinct().OrderByDescending(y => y).Select(y => new YearChoice(y, y.ToString(CultureInfo.InvariantCulture))));
        YearBox.ItemsSource = years;
        YearBox.SelectedItem = years.FirstOrDefault(y => y.Year == year) ?? years[0];
        // FillSpans saves and restores _filling itself, so here the flag is still true when it
        // returns.
        FillSpans();
        _filling = false;

        _ready = true;
        Refresh();
    }

    /// <summary>
    /// Offers one span for each month or quarter that contains a session, plus the span holding
    /// today, newest first. Example: with quarters, sessions in February and May 2024 and today in
    /// August 2024 give Q3 2024, Q2 2024 and Q1 2024.
    /// </summary>
    private void FillSpans()
    {
        // The flag is restored to its old value rather than cleared, because LoadAsync calls this
        // while it is already filling.
        var was = _filling;
        _filling = true;
        var kind = (SpanKindBox.SelectedItem as PeriodChoice)?.Kind ?? PeriodKind.Month;
        var previous = (SpanBox.SelectedItem as SpanChoice)?.From;

        var starts = _sessions.Select(s => SpanStart(s.StartedAt, kind)).ToHashSet();
        // Today's span is always added, so the list is never empty and spans[0] below always
        // exists.
        starts.Add(SpanStart(DateTime.Today, kind));
        var spans = starts.OrderByDescending(d => d).Select(d => MakeSpan(d, kind)).ToList();
        SpanBox.ItemsSource = spans;
        SpanBox.SelectedItem = spans.FirstOrDefault(s => s.From == previous) ?? spans[0];
        _filling = was;
    }

    /// <summary>
    /// Quarter start by integer division: May (5) gives (5 - 1) / 3 * 3 + 1 = 4, so 1 April.
    /// </summary>
    private static DateTime SpanStart(DateTime moment, PeriodKind kind)
        => kind == PeriodKind.Quarter ? new DateTime(moment.Year, (moment.Month - 1) / 3 * 3 + 1, 1) : new DateTime(moment.Year, moment.Month, 1);

    /// <summary>
    /// To is exclusive and falls on the first day of the next month or quarter; a span from 1 April
    /// 2024 is labelled "Q2 2024".
    /// </summary>
    private static SpanChoice MakeSpan(DateTime from, PeriodKind kind)
        => kind == PeriodKind.Quarter
            ? new SpanChoice(from, from.AddMonths(3), $"Q{(from.Month - 1) / 3 + 1} {from.Year}")
            : new SpanChoice(from, from.AddMonths(1), from.ToString("MMMM yyyy", CultureInfo.CurrentUICulture));

    /// <summary>
    /// Applies only the network and card filters; the year filter is applied later and only to the
    /// period table, so the operator and consumption views ignore it.
    /// </summary>
    private List<ChargingSession> Filtered()
    {
        IEnumerable<ChargingSession> items = _sessions;
        // The All entry has a null value, which fails the string pattern, so it adds no condition.
        if ((NetworkFilter.SelectedItem as FilterChoice)?.Value is string n) items = items.Where(s => s.NetworkName == n);
        if ((CardFilter.SelectedItem as FilterChoice)?.Value is string c) items = items.Where(s => s.CardName == c);
        return items.ToList();
    }

    private void Refresh()
    {
        // Covers selection events that arrive before the first load has finished.
        if (_converter is null)
            return;

        var sessions = Filtered();
        // The period table reports sessions dropped for lack of an exchange rate and skipped
        // tolls; both counts are joined into one warning line.
        var skippedSessions = RefreshPeriods(sessions, _converter, out var skippedTolls);
        RefreshOperators(sessions, _converter);
        RefreshConsumption(sessions, _converter);
        var warnings = new List<string>();
        if (skippedSessions > 0) warnings.Add(Loc.F("M_Skipped", skippedSessions));
        if (skippedTolls > 0) warnings.Add(Loc.F("TL_Skipped", skippedTolls));
        WarningText.Text = string.Join(" ", warnings);
        WarningText.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Tolls belong to no network or card, so while either filter is active none are returned and
    /// skipped stays 0. Otherwise TollService converts them, limited to from..to when these are
    /// given.
    /// </summary>
    private List<(DateOnly Day, decimal Cost)> Tolls(CurrencyConverter converter, DateOnly? from, DateOnly? to, out int skipped)
    {
        skipped = 0;
        if ((NetworkFilter.SelectedItem as FilterChoice)?.Value is not null || (CardFilter.SelectedItem as FilterChoice)?.Value is not null)
            return [];
        return TollService.For(_tolls, converter, from, to, out skipped);
    }

    /// <summary>
    /// Applies the year filter, collects credits and tolls for the same range, lets SummaryService
    /// group everything by the chosen period, and fills the grid, the total tiles and the bar
    /// chart. Returns the number of sessions skipped for lack of an exchange rate.
    /// </summary>
    private int RefreshPeriods(List<ChargingSession> sessions, CurrencyConverter converter, out int skippedTolls)
    {
        DateOnly? from = null, to = null;
        // A year choice with a null Year is All; from and to then stay null and credits and tolls
        // are not bounded.
        if (YearBox.SelectedItem is YearChoice { Year: { } year } choice)
        {
            sessions = sessions.Where(s => s.StartedAt.Year == year).ToList();
            from = new DateOnly(year, 1, 1);
            // The end date is inclusive: DateOnly has no time part, so 31 December covers the
            // whole last day.
            to = new DateOnly(year, 12, 31);
        }
        // Credits get the raw network and card filter values, so they are matched to the same
        // selection as the sessions.
        var credited = BonusCredits.For(_credits, sessions, converter, (NetworkFilter.SelectedItem as FilterChoice)?.Value as string, (CardFilter.SelectedItem as FilterChoice)?.Value as string, from, to);
        // Column visibility depends on whether any credit exists at all, not on the current
        // filter; with credits filtered out, the columns stay visible and show empty or zero
        // figures.
        var has = _credits.Count > 0;
        var tolls = Tolls(converter, from, to, out skippedTolls);
        var hasTolls = _tolls.Count > 0;
        var kind = (PeriodBox.SelectedItem as PeriodChoice)?.Kind ?? PeriodKind.Month;
        var result = SummaryService.Build(sessions, kind, converter, credited, tolls);
        var currency = AppState.BaseCurrency;

        // Each row pairs a display string with its raw number; averages that are null become 0 in
        // the number field.
        SummaryGrid.ItemsSource = result.Periods.Select(p => new SummaryRow
        {
            SortKey = p.SortKey,
            Label = p.Label,
            Count = p.Count.ToString(CultureInfo.CurrentCulture),
            CountValue = p.Count,
            Energy = Num.Format(p.EnergyKWh, 3, 3) + " kWh",
            EnergyValue = p.EnergyKWh,
            EnergyCost = Money.Format(p.EnergyCost, currency),
            EnergyCostValue = p.EnergyCost,
            Fees = Money.Format(p.Fees, currency),
            FeesValue = p.Fees,
            Average = FormatAverage(p.AveragePerKWh, currency),
            AverageValue = p.AveragePerKWh ?? 0,
            Total = Money.Format(p.Total, currency),
            TotalValue = p.Total,
            Bonus = p.Bonus == 0 ? "" : Money.Format(-p.Bonus, currency),
            BonusValue = p.Bonus,
            AfterBonus = Money.Format(p.TotalAfterBonus, currency),
            AfterBonusValue = p.TotalAfterBonus,
            AverageAfterBonus = FormatAverage(p.AverageAfterBonus, currency),
            AverageAfterBonusValue = p.AverageAfterBonus ?? 0,
            Toll = p.Toll == 0 ? "" : Money.Format(p.Toll, currency),
            TollValue = p.Toll,
            WithToll = Money.Format(p.TotalWithToll, currency),
            WithTollValue = p.TotalWithToll,
        }).ToList();

        // These figures describe toll only and are hidden entirely when there is no toll
        // to describe; otherwise they would just repeat the charging spend.
        var shownToll = hasTolls ? Visibility.Visible : Visibility.Collapsed;
        TollColumn.Visibility = WithTollColumn.Visibility = shownToll;
        TollTile.Visibility = WithTollTile.Visibility = shownToll;
        SumTollText.Text = Money.Format(result.Sum.Toll, currency);
        SumWithTollText.Text = Money.Format(result.Sum.TotalWithToll, currency);

        // There is nothing to show until a credit exists.
        var shown = has ? Visibility.Visible : Visibility.Collapsed;
        BonusColumn.Visibility = AfterBonusColumn.Visibility = AvgAfterBonusColumn.Visibility = shown;
        BonusTile.Visibility = AfterBonusTile.Visibility = AvgAfterBonusTile.Visibility = shown;
        SumBonusText.Text = Money.Format(-result.Sum.Bonus, currency);
        SumAfterBonusText.Text = Money.Format(result.Sum.TotalAfterBonus, currency);
        SumAvgAfterBonusText.Text = FormatAverage(result.Sum.AverageAfterBonus, currency);

        SumCountText.Text = result.Sum.Count.ToString(CultureInfo.CurrentCulture);
        SumEnergyText.Text = Num.Format(result.Sum.EnergyKWh, 3, 3) + " kWh";
        SumFeesText.Text = Money.Format(result.Sum.Fees, currency);
        SumAverageText.Text = FormatAverage(result.Sum.AveragePerKWh, currency);
        SumTotalText.Text = Money.Format(result.Sum.Total, currency);

        // The first MaxBars periods are taken and then sorted by SortKey ascending, so the bars
        // run from oldest to newest.
        var bars = result.Periods.Take(MaxBars).OrderBy(p => p.SortKey)
            .Select(p => new BarValue(ShortLabel(p.SortKey, kind), (double)p.Total)).ToList();
        BarTitle.Text = $"{Loc.T("F_Total")} {(PeriodBox.SelectedItem as PeriodChoice)?.Name} ({currency})";
        BarChart.SetData(bars, Money.Symbol(currency), Loc.T("S_NoData"));
        return result.SkippedWithoutRate;
    }

    /// <summary>
    /// Weeks use ISO numbering, so 30 December 2024 is labelled W01.
    /// </summary>
    private static string ShortLabel(DateTime start, PeriodKind kind) => kind switch
    {
        PeriodKind.Day => start.ToString("dd.MM.", CultureInfo.InvariantCulture),
        PeriodKind.Week => "W" + ISOWeek.GetWeekOfYear(start).ToString("00"),
        PeriodKind.Month => start.ToString("MMM yy", CultureInfo.CurrentUICulture),
        PeriodKind.Quarter => $"Q{(start.Month - 1) / 3 + 1} {start:yy}",
        _ => start.Year.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Compares the selected span with the same span one year earlier, both in pies and in a grid.
    /// Slot indexes come from all loaded sessions, not the filtered ones, so an operator keeps the
    /// same index across filters and across all four pies.
    /// </summary>
    private void RefreshOperators(List<ChargingSession> sessions, CurrencyConverter converter)
    {
        if (SpanBox.SelectedItem is not SpanChoice now)
            return;

        var kind = (SpanKindBox.SelectedItem as PeriodChoice)?.Kind ?? PeriodKind.Month;
        // One year back: Q2 2024 is compared with Q2 2023.
        var before = MakeSpan(now.From.AddYears(-1), kind);
        var currency = AppState.BaseCurrency;
        var none = Loc.T("S_NoOperator");
        var other = Loc.T("S_Other");

        // Ranks operators by total energy, breaking ties by name; sessions with an empty network
        // name are grouped under the no-operator label.
        var slots = _sessions.GroupBy(s => s.NetworkName == "" ? none : s.NetworkName)
            .OrderByDescending(g => g.Sum(s => s.EnergyKWh)).ThenBy(g => g.Key)
            .Take(MaxOperators).Select((g, index) => (g.Key, index)).ToDictionary(x => x.Key, x => x.index);

        // Sums energy and converted cost per operator within a span. Sessions without a conversion
        // rate are left out of both sums, so energy and cost cover the same sessions.
        Dictionary<string, (decimal Energy, decimal Cost)> Totals(SpanChoice period)
        {
            var totals = new Dictionary<string, (decimal Energy, decimal Cost)>();
            foreach (var session in sessions.Where(s => s.StartedAt >= period.From && s.StartedAt < period.To))
            {
                var cost = converter.ToBase(session, session.TotalCost);
                if (cost is null) continue;
                var name = session.NetworkName == "" ? none : session.NetworkName;
                // A name seen for the first time gives the default (0, 0).
                var current = totals.GetValueOrDefault(name);
                totals[name] = (current.Energy + session.EnergyKWh, current.Cost + cost.Value);
            }
            return totals;
        }

        // Operators with a slot are ordered by slot index; all others are summed into one "other"
        // slice with index -1, which is added only when the sum is positive.
        List<PieSlice> Slices(Dictionary<string, (decimal Energy, decimal Cost)> totals, bool energy)
        {
            var parts = totals.Where(t => slots.ContainsKey(t.Key)).OrderBy(t => slots[t.Key])
                .Select(t => new PieSlice(t.Key, (double)(energy ? t.Value.Energy : t.Value.Cost), slots[t.Key])).ToList();
            var rest = totals.Where(t => !slots.ContainsKey(t.Key)).Sum(t => energy ? t.Value.Energy : t.Value.Cost);
            if (rest > 0) parts.Add(new PieSlice(other, (double)rest, -1));
            return parts;
        }

        var nowTotals = Totals(now);
        var beforeTotals = Totals(before);
        var notEnough = Loc.T("S_NoData");
        EnergyPie.SetData(Slices(nowTotals, true), Loc.T("S_ChartEnergy") + " · " + now.Name, FormatPieEnergy, notEnough);
        CostPie.SetData(Slices(nowTotals, false), Loc.T("S_ChartCost") + " · " + now.Name, v => Money.Format((decimal)v, currency), notEnough);
        EnergyPiePrevious.SetData(Slices(beforeTotals, true), Loc.T("S_ChartEnergy") + " · " + before.Name, FormatPieEnergy, notEnough);
        CostPiePrevious.SetData(Slices(beforeTotals, false), Loc.T("S_ChartCost") + " · " + before.Name, v => Money.Format((decimal)v, currency), notEnough);
        EnergyNowColumn.Header = "kWh " + now.Name;
        EnergyPreviousColumn.Header = "kWh " + before.Name;
        CostNowColumn.Header = Loc.T("G_Cost") + " " + now.Name;
        CostPreviousColumn.Header = Loc.T("G_Cost") + " " + before.Name;

        // Names from both spans are joined, so an operator active in only one span still gets a
        // row, with zeros for the other span.
        OperatorGrid.ItemsSource = nowTotals.Keys.Union(beforeTotals.Keys).Select(name =>
        {
            var a = nowTotals.GetValueOrDefault(name);
            var b = beforeTotals.GetValueOrDefault(name);
            return new OperatorRow
            {
                Operator = name,
                Energy = Num.Format(a.Energy, 3, 3), EnergyValue = a.Energy,
                EnergyPrevious = Num.Format(b.Energy, 3, 3), EnergyPreviousValue = b.Energy,
                EnergyDelta = Signed(a.Energy - b.Energy, 3) + " kWh", EnergyDeltaValue = a.Energy - b.Energy,
                Cost = Money.Format(a.Cost, currency), CostValue = a.Cost,
                CostPrevious = Money.Format(b.Cost, currency), CostPreviousValue = b.Cost,
                CostDelta = Signed(a.Cost - b.Cost, 2) + " " + Money.Symbol(currency), CostDeltaValue = a.Cost - b.Cost,
            };
        }).OrderByDescending(r => r.CostValue).ThenBy(r => r.Operator).ToList();
    }

    /// <summary>
    /// Estimates kilometres for each session as energy divided by the car's consumption per 100 km,
    /// once at the lower and once at the higher figure, and adds the results to a period bucket and
    /// a grand total. Example: 30 kWh at 15 and 20 kWh/100 km gives 200 km and 150 km. Credits and
    /// tolls are then added to the same buckets.
    /// </summary>
    private void RefreshConsumption(List<ChargingSession> sessions, CurrencyConverter converter)
    {
        var kind = (ConsumptionPeriodBox.SelectedItem as PeriodChoice)?.Kind ?? PeriodKind.Month;
        var currency = AppState.BaseCurrency;
        var symbol = Money.Symbol(currency);

        var periods = new Dictionary<DateTime, (string Label, ConsumptionSum Sum)>();
        var total = new ConsumptionSum();
        var skipped = 0;
        var counted = new List<ChargingSession>();

        foreach (var session in sessions)
        {
            var cost = converter.ToBase(session, session.TotalCost);
            // Sessions with no exchange rate or with zero or negative energy are left out without
            // being counted as skipped.
            if (cost is null || session.EnergyKWh <= 0) continue;
            _vehicles.TryGetValue(session.VehicleId, out var car);
            // When only one consumption figure is set, it is used for both bounds.
            var low = car?.ConsumptionLow ?? car?.ConsumptionHigh;
            var high = car?.ConsumptionHigh ?? car?.ConsumptionLow;
            if (low is null || low <= 0 || high is null || high <= 0)
            {
                skipped++; // no typical consumption set for this car
                continue;
            }
            // Min and max keep lower <= upper even if the two figures are swapped; the lower
            // consumption gives the longer distance.
            var lower = Math.Min(low.Value, high.Value);
            var upper = Math.Max(low.Value, high.Value);
            var spot = SummaryService.PeriodOf(session.StartedAt, kind);
            if (!periods.TryGetValue(spot.Key, out var current)) periods[spot.Key] = current = (spot.Label, new ConsumptionSum());
            // Both targets get the same additions; ConsumptionSum is a class, so updating
            // current.Sum changes the object stored in the dictionary even though the tuple is a
            // copy.
            foreach (var sum in new[] { current.Sum, total })
            {
                sum.Energy += session.EnergyKWh;
                sum.Cost += cost.Value;
                sum.KmAtLow += session.EnergyKWh / lower * 100;
                sum.KmAtHigh += session.EnergyKWh / upper * 100;
            }
            // Only sessions that went into the kilometre figures are passed on for credit
            // matching.
            counted.Add(session);
        }

        var has = _credits.Count > 0;
        // Credits are matched against the counted sessions only and get no date bounds.
        foreach (var (day, amount) in BonusCredits.For(_credits, counted, converter, (NetworkFilter.SelectedItem as FilterChoice)?.Value as string, (CardFilter.SelectedItem as FilterChoice)?.Value as string))
        {
            // The credit day is set to midnight to find its bucket; a bucket may be created with
            // no sessions, giving zero kilometres and null per-km figures.
            var spot = SummaryService.PeriodOf(day.ToDateTime(TimeOnly.MinValue), kind);
            if (!periods.TryGetValue(spot.Key, out var current)) periods[spot.Key] = current = (spot.Label, new ConsumptionSum());
            current.Sum.Bonus += amount;
            total.Bonus += amount;
        }

        var hasTolls = _tolls.Count > 0;
        // Tolls get no date bounds here, and the skipped count is dropped because Refresh reports
        // it from the period table.
        foreach (var (day, amount) in Tolls(converter, null, null, out _))
        {
            var spot = SummaryService.PeriodOf(day.ToDateTime(TimeOnly.MinValue), kind);
            if (!periods.TryGetValue(spot.Key, out var current)) periods[spot.Key] = current = (spot.Label, new ConsumptionSum());
            current.Sum.Toll += amount;
            total.Toll += amount;
        }

        // Buckets are listed newest first by their period key.
        ConsumptionGrid.ItemsSource = periods.OrderByDescending(p => p.Key).Select(p => new ConsumptionRow
        {
            SortKey = p.Key,
            Label = p.Value.Label,
            Energy = Num.Format(p.Value.Sum.Energy, 3, 3) + " kWh",
            EnergyValue = p.Value.Sum.Energy,
            Cost = Money.Format(p.Value.Sum.Cost, currency),
            CostValue = p.Value.Sum.Cost,
            Average = FormatAverage(p.Value.Sum.Average, currency),
            AverageValue = p.Value.Sum.Average ?? 0,
            KmLow = FormatKm(p.Value.Sum.KmAtLow),
            KmLowValue = p.Value.Sum.KmAtLow,
            KmHigh = FormatKm(p.Value.Sum.KmAtHigh),
            KmHighValue = p.Value.Sum.KmAtHigh,
            PerKmLow = FormatPerKm(p.Value.Sum.PerKmLow, symbol),
            PerKmLowValue = p.Value.Sum.PerKmLow ?? 0,
            PerKmHigh = FormatPerKm(p.Value.Sum.PerKmHigh, symbol),
            PerKmHighValue = p.Value.Sum.PerKmHigh ?? 0,
            Per100Low = FormatPer100Km(p.Value.Sum.PerKmLow, symbol),
            Per100High = FormatPer100Km(p.Value.Sum.PerKmHigh, symbol),
            CostAfter = Money.Format(p.Value.Sum.CostAfter, currency),
            CostAfterValue = p.Value.Sum.CostAfter,
            PerKmLowAfter = FormatPerKm(p.Value.Sum.PerKmLowAfter, symbol),
            PerKmLowAfterValue = p.Value.Sum.PerKmLowAfter ?? 0,
            PerKmHighAfter = FormatPerKm(p.Value.Sum.PerKmHighAfter, symbol),
            PerKmHighAfterValue = p.Value.Sum.PerKmHighAfter ?? 0,
            Toll = p.Value.Sum.Toll == 0 ? "" : Money.Format(p.Value.Sum.Toll, currency),
            TollValue = p.Value.Sum.Toll,
            PerKmLowWithToll = FormatPerKm(p.Value.Sum.PerKmLowWithToll, symbol),
            PerKmLowWithTollValue = p.Value.Sum.PerKmLowWithToll ?? 0,
            PerKmHighWithToll = FormatPerKm(p.Value.Sum.PerKmHighWithToll, symbol),
            PerKmHighWithTollValue = p.Value.Sum.PerKmHighWithToll ?? 0,
        }).ToList();

        // As in the period table, these columns depend only on whether any credit exists.
        var shown = has ? Visibility.Visible : Visibility.Collapsed;
        foreach (var column in new[] { ConsCostAfterColumn, ConsPerKmLowAfterColumn, ConsPerKmHighAfterColumn })
            column.Visibility = shown;
        foreach (var element in new FrameworkElement[] { ConsAvgAfterTile, ConsPerKmLowAfterTile, ConsPerKmHighAfterTile, ConsPer100LowAfterTile, ConsPer100HighAfterTile })
            element.Visibility = shown;

        // Toll only. A user who has no toll entries would otherwise see the same
        // figures twice: once charging-only, once identical in a "price with toll" column.
        var shownToll = hasTolls ? Visibility.Visible : Visibility.Collapsed;
        foreach (var column in new[] { ConsTollColumn, ConsPerKmLowTollColumn, ConsPerKmHighTollColumn })
            column.Visibility = shownToll;
        ConsPerKmLowTollTile.Visibility = ConsPerKmHighTollTile.Visibility = shownToll;
        // Totals over all buckets, shown only when toll entries exist.
        ConsPerKmLowTollText.Text = FormatPerKm(total.PerKmLowWithToll, symbol);
        ConsPerKmHighTollText.Text = FormatPerKm(total.PerKmHighWithToll, symbol);

        ConsAvgAfterText.Text = FormatAverage(total.AverageAfter, currency);
        ConsPerKmLowAfterText.Text = FormatPerKm(total.PerKmLowAfter, symbol);
        ConsPerKmHighAfterText.Text = FormatPerKm(total.PerKmHighAfter, symbol);
        ConsPer100LowAfterText.Text = FormatPer100Km(total.PerKmLowAfter, symbol);
        ConsPer100HighAfterText.Text = FormatPer100Km(total.PerKmHighAfter, symbol);
        ConsAverageText.Text = FormatAverage(total.Average, currency);
        ConsPerKmLowText.Text = FormatPerKm(total.PerKmLow, symbol);
        ConsPerKmHighText.Text = FormatPerKm(total.PerKmHigh, symbol);
        ConsPer100LowText.Text = FormatPer100Km(total.PerKmLow, symbol);
        ConsPer100HighText.Text = FormatPer100Km(total.PerKmHigh, symbol);

        // The text is set even when the warning is hidden.
        ConsumptionWarning.Text = Loc.F("C_Skipped", skipped);
        ConsumptionWarning.Visibility = skipped > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Negative values get the Unicode minus sign in front of the absolute value, so -2.5 with 2
    /// decimals becomes "−" followed by the formatted 2.5.
    /// </summary>
    private static string Signed(decimal value, int decimals)
        => (value > 0 ? "+" : value < 0 ? "−" : "") + Num.Format(Math.Abs(value), decimals, decimals);

    private static string FormatPieEnergy(double value) => value.ToString("N1", CultureInfo.CurrentCulture) + " kWh";

    private static string FormatKm(decimal value) => value.ToString("N0", CultureInfo.CurrentCulture) + " km";

    private static string FormatAverage(decimal? value, string currency)
        => value is null ? "–" : Num.Format(value, 4, 2) + " " + Money.Symbol(currency) + "/kWh";

    private static string FormatPerKm(decimal? value, string symbol)
        => value is null ? "–" : Num.Format(value, 4, 4) + " " + symbol + "/km";

    /// <summary>
    /// Converts a per-km price to a price per 100 km: 0.05 per km shows as 5.00.
    /// </summary>
    private static string FormatPer100Km(decimal? value, string symbol)
        => value is null ? "–" : Num.Format(value * 100, 2, 2) + " " + symbol;

    /// <summary>
    /// Mutable accumulator for one period or for the grand total. Each derived ratio is null when
    /// its divisor is zero, and the formatters show that as a dash.
    /// </summary>
    private sealed class ConsumptionSum
    {
        public decimal Energy { get; set; }
        public decimal Cost { get; set; }
        public decimal KmAtLow { get; set; }
        public decimal KmAtHigh { get; set; }
        public decimal Bonus { get; set; }
        public decimal Toll { get; set; }
        /// <summary>
        /// Price per km at the lower consumption, so it is the cheaper per-km estimate.
        /// </summary>
        public decimal? PerKmLow => KmAtLow > 0 ? Cost / KmAtLow : null;
        public decimal? PerKmHigh => KmAtHigh > 0 ? Cost / KmAtHigh : null;
        public decimal? Average => Energy > 0 ? Cost / Energy : null;

        // The same price with the statement's credit taken off it, which is what the
        // operator actually charged.
        public decimal CostAfter => Cost - Bonus;
        /// <summary>
        /// Uses the cost less credits; a credit larger than the cost gives a negative price.
        /// </summary>
        public decimal? PerKmLowAfter => KmAtLow > 0 ? CostAfter / KmAtLow : null;
        public decimal? PerKmHighAfter => KmAtHigh > 0 ? CostAfter / KmAtHigh : null;
        public decimal? AverageAfter => Energy > 0 ? CostAfter / Energy : null;

        // And with the toll on top of that.
        public decimal? PerKmLowWithToll => KmAtLow > 0 ? (CostAfter + Toll) / KmAtLow : null;
        /// <summary>
        /// Adds tolls on top of the cost after credits, so tolls count toward the per-km price.
        /// </summary>
        public decimal? PerKmHighWithToll => KmAtHigh > 0 ? (CostAfter + Toll) / KmAtHigh : null;
    }
}
