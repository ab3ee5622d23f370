using System.Globalization;

namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>The "Issuer Number (date)" label an invoice is shown under, wherever one is attached or matched to a charging session.</summary>
public static class InvoiceLabel
{
    public static string Of(string? issuer, string? number, DateOnly? date)
    {
        // Blank or whitespace-only parts are left out so no double spaces appear.
        var text = string.Join(" ",
            new[] { issuer, number }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (date is { } d)
            text += (text.Length > 0 ? " " : "") + "(" + d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + ")";
        // With no issuer, number or date the label falls back to "#" rather than an empty string.
        return text.Length > 0 ? text : "#";
    }
}
