/*
 * Lets the user link the charges recognised on one invoice to charging sessions, then save the
 * invoice with those links. Loading collects issuer names, reads the stored invoice or the import
 * text and parses it. BuildRowsAsync then picks a date window, fills Options with candidate
 * sessions and has Propose or ProposePeriod fill Rows. Every change to a row reruns
 * UpdateSelection, which totals the picked sessions and calls CheckPrices to compare invoice
 * prices with the active price list. Save checks the form, asks for confirmation, releases
 * sessions taken off the invoice and links the chosen ones in a single SaveChanges.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>A session the user can pick for a charge row.</summary>
public sealed record SessionOption(ChargingSession? Session, string Label, string? OtherInvoice);

/// <summary>
/// Rows list: one per charge, mapped onto a session the user picks from a dropdown. A session
/// is only ever reachable through one charge, so rows preselect 1:1 and picking a used session
/// is refused. Charges without a session, and sessions without a charge, are still offered.
/// </summary>
public partial class InvoiceLinkWindow : Window
{
    /// <summary>
    /// Set only by the import constructor; Save uses it to create a new invoice when _invoiceId is
    /// null.
    /// </summary>
    private readonly InvoiceImport? _import;
    /// <summary>
    /// Null for an unsaved import; Save sets it to the stored id, and the code uses it to tell
    /// sessions already on this invoice from sessions on other invoices.
    /// </summary>
    private int? _invoiceId;
    private string _fileName = "";
    /// <summary>
    /// Extracted invoice text; it stays null when a saved invoice's file can't be read, and parsing
    /// then runs on an empty string.
    /// </summary>
    private InvoiceText? _text;
    private List<string> _issuers = [];
    /// <summary>
    /// Active price list entries with their versions, no-tracking; reloaded after prices are
    /// written so CheckPrices compares against fresh values.
    /// </summary>
    private List<PriceEntry> _priceEntries = [];
    /// <summary>
    /// Result of the last CheckPrices run, which TakePrices_Click writes to the price list.
    /// </summary>
    private List<PriceProposal> _proposals = [];
    private RecognizedInvoice? _recognized;

    /// <summary>Import — a new invoice, not saved yet.</summary>
    public InvoiceLinkWindow(InvoiceImport import) : this()
    {
        // An import already carries its text, so LoadAsync only needs to parse it and doesn't read
        // the file again.
        _import = import;
        _fileName = import.FileName;
        _text = import.Text;
    }

    /// <summary>A saved invoice — to add sessions or change the links.</summary>
    public InvoiceLinkWindow(int invoiceId) : this()
    {
        _invoiceId = invoiceId;
    }

    public ObservableCollection<LinkRow> Rows { get; } = [];
    /// <summary>
    /// Item source shared by every row's dropdown; after BuildRowsAsync, index 0 is the "none"
    /// choice that rows without a session point to.
    /// </summary>
    public ObservableCollection<SessionOption> Options { get; } = [];
    /// <summary>
    /// Read once per window; later changes to the edit right don't affect an open window.
    /// </summary>
    public bool CanEdit { get; } = AppState.CanEditSessions;

    /// <summary>
    /// Both public constructors chain here, so the UI wiring happens once whichever one is used.
    /// </summary>
    private InvoiceLinkWindow()
    {
        InitializeComponent();
        DataContext = this;
        // Subscribed before any row exists, so every row added later gets its PropertyChanged
        // handler.
        Rows.CollectionChanged += Rows_CollectionChanged;
        Loc.ApplyHeaders(LinkGrid);
        SaveButton.IsEnabled = CanEdit;
        AddRowButton.IsEnabled = CanEdit;
        RecognizeButton.IsEnabled = CanEdit;
        IssuerBox.IsEnabled = CanEdit;
        NumberBox.IsReadOnly = !CanEdit;
        DateBox.IsReadOnly = !CanEdit;
        // The handler is async void, so errors from loading are caught here and shown instead of
        // being thrown on the dispatcher.
        Loaded += async (_, _) =>
        {
            try { await LoadAsync(); }
            catch (Exception ex) { ErrorText.Text = ex.GetBaseException().Message; }
        };
    }

    private async Task LoadAsync()
    {
        // One context serves the whole load, including BuildRowsAsync, and is disposed when
        // loading ends.
        await using var db = AppState.NewDb();
        var cardNames = await db.Cards.AsNoTracking().Select(c => c.Name).ToListAsync();
        var networkNames = await db.Networks.AsNoTracking().Select(n => n.Name).ToListAsync();
        // Card and network names merge into one case-insensitive list without blanks: a card "Abc"
        // and a network "ABC" give one entry, and the card spelling wins because cards come first.
        _issuers = cardNames.Concat(networkNames)
            .Where(n => n.Trim().Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n)
            .ToList();
        IssuerBox.ItemsSource = _issuers;

        Invoice? stored = null;
        if (_invoiceId is int id)
        {
            var tenantId = AppState.TenantId;
            // The tenant filter makes an invoice from another tenant count as missing, so loading
            // stops with the save-failed message.
            stored = await db.Invoices.AsNoTracking().FirstOrDefaultAsync(i => i.Id == id && i.TenantId == tenantId);
            if (stored is null)
            {
                ErrorText.Text = Loc.T("M_SaveFailed");
                return;
            }

            _fileName = stored.FileName;
            IssuerBox.Text = stored.Issuer;
            NumberBox.Text = stored.InvoiceNumber;
            // For a saved invoice the stored fields fill the boxes, and the parse below does not
            // overwrite them.
            DateBox.Text = stored.InvoiceDate?.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            SummaryText.Text = Loc.T("IN_Reading");
            // Reads the stored file and extracts its text again, so the lines can be recognised
            // anew each time the window opens.
            var file = await InvoiceStore.ReadAsync(db, id, tenantId);
            _text = file is null ? null : await InvoiceReader.ReadAsync(file.Value.Bytes, file.Value.FileName);
        }

        FileText.Text = _fileName;
        // The issuer list is passed so the parser can recognise one of the known names; a null
        // text is parsed as empty.
        _recognized = InvoiceParser.Parse(_text?.Text ?? "", _issuers);
        // Recognised header values prefill the boxes only for a new import.
        if (stored is null)
        {
            IssuerBox.Text = _recognized.Issuer ?? "";
            NumberBox.Text = _recognized.InvoiceNumber ?? "";
            DateBox.Text = _recognized.InvoiceDate?.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
        await BuildRowsAsync(db);
    }

    /// <summary>
    /// The window's rows: sessions in the invoice's period and sessions already linked to this
    /// invoice. The matches found are preselected.
    /// </summary>
    private async Task BuildRowsAsync(EvDbContext db)
    {
        // With no recognised data this is empty, and Propose then only adds rows for sessions
        // already on the invoice or a free row.
        List<RecognizedCharge> charges = _recognized?.Charges ?? [];
        var invoiceId = _invoiceId;
        var dates = charges.Where(c => c.Start is not null).Select(c => c.Start!.Value.Date).ToList();

        DateTime from;
        DateTime to;
        // The window is chosen in order: billed period, charge dates, invoice date, otherwise the
        // last three months. A period from the 1st to the 31st gives from the 1st at midnight up
        // to, but not including, the next day.
        if (_recognized?.Period is { } period)
        {
            from = period.From.ToDateTime(TimeOnly.MinValue);
            to = period.To.ToDateTime(TimeOnly.MinValue).AddDays(1);
        }
        else if (dates.Count > 0)
        {
            // Two days of slack before and three after the charge dates: charges on the 5th and
            // the 20th search from the 3rd up to, but not including, the 23rd.
            from = dates.Min().AddDays(-2);
            to = dates.Max().AddDays(3);
        }
        else if (TryInvoiceDate(out var billed) && billed is not null)
        {
            from = billed.Value.ToDateTime(TimeOnly.MinValue).AddMonths(-2);
            to = billed.Value.ToDateTime(TimeOnly.MinValue).AddDays(1);
        }
        else
        {
            from = DateTime.Today.AddMonths(-3);
            to = DateTime.Today.AddDays(1);
        }

        // Besides the window, sessions already on this invoice are always loaded whatever their
        // date; && binds tighter than ||, so the invoice test stands alone.
        var pool = await AppState.VisibleSessions(db, false)
            .AsNoTracking()
            .Include(s => s.Vehicle)
            .Where(s => s.StartedAt >= from && s.StartedAt < to || invoiceId != null && s.InvoiceId == invoiceId)
            .OrderBy(s => s.StartedAt)
            .ToListAsync();
        // Ids of the other invoices that pool sessions belong to, so each option can name the
        // invoice it would be taken from.
        var otherIds = pool.Where(s => s.InvoiceId is not null && s.InvoiceId != invoiceId).Select(s => s.InvoiceId!.Value).Distinct().ToList();
        // The query is skipped when no session is held elsewhere; ids missing from the result are
        // labelled "#id" by NewOption.
        var others = otherIds.Count == 0
            ? new Dictionary<int, string>()
            : (await db.Invoices.AsNoTracking()
                .Where(i => otherIds.Contains(i.Id))
                .Select(i => new { i.Id, i.Issuer, i.InvoiceNumber, i.InvoiceDate })
                .ToListAsync())
                .ToDictionary(i => i.Id, i => InvoiceLabel.Of(i.Issuer, i.InvoiceNumber, i.InvoiceDate));

        // Active list prices, to spot invoice prices that differ from them.
        _priceEntries = await db.PriceEntries
            .AsNoTracking()
            .Include(p => p.Versions)
            .Where(p => p.IsActive)
            .ToListAsync();

        // Options are rebuilt on every recognition, and the "none" entry goes in first so it sits
        // at index 0.
        Options.Clear();
        Options.Add(new SessionOption(null, Loc.T("IN_None"), null));
        foreach (var session in pool)
        {
            Options.Add(NewOption(session, others));
        }

        // An invoice billing a period gets one row per fitting session; otherwise rows follow the
        // recognised charges.
        if (_recognized?.Period is { } detected)
        {
            ProposePeriod(detected);
        }
        else
        {
            Propose(charges);
        }
        UpdateSummary();
    }

    /// <summary>
    /// Builds the dropdown label from start, energy, cost, card and network, and vehicle, joined by
    /// " · ". A session held by another invoice gets a trailing ⚠, and that invoice's label goes
    /// into OtherInvoice.
    /// </summary>
    private SessionOption NewOption(ChargingSession session, IReadOnlyDictionary<int, string> otherInvoices)
    {
        var parts = new List<string> { session.StartedAt.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) };
        parts.Add(Num.Format(session.EnergyKWh, 3, 0) + " kWh");
        parts.Add(Money.Format(session.TotalCost, session.Currency));
        // Empty names are dropped and equal ones merged, so card "X" with network "X" shows a
        // single "X".
        var card = string.Join(" / ", new[] { session.CardName, session.NetworkName }.Where(n => n.Length > 0).Distinct());
        if (card.Length > 0)
        {
            parts.Add(card);
        }
        if (session.Vehicle is not null)
        {
            parts.Add(session.Vehicle.DisplayName);
        }
        string? other = null;
        // A session with no invoice or on this invoice keeps OtherInvoice null; only sessions of
        // other invoices are flagged.
        if (session.InvoiceId is int oid && oid != _invoiceId)
        {
            other = otherInvoices.TryGetValue(oid, out var label) ? label : $"#{oid}";
        }
        return new SessionOption(
            session, string.Join(" · ", parts) + (other == null ? "" : " ⚠"), other);
    }

    /// <summary>
    /// chosen runs in step with charges and is filled by up to two matching passes; a slot left
    /// null means the charge found no session.
    /// </summary>
    private void Propose(List<RecognizedCharge> charges)
    {
        Rows.Clear();
        var pool = Options.Where(o => o.Session is not null).ToList();
        var chosen = new SessionOption?[charges.Count];
        // A blank issuer box reaches the matcher as null.
        var issuer = string.IsNullOrWhiteSpace(IssuerBox.Text) ? null : IssuerBox.Text.Trim();

        // Each pass matches only the charges still open against sessions no earlier pass took, so
        // no session is chosen for two charges.
        void Take(IEnumerable<SessionOption> candidates)
        {
            var open = Enumerable.Range(0, charges.Count).Where(index => chosen[index] is null).ToList();
            var taken = chosen.Where(c => c is not null).Select(c => c!.Session!.Id).ToHashSet();
            var free = candidates.Where(o => !taken.Contains(o.Session!.Id)).ToList();
            // The loop below reads matches by the same index as open, so it relies on Match
            // returning one result per open charge in that order.
            var matches = InvoiceMatcher.Match(
                open.Select(index => charges[index]).ToList(), free.Select(o => o.Session!).ToList(), issuer, _invoiceId);
            for (var index = 0; index < open.Count; index++)
            {
                if (matches[index].Session is { } match)
                {
                    // The matched session is mapped back to its entry in Options by id, so the row
                    // selects that same option object.
                    chosen[open[index]] = free.First(o => o.Session!.Id == match.Id);
                }
            }
        }

        // Sessions that this same line already linked to this invoice take their places before
        // the matches — so re-reading the invoice does not move a charge away when the same
        // amounts matched in another order.
        if (_invoiceId is int id)
        {
            Take(pool.Where(o => o.Session!.InvoiceId == id));
        }
        // Then only sessions without an invoice are matched.
        Take(pool.Where(o => o.Session!.InvoiceId is null));

        // Take leaves null only for charges the invoice matched to no session.
        for (var i = 0; i < charges.Count; i++)
        {
            // Each charge gets a row; unmatched ones start on the "none" option and carry no
            // period price.
            Rows.Add(new LinkRow(charges[i], null) { Selected = chosen[i] ?? Options[0] });
        }

        // Sessions already on this invoice that no charge picked still get a row of their own.
        var used = chosen.Where(c => c != null).Select(c => c!.Session!.Id).ToHashSet();
        // Runs only for a saved invoice, so an import never gets these extra rows.
        foreach (var option in pool.Where(o => _invoiceId is not null && o.Session!.InvoiceId == _invoiceId && !used.Contains(o.Session.Id)))
        {
            Rows.Add(new LinkRow(null, null) { Selected = option });
        }

        // A bill can open with no usable charge text (scan, scanned PDF without OCR). Still give
        // the user a free row to attach a session to.
        if (Rows.Count == 0)
        {
            Rows.Add(new LinkRow(null, null) { Selected = Options[0] });
        }
    }

    /// <summary>
    /// An invoice that bills a period rather than single charges: every session of the period that
    /// no other invoice holds and whose card or network is the issuer gets a row, priced at the
    /// period's price per kWh.
    /// </summary>
    private void ProposePeriod(RecognizedPeriod period)
    {
        Rows.Clear();
        // An empty issuer matches nothing, and the placeholder row below is then the only row.
        var issuer = Squash(IssuerBox.Text);
        // Sessions held by another invoice are left out; sessions on this invoice or none are
        // offered when their squashed card or network name equals the squashed issuer.
        foreach (var option in Options.Where(o => o.Session is { } s && o.OtherInvoice is null && issuer.Length > 0
                     && (Squash(s.CardName) == issuer || Squash(s.NetworkName) == issuer)))
        {
            // The period's price travels with the row, for CheckPrices and for Save to apply to
            // the session.
            Rows.Add(new LinkRow(null, period.PricePerKWh) { Selected = option });
        }
        if (Rows.Count == 0)
        {
            Rows.Add(new LinkRow(null, period.PricePerKWh) { Selected = Options[0] });
        }
    }

    /// <summary>
    /// Names only differ by spacing in some PDFs ("TESLA POINT CS" vs "Teslapoint CS") — compare
    /// them flattened.
    /// </summary>
    private static string Squash(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text ?? "", @"[\s\-_.]", "").ToLowerInvariant();

    /// <summary>
    /// Clear raises a reset with no NewItems, hence the empty fallback; the totals are still
    /// recomputed at the end.
    /// </summary>
    private void Rows_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        foreach (LinkRow row in e.NewItems ?? Array.Empty<LinkRow>())
        {
            row.PropertyChanged += (_, args) =>
            {
                // Only a change to Include or Selected affects the totals and price proposals, so
                // other property changes don't recompute them.
                if (args.PropertyName is nameof(LinkRow.Include) or nameof(LinkRow.Selected))
                {
                    UpdateSelection();
                }
            };
        }
        // Runs on every add, so filling the rows recomputes the totals once for each row.
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        // A session picked in two rows is counted once here; Save refuses that case outright.
        var chosen = Rows.Where(r => r.Include && r.Selected?.Session is not null)
                         .Select(r => r.Selected!.Session!).DistinctBy(s => s.Id).ToList();
        var text = Loc.F("IN_Selected", chosen.Count, Num.Format(chosen.Sum(s => s.EnergyKWh), 3, 3), Num.Format(chosen.Sum(s => s.TotalCost), 2, 2));
        // For a period invoice the picked energy is compared with the billed energy: picking 120.5
        // kWh against 120 shows +0.5, and a gap under 0.001 counts as a match.
        if (_recognized?.Period?.EnergyKWh is { } energy)
        {
            var diff = chosen.Sum(s => s.EnergyKWh) - energy;
            text += " · " + (Math.Abs(diff) < 0.001m ? Loc.T("IN_Matches") : Loc.F("IN_DiffKwh", (diff > 0 ? "+" : "") + Num.Format(diff, 3, 3)));
        }
        SelectionText.Text = text;
        CheckPrices();
    }

    /// <summary>
    /// For each included row whose session has a network, takes the line price or period price and
    /// looks up the list price valid on the session's day; differing or missing list prices become
    /// proposals.
    /// </summary>
    private void CheckPrices()
    {
        var proposals = new Dictionary<(int NetworkId, int? CardId, ConnectorType? Connector, decimal Price), PriceProposal>();
        foreach (var row in Rows.Where(r => r.Include && r.Selected?.Session?.NetworkId != null))
        {
            var session = row.Selected!.Session!;
            // Rows without a positive invoice price propose nothing.
            if ((row.Charge?.PricePerKWh ?? row.PeriodPrice) is not { } price || price <= 0)
            {
                continue;
            }
            price = Math.Round(price, 5);
            var day = DateOnly.FromDateTime(session.StartedAt);
            var current = PriceListService.Find(_priceEntries, session.NetworkId!.Value, session.CardId, session.Connector, day);
            // No proposal when the list price lies within 0.0001 of the invoice price, or when its
            // currency differs from the session's, since the two can't be compared.
            if (current is not null && (current.Version.Currency != session.Currency || Math.Abs(current.Version.PricePerKWh - price) < 0.0001m))
            {
                continue;
            }

            // When a list entry covers the session, the proposal keeps that entry's card and
            // connector scope; without one the card comes from the session and the connector stays
            // null.
            var connector = current?.Entry.Connector;
            var cardId = current is not null ? current.Entry.CardId : session.CardId;
            var key = (session.NetworkId.Value, cardId, connector, price);
            // Per scope and price, the earliest session day wins: a proposal from the 3rd is kept
            // over one from the 10th, and a later row with an earlier day replaces it.
            if (proposals.TryGetValue(key, out var existing) && existing.From <= day)
            {
                continue;
            }
            proposals[key] = new PriceProposal(session.NetworkId.Value, session.NetworkName, cardId,
                cardId is null ? Loc.T("All") : session.CardName, connector, session.Currency, price,
                current?.Version.PricePerKWh, day, current?.Entry);
        }
        _proposals = proposals.Values.OrderBy(p => p.Network).ThenBy(p => p.From).ToList();
        PricePanel.Visibility = _proposals.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Everyone sees the differences; only a system admin gets the button that writes them.
        PriceButton.Visibility = AppState.IsSystemAdmin ? Visibility.Visible : Visibility.Collapsed;
        PriceText.Text = string.Join("\n", _proposals.Select(p => Loc.F(
            p.ListPrice is null ? "IN_PriceNew" : "IN_PriceDiffers",
            p.Network + " / " + p.Card + (p.Connector is { } c ? $" / {c}" : ""),
            Num.Format(p.Price, 5, 2), p.ListPrice is decimal old ? Num.Format(old, 5, 2) : "",
            p.From.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture), Money.Symbol(p.Currency))));
    }

    /// <summary>
    /// Writes every current proposal as a price version after confirmation, then checks the rows
    /// again against the updated list.
    /// </summary>
    private async void TakePrices_Click(object sender, RoutedEventArgs e)
    {
        // The admin right is checked again here, not only through the button's visibility.
        if (!AppState.IsSystemAdmin || _proposals.Count == 0)
        {
            return;
        }
        if (MessageBox.Show(this, Loc.F("IN_PriceConfirm", _proposals.Count) + "\n\n" + PriceText.Text,
            Loc.T("IN_Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            await using var db = AppState.NewDb();
            foreach (var proposal in _proposals)
            {
                PriceEntry? entry = null;
                if (proposal.Entry is { } listed)
                {
                    // The cached entries are no-tracking, so the listed entry is reloaded with its
                    // versions into this context to be changed.
                    entry = await db.PriceEntries.Include(p => p.Versions)
                        .FirstOrDefaultAsync(p => p.Id == listed.Id);
                }
                // Proposals for one scope that no entry covers share the entry the first of them
                // adds, so each further price becomes a version of it.
                entry ??= db.PriceEntries.Local.FirstOrDefault(p => db.Entry(p).State == EntityState.Added
                    && p.NetworkId == proposal.NetworkId && p.CardId == proposal.CardId && p.Connector == proposal.Connector);
                // A new entry carries a note naming the invoice file it came from.
                if (entry is null)
                {
                    entry = new PriceEntry { NetworkId = proposal.NetworkId, CardId = proposal.CardId,
                        Connector = proposal.Connector, Notes = Loc.F("IN_PriceNote", FileText.Text) };
                    db.PriceEntries.Add(entry);
                }
                // Fees of the tariff valid on that day are copied into a new version, so only the
                // kWh price changes.
                var tariff = PriceListService.VersionAt(entry, proposal.From);
                // A version starting on the same day is updated in place rather than added twice.
                var version = entry.Versions.FirstOrDefault(v => v.ValidFrom == proposal.From);
                if (version is null)
                {
                    version = new PriceVersion { ValidFrom = proposal.From, Currency = proposal.Currency,
                        SessionFee = tariff?.SessionFee ?? 0, BlockingFeePerHour = tariff?.BlockingFeePerHour ?? 0,
                        BlockingFreeMinutes = tariff?.BlockingFreeMinutes ?? 0, ParkingFeePerHour = tariff?.ParkingFeePerHour ?? 0 };
                    entry.Versions.Add(version);
                }
                version.PricePerKWh = proposal.Price;
            }
            await db.SaveChangesAsync();
            // After the reload, proposals that now equal the list price drop out.
            _priceEntries = await db.PriceEntries.AsNoTracking().Include(p => p.Versions)
                .Where(p => p.IsActive).ToListAsync();
            CheckPrices();
            AppState.RaiseMasterDataChanged();
        }
        catch (Exception ex)
        {
            ErrorText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// ListPrice null means no list entry covered the session; Entry is the covering entry that
    /// TakePrices_Click updates.
    /// </summary>
    private sealed record PriceProposal(int NetworkId, string Network, int? CardId, string Card,
        ConnectorType? Connector, string Currency, decimal Price, decimal? ListPrice, DateOnly From, PriceEntry? Entry);

    private void UpdateSummary()
    {
        var parts = new List<string>();
        if (_recognized?.Period is { } period)
        {
            parts.Add(Loc.F("IN_Period", period.From.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture), period.To.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)));
            if (period.EnergyKWh is decimal energy)
            {
                parts.Add(Num.Format(energy, 3, 3) + " kWh");
            }
        }
        else
        {
            parts.Add(Loc.F("IN_ChargesFound", _recognized?.Charges.Count ?? 0));
        }
        if (_recognized?.Total is decimal total)
        {
            parts.Add(Loc.F("IN_TotalOnInvoice", Num.Format(total, 2, 2)));
        }
        // The source note is empty when there is no text, and the join below drops empty parts.
        parts.Add(_text is null ? "" : _text.OcrUnavailable ? Loc.T("IN_OcrUnavailable") : _text.FromOcr ? Loc.T("IN_SourceOcr") : Loc.T("IN_SourceText"));
        SummaryText.Text = string.Join(" · ", parts.Where(p => p.Length > 0));
        // An invoice with neither charges nor a period shows a hint: OCR unavailable or no charges
        // found.
        if (_recognized is { Charges.Count: 0, Period: null })
        {
            ErrorText.Text = Loc.T(_text?.OcrUnavailable == true ? "IN_OcrUnavailable" : "IN_NoCharges");
        }
    }

    /// <summary>
    /// Returns false only for text that is not empty and is not a day.month.year date with a
    /// four-digit year; leading zeros are optional.
    /// </summary>
    private bool TryInvoiceDate(out DateOnly? date)
    {
        date = null;
        var text = DateBox.Text.Trim();
        if (text.Length == 0)
        {
            return true; // An empty date is allowed.
        }
        if (!DateOnly.TryParseExact(text, ["d.M.yyyy", "dd.MM.yyyy"],
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
        {
            return false;
        }
        date = parsed;
        return true;
    }

    /// <summary>
    /// A saved invoice is opened through its stored file; an import is shown from the bytes kept in
    /// memory.
    /// </summary>
    private async void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        if (_invoiceId is int id)
        {
            await InvoiceFiles.OpenAsync(id, this);
        }
        else if (_import is not null)
        {
            new InvoiceViewerWindow(null, _import.FileName, _import.Content, Loc.T("IN_Title")) { Owner = this }.Show();
        }
    }

    private void AddRow_Click(object sender, RoutedEventArgs e)
    {
        // A free row without a charge, starting on the "none" option for the user to pick a
        // session.
        var row = new LinkRow(null, null) { Selected = Options[0] };
        Rows.Add(row);
        LinkGrid.ScrollIntoView(row);
    }

    /// <summary>
    /// Rebuilds all rows from the existing recognition using the current issuer and date boxes;
    /// rows picked by hand are replaced.
    /// </summary>
    private async void Recognize_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        try
        {
            await using var db = AppState.NewDb();
            await BuildRowsAsync(db);
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Creates a session from a recognised invoice line and selects it in that line.
    /// </summary>
    private async void CreateSession_Click(object sender, RoutedEventArgs e)
    {
        // Only rows of a recognised charge with a start time can create a session.
        if (!CanEdit || (sender as FrameworkElement)?.DataContext is not LinkRow { Charge: { Start: DateTime start } charge } row)
        {
            return;
        }
        // The new session is prefilled with the line's values, the issuer and this invoice's id.
        var prefill = new SessionPrefill(
            start,
            charge.EnergyKWh, charge.PricePerKWh, charge.EnergyAmount, charge.BlockingFee, charge.BlockingMinutes, charge.OtherFees,
            charge.Connector, charge.ChargePointId,
            string.IsNullOrWhiteSpace(IssuerBox.Text) ? null : IssuerBox.Text.Trim(),
            _invoiceId);
        var editor = new SessionEditWindow(null, null, prefill) { Owner = this };
        // A cancelled editor or a missing saved id leaves the row unchanged.
        if (editor.ShowDialog() != true || editor.SavedId is not int newId)
        {
            return;
        }
        try
        {
            await using var db = AppState.NewDb();
            // The saved session is reloaded with its vehicle so its label can be built like the
            // others.
            var session = await AppState.VisibleSessions(db, false).AsNoTracking().Include(s => s.Vehicle)
                .FirstOrDefaultAsync(s => s.Id == newId);
            if (session is null)
            {
                return;
            }
            // Shown as belonging to this invoice; saving the invoice links it.
            session.InvoiceId = _invoiceId;
            // The session counts as this invoice's, so no other-invoice labels are needed.
            var option = NewOption(session, new Dictionary<int, string>());
            Options.Add(option);
            row.Selected = option;
            // The session already holds the line's values from the editor, so Save doesn't copy
            // them again.
            row.TakeValues = false;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.GetBaseException().Message;
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = "";
        if (!CanEdit)
        {
            return;
        }
        // Only a malformed date blocks saving; an empty box saves the invoice without a date.
        if (!TryInvoiceDate(out var date))
        {
            ErrorText.Text = Loc.F("M_Invalid", Loc.T("IN_Date"));
            return;
        }
        var issuer = IssuerBox.Text.Trim();
        // Issuers are cut to 100 characters; charge point ids get the same cap below.
        if (issuer.Length > 100)
        {
            issuer = issuer[..100];
        }
        var linked = Rows.Where(r => r.Include && r.Selected?.Session is not null).ToList();
        // The same session in two included rows blocks saving; the message names the first such
        // session.
        var duplicate = linked.GroupBy(r => r.Selected!.Session!.Id).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            ErrorText.Text = Loc.F("IN_DoubleSession", duplicate.First().Selected!.Label);
            return;
        }

        // Sessions now on this invoice that no included row keeps; Save releases them.
        var unlinked = _invoiceId is int currentId
            ? Options.Count(o => o.Session?.InvoiceId == currentId && linked.All(r => r.Selected!.Session!.Id != o.Session.Id))
            : 0;
        // Included sessions that currently belong to another invoice and will move to this one.
        var moves = linked.Count(r => r.Selected!.OtherInvoice is not null);
        // Charge rows left without an included session stay open on the invoice.
        var unmatched = Rows.Count(r => r.Charge is not null && !(r.Include && r.Selected?.Session is not null));
        var confirm = Loc.F("IN_ConfirmText", linked.Count);
        if (moves > 0)
        {
            confirm += "\n" + Loc.F("IN_ConfirmMove", moves);
        }
        if (unlinked > 0)
        {
            confirm += "\n" + Loc.F("IN_ConfirmUnlink", unlinked);
        }
        if (unmatched > 0)
        {
            confirm += "\n" + Loc.F("IN_ConfirmOpen", unmatched);
        }
        if (MessageBox.Show(this, confirm, Loc.T("IN_Title"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            await using var db = AppState.NewDb();
            var tenantId = AppState.TenantId;
            Invoice invoice;
            if (_invoiceId is int id)
            {
                // Loaded tracked, so the header changes below are saved.
                var found = await db.Invoices.FirstOrDefaultAsync(i => i.Id == id && i.TenantId == tenantId);
                if (found is null)
                {
                    ErrorText.Text = Loc.T("M_SaveFailed");
                    return;
                }
                invoice = found;
            }
            else
            {
                if (_import is null)
                {
                    return;
                }
                // Long file names keep their last 260 characters, so the extension survives.
                var importName = _import.FileName.Length <= 260 ? _import.FileName : _import.FileName[^260..];
                invoice = new Invoice
                {
                    TenantId = tenantId,
                    FileName = importName,
                    Content = _import.Content,
                    Sha256 = _import.Sha256,
                    UploadedAt = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified),
                };
                // With a file store configured the bytes go there and the database keeps only the
                // path; otherwise they stay in the database.
                if (await InvoiceStore.RootAsync(db) is { } root)
                {
                    // With a store, WriteAsync returns the file's path and the database copy of
                    // the bytes is emptied.
                    invoice.StoragePath = await InvoiceStore.WriteAsync(
                        root, tenantId, date, _import.Sha256, importName, _import.Content);
                    invoice.Content = Array.Empty<byte>();
                }
                db.Invoices.Add(invoice);
            }

            invoice.Issuer = issuer;
            invoice.InvoiceNumber = NumberBox.Text.Trim();
            invoice.InvoiceDate = date;

            // Sessions taken off this invoice are released; the chosen ones are linked to it.
            var ids = linked.Select(r => r.Selected!.Session!.Id).ToList();
            // Loads the chosen sessions and every session now on this invoice, tracked, so
            // releases and new links are saved together.
            var sessions = await AppState.VisibleSessions(db, false)
                .Where(s => ids.Contains(s.Id) || _invoiceId != null && s.InvoiceId == _invoiceId)
                .ToListAsync();
            foreach (var session in sessions.Where(s => !ids.Contains(s.Id)))
            {
                session.InvoiceId = null;
            }
            foreach (var row in linked)
            {
                var session = sessions.FirstOrDefault(s => s.Id == row.Selected!.Session!.Id);
                if (session is null)
                {
                    continue;
                }
                // Setting the navigation lets a new invoice's id reach the session on the same
                // save.
                session.Invoice = invoice;
                if (row.TakeChargePoint && (row.Charge?.ChargePointId) is { } chargePoint)
                {
                    // The charge point id from the invoice is taken over only when it was found:
                    // the field is not overwritten with an empty one.
                    session.ChargePointId = chargePoint.Length > 100 ? chargePoint[..100] : chargePoint;
                }
                // The line's values are copied when the row asks for it; period rows instead get
                // the period price applied to their energy.
                if (row.TakeValues && row.Charge is { } charge)
                {
                    TakeValues(session, charge);
                }
                else if (row.TakeValues && row.PeriodPrice is { } period && period > 0)
                {
                    session.PricePerKWhNominal = Math.Round(period, 5);
                    // For example 20 kWh at 0.39 per kWh gives a charging cost of 7.80.
                    session.ChargeCost = Money.Round(session.EnergyKWh * session.PricePerKWhNominal);
                }
            }
            await db.SaveChangesAsync();
            // Now known even for a new invoice, since SaveChangesAsync filled in its id.
            _invoiceId = invoice.Id;
            // Setting DialogResult closes the dialog and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ErrorText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message;
        }
    }

    /// <summary>
    /// Copies the values of a recognised invoice line into the session: energy, price, blocking,
    /// other fees and the charging cost.
    /// </summary>
    private static void TakeValues(ChargingSession session, RecognizedCharge charge)
    {
        // Each session field is overwritten only when the line has a value; zero or missing energy
        // and price keep the session's own.
        if (charge.EnergyKWh is decimal energy && energy > 0)
        {
            session.EnergyKWh = Math.Round(energy, 3);
        }
        if (charge.PricePerKWh is decimal price && price > 0)
        {
            session.PricePerKWhNominal = Math.Round(price, 5);
        }
        if (charge.BlockingFee is decimal blockingFee)
        {
            session.BlockingFee = Money.Round(blockingFee);
            if (charge.BlockingMinutes is int minutes && minutes > 0)
            {
                session.BlockingMinutes = minutes;
                // The hourly rate comes from the fee and its minutes: 2.00 for 30 minutes gives
                // 4.00 per hour.
                session.BlockingFeePerHour = Math.Round(blockingFee * 60m / minutes, 5);
            }
        }
        if (charge.OtherFees is decimal other)
        {
            session.SessionFee = Money.Round(other);
        }
        // When the line lists no separate blocking or other fees and its energy amount equals its
        // total, that amount includes the session's fees, so they are subtracted: 10.00 less 0.50
        // and 1.00 leaves 8.50, never below zero.
        if (charge.EnergyAmount is decimal amount && amount >= 0)
        {
            var fees = charge.BlockingFee is null && charge.OtherFees is null && charge.EnergyAmount == charge.Amount
                ? session.SessionFee + session.BlockingFee : 0m;
            session.ChargeCost = Money.Round(Math.Max(0, amount - fees));
        }
        else if (charge.PricePerKWh is not null)
        {
            // Without an energy amount, the cost is worked out from the session's energy and
            // price.
            session.ChargeCost = Money.Round(session.EnergyKWh * session.PricePerKWhNominal);
        }
    }
}
