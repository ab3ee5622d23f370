/*
 * Checks InvoiceParser on four invoice layouts, a row table, repeated charge blocks, a single
 * receipt and a billing-period summary, then InvoiceMatcher, which pairs parsed charges with
 * charging sessions. The matching test reuses the charges parsed from Table, so a change in the
 * parser's output shifts both tests. Amounts throughout use a decimal comma.
 */
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Core.Tests;

public class InvoiceTests
{
    /// <summary>
    /// The issuer names the parser chooses from; the receipt headed "IONITY GmbH" is expected to
    /// yield this list's "Ionity".
    /// </summary>
    private static readonly string[] Issuers = ["EnBW", "Ionity", "Shell Recharge"];

    /// <summary>
    /// Each row holds start and end date-time, kWh, price per kWh, amount and charge-point id; the
    /// total 30,54 equals 12,69 + 17,85.
    /// </summary>
    private const string Table = """
        EnBW mobility+ AG
        Rechnungsnummer: R-2026-004711
        Rechnungsdatum: 03.11.2026
        Start Ende kWh Preis/kWh Betrag
        02.10.2026 18:30 02.10.2026 19:10 21,500 0,5900 12,69 DE*EBW*E1234567
        15.10.2026 07:05 15.10.2026 07:40 30,250 0,5900 17,85 DE*EBW*E7654321
        Rechnungsbetrag 30,54 €
        """;

    [Fact]
    public void Tables_charge_blocks_receipts_and_billing_periods_are_recognised()
    {
        var table = InvoiceParser.Parse(Table, Issuers);
        Assert.Equal(("EnBW", "R-2026-004711", new DateOnly(2026, 11, 3), 30.54m), (table.Issuer, table.InvoiceNumber, table.InvoiceDate, table.Total));
        Assert.Equal(2, table.Charges.Count);
        var first = table.Charges[0];
        Assert.Equal((new DateTime(2026, 10, 2, 18, 30, 0), true, new DateTime(2026, 10, 2, 19, 10, 0)), (first.Start, first.HasTime, first.End));
        Assert.Equal((21.5m, 0.59m, 12.69m, "DE*EBW*E1234567"), (first.EnergyKWh, first.PricePerKWh, first.Amount, first.ChargePointId));
        // a table without an amount column: the two-decimal energy is not the amount
        var noAmount = Assert.Single(InvoiceParser.Parse("""
            Start Ende kWh Preis/kWh
            02.10.2026 18:30 02.10.2026 19:10 21,50 0,5900 DE*EBW*E1234567
            """, Issuers).Charges);
        Assert.Equal((21.5m, 0.59m, null), (noAmount.EnergyKWh, noAmount.PricePerKWh, noAmount.Amount));

        // Every block opens with "Ladevorgang" and its start, then its end, charge point and an
        // energy line led by the connector; the first block adds a blocking-fee line.
        var blocks = InvoiceParser.Parse("""
            Shell Recharge
            Invoice number: SR-88231
            Invoice date: 05.11.2026
            Ladevorgang 12.10.2026 09:15
            Ende: 12.10.2026 10:02
            Ladepunkt-ID: DE*SHL*E0042*01
            DC 45,120 kWh 0,69 €/kWh 31,13 €
            Blockiergebühr 12 min x 0,10 €/min 1,20 €
            Ladevorgang 20.10.2026 17:40
            Ende: 20.10.2026 18:05
            Ladepunkt-ID: DE*SHL*E0099*02
            AC 11,000 kWh 0,55 €/kWh 6,05 €
            Total amount 38,38 €
            """, Issuers);
        Assert.Equal(("Shell Recharge", "SR-88231", 38.38m), (blocks.Issuer, blocks.InvoiceNumber, blocks.Total));
        var dc = blocks.Charges[0];
        // The charge's amount adds the blocking fee to the energy amount: 31.13 + 1.20 = 32.33.
        Assert.Equal((new DateTime(2026, 10, 12, 10, 2, 0), 45.12m, 31.13m, 1.20m, 12, 32.33m), (dc.End, dc.EnergyKWh, dc.EnergyAmount, dc.BlockingFee, dc.BlockingMinutes, dc.Amount));
        Assert.Equal(("DC", "DE*SHL*E0042*01"), (dc.Connector, dc.ChargePointId));
        // The AC block has no fee line, so its fee is null and its amount is the energy amount
        // alone.
        Assert.Equal(("AC", 6.05m, null), (blocks.Charges[1].Connector, blocks.Charges[1].Amount, blocks.Charges[1].BlockingFee));

        var receipt = InvoiceParser.Parse("""
            IONITY GmbH
            Quittung 2026-10-5531
            Startzeit: 08.10.2026 14:22
            Endzeit: 08.10.2026 14:51
            Ladepunkt-ID: DE*ION*E3001*2
            HPC
            Energie: 38,40 kWh
            Preis pro kWh: 0,69 €
            Gesamtbetrag 26,50 €
            """, Issuers);
        var single = Assert.Single(receipt.Charges);
        // With no invoice-date line the receipt's date is expected to be the start day, and the
        // HPC line is expected to give the DC connector.
        Assert.Equal(("Ionity", new DateOnly(2026, 10, 8)), (receipt.Issuer, receipt.InvoiceDate));
        Assert.Equal((38.4m, 0.69m, 26.5m, "DC", "DE*ION*E3001*2"), (single.EnergyKWh, single.PricePerKWh, single.Amount, single.Connector, single.ChargePointId));

        var period = InvoiceParser.Parse("""
            EnBW mobility+ AG
            Rechnungsnummer: R-2026-005000
            Rechnungsdatum: 02.12.2026
            Ladestrom 120,500 kWh 0,59 €/kWh 71,10 €
            Leistungszeitraum 01.11.2026 bis 30.11.2026
            Rechnungsbetrag 71,10 €
            """, Issuers);
        // A period summary yields no charges; its energy and price come from the Ladestrom line
        // and its dates from the Leistungszeitraum line.
        Assert.Empty(period.Charges);
        Assert.Equal((new DateOnly(2026, 11, 1), new DateOnly(2026, 11, 30), 120.5m, 0.59m),
            (period.Period!.From, period.Period.To, period.Period.EnergyKWh, period.Period.PricePerKWh));
    }

