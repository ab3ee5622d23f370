/*
 * Turns the text of a charging invoice into a RecognizedInvoice of charges, an optional billing
 * period, a total, an issuer, an invoice number and an invoice date. Parse first normalizes the
 * lines, then reads label-over-value columns and the largest labelled total. It then marks anchor
 * lines: table rows (only when a bare kWh column heading appears) or date lines with energy
 * nearby. Each anchor becomes one charge, read either from the row's numbers or from the block of
 * lines up to the next anchor. With no anchors it tries a billing period, then one charge from the
 * whole text, and finally raises amounts by a separately stated VAT rate. The helpers keep no
 * state and share only the static patterns and tables.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvChargeTracker.Core.Services;

/// <summary>
/// Reads charging sessions, total, issuer, invoice number and invoice date from the text of a charging
/// invoice, whether it comes from a PDF text layer or from OCR. Labelled fields, tables, several date
/// and number formats and the labels of several languages are recognized.
/// </summary>
public static class InvoiceParser
{
    /// <summary>
    /// ExplicitCapture makes only named groups capture. The patterns built with Opt are
    /// case-sensitive, so their uppercase-only id and connector classes match uppercase text only;
    /// OptI adds IgnoreCase for words, labels and units.
    /// </summary>
    private const RegexOptions Opt = RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant;
    private const RegexOptions OptI = RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant;

    /// <summary>
    /// The first branch is day, '.' or '/', month, then the same separator again (\k&lt;s&gt;),
    /// then a four- or two-digit year. The second branch is ISO yyyy-mm-dd. The lookarounds keep a
    /// date from starting or ending inside a longer number. The groups are not range-checked here:
    /// ReadDateTime rejects impossible values and turns "12.05.25" into 2025.
    /// </summary>
    private static readonly Regex DateRx = new(
        @"(?<!\d)(?<d>[0-3]?\d)(?<s>[./])(?<m>[01]?\d)\k<s>(?<y>\d{4}|\d{2})(?!\d|[.,/]\d)" +
        @"|(?<!\d)(?<y>\d{4})-(?<m>[01]\d)-(?<d>[0-3]\d)(?!\d)", Opt);

    // "12 May 2025" as OCR output sometimes shows it, with the English and the most common European abbreviations
    private static readonly Regex LongDateRx = new(
        @"(?<!\d)(?<d>[0-3]?\d)(?:st|nd|rd|th|\.)?\s+(?<mon>[A-Za-zÄÖÜäöüéèûôì]{3,12})\.?\s+(?<y>\d{4})(?!\d)", Opt);

    /// <summary>
    /// Row index plus one is the month number. MonthOf takes the first row that has any prefix of
    /// the lowercased name, so "März", "mars" and "marzo" all give 3.
    /// </summary>
    private static readonly string[][] MonthNames =
    [
        ["jan", "jän", "janv", "genn", "janu"],
        ["feb", "fév", "févr"],
        ["mär", "mar", "mars", "marz"],
        ["apr", "avr"],
        ["mai", "may", "magg", "maj"],
        ["jun", "juin", "giu"],
        ["jul", "juil", "lug"],
        ["aug", "août", "aout", "ago"],
        ["sep", "sept", "sett"],
        ["okt", "oct", "ott"],
        ["nov"],
        ["dez", "dec", "déc", "dic"]
    ];

    /// <summary>
    /// Seconds are allowed but not captured. Neighbouring digits or colons block a match, so a date
    /// or a longer number is not read as a time.
    /// </summary>
    private static readonly Regex TimeRx = new(
        @"(?<![\d:])(?<h>[01]?\d|2[0-3]):(?<min>[0-5]\d)(?::[0-5]\d)?(?![\d:])", Opt);

    /// <summary>
    /// The first branch is a number before "kWh", with up to four integer and four decimal digits.
    /// The second is the "kWh: 12,5" form. That form is refused after "per", "pro", "je", "/" and
    /// similar words, and when a currency follows, so a price per kWh is not taken for an energy.
    /// </summary>
    private static readonly Regex EnergyRx = new(
        @"(?<![\d.,])(?<v>\d{1,4}(?:[.,]\d{1,4})?)\s*kWh\b" +
        @"|(?<!\b(?:pro|per|je|à|al|za)\s+|/\s*)\bkWh\)?\s*:\s*(?<v>\d{1,4}(?:[.,]\d{1,4})?)(?![.,]?\d|\s*(?:€|EUR|ct|cent))", OptI);

    /// <summary>
    /// An amount always has exactly two decimals. With a decimal comma it may have dot or space
    /// thousands groups; with a decimal point it has no grouping. A currency must follow, or €, EUR
    /// or £ must precede. Callers strip spaces before parsing, so "1 234,56 €" becomes "1234,56".
    /// </summary>
    private static readonly Regex AmountRx = new(
        @"(?<v>-?\d{1,3}(?:[.\s]\d{3})*,\d{2}|-?\d+\.\d{2})" +
        @"\s*(?:€|EUR\b|CHF\b|DKK\b|PLN\b|CZK\b|HUF\b|GBP\b|£|kr\b|zł|Kč|Ft\b)" +
        @"|(?:€|EUR\b|£)\s*(?<v>-?\d{1,3}(?:[.\s]\d{3})*,\d{2}|-?\d+\.\d{2})", OptI);

    /// <summary>
    /// Up to six decimals are allowed. The unit group decides the scale: callers divide by 100 for
    /// ct, cent and p, so "39 ct/kWh" gives 0.39.
    /// </summary>
    private static readonly Regex PriceRx = new(
        @"(?<v>\d{1,3}(?:[.,]\d{1,6})?)\s*(?<u>ct|cent|€|EUR|CHF|DKK|kr|PLN|zł|CZK|Kč|HUF|Ft|GBP|£|p)\s*/\s*kWh", OptI);

    /// <summary>
    /// Matches tax names and also exemption words. IsVatLine pairs it with VatIncludedRx, so only
    /// lines that add tax on top count as VAT lines.
    /// </summary>
    private static readonly Regex VatRx = new(
        @"\b(?:IVA|MwSt|USt|Umsatzsteuer|Mehrwertsteuer|VAT|TVA|moms|DPH|ÁFA|PTU|Esclus\w*|Esente|steuerfrei|exempt)(?![A-Za-zäöü])", OptI);

    private static readonly Regex VatIncludedRx = new(
        @"\b(?:inkl|incl|enthalten|included|inclus|compris|inclus[ao])", OptI);

    private static readonly Regex PercentRx = new(
        @"(?<r>\d{1,2}(?:[.,]\d{1,2})?)\s*%", Opt);

    /// <summary>
    /// Recognizes blocking or idle fees by a minute multiplier ("30 min x"), by a per-minute or
    /// per-hour rate, or by fee words in several languages.
    /// </summary>
    private static readonly Regex BlockingRx = new(
        @"\d+\s*min\s*[x×*]|/\s*(?:min|Minute|h|Std\.?)\b|Blockier|Parkgeb|Standzeit|Belegungsgeb|Idle|Blocking|occupazione|sosta|stationnement", OptI);

    private static readonly Regex MinutesRx = new(@"(?<v>\d{1,4})\s*min(?:uten?|utes?|s)?\b", OptI);

    // EVSE id: country code, network abbreviation, "E" and the charge point number
    private static readonly Regex EvseRx = new(
        @"\b(?=[A-Z0-9*]*\d)(?<id>[A-Z]{2}\*?[A-Z0-9]{3}\*?E\*?[A-Z0-9]{1,30}(?:\*[A-Z0-9]{1,10})*)\b", Opt);

    // Labelled charge point number such as "Charge point ID 2150820045-22" or "Ladepunkt-ID: DE*GEF*E*0001"
    private static readonly Regex EvseLabelRx = new(
        @"(?:Ladepunkt(?:-?ID|nummer)?|EVSE(?:[\s-]?ID)?|Stations?-?ID|Station\s*ID|Ladestations-?(?:ID|Nr\.?)|Charge\s*point(?:\s*ID)?|Point\s*de\s*charge|Punto\s*di\s*ricarica|Anschluss-?ID|Connector\s*ID|Standort-?ID|Location\s*ID)\s*:?\s*(?<id>[A-Za-z0-9][A-Za-z0-9*_.\-]{3,80})", OptI);

    /// <summary>
    /// Fallback for a charge point id alone on a line: 10 to 40 uppercase letters, digits, '*' or
    /// '-', with at least one digit and one letter.
    /// </summary>
    private static readonly Regex IdLineRx = new(@"^(?=[A-Z0-9*\-]*\d)(?=[A-Z0-9*\-]*[A-Z])[A-Z0-9][A-Z0-9*\-]{9,39}$", Opt);

    /// <summary>
    /// Anchored at the line start, so a label counts only when it opens the line. The end list also
    /// holds duration labels, so duration lines are kept out of anchors and new fee positions just
    /// like end lines.
    /// </summary>
    private static readonly Regex StartLabelRx = new(
        @"^(?:Ladevorgang\s+(?:Start|Beginn|gestartet)|Gestartet|Started|Session\s+start|Charging\s+start|Ladestart|Ladebeginn|Startdatum|Startzeitpunkt|Startzeit|Start\s*date|Start\s*time|Beginn|Start|Begin|Début|Inizio|Data\s*inizio)\b", OptI);

    private static readonly Regex EndLabelRx = new(
        @"^(?:Ladevorgang\s+(?:Ende|beendet)|Beendet|Ended|Session\s+end|Charging\s+end|Ladeende|Enddatum|Endzeitpunkt|Endzeit|End\s*date|End\s*time|Ende|End|Stop|Fin|Fine|Data\s*fine|Ladedauer|Dauer|Duration)\b", OptI);

    /// <summary>
    /// A time labelled "(Start)" and similar, with an optional "Uhr". ApplyTimes uses it only when
    /// the start date has no time yet.
    /// </summary>
    private static readonly Regex StartTimeRx = new(
        @"(?<h>[01]?\d|2[0-3]):(?<min>[0-5]\d)(?::[0-5]\d)?\s*(?:Uhr\s*)?\((?:Start|Beginn|Begin|Inizio|Début)\)", OptI);

    private static readonly Regex EndTimeRx = new(
        @"(?<h>[01]?\d|2[0-3]):(?<min>[0-5]\d)(?::[0-5]\d)?\s*(?:Uhr\s*)?\((?:Ende|End|Stop|Fine|Fin)\)", OptI);

    /// <summary>
    /// "from date[, time] … to date[, time]", with at most twelve characters between the first
    /// value and the "to" word. Both values are read again by ReadDateTime.
    /// </summary>
    private static readonly Regex RangeRx = new(
        @"\b(?:vom|von|from|du|dal|od)\s+(?<from>\d{1,2}[./]\d{1,2}[./]\d{2,4}(?:,?\s*\d{1,2}:\d{2}(?::\d{2})?)?).{0,12}?\b(?:bis(?:\s+zum)?|to|au|al|do)\s+(?<to>\d{1,2}[./]\d{1,2}[./]\d{2,4}(?:,?\s*\d{1,2}:\d{2}(?::\d{2})?)?)", OptI);

    /// <summary>
    /// Finds a net total line: a total word followed by "net"/"netto", a line starting with
    /// "Netto", or "Total excl". AddInvoiceVat compares the charge sum against it.
    /// </summary>
    private static readonly Regex NetTotalRx = new(
        @"^(?:Rechnungsbetrag|Gesamtbetrag|Summe|Zwischensumme|Gesamt|Total)\s*\(?(?:netto|net)\b|^Netto(?:betrag|summe)?\b|^(?:Total|Subtotal)\s*\(?excl", OptI);

    /// <summary>
    /// A dash, a number and kWh, such as "- 6.981 kWh". IsEndBelowStart reads this as the closing
    /// meter reading, not as a charge's own energy.
    /// </summary>
    private static readonly Regex MeterEndRx = new(@"(?:^|\s)[-–]\s*\d[\d.,]*\s*kWh\b", OptI);

    /// <summary>
    /// A table row opens with the start date-time and the end date-time; everything after them is
    /// left in "rest" for the column numbers.
    /// </summary>
    private static readonly Regex TableRowRx = new(
        @"^(?<s>\d{1,2}[./]\d{1,2}[./]\d{2,4}\s+\d{1,2}:\d{2}(?::\d{2})?)\s+(?<e>\d{1,2}[./]\d{1,2}[./]\d{2,4}\s+\d{1,2}:\d{2}(?::\d{2})?)\s+(?<rest>.+)$", Opt);

    /// <summary>
    /// A line that has "kWh" and no digit at all is a column heading. If any such line appears,
    /// IsTableRow is switched on for the whole invoice.
    /// </summary>
    private static readonly Regex EnergyColumnRx = new(@"^[^\d]*\bkWh\b[^\d]*$", OptI);

    /// <summary>
    /// Only numbers with two to six decimals count as columns, and never next to a colon, dot,
    /// comma or digit. Integers, such as a count column, are skipped.
    /// </summary>
    private static readonly Regex ColumnNumberRx = new(@"(?<![\d.,:])\d{1,5}[.,]\d{2,6}(?![\d.,:])", Opt);

    /// <summary>
    /// Head and tail of an id broken across lines around a table row. ReadTableRow joins them and
    /// keeps the result only if it still matches EvseRx.
    /// </summary>
    private static readonly Regex EvseHeadRx = new(@"^[A-Z]{2}[*\-]?[A-Z0-9]{3}[*\-]?E[A-Z0-9*\-]*$", Opt);

    private static readonly Regex EvseTailRx = new(@"^(?=[A-Z0-9*_\-]*\d)[A-Z0-9*_\-]+$", Opt);

    /// <summary>
    /// A two-decimal amount at the very end of the line without a currency. It is used where a
    /// total or net total label has no currency-marked amount.
    /// </summary>
    private static readonly Regex TrailingAmountRx = new(
        @"(?<![\d.,])(?<v>-?\d{1,3}(?:[.\s]\d{3})*,\d{2}|-?\d+\.\d{2})\s*$", Opt);

    // Price after the "[kWh]" unit, then the quantity, which must not be an amount or a percentage
    private static readonly Regex UnitRowRx = new(
        @"[\[(]kWh[\])]\s*(?:(?<price>\d{1,3}(?:[.,]\d{1,6})?)\s*(?:€|EUR)|(?:€|EUR)\s*(?<price>\d{1,3}(?:[.,]\d{1,6})?))\s+(?<qty>\d{1,4}(?:[.,]\d{1,4})?)(?!\s*(?:€|EUR|%))\b", OptI);

    /// <summary>
    /// "Price per kWh: 0,59 €" in several languages, with the value either before or after the
    /// unit.
    /// </summary>
    private static readonly Regex PriceLabelRx = new(
        @"(?:Preis|Price|Prix|Prezzo|Pris|Cena)\s*(?:pro|je|per|par|al|za)\s*kWh\s*:?\s*(?:(?<v>\d{1,3}(?:[.,]\d{1,6})?)\s*(?<u>€|EUR|ct)|(?<u>€|EUR)\s*(?<v>\d{1,3}(?:[.,]\d{1,6})?))", OptI);

    // Charge point label on a line of its own, the id following on the next line
    private static readonly Regex ChargePointLabelLineRx = new(
        @"^(?:Ladestation|Ladesäule|Ladepunkt(?:-?ID)?|EVSE(?:[\s-]?ID)?|Stations?-?ID|Charge\s*point(?:\s*ID)?|Charging\s*station)\s*:?$", OptI);

    // Contract id like "DE-ION-C003937819" or "AT*ION*C…": the network abbreviation follows the country code
    private static readonly Regex ContractIdRx = new(@"\b[A-Z]{2}[-*]?(?<op>[A-Z0-9]{3})[-*]?C[A-Z0-9]{6,}", Opt);

    /// <summary>
    /// Maps the network code from ContractIdRx to a provider name, ignoring case. FindIssuer uses
    /// it only when no configured issuer name appears in the text.
    /// </summary>
    private static readonly Dictionary<string, string> ContractProviders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["VAT"] = "Vattenfall", ["EBW"] = "EnBW", ["NBW"] = "EnBW", ["ION"] = "Ionity",
        ["TSL"] = "Tesla", ["SHL"] = "Shell Recharge", ["MAI"] = "Maingau", ["EWE"] = "EWE Go",
        ["ADC"] = "ADAC e-Charge", ["ENC"] = "enercity"
    };

    /// <summary>
    /// Lines matching these words are left out of energy reading, so a battery size or charging
    /// power given in kWh is not taken for the charged energy.
    /// </summary>
    private static readonly Regex CapacityRx = new(@"Kapazität|Capacity|Capacité|Capacità|Akku|Batterie|Battery|Ladeleistung", OptI);

    /// <summary>
    /// Case-sensitive and whole-word. Callers report "AC" as AC and both "DC" and "HPC" as DC.
    /// </summary>
    private static readonly Regex ConnectorRx = new(@"\b(?<c>AC|DC|HPC)\b", Opt);

    /// <summary>
    /// A date range joined by "bis", a dash, "to" or similar. Date lines matching it are never
    /// anchors, and ReadPeriod builds a billing period from it.
    /// </summary>
    private static readonly Regex PeriodRx = new(
        @"(?<from>\d{1,2}[./]\d{1,2}[./]\d{2,4})\s*(?:bis|-|–|to|au|al|do|až|-ig)\s*(?<to>\d{1,2}[./]\d{1,2}[./]\d{2,4})", OptI);

    // Receipt, ticket and invoice numbers in all common languages
    private static readonly Regex InvoiceNumberLabelRx = new(
        @"Rechnungs\s*-?\s*(?:nummer|nr\.?)|Ladevorgangs\s*-?\s*(?:nummer|nr\.?)" +
        @"|Dokument(?:en)?\s*-?\s*(?:nummer|nr\.?)|Rechnung\s*Nr\.?" +
        @"|Beleg(?:nummer|-?nr\.?)?\b|Quittung(?:snummer)?|Receipt\s*(?:no\.?|number|#|nr\.?)?(?=\s*[:#]?\s*\d)|Ricevuta\s*n\.?" +
        @"|Invoice\s*(?:no\.?|number|#)|Facture\s*n[°o]?|Fattura\s*n\.?|Fakturanummer|Faktura\s*nr\.?|Číslo\s*faktury|Számlaszám", OptI);
    /// <summary>
    /// Either digit groups split by single spaces (1–4 digits, then at least two groups of three,
    /// e.g. "12 345 678") or one token of 4 to 41 characters that contains a digit.
    /// ReadInvoiceNumber removes the spaces from the first form.
    /// </summary>
    private static readonly Regex InvoiceNumberValueRx = new(@"(?<n>\d{1,4}(?:\s\d{3}){2,}|(?=[A-Z0-9\-/_.]*\d)[A-Z0-9][A-Z0-9\-/_.]{3,40})", OptI);
    private static readonly Regex InvoiceDateLabelRx = new(
        @"Rechnungsdatum|Belegdatum|Receipt\s*date|Date\s*of\s*receipt|Invoice\s*date|Date\s*de\s*facture|Data\s*fattura|Fakturadato|Datum\s*faktury", OptI);

    /// <summary>
    /// Labels of the amount to pay. ReadTotal takes the largest amount found at or after any of
    /// them, and ReadSingle keeps lines with such a label and an amount in its source text.
    /// </summary>
    private static readonly Regex TotalRx = new(
        @"Rechnungsendbetrag|Gesamtrechnungsbetrag|Rechnungsbetrag|Gesamtbetrag|Gesamtpreis\s*:|Offener\s*Betrag|Zu\s*zahlen" +
        @"|Total\s*amount|Amount\s*due|Montant\s*total|Totale\s*(?:fattura|documento)|Importo\s*totale" +
        @"|Fälliger\s*Betrag|Zahlbetrag|Endbetrag|Amount\s*payable|Total\s*payable|Total\s*due" +
        @"|Gesamt\s*(?:inkl\.?|inklusive|brutto)", OptI);

    /// <summary>
    /// Lines with invoice, due or period dates. Their dates are never taken as a charge start or as
    /// a fallback invoice date.
    /// </summary>
    private static readonly Regex HeaderLineRx = new(
        @"Rechnungsdatum|Belegdatum|Leistungszeitraum|Abrechnungszeitraum|Zeitraum" +
        @"|fällig|Fälligkeit|Zahlungsziel|zahlbar|Lastschrift|Grundgebühr|Ladetarif|Invoice\s*date|Due\s*date|Period", OptI);

    /// <summary>
    /// A total or subtotal at the start of a line ends a charge block. Within five lines of a date
    /// it also keeps that date from becoming an anchor.
    /// </summary>
    private static readonly Regex StopLineRx = new(
        @"^(?:Summe|Gesamtsumme|Rechnungsendbetrag|Gesamtrechnungsbetrag|Rechnungsbetrag|Gesamtbetrag|Gesamt\s*Netto|Offener\s*Betrag|Zwischensumme|Total|Subtotal|Totale)\b", OptI);

    /// <summary>
    /// Searched in list order: FindIssuer returns the first entry found in the text, so an earlier
    /// entry wins when several occur.
    /// </summary>
    private static readonly string[] Providers =
    [
        "EnBW", "Enel X", "Ionity", "Maingau", "EinfachStromLaden", "EWE Go", "Tesla", "Shell Recharge",
        "ADAC e-Charge", "Aral pulse", "BP pulse", "Allego", "Fastned", "Plugsurfing", "Electra",
        "Chargemap", "NextCharge", "Lidl", "Kaufland", "Pfalzwerke", "Vattenfall", "E.ON Drive",
        "Freshmile", "Be Charge", "Free To X", "Atlante", "Powerdot", "Zunder", "Iberdrola", "Endesa",
        "TotalEnergies", "Electroverse", "Qwello", "Ladenetz", "Mobility+", "Elvah", "Octopus",
        "Cariqa", "L-Strom", "Stadtwerke Leipzig", "SWM", "Mainova", "EnviaM", "Comfortcharge",
        "Wirelane", "Eins Energie", "B2Mobility", "BP Europa", "Hamburger Energiewerke", "InCharge",
        "enercity"
    ];

    // Names under which a recognized network may appear among the configured issuers
    private static readonly Dictionary<string, string[]> ProviderAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["B2Mobility"] = ["Aral pulse", "Aral", "BP pulse", "BP"],
        ["BP Europa"] = ["Aral pulse", "Aral", "BP pulse", "BP"],
        ["Kaufland"] = ["Kaufland", "Lidl"],
        ["Electroverse"] = ["Electroverse", "Octopus"],
        ["Vattenfall"] = ["Vattenfall", "InCharge"],
        ["Lidl"] = ["Lidl", "Kaufland"]
    };

    /// <summary>
    /// Lines are prepared once and then shared by every reader. Table rows and anchors are found
    /// before any charge is read, because each block's length depends on where the next anchor is.
    /// </summary>
    public static RecognizedInvoice Parse(string text, IEnumerable<string> knownIssuers)
    {
        // Whitespace is collapsed to single spaces so the patterns can assume one space between
        // tokens. Empty lines are dropped, so "the next line" always means the next non-blank
        // line.
        var lines = text.Replace("\r\n", "\n").Split('\n')
            .Select(l => Normalize(Regex.Replace(l, @"\s+", " ").Trim()))
            .Where(l => l.Length > 0)
            .ToList();
        var columns = ReadColumns(lines);
        var total = ReadTotal(lines);
        // One bare "kWh" heading anywhere turns table-row detection on for every line.
        var table = lines.Any(l => EnergyColumnRx.IsMatch(l));

        var anchors = new List<int>();
        for (var i = 0; i < lines.Count; i++)
            if (IsTableRow(lines[i], table) || IsAnchor(lines, i))
                anchors.Add(i);

        var charges = new List<RecognizedCharge>();
        for (var n = 0; n < anchors.Count; n++)
        {
            var anchor = anchors[n];
            if (IsTableRow(lines[anchor], table))
            {
                charges.Add(ReadTableRow(lines, anchor));
                continue;
            }
            var blockEnd = Math.Min(n + 1 < anchors.Count ? anchors[n + 1] : lines.Count, anchor + 14);
            var details = new List<string>();
            for (var j = anchor; j < blockEnd; j++)
            {
                // The anchor line itself is never checked, so a block always holds at least its
                // anchor. A later total line ends the block early.
                if (j > anchor && StopLineRx.IsMatch(lines[j])) break;
                details.Add(lines[j]);
            }
            charges.Add(ReadCharge(details));
        }

        // Without charge blocks the invoice is read as a billing period or as one single charge
        RecognizedPeriod? period = null;
        // A billing period is tried only when no charge block was found. A single whole-text
        // charge is tried only when there is no period either.
        if (charges.Count == 0)
        {
            period = ReadPeriod(lines);
            if (period == null)
            {
                var single = ReadSingle(lines, total);
                if (single is not null) charges.Add(single);
            }
        }

        // Runs after all charge sources, so table, block and single charges can all be raised to
        // gross.
        charges = AddInvoiceVat(lines, charges);
        var full = string.Join("\n", lines);
        return new RecognizedInvoice
        {
            Issuer = FindIssuer(full, knownIssuers),
            InvoiceNumber = ReadInvoiceNumber(lines, columns),
            InvoiceDate = ReadInvoiceDate(lines, columns) ?? (charges is { Count: 1 } c && c[0] is { Start: { } s } ? DateOnly.FromDateTime(s) : default(DateOnly?)),
            Total = total,
            Charges = charges,
            Period = period
        };
    }

    /// <summary>
    /// Rows that write "kWh" inline are not table rows; they go through IsAnchor and ReadCharge
    /// instead.
    /// </summary>
    private static bool IsTableRow(string line, bool energyColumn) =>
        energyColumn && TableRowRx.IsMatch(line) && !EnergyRx.IsMatch(line);

    // Charge table: "<startdate-time> <enddate-time> <kWh> <price per kWh> … <amount>"
    // followed by the charge point column
    private static RecognizedCharge ReadTableRow(List<string> lines, int i)
    {
        var m = TableRowRx.Match(lines[i]);
        var (start, hasTime) = ReadDateTime(m.Groups["s"].Value);
        var end = ReadDateTime(m.Groups["e"].Value).Item1;

        // The columns are told apart by their decimals: the first number is the energy, the first
        // later one with three or more decimals is the price per kWh, and the last later one with
        // exactly two decimals is the amount. For "12,345 0,5900 7,28", that gives 12.345 kWh,
        // 0.59 per kWh and 7.28.
        var numbers = ColumnNumberRx.Matches(m.Groups["rest"].Value).Select(n => n.Value).ToList();
        // The first column number is the energy whatever its decimals. With a single number the
        // amount stays null.
        var energy = numbers.Count > 0 ? Num.Parse(numbers[0]) : null;
        var price = numbers.Skip(1).Where(f => Decimals(f) >= 3).Select(Num.Parse).FirstOrDefault();
        var amount = numbers.Count > 1 ? numbers.Skip(1).Where(f => Decimals(f) == 2).Select(Num.Parse).LastOrDefault() : null;

        // EvseRx is case-sensitive and the row is not uppercased here, so only an uppercase id is
        // found on the row itself.
        var ev = EvseRx.Match(lines[i]);
        string? id = ev is { Success: true } ? ev.Groups["id"].Value : null;
        // An id split between the line above and the line below the row is joined
        if (id == null && i > 0 && i + 1 < lines.Count)
        {
            // The head is the first id-like token of the line above, and the tail is the first
            // token of the line below. For "DE*ABC*E" over "12345", the joined id is
            // "DE*ABC*E12345".
            var head = lines[i - 1].Split(' ').FirstOrDefault(t => EvseHeadRx.IsMatch(t));
            var tail = lines[i + 1].Split(' ')[0];
            if (head != null && EvseTailRx.IsMatch(tail))
            {
                var joined = EvseRx.Match(head + tail);
                if (joined is { Success: true }) id = joined.Groups["id"].Value;
            }
        }
        // EnergyAmount and Amount are both the row amount, since a table row carries no separate
        // fees. The source text is the row with the line above and below where they exist.
        return new RecognizedCharge
        {
            Start = start,
            HasTime = hasTime,
            End = end,
            EnergyKWh = energy,
            EnergyAmount = amount,
            Amount = amount,
            PricePerKWh = price,
            ChargePointId = id,
            SourceText = string.Join("\n", lines.Skip(Math.Max(0, i - 1)).Take(i > 0 ? 3 : 2))
        };
    }

    // A date line opens a charge block when it carries the energy itself or when an energy line
    // follows within the next five lines before another date or a total
    private static bool IsAnchor(List<string> lines, int i)
    {
        var line = lines[i];
        // A date-time that directly follows a start date as its end is not an anchor, so the start
        // and end stay in one block.
        if (i > 0 && IsEndBelowStart(lines[i - 1], line, i + 1 < lines.Count ? lines[i + 1] : null)) return false;
        if (!DateRx.IsMatch(line) || HeaderLineRx.IsMatch(line) || EndLabelRx.IsMatch(line) || PeriodRx.IsMatch(line)) return false;
        // With energy on the same line, a line starting with a start label is an anchor only when
        // the energy comes after its date.
        if (EnergyRx.IsMatch(line)) return !StartLabelRx.IsMatch(line) || EnergyRx.Match(line).Index > DateRx.Match(line).Index;
        // Looks at most five lines ahead. Another date that is not an end line, or a total line,
        // ends the search without an anchor.
        for (var j = i + 1; j < lines.Count && j <= i + 5; j++)
        {
            if (DateRx.IsMatch(lines[j]) && !EndLabelRx.IsMatch(lines[j])) return false;
            if (StopLineRx.IsMatch(lines[j])) return false;
            if (EnergyRx.IsMatch(lines[j])) return !StartLabelRx.IsMatch(line);
        }
        return false;
    }

    // A charge block: the lines up to the first further dated position belong to the charge itself,
    // dated positions below it are blocking fees or other fees
    private static RecognizedCharge ReadCharge(List<string> details)
    {
        // "main" holds the anchor and the lines up to the first further dated line. Each later
        // dated line opens a fee position that collects the lines below it.
        var main = new List<string> { details[0] };
        var positions = new List<List<string>>();
        DateTime? endBelow = null;
        // When the second line is the end date-time directly below the start, it is read as the
        // end and stays in main.
        if (details.Count > 1 && IsEndBelowStart(details[0], details[1], details.Count > 2 ? details[2] : null))
            endBelow = ReadDateTime(details[1]).Item1;
        foreach (var line in details.Skip(1))
        {
            // ReferenceEquals checks identity, so only that list entry is kept as the end line,
            // never another line with the same text.
            if (endBelow.HasValue && ReferenceEquals(line, details[1])) main.Add(line);
            else if (DateRx.IsMatch(line) && !StartLabelRx.IsMatch(line) && !EndLabelRx.IsMatch(line)) positions.Add([line]);
            else if (positions.Count > 0) positions[^1].Add(line);
            else main.Add(line);
        }
        var text = string.Join(" ", main);

        var (start, hasTime) = ReadDateTime(details[0]);
        // A labelled start wins unless it lies more than a day away from the block's date
        var startLine = main.FirstOrDefault(l => StartLabelRx.IsMatch(l) && DateRx.IsMatch(l));
        // A labelled start replaces the block date only when it has a time and lies at most one
        // day from that date. For a block dated 12.05.2025, "Start 13.05.2025 00:10" is taken and
        // "Start 15.05.2025 10:00" is not.
        if (startLine != null && ReadDateTime(startLine) is ({ } labelled, true) &&
            (start is not { } s || Math.Abs((labelled.Date - s.Date).TotalDays) <= 1))
            (start, hasTime) = (labelled, true);
        var end = endBelow;
        var endLine = main.FirstOrDefault(l => EndLabelRx.IsMatch(l) && DateRx.IsMatch(l));
        if (endLine != null && ReadDateTime(endLine) is ({ } endLabelled, true)) end = endLabelled;
        (start, hasTime, end) = ApplyTimes(main, start, hasTime, end);

        var energy = PreciseEnergy(main);
        // The amount comes from the line with both energy and an amount, plus any VAT lines added
        // on top, and the VAT rate comes back with it.
        var (amount, vatRate) = PositionAmount(main, EnergyRx);
        decimal? price = null;
        var prm = PriceRx.Match(text);
        var pm = prm.Success ? prm : PriceLabelRx.Match(text);
        if (pm.Success && Num.Parse(pm.Groups["v"].Value) is { } pv)
        {
            price = pm.Groups["u"].Value.ToLowerInvariant() is "ct" or "cent" or "p" ? pv / 100 : pv;
            // A net price next to a separately added VAT line is raised by that rate
            if (vatRate is > 0 && IsNetPrice(price.Value, energy, amount / (1 + vatRate.Value / 100)))
                price = Math.Round(price.Value * (1 + vatRate.Value / 100), 5);
        }

        decimal? blocking = null;
        decimal? other = null;
        int? minutes = null;
        // Fee lines in main after the anchor carry no energy and no tax added on top. The last
        // amount on the line is the fee, so in "30 min x 0,10 €/min 3,00 €" the fee is 3.00 and 30
        // minutes are counted.
        foreach (var line in main.Skip(1).Where(l => BlockingRx.IsMatch(l) && !EnergyRx.IsMatch(l) && (!VatRx.IsMatch(l) || VatIncludedRx.IsMatch(l))))
        {
            var amounts = AmountRx.Matches(line);
            if (amounts.Count == 0) continue;
            blocking = blocking.GetValueOrDefault() + Num.Parse(amounts[^1].Groups["v"].Value.Replace(" ", "")).GetValueOrDefault();
            if (MinutesRx.Match(line) is { Success: true } mm)
                minutes = minutes.GetValueOrDefault() + int.Parse(mm.Groups["v"].Value, CultureInfo.InvariantCulture);
        }
        foreach (var position in positions)
        {
            // A position counts only if it yields an amount, including any VAT lines in it.
            // Positions matching BlockingRx add to the blocking fee; all others add to other fees.
            if (PositionAmount(position, BlockingRx).Qty is not { } value) continue;
            var joined = string.Join(" ", position);
            if (BlockingRx.IsMatch(joined))
            {
                blocking = blocking.GetValueOrDefault() + value;
                if (MinutesRx.Match(joined) is { Success: true } mm)
                    minutes = minutes.GetValueOrDefault() + int.Parse(mm.Groups["v"].Value, CultureInfo.InvariantCulture);
            }
            else
                other = other.GetValueOrDefault() + value;
        }

        var cm = ConnectorRx.Match(text);
        var connector = cm is { Success: true } ? cm.Groups["c"].Value == "AC" ? "AC" : "DC" : null;
        return new RecognizedCharge
        {
            Start = start,
            HasTime = hasTime,
            End = end,
            EnergyKWh = energy,
            EnergyAmount = amount,
            BlockingFee = blocking,
            BlockingMinutes = minutes,
            OtherFees = other,
            Amount = amount + blocking.GetValueOrDefault() + other.GetValueOrDefault(),
            PricePerKWh = price,
            Connector = connector,
            ChargePointId = ReadChargePoint(main),
            SourceText = string.Join("\n", details)
        };
    }

    /// <summary>
    /// Receives a line whose whitespace is already collapsed.
    /// </summary>
    private static string Normalize(string line)
    {
        // Centered dots from OCR: between the parts of a charge point id they become '*', elsewhere a space
        if (line.Contains('·') || line.Contains('•'))
        {
            // The three steps turn the dots after the country code, after the network part and
            // after the E part into '*'. "DE · ABC · E123 · 4" becomes "DE*ABC*E123*4"; any
            // remaining dot becomes a space.
            line = Regex.Replace(line, @"(?<=\b[A-Z]{2})\s*[·•]\s*(?=[A-Z0-9]{3}\s*[·•])", "*");
            line = Regex.Replace(line, @"(?<=\*[A-Z0-9]{3})\s*[·•]\s*(?=E[A-Z0-9])", "*");
            line = Regex.Replace(line, @"(?<=\*E[A-Z0-9]+)\s*[·•]\s*(?=[A-Z0-9]{1,10}\b)", "*");
            line = Regex.Replace(line, @"\s*[·•]\s*", " ");
        }
        // Month-name dates followed by a time ("12 May 2025, 13:38") become numeric dates
        return LongDateRx.Replace(line, m =>
        {
            // Only a month-name date followed by a time is rewritten. Date-only ones stay for
            // ReadInvoiceDate, which reads them itself.
            if (!Regex.IsMatch(line[(m.Index + m.Length)..], @"^\s*[,·]?\s*\d{1,2}:\d{2}")) return m.Value;
            var month = MonthOf(m.Groups["mon"].Value);
            var day = int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
            var year = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
            // "12 May 2025, 13:38" becomes "12.05.2025, 13:38". An unknown month, a year outside
            // 2001–2099 or an impossible day leaves the text unchanged.
            return month > 0 && year is > 2000 and < 2100 && day >= 1 && day <= DateTime.DaysInMonth(year, month)
                ? $"{day:00}.{month:00}.{year}" : m.Value;
        });
    }

    // A price is net when price times energy reproduces the net amount within 5 cents or 2 %
    private static bool IsNetPrice(decimal price, decimal? energy, decimal? netAmount) =>
        energy is > 0 && netAmount is > 0 && Math.Abs(price * energy.Value - netAmount.Value) <= Math.Max(0.05m, netAmount.Value * 0.02m);

    /// <summary>
    /// The next line must carry no label and no amount. It may carry energy only when the line
    /// after it is a meter end reading. Both lines need a date with a time, and the second may be
    /// up to one day after the first, never before.
    /// </summary>
    private static bool IsEndBelowStart(string first, string next, string? after) =>
        !StartLabelRx.IsMatch(next) && !EndLabelRx.IsMatch(next) && !AmountRx.IsMatch(next) &&
        // "- 6.981 kWh" below a date is the meter reading at the end of the charge, on the next line too
        (!EnergyRx.IsMatch(next) || after is { } below && MeterEndRx.IsMatch(below)) &&
        ReadDateTime(first) is var (a, an) && ReadDateTime(next) is var (b, bn) &&
        a is { } ad && b is { } bd && an && bn && bd >= ad && bd - ad <= TimeSpan.FromDays(1);

    private static (decimal? Qty, decimal? Pct) PositionAmount(List<string> lines, Regex quantity)
    {
        var parts = lines.Where(l => !IsVatLine(l)).ToList();
        // The head is the first line with both a quantity and an amount. Failing that, it is the
        // last of the first three non-VAT lines that has an amount; with no head, VAT lines are
        // ignored.
        var head = parts.FirstOrDefault(l => quantity.IsMatch(l) && AmountRx.IsMatch(l)) ?? parts.Take(3).LastOrDefault(l => AmountRx.IsMatch(l));
        if (head == null) return (null, null);
        var matches = AmountRx.Matches(head);
        var amount = Num.Parse(matches[^1].Groups["v"].Value.Replace(" ", ""));
        decimal? pct = null;
        // Each VAT line adds its last amount, and the first percentage seen is the rate. "10 kWh
        // 5,00 €" with "MwSt 19 % 0,95 €" gives (5.95, 19).
        foreach (var line in lines.Where(IsVatLine))
        {
            var ms = AmountRx.Matches(line);
            if (ms.Count == 0) continue;
            amount += Num.Parse(ms[^1].Groups["v"].Value.Replace(" ", "")).GetValueOrDefault();
            if (pct is null && PercentRx.Match(line) is { Success: true } rate && Num.Parse(rate.Groups["r"].Value) is { } r) pct = r;
        }
        return (amount, pct);
    }

    // The first energy value wins unless a more precise one within 2 % follows; capacity lines are ignored
    private static decimal? PreciseEnergy(List<string> lines)
    {
        decimal? energy = null;
        // Lines are joined with spaces, so one value split over two lines is not read. After "12,3
        // kWh", a later "12,345 kWh" wins because it has more decimals and differs by under 2 %.
        foreach (Match m in EnergyRx.Matches(string.Join(" ", lines.Where(l => !CapacityRx.IsMatch(l)))))
        {
            var raw = m.Groups["v"].Value;
            if (Num.Parse(raw) is not { } v) continue;
            if (energy is null)
                energy = v;
            else if (Decimals(raw) > Decimals(energy.Value) && energy.Value > 0 && Math.Abs(v - energy.Value) / energy.Value < 0.02m)
                energy = v;
        }
        return energy;
    }

    private static string? ReadChargePoint(List<string> lines)
    {
        // A labelled charge point id wins over the generic id formats
        for (var i = 0; i < lines.Count; i++)
            if (EvseLabelRx.Match(lines[i]) is { Success: true } label)
            {
                // The id group stops at the first space, so only the first token after the label
                // is taken.
                var named = label.Groups["id"].Value;
                // A separator at the end of the line points to the continuation in the next line ("DE*GEF*E*-" / "0001")
                if (named.EndsWith('-') && i + 1 < lines.Count && Regex.IsMatch(lines[i + 1], @"^[A-Za-z0-9\-]+$"))
                    named += lines[i + 1];
                return Trim(named);
            }
        // Bare label line followed by the id line ("Ladestation" / "DE*BDX*E*POI029550")
        for (var i = 0; i + 1 < lines.Count; i++)
            if (ChargePointLabelLineRx.IsMatch(lines[i]) && Regex.IsMatch(lines[i + 1], @"^(?=\S*\d)[A-Za-z0-9][A-Za-z0-9*_.\-]{3,80}$"))
                return Trim(lines[i + 1]);
        // The lines are uppercased so that the case-sensitive EvseRx also finds ids written in
        // lowercase.
        var joined = string.Join(" ", lines).ToUpperInvariant();
        if (EvseRx.Match(joined) is { Success: true } m) return m.Groups["id"].Value;
        // The anchor line is skipped, and date lines are ruled out.
        if (lines.Skip(1).FirstOrDefault(l => IdLineRx.IsMatch(l) && !DateRx.IsMatch(l)) is { } l) return Trim(l);
        return null;

        // Trailing '*', '.' and '-' are removed, and any id longer than 100 characters is cut to
        // 100.
        string Trim(string id) => id.TrimEnd('*', '.', '-') is { Length: <= 100 } t ? t : id[..100];
    }

    // Invoices without charge blocks: one charge read from the whole text
    private static RecognizedCharge? ReadSingle(List<string> lines, decimal? total)
    {
        var energy = PreciseEnergy(lines);
        // Unit row ("[kWh] €0.2753 708.00") when no energy value is labelled
        decimal? priceRow = null;
        // Used only when no energy value was found. The quantity becomes the energy, and the price
        // becomes a fallback price.
        if (energy is null && lines.Select(l => UnitRowRx.Match(l)).FirstOrDefault(m => m.Success) is { } urow)
        {
            energy = Num.Parse(urow.Groups["qty"].Value);
            priceRow = Num.Parse(urow.Groups["price"].Value);
        }
        // Returns no charge without a positive energy or without any usable start line.
        if (energy is null or <= 0) return null;

        // Start: a labelled start date, else a "from … to …" range, else the first date outside the header
        var startLine = lines.FirstOrDefault(l => StartLabelRx.IsMatch(l) && DateRx.IsMatch(l))
            ?? lines.FirstOrDefault(l => RangeRx.IsMatch(l)) ?? lines.FirstOrDefault(l => DateRx.IsMatch(l) && !HeaderLineRx.IsMatch(l) && !EndLabelRx.IsMatch(l));
        if (startLine is null) return null;
        // When the chosen start line holds a range, only its "from" part is read, so the end date
        // is not mistaken for the start.
        var (start, hasTime) = ReadDateTime(RangeRx.Match(startLine) is { Success: true } rg ? rg.Groups["from"].Value : startLine);
        var endLine = lines.FirstOrDefault(l => EndLabelRx.IsMatch(l) && DateRx.IsMatch(l) && !RangeRx.IsMatch(l));
        // An end is kept only when its line has a time.
        DateTime? end = endLine is not null && ReadDateTime(endLine) is var (e, en) && en ? e : null;
        (start, hasTime, end) = ApplyTimes(lines, start, hasTime, end);

        // With no labelled total, the largest amount anywhere in the text is used; Max gives null
        // when no amount was found.
        total ??= lines.SelectMany(l => AmountRx.Matches(l)).Select(m => Num.Parse(m.Groups["v"].Value.Replace(" ", ""))).Where(v => v != null).Max();

        var text = string.Join(" ", lines);
        // A price written per kWh or after a price label overrides the unit-row price.
        decimal? price = priceRow;
        var prm = PriceRx.Match(text);
        var pm = prm.Success ? prm : PriceLabelRx.Match(text);
        if (pm.Success && Num.Parse(pm.Groups["v"].Value) is { } pv)
            price = pm.Groups["u"].Value.ToLowerInvariant() is "ct" or "cent" or "p" ? pv / 100 : pv;
        var cm = ConnectorRx.Match(text);
        var connector = cm is { Success: true } ? cm.Groups["c"].Value == "AC" ? "AC" : "DC" : null;
        // Uses string equality, so lines with the same text as the start or end line are listed as
        // well.
        var used = lines.Where(l => l == startLine || l == endLine || EnergyRx.IsMatch(l) || EvseLabelRx.IsMatch(l) ||
            (TotalRx.IsMatch(l) && AmountRx.IsMatch(l))).ToList();
        return new RecognizedCharge
        {
            Start = start,
            HasTime = hasTime,
            End = end,
            EnergyKWh = energy,
            EnergyAmount = total,
            Amount = total,
            PricePerKWh = price,
            Connector = connector,
            ChargePointId = ReadChargePoint(lines),
            SourceText = string.Join("\n", used)
        };
    }

    // A kWh line with a billing period in it or in the next lines becomes a period with energy and price;
    // a net price is raised by the stated VAT rate
    private static RecognizedPeriod? ReadPeriod(List<string> lines)
    {
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Every line containing "kWh" is a candidate, and the first one with a valid period
            // wins.
            if (Regex.Match(line, @"kWh\)?", RegexOptions.IgnoreCase) is not { Success: true } unit) continue;
            // The period may stand on the kWh line or on any of the three lines after it.
            var block = string.Join(" ", lines.Skip(i).Take(4));
            if (PeriodRx.Match(block) is not { Success: true } p) continue;
            if (ParseDate(p.Groups["from"].Value) is not { } from || ParseDate(p.Groups["to"].Value) is not { } to || to < from) continue;
            var energy = EnergyRx.Match(line) is { Success: true } e ? Num.Parse(e.Groups["v"].Value) : null;
            // Numbers after the unit are read as columns. For "kWh 250,00 0,3500 87,50" with 19 %
            // VAT, the energy is 250.00 and the price is 0.35 × 1.19 = 0.4165.
            var numbers = Regex.Matches(line[(unit.Index + unit.Length)..], @"(?<![\d.,])\d{1,6}(?:[.,]\d{1,6})?(?![\d.,])")
                .Select(m => m.Value).ToList();
            energy ??= numbers.Count > 0 ? Num.Parse(numbers[0]) : null;
            decimal? price = null;
            if (PriceRx.Match(line) is { Success: true } pm && Num.Parse(pm.Groups["v"].Value) is { } pp)
                price = pm.Groups["u"].Value.ToLowerInvariant() is "ct" or "cent" or "p" ? pp / 100 : pp;
            else if (numbers.Skip(1).FirstOrDefault(n => Decimals(n) > 2) is { } q && Num.Parse(q) is { } pr)
            {
                // The rate comes from the first VAT line with a percentage that is not marked as
                // included, or is 0.
                var rate = lines.FirstOrDefault(l => VatRx.IsMatch(l) && PercentRx.IsMatch(l) && !VatIncludedRx.IsMatch(l)) is { } vl
                    ? Num.Parse(PercentRx.Match(vl).Groups["r"].Value) ?? 0 : 0;
                price = Math.Round(pr * (1 + rate / 100), 5);
            }
            return new RecognizedPeriod { From = from, To = to, EnergyKWh = energy, PricePerKWh = price, SourceText = string.Join("\n", lines.Skip(i).Take(3)) };
        }
        return null;
    }

    /// <summary>
    /// A label line whose tokens contain no digits is a row of headings, and the next line holds
    /// one value per heading. Up to two extra leading tokens are merged into the first value.
    /// </summary>
    private static Dictionary<string, string> ReadColumns(List<string> lines)
    {
        var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < lines.Count; i++)
            if (InvoiceNumberLabelRx.IsMatch(lines[i]) || InvoiceDateLabelRx.IsMatch(lines[i]))
            {
                var head = lines[i].Split(' ');
                var vals = lines[i + 1].Split(' ').ToList();
                var pad = vals.Count - head.Length;
                if (head.Length < 2 || pad is < 0 or > 2 || head.Any(h => h.Any(char.IsDigit))) continue;
                // "Rechnungsnummer Rechnungsdatum" over "RE 2025 001 12.05.2025" gives "RE2025001"
                // and "12.05.2025".
                if (pad > 0) { vals[0] = string.Concat(vals.Take(pad + 1)); vals.RemoveRange(1, pad); }
                // TryAdd keeps the first value for each heading, and the heading loses any
                // trailing colon.
                for (var k = 0; k < head.Length; k++) columns.TryAdd(head[k].TrimEnd(':'), vals[k]);
            }
        return columns;
    }

    private static string? ReadInvoiceNumber(List<string> lines, Dictionary<string, string> columns)
    {
        // Column values are returned whole once they match the number pattern and are not dates.
        foreach (var (head, value) in columns)
            if (InvoiceNumberLabelRx.IsMatch(head) && InvoiceNumberValueRx.IsMatch(value) && !DateRx.IsMatch(value))
                return value;
        for (var i = 0; i < lines.Count; i++)
            if (InvoiceNumberLabelRx.Match(lines[i]) is { Success: true } lbl)
                foreach (var cand in new List<string> { lines[i][(lbl.Index + lbl.Length)..] }.Concat(lines.Skip(i + 1).Take(2)))
                    if (InvoiceNumberValueRx.Match(cand.TrimStart(' ', ':', '#', '.')) is { Success: true } v && !DateRx.IsMatch(v.Value))
                        return v.Groups["n"].Value.Replace(" ", "").TrimEnd('.', '-', '/');
        return null;
    }

    private static DateOnly? ReadInvoiceDate(List<string> lines, Dictionary<string, string> columns)
    {
        // The lookup order is column value, a labelled numeric date, a labelled month-name date,
        // any month-name date in the first 60 lines, then a plain date in the first 15 lines.
        foreach (var (head, value) in columns)
            if (InvoiceDateLabelRx.IsMatch(head) && ParseDate(value) is { } d) return d;
        // Numeric or month-name date behind the label ("Rechnungsdatum")
        foreach (var line in lines)
            if (InvoiceDateLabelRx.Match(line) is { Success: true } lbl)
            {
                // The search starts after the label, so a date written before the label on the
                // same line is not taken.
                if (DateRx.Match(line, lbl.Index + lbl.Length) is { Success: true } dm && ParseDate(dm.Value) is { } d) return d;
                if (LongDateRx.Match(line, lbl.Index + lbl.Length) is { Success: true } lm)
                {
                    var month = MonthOf(lm.Groups["mon"].Value);
                    if (month > 0)
                    {
                        var day = int.Parse(lm.Groups["d"].Value, CultureInfo.InvariantCulture);
                        var year = int.Parse(lm.Groups["y"].Value, CultureInfo.InvariantCulture);
                        if (year is > 2000 and < 2100 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
                            return new DateOnly(year, month, day);
                    }
                }
            }
        foreach (var line in lines.Take(60))
            foreach (Match lm in LongDateRx.Matches(line))
            {
                var month = MonthOf(lm.Groups["mon"].Value);
                var day = int.Parse(lm.Groups["d"].Value, CultureInfo.InvariantCulture);
                var year = int.Parse(lm.Groups["y"].Value, CultureInfo.InvariantCulture);
                if (month > 0 && year is > 2000 and < 2100 && day >= 1 && day <= DateTime.DaysInMonth(year, month))
                    return new DateOnly(year, month, day);
            }
        // Otherwise the first plain numeric date among the first lines
        var dateLine = lines.Take(15).FirstOrDefault(l => DateRx.IsMatch(l) && !StartLabelRx.IsMatch(l) && !EndLabelRx.IsMatch(l) && !RangeRx.IsMatch(l) && !HeaderLineRx.IsMatch(l));
        return dateLine != null ? ParseDate(DateRx.Match(dateLine).Value) : null;
    }

    /// <summary>
    /// Returns 0 when no prefix fits, and callers treat 0 as "not a month".
    /// </summary>
    private static int MonthOf(string name)
    {
        var n = name.ToLowerInvariant();
        for (var i = 0; i < MonthNames.Length; i++)
            if (MonthNames[i].Any(prefix => n.StartsWith(prefix, StringComparison.Ordinal)))
                return i + 1;
        return 0;
    }

    private static decimal? ReadTotal(List<string> lines)
    {
        decimal? total = null;
        foreach (var line in lines)
            // An invoice may list several totals ("Total unpaid" plus "Total invoice") — the largest wins
            if (TotalRx.Match(line) is { Success: true } label)
            {
                // Only amounts at or after the label count. A bare trailing amount is used only
                // when the line has no currency-marked amount and the amount lies after the label.
                var amounts = AmountRx.Matches(line).Where(a => a.Index >= label.Index).ToList();
                if (amounts.Count == 0 && TrailingAmountRx.Match(line) is { Success: true } trailing && trailing.Index > label.Index)
                    amounts.Add(trailing);
                foreach (Match m in amounts)
                    if (Num.Parse(m.Groups["v"].Value.Replace(" ", "")) is { } v && (total == null || v > total))
                        total = v;
            }
        return total;
    }

    /// <summary>
    /// Configured issuers come first, longest compacted name first, so a longer name wins over a
    /// shorter one it contains. Next come contract id codes, then the Providers list in order.
    /// </summary>
    private static string? FindIssuer(string text, IEnumerable<string> knownIssuers)
    {
        var known = knownIssuers.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
        var byName = known.OrderByDescending(n => Compact(n).Length).FirstOrDefault(n => ContainsName(text, n));
        if (byName != null) return byName;
        var op = ContractIdRx.Matches(text).Select(m => m.Groups["op"].Value).FirstOrDefault(code => ContractProviders.ContainsKey(code));
        var provider = op != null ? ContractProviders[op] : Array.Find(Providers, p => ContainsName(text, p));
        if (provider == null) return null;
        // A recognized provider is mapped back to the configured issuer whose name contains it or
        // one of its aliases as a word. Otherwise the provider's own name is returned.
        foreach (var candidate in new[] { provider }.Concat(ProviderAliases.GetValueOrDefault(provider) ?? []))
        {
            if (known.FirstOrDefault(n => ContainsWord(n, candidate)) is { } word) return word;
        }
        return provider;
    }

    /// <summary>
    /// Counts the digits after the last ',' or '.': "12,345" gives 3 and "1.234,5" gives 1.
    /// Thousands separators are not told apart from decimal marks.
    /// </summary>
    private static int Decimals(string raw)
    {
        var i = raw.LastIndexOfAny([',', '.']);
        return i < 0 ? 0 : raw.Length - i - 1;
    }

    /// <summary>
    /// Uses the invariant text of the decimal, so trailing zeros kept in its scale count as
    /// decimals.
    /// </summary>
    private static int Decimals(decimal value)
    {
        var s = value.ToString(CultureInfo.InvariantCulture);
        var i = s.IndexOf('.');
        return i < 0 ? 0 : s.Length - i - 1;
    }

    private static DateOnly? ParseDate(string text) =>
        ReadDateTime(text).Item1 is { } d ? DateOnly.FromDateTime(d) : null;

    // Day.month.year or ISO dates, with the first time behind the date (or anywhere in the line)
    private static (DateTime? Date, bool HasTime) ReadDateTime(string line)
    {
        var m = DateRx.Match(line);
        if (!m.Success) return (null, false);
        var y = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
        // Two-digit years are read as 20xx. Years outside 2000–2100, months outside 1–12 and days
        // past the month's end give no date.
        if (y < 100) y += 2000;
        var month = int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture);
        var day = int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture);
        if (y is < 2000 or > 2100 || month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(y, month)) return (null, false);
        var d = new DateTime(y, month, day);
        // A time right after the date is preferred. Failing that, any time on the line is used, so
        // "10:15 12.05.2025" still gets 10:15.
        var t = TimeRx.Match(line, m.Index + m.Length);
        if (!t.Success) t = TimeRx.Match(line);
        return t.Success
            ? (d.AddHours(int.Parse(t.Groups["h"].Value, CultureInfo.InvariantCulture)).AddMinutes(int.Parse(t.Groups["min"].Value, CultureInfo.InvariantCulture)), true)
            : (d, false);
    }

    // A "from … to …" range, then times labelled "(Start)" and "(Ende)" fill in what the date lines left open
    private static (DateTime? Start, bool HasTime, DateTime? End) ApplyTimes(List<string> lines, DateTime? start, bool hasTime, DateTime? end)
    {
        // Only the first range line is used, and the loop stops there.
        foreach (var line in lines)
            if (RangeRx.Match(line) is { Success: true } rg)
            {
                // The range start replaces the start only when there is none yet, or when the
                // start lacks a time and the range gives a time on the same day.
                if (ReadDateTime(rg.Groups["from"].Value) is var (f, fn) && f is { } fd &&
                    (start is not { } s || !hasTime && fn && fd.Date == s.Date))
                { start = fd; hasTime = fn; }
                if (end == null && ReadDateTime(rg.Groups["to"].Value) is var (t, tn) && t is { } td && tn) end = td;
                break;
            }
        if (start is { } day && !hasTime &&
            lines.Select(l => StartTimeRx.Match(l)).FirstOrDefault(m => m.Success) is { } st)
        {
            start = day.Date.AddHours(int.Parse(st.Groups["h"].Value, CultureInfo.InvariantCulture)).AddMinutes(int.Parse(st.Groups["min"].Value, CultureInfo.InvariantCulture));
            hasTime = true;
        }
        // A labelled end time earlier than the start falls on the next day
        if (start is { } started && end == null && hasTime &&
            lines.Select(l => EndTimeRx.Match(l)).FirstOrDefault(m => m.Success) is { } et)
        {
            var e = started.Date.AddHours(int.Parse(et.Groups["h"].Value, CultureInfo.InvariantCulture)).AddMinutes(int.Parse(et.Groups["min"].Value, CultureInfo.InvariantCulture));
            end = e.TimeOfDay < start.Value.TimeOfDay ? e.AddDays(1) : e;
        }
        return (start, hasTime, end);
    }

    // When the charges add up to the stated net total and a separate VAT rate is given, amounts and
    // net prices per kWh are raised by that rate
    private static List<RecognizedCharge> AddInvoiceVat(List<string> lines, List<RecognizedCharge> charges)
    {
        // Every charge needs an amount, otherwise nothing is changed.
        if (charges.Count == 0 || charges.Any(c => c.Amount is null)) return charges;
        var netLine = lines.FirstOrDefault(l => NetTotalRx.IsMatch(l) && (AmountRx.IsMatch(l) || TrailingAmountRx.IsMatch(l)));
        var vatLine = lines.FirstOrDefault(l => VatRx.IsMatch(l) && !VatIncludedRx.IsMatch(l) && PercentRx.IsMatch(l) && AmountRx.IsMatch(l));
        if (netLine == null || vatLine == null) return charges;
        var m = AmountRx.IsMatch(netLine) ? AmountRx.Matches(netLine)[^1] : TrailingAmountRx.Match(netLine);
        if (Num.Parse(m.Groups["v"].Value.Replace(" ", "")) is not { } net || Num.Parse(PercentRx.Match(vatLine).Groups["r"].Value) is not { } rate) return charges;
        // The charge sum may differ from the net total by at most 2 cents per charge. Two charges
        // of 10.00 and 15.00 against a net of 25.00 at 19 % become 11.90 and 17.85.
        if (rate <= 0 || Math.Abs(charges.Sum(c => c.Amount!.Value) - net) > 0.02m * charges.Count) return charges;
        var factor = 1 + rate / 100;
        decimal? Scale(decimal? value) => value is { } x ? Math.Round(x * factor, 2, MidpointRounding.AwayFromZero) : null;
        // The net-price test uses each charge's energy amount before scaling. Amounts are rounded
        // to two places away from zero, and prices to five places.
        return charges.Select(c => c with
        {
            EnergyAmount = Scale(c.EnergyAmount),
            BlockingFee = Scale(c.BlockingFee),
            OtherFees = Scale(c.OtherFees),
            Amount = Scale(c.Amount),
            PricePerKWh = c.PricePerKWh is { } p && IsNetPrice(p, c.EnergyKWh, c.EnergyAmount) ? Math.Round(p * factor, 5) : c.PricePerKWh
        }).ToList();
    }

    // A line that adds VAT, not one that states it as included
    private static bool IsVatLine(string l) => VatRx.IsMatch(l) && !VatIncludedRx.IsMatch(l);

    // Names match as whole words, ignoring spaces, hyphens, underscores, dots and slashes between their
    // letters; names shorter than three letters never match
    private static string Compact(string s) => Regex.Replace(s, @"[\s\-_./]", "");

    private static bool ContainsName(string text, string name)
    {
        var core = Compact(name);
        if (core.Length < 3) return false;
        // Every character of the compacted name may be followed by one optional space, hyphen,
        // underscore or dot in the text, so "Ab-Cd" matches "ab cd". The lookarounds stop a match
        // inside a longer word.
        var pattern = string.Join(@"[\s\-_.]?", core.Select(c => Regex.Escape(c.ToString())));
        return Regex.IsMatch(text, @"(?<![\p{L}\d])" + pattern + @"(?![\p{L}\d])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Regex.Escape writes a space as "\ ", which is turned into an optional space or hyphen. So
    /// the word "Ab Cd" is found in a configured name containing "Ab-Cd".
    /// </summary>
    private static bool ContainsWord(string name, string word) =>
        Regex.IsMatch(name, @"(?<![\p{L}\d])" + Regex.Escape(word).Replace(@"\ ", @"[\s\-]?") + @"(?![\p{L}\d])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
