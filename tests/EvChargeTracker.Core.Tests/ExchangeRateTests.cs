using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Tests;

public class ExchangeRateTests
{
    /// <summary>Through the rates server that EVCT_ECB_ENDPOINT names (stubs/ecb-rates, started by .ci/run).</summary>
    [SkippableFact]
    public async Task Rates_are_fetched_stored_and_convert_a_DKK_session_into_pounds()
    {
        Skip.If(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVCT_ECB_ENDPOINT")), "EVCT_ECB_ENDPOINT is not set");
        await using var test = TestDatabase.Create(TestDatabase.Sqlite);
        await test.StartAsync();
        await using var db = test.NewDb();
        var service = new ExchangeRateService();
        var friday = new DateOnly(2026, 10, 9);
        var sunday = new DateOnly(2026, 10, 11);

        // the session's own euro rate, as the session editor asks for it: Sunday takes Friday's
        var dkk = await service.GetRateAsync(db, "DKK", sunday);
        Assert.NotNull(dkk);
        Assert.Equal(dkk, await service.GetRateAsync(db, "DKK", friday));

        // the base-currency table, as AppState.ConverterForAsync builds it
        var session = new ChargingSession { StartedAt = sunday.ToDateTime(new TimeOnly(14, 0)), ChargeCost = 70m, SessionFee = 4.6m, Currency = "DKK", EurRate = dkk!.Value };
        var table = await service.GetTableAsync(db, "GBP", DateOnly.FromDateTime(session.StartedAt), DateOnly.FromDateTime(session.StartedAt));
        var stored = await db.ExchangeRates.AsNoTracking().Where(r => r.Currency == "GBP").OrderBy(r => r.RateDate).ToListAsync();
        Assert.NotEmpty(stored);
        Assert.DoesNotContain(stored, r => r.RateDate.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday);
        Assert.All(stored, r => Assert.NotEqual(default, r.FetchedAt));
        var gbp = stored.Single(r => r.RateDate == friday).Rate;
        Assert.Equal(gbp, table.At(sunday));

        var converter = new CurrencyConverter("GBP", table);
        Assert.Equal(74.6m / dkk.Value * gbp, converter.ToBase(session, session.TotalCost));

        // a second look finds what is stored, and stores nothing twice
        var again = await service.GetTableAsync(db, "GBP", sunday, sunday);
        Assert.Equal(gbp, again.At(sunday));
        Assert.Equal(stored.Count, await db.ExchangeRates.CountAsync(r => r.Currency == "GBP"));

        // a later day of a month already asked for is downloaded too, not taken from an older day
        Assert.Equal(7.4586m, await service.GetRateAsync(db, "DKK", new DateOnly(2026, 10, 20)));
        Assert.Equal(7.4758m, await service.GetRateAsync(db, "DKK", new DateOnly(2026, 10, 30)));
    }

    [Fact]
    public void Csv_columns_are_found_by_name_and_a_day_before_the_first_rate_has_none()
    {
        var rates = ExchangeRateService.ParseCsv(
            "KEY,TIME_PERIOD,\"OBS_VALUE\"\r\n\"EXR,D,PLN\",\"2026-10-01\",\"4.2561\"\r\nx,2026-10-02,4.2570\r\nx,2026-10-05\r\nx,2026-10-06,-1\n");
        // a comma inside quotes stays in its cell; a short line and a non-positive rate are left out
        Assert.Equal([(new DateOnly(2026, 10, 1), 4.2561m), (new DateOnly(2026, 10, 2), 4.2570m)], rates);
        Assert.Empty(ExchangeRateService.ParseCsv("TIME_PERIOD,VALUE\n2026-10-01,4.25\n"));

        var table = new RateTable([(new DateOnly(2026, 10, 2), 4.257m), (new DateOnly(2026, 10, 5), 4.26m)]);
        Assert.Null(table.At(new DateOnly(2026, 10, 1)));
        Assert.Equal(4.257m, table.At(new DateOnly(2026, 10, 4)));
        Assert.Equal(1m, RateTable.Euro.At(new DateOnly(2026, 10, 1)));
    }
}
