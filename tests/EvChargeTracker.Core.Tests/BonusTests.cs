/*
 * Exercises BonusService on one programme with two rates: proposing points for charging sessions,
 * summing a balance of bookings on a given day, and deriving default expiry dates. Each test
 * builds its programme through Program, so both rate periods and card 3 are shared and only the
 * whole-points switch differs. The expected values are worked out by hand from those rates.
 */
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Core.Tests;

public class BonusTests
{
    /// <summary>
    /// Rates apply from 1 March (0.01 € a point, 0.5 points per kWh, 1 point per euro) and from 1
    /// June (0.02 € a point, 1 point per kWh, points per euro left unset).
    /// </summary>
    private static BonusProgram Program(bool wholePoints) => new()
    {
        Name = "mobility+ Punkte", CardId = 3, WholePoints = wholePoints,
        Rates =
        {
            new BonusRate { ValidFrom = new DateOnly(2026, 3, 1), EuroPerPoint = 0.01m, PointsPerKWh = 0.5m, PointsPerEuro = 1m },
            new BonusRate { ValidFrom = new DateOnly(2026, 6, 1), EuroPerPoint = 0.02m, PointsPerKWh = 1m },
        },
    };

    [Fact]
    public void Sessions_of_the_programme_card_earn_points_once()
    {
        // Every session has 12.3 kWh and costs 4.30 + 0.50 = 4.80 €; only id, month and card
        // differ.
        ChargingSession Session(int id, int month, int? cardId) => new()
        {
            Id = id, StartedAt = new DateTime(2026, month, 10), CardId = cardId, EnergyKWh = 12.3m, ChargeCost = 4.3m, SessionFee = 0.5m,
        };
        var sessions = new[] { Session(1, 4, 3), Session(2, 7, 3), Session(3, 4, 8), Session(4, 2, 3), Session(5, 5, 3) };
        var euro = new CurrencyConverter("EUR", RateTable.Euro);
        var whole = Program(wholePoints: true);
        // This Earned booking tied to session 5 is what keeps that session out of the proposals.
        whole.Bookings.Add(new BonusBooking { Kind = BonusBookingKind.Earned, Points = 10, SessionId = 5, BookedOn = new DateOnly(2026, 5, 10) });

        var proposals = BonusService.Propose(whole, sessions, euro);
        // session 3 is on another card, 4 is before the first rate, 5 is booked already
        Assert.Equal([1, 2], proposals.Select(p => p.Session.Id));
        // 0.5 × 12.3 kWh + 1 × 4.80 € = 10.95 → 10 whole points at 0.01 €
        Assert.Equal((10m, 0.10m), (proposals[0].Points, proposals[0].EuroValue));
        // July falls under the June rate: 1 × 12.3 kWh = 12.3, and with no points per euro the
        // expected 12 whole points are worth 12 × 0.02 = 0.24 €.
        Assert.Equal((12m, 0.24m), (proposals[1].Points, proposals[1].EuroValue));

        // Without whole points the fraction is kept, so session 1 proposes the full 10.95.
        Assert.Equal(10.95m, BonusService.Propose(Program(wholePoints: false), sessions, euro)[0].Points);
    }

    [Fact]
    public void Balance_counts_earned_redeemed_and_expiring_points()
    {
        var program = Program(wholePoints: true);
        program.ExpiryMonths = 12;
        program.Bookings.AddRange(
        [
            new BonusBooking { Kind = BonusBookingKind.Earned, Points = 100, BookedOn = new DateOnly(2026, 3, 5), ExpiresOn = new DateOnly(2027, 3, 31) },
            new BonusBooking { Kind = BonusBookingKind.Promotion, Points = 50, BookedOn = new DateOnly(2026, 4, 1), ExpiresOn = new DateOnly(2026, 12, 31), EuroValue = 0.75m },
            new BonusBooking { Kind = BonusBookingKind.Redeemed, Points = -30, BookedOn = new DateOnly(2026, 6, 15) },
            new BonusBooking { Kind = BonusBookingKind.Expired, Points = -5, BookedOn = new DateOnly(2026, 6, 30) },
            new BonusBooking { Kind = BonusBookingKind.Earned, Points = 40, BookedOn = new DateOnly(2026, 8, 1), ExpiresOn = new DateOnly(2027, 8, 31) },
        ]);

        // On 1 July the August booking is not yet counted: 100 + 50 − 30 − 5 = 115 points, worth
        // 2.30 € at the June rate; earned sums the two credits (150) and redeemed holds only the
        // redemption (30), not the expiry.
        var july = BonusService.Balance(program, new DateOnly(2026, 7, 1));
        Assert.Equal((115m, 2.30m, 150m, 30m), (july.Points, july.EuroValue, july.EarnedPoints, july.RedeemedPoints));
        // 100 points at the March rate of 0.01 €, plus the promotion's own 0.75 €
        Assert.Equal(1.75m, july.EuroValueEarned);
        // The nearest expiry after 1 July is the promotion's, carrying its 50 points; by 1 January
        // 2027 it has passed, so the first earned booking's date comes next.
        Assert.Equal((new DateOnly(2026, 12, 31), 50m), (july.NextExpiry, july.ExpiringPoints));
        Assert.Equal(new DateOnly(2027, 3, 31), BonusService.Balance(program, new DateOnly(2027, 1, 1)).NextExpiry);

        Assert.True(BonusService.IsCredit(BonusBookingKind.Promotion));
        Assert.False(BonusService.IsCredit(BonusBookingKind.Expired));
        // a redemption is valued at the rate of its day, negative
        Assert.Equal(-0.60m, BonusService.EuroValue(program.Bookings[2], program.Rates));
    }

    [Theory]
    [InlineData(ExpiryRounding.Exact, "2027-02-28")]
    [InlineData(ExpiryRounding.EndOfMonth, "2027-02-28")]
    [InlineData(ExpiryRounding.EndOfYear, "2027-12-31")]
    public void Expiry_counts_months_from_the_booking_and_rounds(ExpiryRounding rounding, string expected)
    {
        // Thirteen months after 31 January 2026 lands in February 2027, which has no 31st, so the
        // exact date is expected as the 28th, the same as the month's end; end-of-year rounding
        // gives 31 December 2027.
        var program = new BonusProgram { ExpiryMonths = 13, ExpiryRounding = rounding };
        Assert.Equal(DateOnly.Parse(expected), BonusService.DefaultExpiry(program, new DateOnly(2026, 1, 31)));
        // A programme whose ExpiryMonths is left unset gets no default expiry under any rounding.
        Assert.Null(BonusService.DefaultExpiry(new BonusProgram { ExpiryRounding = rounding }, new DateOnly(2026, 1, 31)));
    }
}
