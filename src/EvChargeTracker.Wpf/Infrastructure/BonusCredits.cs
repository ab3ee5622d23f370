using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>Loads a tenant's bonus programs into the flat, euro-valued credit list the statistics work with.</summary>
public static class BonusCredits
{
    public static async Task<List<BonusCredit>> LoadAsync(EvDbContext db)
    {
        var tenantId = AppState.TenantId;
        var programs = await db.BonusPrograms.AsNoTracking()
            .Include(p => p.Rates)
            .Include(p => p.Bookings)
            .Include(p => p.Card)
            .Include(p => p.Network)
            .Where(p => p.TenantId == tenantId)
            .ToListAsync();
        return BonusService.Credits(programs);
    }

    /// <summary>The bonus credits that should be deducted from a set of charging sessions' cost: credits tied to those sessions, plus standalone credits attributed to the same network/card.
    /// Credits for a different network or card than the sessions (e.g. a fee-compensation invoice issued by the provider) are only counted under "All" of that dimension.
    /// <paramref name="allVehicles"/> counts credits of every vehicle of the tenant via the same network/card rule; null follows the current vehicle filter (all vehicles when unfiltered).</summary>
    public static List<(DateOnly Day, decimal Credit)> For(IEnumerable<BonusCredit> credits,
        IEnumerable<ChargingSession> sessions, CurrencyConverter converter,
        string? network, string? card, DateOnly? from = null, DateOnly? to = null, bool? allVehicles = null)
    {
        var sessionIds = sessions.Select(s => s.Id).ToHashSet();
        // An explicit argument overrides the filter; otherwise standalone credits count only when
        // no vehicle is selected.
        var all = allVehicles ?? AppState.VehicleId is null;
        var result = new List<(DateOnly, decimal)>();
        foreach (var c in credits)
        {
            // The bounds are inclusive on both ends.
            if (from is { } f && c.Day < f) continue;
            if (to is { } toDay && c.Day > toDay) continue;
            // Credits tied to a session count exactly when that session is in the set; standalone
            // credits need "All" vehicles and must match each non-null network or card filter.
            var match = c.SessionId is { } sid ? sessionIds.Contains(sid)
                : all && (network is null || c.NetworkName == network) && (card is null || c.CardName == card);
            // Credits are stored in euros at rate 1 and converted at midnight of their day; a null
            // result from the converter drops the credit.
            if (match && converter.ToBase(c.Euro, "EUR", 1m, c.Day.ToDateTime(TimeOnly.MinValue)) is { } n)
                result.Add((c.Day, n));
        }
        return result;
    }
}
