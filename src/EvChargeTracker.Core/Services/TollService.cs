using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Core.Services;

/// <summary>Road tolls and vignettes in the base currency.</summary>
public static class TollService
{
    /// <summary>The amount in the base currency on the toll's date; null when it can't be converted.</summary>
    public static decimal? ToBase(TollEntry toll, CurrencyConverter converter) =>
        converter.ToBase(toll.Amount, toll.Currency, toll.EurRate, toll.Date.ToDateTime(TimeOnly.MinValue));

    /// <summary>Whether the vignette is valid that day: from its Date to its ValidTo (its Date alone without one).</summary>
    public static bool ValidOn(TollEntry toll, DateOnly day) => toll.Date <= day && day <= (toll.ValidTo ?? toll.Date);

    /// <summary>The tolls dated in the range (both ends inclusive, null open), as day and amount in the base currency;
    /// <paramref name="skipped"/> counts those that can't be converted.</summary>
    public static List<(DateOnly Day, decimal Cost)> For(IEnumerable<TollEntry> tolls, CurrencyConverter converter,
        DateOnly? from, DateOnly? to, out int skipped)
    {
        skipped = 0;
        var result = new List<(DateOnly, decimal)>();
        foreach (var toll in tolls.Where(t => (from is null || t.Date >= from) && (to is null || t.Date <= to)))
        {
            if (ToBase(toll, converter) is { } amount) result.Add((toll.Date, amount));
            else skipped++;
        }
        return result;
    }
}
