/*
 * Checks TariffComparisonService.Compare, which prices one month's sessions under two tariffs,
 * each with dated versions and an optional network limit. It reports costs, bonuses, break-even
 * energy, a crossover time and cumulative cost series. VersionAt picks the version in force on a
 * given date.
 */
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Core.Tests;

public class TariffComparisonTests
{
    private static readonly DateOnly March = new(2026, 3, 1);

    /// <summary>
    /// A null network id opens the tariff to every network.
    /// </summary>
    private static Tariff TariffOf(int? networkId, params TariffVersion[] versions) =>
        new() { Name = "T", NetworkId = networkId, Versions = [.. versions] };

    private static ChargingSession Session(int id, int day, int networkId, decimal kwh, int month = 3) =>
        new() { Id = id, StartedAt = new DateTime(2026, month, day, 18, 0, 0), NetworkId = networkId, EnergyKWh = kwh };

    [Fact]
    public void A_month_on_two_networks_is_priced_under_both_tariffs()
    {
        // A: enBW only, monthly fee, cheaper kWh from the 15th; B: every network, no fee
        var a = TariffOf(1, new TariffVersion { ValidFrom = March, MonthlyFee = 10m, PricePerKWh = 0.40m },
            new TariffVersion { ValidFrom = new DateOnly(2026, 3, 15), MonthlyFee = 10m, PricePerKWh = 0.30m });
        var b = TariffOf(null, new TariffVersion { ValidFrom = new DateOnly(2025, 1, 1), PricePerKWh = 0.60m });
        // Session 4 is in April, outside the compared month.
        var sessions = new[] { Session(1, 3, 1, 20m), Session(2, 10, 2, 30m), Session(3, 20, 1, 40m), Session(4, 2, 1, 99m, month: 4) };

        // The dictionary maps a network id to its bonus.
        var r = TariffComparisonService.Compare(a, b, sessions, 2026, 3, new Dictionary<int, decimal> { [1] = 1m, [2] = 2m });

        Assert.Equal((3, 90m, 31), (r.SessionCount, r.EnergyKWh, r.DaysInMonth));
        Assert.Equal((10m, 0m), (r.FeeA, r.FeeB));
        // A prices only network 1: its 10 fee, then 20 kWh at 0.40 before the 15th and 40 kWh at
        // 0.30 after it. The 30 kWh on network 2 adds nothing.
        Assert.Equal(10m + 8m + 12m, r.CostA);
        // B charges 0.60 per kWh on all three sessions.
        Assert.Equal(12m + 18m + 24m, r.CostB);
        Assert.Equal(24m, r.SavingWithA);
        // 50 equals A's 10 fee divided by the 0.20 gap between B's 0.60 and A's 0.40 from 1 March.
        Assert.Equal(50m, r.BreakEvenKWh);
        // A collects only network 1's bonus, while B, open to all networks, collects 1 + 2.
        Assert.Equal((1m, 3m), (r.BonusA, r.BonusB));
        Assert.Equal((29m, 51m, 22m), (r.CostAAfterBonus, r.CostBAfterBonus, r.SavingWithAAfterBonus));
        // A leads with its fee until B's cost passes it at the second session
        Assert.Equal(new DateTime(2026, 3, 10, 18, 0, 0), r.CrossoverAt);
        // x counts days since the start of the month, so 3 March at 18:00 is 2.75. The series
        // begins at the fee and skips the network-2 session.
        Assert.Equal([new CostPoint(0, 10m), new CostPoint(2.75, 18m), new CostPoint(19.75, 30m)], r.SeriesA);
        // B has a start point plus one point per session.
        Assert.Equal(4, r.SeriesB.Count);
        Assert.Equal(54m, r.SeriesB[^1].Cost);
    }

    [Fact]
    public void No_version_no_sessions_equal_costs_and_no_crossover()
    {
        var later = TariffOf(null, new TariffVersion { ValidFrom = new DateOnly(2026, 4, 1), MonthlyFee = 5m, PricePerKWh = 0.5m });
        // A tariff whose only version starts in April has no version in force in March.
        Assert.Null(TariffComparisonService.VersionAt(later, March));

        var same = TariffOf(null, new TariffVersion { ValidFrom = March, PricePerKWh = 0.5m });
        var empty = TariffComparisonService.Compare(later, same, [], 2026, 3, new Dictionary<int, decimal>());
        Assert.Equal((0, 0m, 0m, 0m), (empty.SessionCount, empty.CostA, empty.CostB, empty.SavingWithA));
        // With no version in force, A's series starts at zero rather than at a fee.
        Assert.Equal([new CostPoint(0, 0m)], empty.SeriesA);
        Assert.Single(empty.SeriesB);
        Assert.Null(empty.CrossoverAt);
        Assert.Null(empty.BreakEvenKWh);

        // Identical tariffs give 10 kWh × 0.5 = 5 on both sides, so there is no crossover and no
        // break-even.
        var equal = TariffComparisonService.Compare(same, same, [Session(1, 5, 1, 10m)], 2026, 3, new Dictionary<int, decimal>());
        Assert.Equal((5m, 0m), (equal.CostA, equal.SavingWithA));
        Assert.Null(equal.CrossoverAt);
        Assert.Null(equal.BreakEvenKWh);
    }
}
