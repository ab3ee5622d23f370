using System.Globalization;

namespace EvChargeTracker.Core.Services;

/// <summary>Currencies the app supports.</summary>
public static class Currencies
{
    /// <summary>Which currencies the picker offers — ISO 4217 codes.</summary>
    public static readonly string[] Supported =
        { "EUR", "DKK", "GBP", "CHF", "PLN", "HUF", "CZK", "SEK", "NOK", "USD" };

    /// <summary>
    /// Case-sensitive: "eur" is not supported.
    /// </summary>
    public static bool IsSupported(string code) => Supported.Contains(code);
}

/// <summary>
/// Money display: two decimals in the current culture, followed by the
/// currency symbol or code.
/// </summary>
public static class Money
{
    public static string Format(decimal amount, string currency = "EUR") =>
        $"{amount.ToString("N2", CultureInfo.CurrentCulture)} {Symbol(currency)}";

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35, not the banker's 2.34.
    /// </summary>
    public static decimal Round(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    public static string Symbol(string currency) => currency switch
    {
        "EUR" => "€",
        "GBP" => "£",
        "USD" => "$",
        _ => currency
    };
}

/// <summary>Numbers submitted by a form are parsed from text — never bound blind.</summary>
public static class Num
{
    /// <summary>
    /// Accepts both decimal comma and decimal point: whichever separator comes
    /// last is the decimal one (`1.234,56` and `1,234.56` both read as 1234.56).
    /// </summary>
    public static decimal? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Plain, no-break and narrow no-break spaces are group separators in some cultures.
        // Dropping "%" lets "12 %" read as 12.
        var cleaned = text.Trim().Replace(" ", "").Replace("\u00A0", "")
            .Replace("\u202F", "").Replace("%", "");

        var comma = cleaned.LastIndexOf(',');
        var dot = cleaned.LastIndexOf('.');
        if (comma >= 0 && dot >= 0)
            cleaned = comma > dot
                ? cleaned.Replace(".", "").Replace(',', '.')
                : cleaned.Replace(",", "");
        else if (comma >= 0)
            cleaned = cleaned.Replace(',', '.');

        // No thousands or exponent styles, so text like "1.234.567" fails and returns null.
        return decimal.TryParse(cleaned, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>Between minDecimals and maxDecimals fractional digits, trailing
    /// zeros trimmed — decimal separator from CurrentCulture.</summary>
    public static string Format(decimal? value, int maxDecimals = 2, int minDecimals = 0)
    {
        if (value is null) return "";
        // Example: max 3, min 1 gives "0.0##", so 1.5 shows as 1.5 and 1.2345 as 1.235. When min
        // exceeds max, min wins.
        var pattern = maxDecimals <= 0 ? "0" :
            "0." + new string('0', minDecimals) + new string('#', Math.Max(0, maxDecimals - minDecimals));
        if (pattern.EndsWith('.')) pattern = "0";
        return value.Value.ToString(pattern, CultureInfo.CurrentCulture);
    }
}

/// <summary>
/// How dates are shown and parsed across the app, independent of culture.
/// </summary>
public static class DateFormats
{
    public const string DateTime = "dd.MM.yyyy HH:mm";
    public const string Date = "dd.MM.yyyy";

    /// <summary>
    /// Single-digit day, month and hour are accepted. A date alone parses as midnight. The display
    /// format parses back through the first pattern.
    /// </summary>
    private static readonly string[] Accepted = { "d.M.yyyy H:mm", "d.M.yyyy - H:mm", "d.M.yyyy H:mm:ss", "d.M.yyyy" };

    public static bool TryParseDateTime(string? text, out System.DateTime value)
    {
        value = default;
        return !string.IsNullOrWhiteSpace(text)
            && System.DateTime.TryParseExact(text.Trim(), Accepted,
                CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    public static bool TryParseDate(string? text, out DateOnly value)
    {
        value = default;
        return !string.IsNullOrWhiteSpace(text)
            && DateOnly.TryParseExact(text.Trim(), "d.M.yyyy",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }
}
