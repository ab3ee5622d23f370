using System.Globalization;
using System.Text;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Services;

/// <summary>
/// Euro reference rates from the ECB data API. Missing days are expected —
/// <see cref="GetRateAsync"/> falls back to the most recent rate within the
/// look-back window.
/// </summary>
public class ExchangeRateService
{
    private const string Endpoint = "https://data-api.ecb.europa.eu/service/data/EXR/";

    /// <summary>The address the rates are read from: EVCT_ECB_ENDPOINT when set (a replacement server), else the ECB's.</summary>
    private static readonly string Source =
        Environment.GetEnvironmentVariable("EVCT_ECB_ENDPOINT") is { Length: > 0 } other ? other : Endpoint;

    /// <summary>Shared per-process HttpClient — avoids socket exhaustion.</summary>
    private static readonly HttpClient Http = CreateClient();

    private const int LookBackDays = 10;

    /// <summary>Download attempts already made in this process.</summary>
    private static readonly HashSet<string> Attempted = new();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Fenvefen/1.7");
        c.DefaultRequestHeaders.Accept.ParseAdd("text/csv");
        return c;
    }

    /// <summary>Units of <paramref name="currency"/> per euro on or shortly before <paramref name="date"/>.</summary>
    public async Task<decimal?> GetRateAsync(
        EvDbContext db, string currency, DateOnly date, CancellationToken ct = default)
    {
        if (currency == "EUR") return 1m;

        var local = await db.ExchangeRates.AsNoTracking()
            .Where(r => r.Currency == currency && r.RateDate == date).FirstOrDefaultAsync(ct);
        if (local is not null) return local.Rate;

        // Fetch the whole look-back window so a weekend or holiday date can fall back to an
        // earlier published rate.
        await DownloadOnceAsync(db, currency, date.AddDays(-LookBackDays), date, ct);

        var recent = await db.ExchangeRates.AsNoTracking()
            .Where(r => r.Currency == currency && r.RateDate <= date
                        && r.RateDate >= date.AddDays(-LookBackDays))
            .OrderByDescending(r => r.RateDate).FirstOrDefaultAsync(ct);
        return recent?.Rate;
    }

    /// <summary>
    /// All stored rates of a currency in the range, for looking up many dates
    /// without one query per row.
    /// </summary>
    public async Task<RateTable> GetTableAsync(
        EvDbContext db, string currency, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        if (currency == "EUR") return RateTable.Euro;

        // Reach back before the first day so At(from) still finds a rate when that day has none,
        // such as a Sunday.
        var start = from.AddDays(-LookBackDays);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // No rates exist for future days. Without the clamp, haveEnd below would never hold and
        // every call would try a download.
        if (to > today) to = today;

        var existing = await db.ExchangeRates.AsNoTracking()
            .Where(r => r.Currency == currency && r.RateDate >= start && r.RateDate <= to)
            .Select(r => r.RateDate).ToListAsync(ct);

        // A rate on or before the first day means At(from) can answer.
        var haveStart = existing.Any(d => d <= from);
        // Up to four days' gap at the end counts as complete. Example: to is Monday and Friday is
        // stored at to-3, so there is no download.
        var haveEnd = existing.Any(d => d >= to.AddDays(-4));
        if (!haveStart || !haveEnd) await DownloadOnceAsync(db, currency, start, to, ct);

        var rates = await db.ExchangeRates.AsNoTracking()
            .Where(r => r.Currency == currency && r.RateDate >= start && r.RateDate <= to)
            .OrderBy(r => r.RateDate).ToListAsync(ct);
        // At relies on ascending date order.
        return new RateTable(rates.Select(r => (r.RateDate, r.Rate)).ToList());
    }

    private static async Task DownloadOnceAsync(
        EvDbContext db, string currency, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // The key is the currency and the whole range, so each range is tried at most once per
        // process, even if it fails; a later day of the same month is a new range.
        // The set is shared by every caller in the process, so it is only touched under its lock.
        lock (Attempted)
            if (!Attempted.Add($"{currency}:{from:yyyy-MM-dd}:{to:yyyy-MM-dd}")) return;
        try
        {
            var rates = await DownloadAsync(currency, from, to, ct);
            if (rates.Count == 0) return;

            var existing = (await db.ExchangeRates
                .Where(r => r.Currency == currency && r.RateDate >= from && r.RateDate <= to)
                .Select(r => r.RateDate).ToListAsync(ct)).ToHashSet();

            var added = false;
            foreach (var (date, rate) in rates)
            {
                // Skip dates already stored so one currency and date never gets a second row.
                if (existing.Contains(date)) continue;
                db.ExchangeRates.Add(new ExchangeRate
                {
                    Currency = currency, RateDate = date, Rate = rate, FetchedAt = DateTime.UtcNow
                });
                added = true;
            }
            if (added) await db.SaveChangesAsync(ct);
        }
        catch
        {
            // Network/parse/save failure → fall back to whatever is stored. Rates that were not
            // saved are let go, so the caller's next save does not try them again.
            foreach (var entry in db.ChangeTracker.Entries<ExchangeRate>().Where(e => e.State == EntityState.Added).ToList())
                entry.State = EntityState.Detached;
        }
    }

    private static async Task<List<(DateOnly, decimal)>> DownloadAsync(
        string currency, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Daily series of the currency against the euro.
        var url = $"{Source}D.{currency}.EUR.SP00.A" +
                  $"?startPeriod={from:yyyy-MM-dd}&endPeriod={to:yyyy-MM-dd}" +
                  $"&format=csvdata&detail=dataonly";
        using var response = await Http.GetAsync(url, ct);
        // A failed response yields no rates, so nothing is stored and callers use what the
        // database holds.
        if (!response.IsSuccessStatusCode) return new();
        return ParseCsv(await response.Content.ReadAsStringAsync(ct));
    }

    public static List<(DateOnly Date, decimal Rate)> ParseCsv(string csv)
    {
        var result = new List<(DateOnly, decimal)>();
        var lines = csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length < 2) return result;

        var header = SplitCsvLine(lines[0]);
        // Locate the columns by name.
        var dateIndex = header.IndexOf("TIME_PERIOD");
        var valueIndex = header.IndexOf("OBS_VALUE");
        if (dateIndex < 0 || valueIndex < 0) return result;

        foreach (var line in lines.Skip(1))
        {
            var cells = SplitCsvLine(line);
            if (cells.Count <= Math.Max(dateIndex, valueIndex)) continue;
            if (DateOnly.TryParseExact(cells[dateIndex], "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                && decimal.TryParse(cells[valueIndex],
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var rate)
                && rate > 0)
            {
                result.Add((date, rate));
            }
        }
        return result;
    }

    private static List<string> SplitCsvLine(string line)
    {
        // Honours quotes so a "1,1525" value cannot break the column count —
        // the classic pitfall of naïve CSV splitting.
        var cells = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        foreach (var c in line)
        {
            // Quotes are stripped, not kept. A doubled quote toggles twice and leaves no quote
            // character.
            if (c == '"') quoted = !quoted;
            else if (c == ',' && !quoted)
            {
                cells.Add(current.ToString());
                current.Clear();
            }
            else current.Append(c);
        }
        cells.Add(current.ToString());
        return cells;
    }
}

