using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Core.Services;

/// <summary>One charge recognised on an invoice, and the charging session it was matched to (if any).</summary>
public sealed record ChargeMatch(RecognizedCharge Charge, ChargingSession? Session, double? Score);

/// <summary>
/// Ties the charging cost lines on an invoice to the app's own charging sessions, so a new invoice can be
/// merged with — and instantly enriched by — the final session snapshot.
/// <para>
/// Matching needs no battery mileage data (SoC and mileage are never on the invoice): the charge point identifier,
/// i.e. the EVSE, plus the start date/time and the energy, identify the session. A one-to-one assignment is solved
/// greedily on the best-scoring pairs, so an invoice is not bound to a session that is already explained better by
/// another invoice line.
/// </para>
/// </summary>
public static class InvoiceMatcher
{
    /// <summary>
    /// Matches charging cost lines to the given sessions. Every charge comes back — matched to its session, or as
    /// an unmatched result (<see cref="ChargeMatch.Session"/> is null) so the UI can offer creating a new session.
    /// </summary>
    /// <param name="invoiceId">A charge already bound to one of the given sessions is kept out of this invoice's
    /// matching — except for a re-imported invoice (<paramref name="invoiceId"/>), so a re-read of the same file
    /// still finds its matches.</param>
    public static List<ChargeMatch> Match(IReadOnlyList<RecognizedCharge> charges, IReadOnlyCollection<ChargingSession> sessions, string? issuer, int? invoiceId = null)
    {
        var candidates = new List<(int charge, ChargingSession session, double score)>();
        for (var charge = 0; charge < charges.Count; charge++)
        {
            foreach (var session in sessions)
            {
                // A session already bound to another invoice is skipped. With no invoiceId, every
                // bound session is skipped, because null never equals a bound id.
                if (session.InvoiceId is not null and var bound && bound != invoiceId)
                {
                    continue;
                }
                if (Score(charges[charge], session, issuer) is { } score)
                {
                    candidates.Add((charge, session, score));
                }
            }
        }

        var matched = new ChargeMatch[charges.Count];
        var usedSessions = new HashSet<int>();
        // Lower scores are better, so ascending order takes the best pairs first. Each charge and
        // each session is then used at most once.
        foreach (var (charge, session, score) in candidates.OrderBy(p => p.score))
        {
            // A charge keeps its first (best) pair, and a session taken by a better-scoring charge
            // is not offered again.
            if (matched[charge] is null && !usedSessions.Contains(session.Id))
            {
                usedSessions.Add(session.Id);
                matched[charge] = new ChargeMatch(charges[charge], session, score);
            }
        }

        // Results keep the input order of the charges. Unassigned charges come back with a null
        // session and score.
        return charges.Select((charge, index) => matched[index] ?? new ChargeMatch(charge, null, null)).ToList();
    }

    /// <summary>
    /// How well an invoice charge matches a charging session: a score lower is better, or null when the
    /// two clearly cannot be the same charge.
    /// </summary>
    public static double? Score(RecognizedCharge charge, ChargingSession session, string? issuer)
    {
        if (charge.Start is not { } start)
        {
            return null;
        }

        // Only calendar dates are compared here, so 23:50 and 00:10 on the next day count as one
        // day apart and still pass.
        var days = Math.Abs((session.StartedAt.Date - start.Date).TotalDays);
        // the app and the invoice observe the same start time, give or take the token refresh and the
        // invoicing provider's clock — days apart is a different charge, even at the same charge point
        if (days > 1)
        {
            return null;
        }

        double minutes;
        if (charge.HasTime)
        {
            minutes = Math.Abs((session.StartedAt - start).TotalMinutes);
            // sessions can start slightly before the invoiced chargeStart; within the charge's duration counts as one
            if (charge.End is { } end && session.StartedAt >= start.AddMinutes(-15) && session.StartedAt <= end)
            {
                // A session starting up to 15 minutes before the invoiced start, or at any point
                // before its end, is capped at a quarter hour (0.25 points).
                minutes = Math.Min(minutes, 15);
            }
            // With the 12-hour cap, time alone adds at most 12 points, so energy and charge point
            // can still outweigh it.
            minutes = Math.Min(minutes, 12 * 60); // more than half a day apart counts the same
        }
        else
        {
            // Without a time, a session on the same day adds 0 and one on the next day adds 2
            // points.
            minutes = days * 60 * 2; // a missing time simply favours a session on the same day
        }

        var score = minutes / 60;

        if (charge.EnergyKWh is { } energy && energy > 0)
        {
            var difference = Math.Abs(session.EnergyKWh - energy);
            // Rejection needs both a gap over 1 kWh and over 15%. For 20 kWh invoiced, 22.5 kWh
            // passes (12.5%) but 24 kWh fails (20%). For a 5 kWh charge, a 0.9 kWh gap passes
            // despite 18%.
            if (difference > 1 && difference / energy > 0.15m)
            {
                return null;
            }
            // A relative gap adds 10 points per 100%, so 1 kWh off on 20 kWh adds 0.5.
            score += (double)(difference / energy) * 10;
        }

        // A cost within two cents counts as a match, which absorbs rounding differences.
        if (charge.Amount is { } amount && amount > 0 && Math.Abs(session.TotalCost - amount) <= 0.02m)
        {
            score -= 1;
        }

        if (charge.ChargePointId is { } cp && !string.IsNullOrWhiteSpace(session.ChargePointId)
            && NormalizeEvse(cp) == NormalizeEvse(session.ChargePointId))
        {
            // A matching EVSE is the strongest bonus and can offset three hours of time
            // difference.
            score -= 3;
        }

        // The session's connector is compared as its string form, so the invoice must write it the
        // same way.
        if (charge.Connector is { } connector && connector != session.Connector.ToString())
        {
            score += 1;
        }

        // both names identify the charge point operator — the invoicing provider mostly bills a different network
        if (!string.IsNullOrWhiteSpace(issuer) && !string.IsNullOrWhiteSpace(session.CardName)
            && (session.CardName.Contains(issuer, StringComparison.OrdinalIgnoreCase)
                || session.CardName.Length > 2 && issuer.Contains(session.CardName, StringComparison.OrdinalIgnoreCase)))
        {
            score -= 0.5;
        }

        return score;
    }

    /// <summary>Charge points write their EVSE id as e.g. "*8312*1330*1930*" — and sometimes dashes or spaces.</summary>
    public static string NormalizeEvse(string evse) =>
        evse.Replace("*", "").Replace(" ", "").Replace("-", "").ToUpperInvariant();
}
