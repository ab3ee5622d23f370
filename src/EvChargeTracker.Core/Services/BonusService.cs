using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Core.Services;

/// <summary>
/// Pure logic behind the customer loyalty programmes: the euro value of a single booking, the
/// balance of a programme on a given day, the credit list, expiry defaults and the retroactive
/// calculation. Kept EF-free so the rules can be unit-tested on their own; the app's bonus pages
/// only do the database access around it.
/// </summary>
public static class BonusService
{
    /// <summary>The rate that applied on a given day: the most recent entry whose ValidFrom is on or before it.</summary>
    public static BonusRate? RateAt(IEnumerable<BonusRate> rates, DateOnly day)
    {
        BonusRate? applicable = null;
        // The rates are sorted first, so the input order does not matter. The loop stops at the
        // first future rate. If none started by that day, the result is null.
        foreach (var rate in rates.OrderBy(r => r.ValidFrom))
        {
            if (rate.ValidFrom > day) break;
            applicable = rate;
        }

        return applicable;
    }

    /// <summary>
    /// Euro value of a booking: the snapshot stored at booking time if there is one, otherwise
    /// computed from the rate valid then (for bookings taken over from CRM_Bonus). A redemption
    /// is returned negative, whatever its stored sign.
    /// </summary>
    public static decimal EuroValue(BonusBooking booking, IEnumerable<BonusRate> rates)
    {
        if (booking.EuroValue.HasValue)
        {
            var value = booking.EuroValue.Value;
            // The sign follows Points rather than the stored value, so a snapshot saved positive
            // for a redemption still comes back negative.
            return booking.Points < 0 ? -Math.Abs(value) : Math.Abs(value);
        }

        var rate = RateAt(rates, booking.BookedOn);
        // With no rate valid on the booking day, the booking is worth nothing rather than failing.
        return rate == null
            ? 0m
            : Math.Round(booking.Points * rate.EuroPerPoint, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Balance of the programme on a given day: the credits booked up to and including that day,
    /// less the redemptions. Expired credits are not removed automatically – expiry is an agreed
    /// booking (a redemption at the end of the expiry month, <see cref="BonusBookingKind.Expired"/>),
    /// which is how CRM_Bonus handled it.
    /// </summary>
    public static BonusBalance Balance(BonusProgram program, DateOnly day)
    {
        // Unlike the expiry lookup below, this counts only bookings made up to the day.
        var bookings = program.Bookings.Where(b => b.BookedOn <= day).ToList();
        var points = bookings.Sum(b => b.Points);
        var rate = RateAt(program.Rates, day);
        // The whole balance is valued at the rate of the given day, not at each booking's own
        // rate. It can therefore differ from the sum of the booking values.
        var euro = rate == null ? 0m : Math.Round(points * rate.EuroPerPoint, 2, MidpointRounding.AwayFromZero);

        var credited = bookings.Where(b => b.Points > 0).Sum(b => b.Points);
        // Only redemptions count here. A negative correction lowers the points total but shows up
        // in neither credited nor redeemed.
        var redeemed = -bookings.Where(b => b.Kind == BonusBookingKind.Redeemed).Sum(b => b.Points);
        var euroCredited = bookings.Where(b => b.Points > 0).Sum(b => EuroValue(b, program.Rates));

        // the point credits that expire next: those of the earliest expiry date that has not passed by that day
        var nextExpiry = program.Bookings.Where(b => b.Points > 0 && b.ExpiresOn != null && b.ExpiresOn.Value >= day)
            .GroupBy(b => b.ExpiresOn!.Value).OrderBy(g => g.Key).FirstOrDefault();

        return new BonusBalance(
            points,
            euro,
            credited,
            redeemed,
            euroCredited,
            nextExpiry?.Key,
            nextExpiry?.Sum(b => b.Points) ?? 0);
    }

    /// <summary>All credits of a set of programmes, each with its euro value – the list behind the card.</summary>
    public static List<BonusCredit> Credits(IEnumerable<BonusProgram> programs) =>
        programs.SelectMany(p => p.Bookings
                .Where(b => b.Kind != BonusBookingKind.Redeemed)
                .Select(b => new BonusCredit(
                    b.BookedOn,
                    EuroValue(b, p.Rates),
                    b.SessionId,
                    p.Card?.Name,
                    p.Network?.Name)))
            .Where(c => c.Euro != 0)
            .ToList();

    /// <summary>
    /// Expiry of the credit a booking raises: <see cref="BonusProgram.ExpiryMonths"/> months
    /// after booking, rounded up to the end of that month or year as configured. A programme
    /// without an expiry collects in points forever – null.
    /// </summary>
    public static DateOnly? DefaultExpiry(BonusProgram program, DateOnly booked)
    {
        // A null, zero or negative month count all mean no expiry.
        if (program.ExpiryMonths is null or <= 0)
            return null;

        // AddMonths clamps to the month's last day, so a booking on 31 January with one month
        // expires on 28 or 29 February before rounding.
        var target = booked.AddMonths(program.ExpiryMonths.Value);
        return program.ExpiryRounding switch
        {
            ExpiryRounding.EndOfMonth => new DateOnly(target.Year, target.Month, DateTime.DaysInMonth(target.Year, target.Month)),
            ExpiryRounding.EndOfYear => new DateOnly(target.Year, 12, 31),
            _ => target
        };
    }

    /// <summary>True for the kinds that raise the balance (everything but a redemption).</summary>
    public static bool IsCredit(BonusBookingKind kind) =>
        kind is BonusBookingKind.Earned or BonusBookingKind.Promotion or BonusBookingKind.Correction;

    /// <summary>
    /// True if a programme applies to a charging session: a card restricts a programme to that
    /// card, a network to that network; a programme with neither applies to every session.
    /// </summary>
    public static bool Applies(BonusProgram program, ChargingSession session) =>
        (program.CardId == null || program.CardId == session.CardId)
        && (program.NetworkId == null || program.NetworkId == session.NetworkId);

    /// <summary>
    /// Points the rate would credit for sessions that have no booking yet, retroactive from the
    /// configured start date – the equivalent of CRM_Bonus's retroactive calculation. The
    /// programme's own currency is converted too (<see cref="CurrencyConverter.ToBase"/>).
    /// </summary>
    public static List<BonusProposal> Propose(
        BonusProgram program,
        IEnumerable<ChargingSession> sessions,
        CurrencyConverter euros)
    {
        // Only bookings tied to a session count as booked. One-off credits without a session never
        // block a proposal.
        var booked = program.Bookings.Where(b => b.SessionId != null).Select(b => b.SessionId!.Value).ToHashSet();
        var proposals = new List<BonusProposal>();

        foreach (var session in sessions
            .Where(s => !booked.Contains(s.Id) && Applies(program, s))
            .OrderBy(s => s.StartedAt))
        {
            var day = DateOnly.FromDateTime(session.StartedAt);
            var rate = RateAt(program.Rates, day);
            if (rate == null) continue;

            // A cost that cannot be converted counts as zero, so the session still earns its
            // energy points.
            var cost = euros.ToBase(session, session.TotalCost) ?? 0m;
            // Energy and cost points add up before rounding, e.g. 0.5 per kWh × 12.3 kWh plus 1
            // per euro × 4.80 gives 10.95. That becomes 10 with WholePoints and stays 10.95
            // otherwise.
            var raw = rate.PointsPerKWh * session.EnergyKWh + rate.PointsPerEuro * cost;
            var points = program.WholePoints ? Math.Floor(raw) : Math.Round(raw, 2, MidpointRounding.AwayFromZero);
            // Sessions whose points round down to zero or below are left out, so a proposal never
            // credits nothing.
            if (points <= 0) continue;

            proposals.Add(new BonusProposal(
                session,
                points,
                Math.Round(points * rate.EuroPerPoint, 2, MidpointRounding.AwayFromZero),
                rate));
        }

        return proposals;
    }
}