/// <summary>Rates sorted by date; <see cref="At"/> returns the latest rate on or before a day.</summary>
public sealed class RateTable
{
    private readonly List<(DateOnly Date, decimal Rate)> _rates;

    public RateTable(List<(DateOnly, decimal)> rates) => _rates = rates;

    public decimal? At(DateOnly date)
    {
        if (_isEuro) return 1m;
        decimal? best = null;
        foreach (var (d, r) in _rates)
        {
            // Works only on ascending data. The last rate before the first later date wins.
            // Returns null when every stored date is after the day.
            if (d > date) break;
            best = r;
        }
        return best;
    }

    /// <summary>
    /// Empty list. The flag makes At return 1 for every date.
    /// </summary>
    public static readonly RateTable Euro = new(new()) { _isEuro = true };

    private bool _isEuro;
}

/// <summary>
/// Converts the amounts of one session from its own currency into the user's
/// base currency.
/// </summary>
public sealed class CurrencyConverter
{
    private readonly RateTable _rates;
    public CurrencyConverter(string baseCurrency, RateTable baseRates)
    {
        _rates = baseRates;
        BaseCurrency = baseCurrency;
    }

    public string BaseCurrency { get; }

    public decimal? ToBase(decimal amount, string currency, decimal eurRate, DateTime day)
    {
        // Same currency returns the amount unchanged, even when eurRate is missing.
        if (currency == BaseCurrency) return amount;
        if (eurRate <= 0) return null;
        // eurRate is units of the session currency per euro. Example: 50 DKK at 7.46 gives 6.70
        // EUR; with GBP base at 0.85 that is about 5.70 GBP.
        var inEur = amount / eurRate;
        if (BaseCurrency == "EUR") return inEur;
        // The base rate is taken for the session's start day, not the day of display.
        var baseEurRate = _rates.At(DateOnly.FromDateTime(day));
        return baseEurRate is null ? null : inEur * baseEurRate.Value;
    }

    public decimal? ToBase(ChargingSession s, decimal amount) =>
        ToBase(amount, s.Currency, s.EurRate, s.StartedAt);
}
