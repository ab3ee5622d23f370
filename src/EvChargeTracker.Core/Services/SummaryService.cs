using System.Globalization;
using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Core.Services;

/// <summary>The period a moment falls in: <see cref="Key"/> is its start, <see cref="Label"/> what is shown.</summary>
public readonly record struct PeriodSpot(DateTime Key, string Label);

/// <summary>The figures of one period (or of all of them), in the base currency.</summary>
public sealed class PeriodSummary
{
    public DateTime SortKey { get; init; }
    public string Label { get; init; } = "";
    public int Count { get; set; }
    public decimal EnergyKWh { get; set; }
    public decimal EnergyCost { get; set; }
    /// <summary>Blocking and session fees.</summary>
    public decimal Fees { get; set; }
    public decimal Total { get; set; }
    public decimal Bonus { get; set; }
    public decimal Toll { get; set; }
    /// <summary>The energy of the sessions whose cost could be converted, which the averages divide by.</summary>
    private decimal _pricedKWh;

    public decimal? AveragePerKWh => _pricedKWh > 0 ? Total / _pricedKWh : null;
    public decimal TotalAfterBonus => Total - Bonus;
    public decimal? AverageAfterBonus => _pricedKWh > 0 ? TotalAfterBonus / _pricedKWh : null;
    public decimal TotalWithToll => Total + Toll;

    internal void Add(ChargingSession session, decimal? energyCost, decimal? fees)
    {
        Count++;
        EnergyKWh += session.EnergyKWh;
        if (energyCost is null || fees is null) return;
        _pricedKWh += session.EnergyKWh;
        EnergyCost += energyCost.Value;
        Fees += fees.Value;
        Total += energyCost.Value + fees.Value;
    }
}

/// <summary>What <see cref="SummaryService.Build"/> returns.</summary>
public sealed class SummaryResult
{
    /// <summary>Newest first.</summary>
    public List<PeriodSummary> Periods { get; init; } = new();
    public PeriodSummary Sum { get; init; } = new();
    /// <summary>Sessions whose cost has no rate into the base currency; they count, but not in the money figures.</summary>
    public int SkippedWithoutRate { get; init; }
}

/// <summary>Charging, bonus and tolls summed per day, ISO week, month, quarter or year.</summary>
public static class SummaryService
{
    public static PeriodSpot PeriodOf(DateTime moment, PeriodKind kind)
    {
        var day = moment.Date;
        switch (kind)
        {
            case PeriodKind.Day:
                return new PeriodSpot(day, day.ToString(DateFormats.Date, CultureInfo.InvariantCulture));
            case PeriodKind.Week:
                var week = ISOWeek.GetWeekOfYear(day);
                var year = ISOWeek.GetYear(day);
                return new PeriodSpot(ISOWeek.ToDateTime(year, week, DayOfWeek.Monday), $"W{week:00} {year}");
            case PeriodKind.Quarter:
                var quarter = (day.Month - 1) / 3;
                return new PeriodSpot(new DateTime(day.Year, quarter * 3 + 1, 1), $"Q{quarter + 1} {day.Year}");
            case PeriodKind.Year:
                return new PeriodSpot(new DateTime(day.Year, 1, 1), day.Year.ToString(CultureInfo.InvariantCulture));
            default:
                var month = new DateTime(day.Year, day.Month, 1);
                return new PeriodSpot(month, month.ToString("MMMM yyyy", CultureInfo.CurrentUICulture));
        }
    }

    /// <summary>
    /// Sums the sessions per period, with the bonus credited and the tolls paid on each day (both already in the
    /// base currency).
    /// </summary>
    public static SummaryResult Build(List<ChargingSession> sessions, PeriodKind kind, CurrencyConverter converter,
        IEnumerable<(DateOnly Day, decimal Credit)> credited, IEnumerable<(DateOnly Day, decimal Cost)> tolls)
    {
        var periods = new Dictionary<DateTime, PeriodSummary>();
        var sum = new PeriodSummary();
        PeriodSummary At(DateTime moment)
        {
            var spot = PeriodOf(moment, kind);
            if (!periods.TryGetValue(spot.Key, out var period))
                periods[spot.Key] = period = new PeriodSummary { SortKey = spot.Key, Label = spot.Label };
            return period;
        }

        var skipped = 0;
        foreach (var session in sessions)
        {
            var energyCost = converter.ToBase(session, session.ChargeCost);
            var fees = converter.ToBase(session, session.BlockingFee + session.SessionFee);
            if (energyCost is null || fees is null) skipped++;
            At(session.StartedAt).Add(session, energyCost, fees);
            sum.Add(session, energyCost, fees);
        }
        foreach (var (day, credit) in credited)
        {
            At(day.ToDateTime(TimeOnly.MinValue)).Bonus += credit;
            sum.Bonus += credit;
        }
        foreach (var (day, cost) in tolls)
        {
            At(day.ToDateTime(TimeOnly.MinValue)).Toll += cost;
            sum.Toll += cost;
        }

        return new SummaryResult
        {
            Periods = periods.Values.OrderByDescending(p => p.SortKey).ToList(),
            Sum = sum,
            SkippedWithoutRate = skipped,
        };
    }
}