    [Fact]
    public void Charges_are_matched_to_free_sessions_and_a_re_read_finds_its_own()
    {
        var charges = InvoiceParser.Parse(Table, Issuers).Charges;
        // Sessions start at minute 28 of the given hour and cost the kWh times 0.59, rounded; the
        // card name differs from the issuer only in case.
        ChargingSession Session(int id, int day, int hour, decimal kwh, string? evse = null, int? invoiceId = null) => new()
        {
            Id = id, StartedAt = new DateTime(2026, 10, day, hour, 28, 0), EnergyKWh = kwh, ChargeCost = Money.Round(kwh * 0.59m),
            ChargePointId = evse, InvoiceId = invoiceId, CardName = "enBW mobility+",
        };
        var first = Session(1, 2, 18, 21.5m, "DE*EBW*E1234567");
        // Same day as the first row, but nine hours earlier and with less energy.
        var decoy = Session(2, 2, 9, 20.9m);
        // Same energy as the second row, with its charge-point id written with hyphens, but
        // already bound to invoice 99.
        var second = Session(3, 15, 7, 30.25m, "DE-EBW-E7654321", invoiceId: 99);
        // Same energy as the second row, but five days later.
        var farAway = Session(4, 20, 7, 30.25m);

        // The decoy comes first in the list, so picking the right session cannot rest on order.
        var matches = InvoiceMatcher.Match(charges, [decoy, first, second, farAway], "EnBW");
        Assert.Same(first, matches[0].Session);
        // the second charge's session is bound to another invoice and nothing else fits
        Assert.Null(matches[1].Session);
        Assert.Null(matches[1].Score);

        // Passing invoice 99 lets the matcher take sessions already bound to that invoice, and the
        // test expects a negative score for it.
        var reread = InvoiceMatcher.Match(charges, [decoy, first, second, farAway], "EnBW", invoiceId: 99);
        Assert.Same(second, reread[1].Session);
        Assert.True(reread[1].Score < 0);
    }
}
