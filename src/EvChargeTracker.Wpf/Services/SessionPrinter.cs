using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Wpf.Services;

/// <summary>One invoice PDF to print alongside the list — its page images
/// already fetched, so building the printout needs neither network nor the
/// UI thread.</summary>
public sealed record PrintInvoice(string Label, List<byte[]> Pages);

/// <summary>
/// Everything a printout needs, already materialized: the records, the
/// converter for the requested currency, and one fetched PDF per session
/// that has an invoice. Kept a plain value so the builder runs off the UI
/// thread.
/// </summary>
public sealed record PrintData(
    string Title, string Subtitle,
    IReadOnlyList<ChargingSession> Sessions,
    CurrencyConverter Converter,
    IReadOnlyDictionary<int, string> InvoiceLabels,
    IReadOnlyList<PrintInvoice> Invoices,
    bool WithNetworkSummary,
    IReadOnlyList<(DateOnly, decimal)>? Bonuses = null,
    bool WithBonus = false,
    IReadOnlyList<TollEntry>? Tolls = null);
