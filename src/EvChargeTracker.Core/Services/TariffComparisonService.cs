using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Core.Services;

/// <summary>One point of a cumulative cost line: <see cref="Day"/> is a zero-based fractional day offset in the month.</summary>
public sealed record CostPoint(double Day, decimal Cost);

/// <summary>What the month's charging would have cost under tariff A and under tariff B.</summary>
public sealed class TariffMonthResult
{
    public int Year { get; init; }
    public int Month { get; init; }
    public int DaysInMonth { get; init; }
    public int SessionCount { get; init; }
    public decimal EnergyKWh { get; init; }
    /// <summary>Monthly fee plus the energy the tariff prices.</summary>
    public decimal CostA { get; init; }
    public decimal CostB { get; init; }
    public decimal FeeA { get; init; }
    public decimal FeeB { get; init; }
    /// <summary>Positive when A is cheaper.</summary>
    public decimal SavingWithA { get; init; }
    /// <summary>The monthly energy at which both tariffs cost the same; null when there is none.</summary>
    public decimal? BreakEvenKWh { get; init; }
    public decimal BonusA { get; init; }
    public decimal BonusB { get; init; }
    public decimal CostAAfterBonus { get; init; }
    public decimal CostBAfterBonus { get; init; }
    public decimal SavingWithAAfterBonus { get; init; }
    /// <summary>The moment one cumulative line overtakes the other; null when neither does.</summary>
    public DateTime? CrossoverAt { get; init; }
    public List<CostPoint> SeriesA { get; init; } = new();
    public List<CostPoint> SeriesB { get; init; } = new();
}

/// <summary>"Which tariff is cheaper": a month of charging priced under two tariffs.</summary>
public static class TariffComparisonService
{
    /// <summary>The version valid on that day: the latest ValidFrom on or before it.</summary>
    public static TariffVersion? VersionAt(Tariff tariff, DateOnly day) =>
        tariff.Versions.Where(v => v.ValidFrom <= day).MaxBy(v => v.ValidFrom);

    /// <summary>A tariff without a network applies to every network.</summary>
    private static bool Applies(Tariff tariff, ChargingSession session) =>
        tariff.NetworkId is null || tariff.NetworkId == session.NetworkId;

    /// <summary>
    /// Prices the sessions of the month under both tariffs: the monthly fee of the version valid on the first of the
    /// month, plus each session's energy at the price of the version valid on its day, for the sessions the tariff
    /// applies to. <paramref name="bonusBySessionId"/> holds the bonus credited per session.
    /// </summary>
    public static TariffMonthResult Compare(Tariff a, Tariff b, IReadOnlyCollection<ChargingSession> sessions,
        int year, int month, IReadOnlyDictionary<int, decimal> bonusBySessionId)
    {
        var start = new DateTime(year, month, 1);
        var first = DateOnly.FromDateTime(start);
        var inMonth = sessions.Where(s => s.StartedAt >= start && s.StartedAt < start.AddMonths(1))
            .OrderBy(s => s.StartedAt).ToList();
        var feeA = VersionAt(a, first)?.MonthlyFee ?? 0m;
        var feeB = VersionAt(b, first)?.MonthlyFee ?? 0m;

        decimal costA = feeA, costB = feeB, bonusA = 0, bonusB = 0;
        var seriesA = new List<CostPoint> { new(0, feeA) };
        var seriesB = new List<CostPoint> { new(0, feeB) };
        DateTime? crossover = null;
        var leader = Math.Sign(costA - costB);
        foreach (var session in inMonth)
        {
            var day = (session.StartedAt - start).TotalDays;
            var bonus = bonusBySessionId.GetValueOrDefault(session.Id);
            if (Applies(a, session))
            {
                costA += session.EnergyKWh * (VersionAt(a, DateOnly.FromDateTime(session.StartedAt))?.PricePerKWh ?? 0m);
                bonusA += bonus;
                seriesA.Add(new CostPoint(day, costA));
            }
            if (Applies(b, session))
            {
                costB += session.EnergyKWh * (VersionAt(b, DateOnly.FromDateTime(session.StartedAt))?.PricePerKWh ?? 0m);
                bonusB += bonus;
                seriesB.Add(new CostPoint(day, costB));
            }
            var now = Math.Sign(costA - costB);
            if (now != 0 && leader != 0 && now != leader) crossover ??= session.StartedAt;
            if (now != 0) leader = now;
        }

        costA = Money.Round(costA);
        costB = Money.Round(costB);
        var priceA = VersionAt(a, first)?.PricePerKWh;
        var priceB = VersionAt(b, first)?.PricePerKWh;
        decimal? breakEven = priceA is { } pa && priceB is { } pb && pa != pb && (feeA - feeB) / (pb - pa) is var kwh && kwh > 0
            ? kwh : null;
        return new TariffMonthResult
        {
            Year = year,
            Month = month,
            DaysInMonth = DateTime.DaysInMonth(year, month),
            SessionCount = inMonth.Count,
            EnergyKWh = inMonth.Sum(s => s.EnergyKWh),
            CostA = costA,
            CostB = costB,
            FeeA = feeA,
            FeeB = feeB,
            SavingWithA = costB - costA,
            BreakEvenKWh = breakEven,
            BonusA = bonusA,
            BonusB = bonusB,
            CostAAfterBonus = costA - bonusA,
            CostBAfterBonus = costB - bonusB,
            SavingWithAAfterBonus = (costB - bonusB) - (costA - bonusA),
            CrossoverAt = crossover,
            SeriesA = seriesA,
            SeriesB = seriesB,
        };
    }
}
