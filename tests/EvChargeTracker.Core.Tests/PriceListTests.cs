/*
 * Checks that PriceListService.Find picks, for a network, the most specific entry with a version
 * in force on the day, and that VersionAt picks a version by its date.
 */
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Core.Tests;

public class PriceListTests
{
    private static PriceEntry Entry(int networkId, int? cardId, ConnectorType? connector, params (int Month, decimal Price)[] versions) =>
        new()
        {
            NetworkId = networkId, CardId = cardId, Connector = connector,
            Versions = versions.Select(v => new PriceVersion { ValidFrom = new DateOnly(2026, v.Month, 1), PricePerKWh = v.Price }).ToList(),
        };

    [Fact]
    public void The_most_specific_entry_in_force_prices_a_session()
    {
        var open = Entry(1, null, null, (1, 0.50m), (6, 0.55m));
        var card = Entry(1, 5, null, (1, 0.45m));
        var cardDc = Entry(1, 5, ConnectorType.DC, (3, 0.40m));
        var otherNetwork = Entry(2, 5, ConnectorType.DC, (1, 0.20m));
        PriceEntry[] entries = [cardDc, otherNetwork, open, card];

        // In February the card's DC entry has no version yet, so the plain card entry applies.
        var before = PriceListService.Find(entries, 1, 5, ConnectorType.DC, new DateOnly(2026, 2, 1));
        Assert.Same(card, before!.Entry);
        Assert.Equal(0.45m, before.Version.PricePerKWh);
        Assert.Same(cardDc, PriceListService.Find(entries, 1, 5, ConnectorType.DC, new DateOnly(2026, 4, 1))!.Entry);
        Assert.Same(card, PriceListService.Find(entries, 1, 5, ConnectorType.AC, new DateOnly(2026, 4, 1))!.Entry);
        // Card 7 has no entry of its own, so the open entry applies at its June price.
        var anyCard = PriceListService.Find(entries, 1, 7, ConnectorType.AC, new DateOnly(2026, 7, 1));
        Assert.Equal((open, 0.55m), (anyCard!.Entry, anyCard.Version.PricePerKWh));

        // Before the first version, or on a network without entries, nothing is found.
        Assert.Null(PriceListService.Find(entries, 1, null, ConnectorType.AC, new DateOnly(2025, 12, 31)));
        Assert.Null(PriceListService.Find(entries, 3, 5, ConnectorType.DC, new DateOnly(2026, 7, 1)));
        // 31 May still falls under the January version.
        Assert.Equal(0.50m, PriceListService.VersionAt(open, new DateOnly(2026, 5, 31))!.PricePerKWh);
    }
}
