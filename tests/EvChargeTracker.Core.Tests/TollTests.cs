/*
 * Checks TollService: which tolls count as valid on a date, how an amount is converted into the
 * base currency, and how a listing filters tolls from a start date and prices them.
 */
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Core.Tests;

public class TollTests
{
    [Fact]
    public void Tolls_in_the_base_currency_and_vignettes_valid_today()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // 96.4 CHF at 0.964 per euro gives 100 EUR.
        var valid = new TollEntry { Kind = TollKind.Vignette, Date = today.AddDays(-5), ValidTo = today.AddDays(5), Amount = 96.4m, Currency = "CHF", EurRate = 0.964m };
        var expired = new TollEntry { Kind = TollKind.Vignette, Date = today.AddDays(-20), ValidTo = today.AddDays(-11), Amount = 12.4m };
        // A zero rate leaves the route toll without a base-currency amount.
        var route = new TollEntry { Kind = TollKind.Route, Date = today.AddDays(-1), Amount = 80m, Currency = "PLN", EurRate = 0m };
        var euro = new CurrencyConverter("EUR", RateTable.Euro);

        Assert.Equal([valid], new[] { valid, expired, route }.Where(t => t.Kind == TollKind.Vignette && TollService.ValidOn(t, today)));
        // The ValidTo day itself still counts as valid.
        Assert.True(TollService.ValidOn(valid, today.AddDays(5)));
        Assert.False(TollService.ValidOn(route, today));
        Assert.Equal(100m, TollService.ToBase(valid, euro));
        Assert.Null(TollService.ToBase(route, euro));

        // The expired vignette is dated before the start and is dropped. The route toll is in
        // range but unpriced, so it is only counted as skipped.
        var list = TollService.For([valid, expired, route], euro, today.AddDays(-10), null, out var skipped);
        Assert.Equal([(valid.Date, 100m)], list);
        Assert.Equal(1, skipped);
    }
}
