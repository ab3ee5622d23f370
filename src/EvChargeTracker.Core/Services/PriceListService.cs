using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Core.Services;

/// <summary>The price-list entry that prices a session, and its version in force that day.</summary>
public sealed record PriceMatch(PriceEntry Entry, PriceVersion Version);

/// <summary>Prices of the price matrix (network × card × connector), each with its versions over time.</summary>
public static class PriceListService
{
    /// <summary>The version in force that day: the latest ValidFrom on or before it.</summary>
    public static PriceVersion? VersionAt(PriceEntry entry, DateOnly day) =>
        entry.Versions.Where(v => v.ValidFrom <= day).MaxBy(v => v.ValidFrom);

    /// <summary>
    /// The entry of the network that prices a session with that card and connector on that day. An entry for the card
    /// wins over one open to every card, then an entry for the connector over one for both; entries without a version
    /// in force that day don't count.
    /// </summary>
    public static PriceMatch? Find(IEnumerable<PriceEntry> entries, int networkId, int? cardId, ConnectorType connector, DateOnly day) =>
        entries.Where(e => e.NetworkId == networkId
                           && (e.CardId is null || e.CardId == cardId)
                           && (e.Connector is null || e.Connector == connector))
            .OrderByDescending(e => e.CardId is not null)
            .ThenByDescending(e => e.Connector is not null)
            .Select(e => VersionAt(e, day) is { } version ? new PriceMatch(e, version) : null)
            .FirstOrDefault(m => m is not null);
}
