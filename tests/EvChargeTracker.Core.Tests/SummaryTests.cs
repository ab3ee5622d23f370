/*
 * Checks how SummaryService.Build groups sessions, credits and tolls into periods, and how
 * PeriodOf places a time in its week, quarter or day. Each session carries its own currency and
 * euro rate. A rate of zero leaves a session counted but not priced. Totals come out in whatever
 * base currency the converter names.
 */
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Core.Tests;

public class SummaryTests
{
    /// <summary>
    /// Every session falls at noon in 2026. Amounts are divided by the rate, so 74.6 DKK at 7.46
    /// gives 10 EUR, and the default of 1 leaves euro amounts unchanged.
    /// </summary>
    private static ChargingSession Session(int month, int day, decimal kwh, decimal charge, decimal fee, string currency = "EUR", decimal rate = 1m) =>
        new() { StartedAt = new DateTime(2026, month, day, 12, 0, 0), EnergyKWh = kwh, ChargeCost = charge, SessionFee = fee, Currency = currency, EurRate = rate };

    [Fact]
    public void Sessions_credits_and_tolls_are_summed_per_month_and_quarter()
    {
        var sessions = new List<ChargingSession>
        {
            Session(1, 10, 20m, 10m, 1m),
            Session(2, 5, 10m, 74.6m, 0m, "DKK", 7.46m),   // 10 EUR
            Session(2, 20, 5m, 3m, 0m, "CHF", 0m),         // no rate: counted, not priced
            Session(4, 1, 30m, 15m, 0m),
        };
        (DateOnly, decimal)[] credits = [(new DateOnly(2026, 1, 31), 2m)];
        (DateOnly, decimal)[] tolls = [(new DateOnly(2026, 3, 3), 9.5m)];
        var euro = new CurrencyConverter("EUR", RateTable.Euro);

        var months = SummaryService.Build(sessions, PeriodKind.Month, euro, credits, tolls);
        Assert.Equal(1, months.SkippedWithoutRate);
        // Periods come newest first. March appears even though it holds no session, only a toll.
        Assert.Equal([new DateTime(2026, 4, 1), new DateTime(2026, 3, 1), new DateTime(2026, 2, 1), new DateTime(2026, 1, 1)],
            months.Periods.Select(p => p.SortKey));
        var january = months.Periods[^1];
        // The total of 11 is the 10 charge plus the 1 fee, and the 2 credit dated 31 January
        // brings it down to 9.
        Assert.Equal((1, 10m, 1m, 11m, 2m, 9m), (january.Count, january.EnergyCost, january.Fees, january.Total, january.Bonus, january.TotalAfterBonus));
        // 11 over 20 kWh gives 0.55, and 9 over 20 kWh gives 0.45 after the bonus.
        Assert.Equal(0.55m, january.AveragePerKWh);
        Assert.Equal(0.45m, january.AverageAfterBonus);
        var february = months.Periods[2];
        // February's 15 kWh includes the unpriced CHF session, but its total holds only the 10 EUR
        // from the DKK session.
        Assert.Equal((2, 15m, 10m), (february.Count, february.EnergyKWh, february.Total));
        // The average is 10 over the 10 priced kWh, so unpriced energy is left out of the price
        // per kWh.
        Assert.Equal(1m, february.AveragePerKWh);
        var march = months.Periods[1];
        // March has only its toll, so with no energy its average per kWh is null.
        Assert.Equal((0, 9.5m, 9.5m), (march.Count, march.Toll, march.TotalWithToll));
        Assert.Null(march.AveragePerKWh);
        // TotalWithToll adds the toll to the total without taking off the bonus: 36 + 9.5 = 45.5.
        Assert.Equal((4, 65m, 36m, 2m, 9.5m, 45.5m), (months.Sum.Count, months.Sum.EnergyKWh, months.Sum.Total, months.Sum.Bonus, months.Sum.Toll, months.Sum.TotalWithToll));

        // in pounds at 0.8 per euro
        var pounds = new CurrencyConverter("GBP", new RateTable([(new DateOnly(2026, 1, 2), 0.8m)]));
        // The Q1 total is (11 + 10) × 0.8 = 16.8 pounds, while the toll pair stays at 9.5 as it
        // was passed in.
        var quarters = SummaryService.Build(sessions, PeriodKind.Quarter, pounds, credits, tolls);
        Assert.Equal(["Q2 2026", "Q1 2026"], quarters.Periods.Select(p => p.Label));
        Assert.Equal((3, 16.8m, 9.5m), (quarters.Periods[1].Count, quarters.Periods[1].Total, quarters.Periods[1].Toll));
    }

    [Fact]
    public void Weeks_and_quarters_start_on_their_boundaries()
    {
        // 1 January 2027 is a Friday in ISO week 53 of 2026
        Assert.Equal(new PeriodSpot(new DateTime(2026, 12, 28), "W53 2026"), SummaryService.PeriodOf(new DateTime(2027, 1, 1, 8, 0, 0), PeriodKind.Week));
        // Sunday 10 January at 23:59 still belongs to the week that starts on Monday 4 January.
        Assert.Equal(new DateTime(2027, 1, 4), SummaryService.PeriodOf(new DateTime(2027, 1, 10, 23, 59, 0), PeriodKind.Week).Key);
        // The last hour of June stays in Q2, which is keyed by 1 April.
        Assert.Equal(new PeriodSpot(new DateTime(2026, 4, 1), "Q2 2026"), SummaryService.PeriodOf(new DateTime(2026, 6, 30, 23, 0, 0), PeriodKind.Quarter));
        // Midnight on 1 July already starts Q3.
        Assert.Equal(new DateTime(2026, 7, 1), SummaryService.PeriodOf(new DateTime(2026, 7, 1), PeriodKind.Quarter).Key);
        // Day periods drop the time of day and are labelled day.month.year.
        Assert.Equal(new PeriodSpot(new DateTime(2026, 7, 1), "01.07.2026"), SummaryService.PeriodOf(new DateTime(2026, 7, 1, 9, 0, 0), PeriodKind.Day));
    }
}
