/*
 * A dialog for editing price entries, each keyed by a charging network, an optional card and an
 * optional connector, and each owning a list of dated price versions. On load it reads networks,
 * cards and entries with their versions through one context that lives as long as the window and
 * is disposed on close. Selecting an entry copies its values into the combo boxes and into text
 * rows in the grid. Commit parses those rows back into the tracked entity before the selection
 * moves, a new entry is added, or the window saves. Nothing reaches the database until Save_Click
 * calls SaveChangesAsync.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Dialogs;

public partial class PriceListWindow : Window
{
    /// <summary>
    /// One context tracks every loaded, added and removed entry, so edits made across several
    /// entries pile up and are written together by Save_Click.
    /// </summary>
    private readonly EvDbContext _db = AppState.NewDb();
    private readonly ObservableCollection<PriceEntryItem> _entries = [];
    private readonly ObservableCollection<PriceVersionRow> _rows = [];
    private readonly List<ConnectorChoice> _connectors;
    private List<ChargingNetwork> _networks = [];
    private List<CardChoice> _cards = [];

    private PriceEntryItem? _current;
    /// <summary>
    /// Set while the code changes EntryList's items or selection itself, so
    /// EntryList_SelectionChanged ignores those events instead of committing or reloading.
    /// </summary>
    private bool _switching;

    public PriceListWindow()
    {
        InitializeComponent();
        Loc.ApplyHeaders(VersionGrid);
        CurrencyColumn.ItemsSource = Currencies.Supported;

        _connectors =
        [
            new ConnectorChoice(null, Loc.T("PL_BothConnectors")),
            new ConnectorChoice(ConnectorType.AC, "AC"),
            new ConnectorChoice(ConnectorType.DC, "DC")
        ];
        ConnectorBox.ItemsSource = _connectors;
        EntryList.ItemsSource = _entries;
        VersionGrid.ItemsSource = _rows;
        DetailPanel.IsEnabled = false;

        // Loading starts once the window is shown, and LoadAsync reports its own errors in
        // StatusText. Disposing on Closed drops any tracked changes that were never saved.
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => _db.Dispose();
    }

    private async Task LoadAsync()
    {
        try
        {
            _networks = await _db.Networks.AsNoTracking().OrderBy(n => n.Name).ToListAsync();
            NetworkBox.ItemsSource = _networks;

            var cards = await _db.Cards.AsNoTracking().OrderBy(c => c.Name).ToListAsync();
            // The leading choice with a null Id stands for "all cards"; Describe and ShowEntry
            // fall back to it when an entry has no CardId.
            _cards = [new CardChoice(null, Loc.T("PL_AllCards"))];
            _cards.AddRange(cards.Select(c => new CardChoice(c.Id, c.Name)));
            CardBox.ItemsSource = _cards;

            // Entries are tracked, unlike networks and cards, so the changes Commit makes to them
            // and to their Versions collections are picked up by SaveChangesAsync.
            var entries = await _db.PriceEntries.Include(p => p.Versions).ToListAsync();
            foreach (var entry in entries)
                _entries.Add(new PriceEntryItem { Entity = entry, Name = Describe(entry) });
            SortEntries();
            // This raises SelectionChanged while _current is still null, so the first entry is
            // shown without a Commit.
            EntryList.SelectedItem = _entries.FirstOrDefault();
        }
        catch (Exception ex) { StatusText.Text = ex.GetBaseException().Message; }
    }

    private string Describe(PriceEntry entry)
    {
        // Gives, for example, "Net A · <all cards text> · DC", or "?" in the network slot when its
        // Id is not in _networks. This depends on _networks and _cards already being loaded.
        var network = _networks.FirstOrDefault(n => n.Id == entry.NetworkId)?.Name ?? "?";
        var card = _cards.FirstOrDefault(c => c.Id == entry.CardId)?.Name ?? Loc.T("PL_AllCards");
        var connector = entry.Connector?.ToString() ?? Loc.T("PL_BothConnectors");
        return $"{network} · {card} · {connector}";
    }

    private void SortEntries()
    {
        // The collection is cleared and refilled in display-name order. Clearing drops the list's
        // selection, so it is saved first and put back with _switching set.
        var ordered = _entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        _switching = true;
        var selected = EntryList.SelectedItem;
        _entries.Clear();
        foreach (var item in ordered)
            _entries.Add(item);
        EntryList.SelectedItem = selected;
        _switching = false;
    }

    private void EntryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_switching)
            return;
        // An entry can be left only if its edits pass Commit. On failure the selection is forced
        // back to _current, so the bad values stay on screen next to the message in StatusText.
        if (_current != null && !Commit())
        {
            _switching = true;
            EntryList.SelectedItem = _current;
            _switching = false;
            return;
        }
        ShowEntry(EntryList.SelectedItem as PriceEntryItem);
    }

    private void ShowEntry(PriceEntryItem? item)
    {
        _current = item;
        // The rows are rebuilt from the entity each time, so any grid edit not yet committed would
        // be lost. This is why callers run Commit first.
        _rows.Clear();
        DetailPanel.IsEnabled = item != null;
        if (item == null)
            return;

        var entry = item.Entity;
        NetworkBox.SelectedItem = _networks.FirstOrDefault(n => n.Id == entry.NetworkId);
        // Falls back to the "all cards" choice when the entry's card is not in the list.
        CardBox.SelectedItem = _cards.FirstOrDefault(c => c.Id == entry.CardId) ?? _cards.FirstOrDefault();
        ConnectorBox.SelectedItem = _connectors.First(c => c.Connector == entry.Connector);
        ActiveCheck.IsChecked = entry.IsActive;

        // Versions are listed oldest first, as text: dates as invariant dd.MM.yyyy and amounts
        // through Num.Format. Commit parses this text back.
        foreach (var v in entry.Versions.OrderBy(v => v.ValidFrom))
        {
            _rows.Add(new PriceVersionRow
            {
                Entity = v,
                ValidFrom = v.ValidFrom.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                Currency = v.Currency,
                Price = Num.Format(v.PricePerKWh, 5, 2),
                SessionFee = Num.Format(v.SessionFee, 2, 2),
                BlockRate = Num.Format(v.BlockingFeePerHour, 5, 2),
                FreeMinutes = v.BlockingFreeMinutes.ToString(CultureInfo.InvariantCulture),
                ParkRate = Num.Format(v.ParkingFeePerHour, 5, 2)
            });
        }
    }

    /// <summary>Validates and writes the shown entry's network, card, connector and version grid back
    /// into the entity. Does not save — the caller (selection change, save or new entry) decides what
    /// the result means.</summary>
    private bool Commit()
    {
        StatusText.Text = "";
        if (_current == null)
            return true;
        // Finishes the cell edit and then the row edit, so a value still being typed reaches the
        // row before it is read.
        VersionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        VersionGrid.CommitEdit(DataGridEditingUnit.Row, true);

        if (NetworkBox.SelectedItem is not ChargingNetwork network)
            return Fail("F_Network");
        var cardId = (CardBox.SelectedItem as CardChoice)?.Id;
        var connector = (ConnectorBox.SelectedItem as ConnectorChoice)?.Connector;

        var entity = _current.Entity;
        // No other entry may share this network, card and connector. Two nulls count as equal, so
        // a second "all cards, both connectors" entry for the same network is rejected.
        if (_entries.Any(e => e != _current && e.Entity.NetworkId == network.Id
            && e.Entity.CardId == cardId && e.Entity.Connector == connector))
        {
            StatusText.Text = Loc.T("PL_Duplicate");
            return false;
        }

        // Every row is parsed and checked before anything is written, so a failed Commit leaves
        // the entity as it was.
        var parsed = new List<(PriceVersionRow Row, DateOnly ValidFrom, decimal Price, decimal Session, decimal Block, int Free, decimal Park)>();
        foreach (var r in _rows)
        {
            if (!DateFormats.TryParseDate(r.ValidFrom, out var validFrom))
                return Fail("TA_ValidFrom");
            if (!Currencies.IsSupported(r.Currency))
                return Fail("F_Currency");
            var price = Num.Parse(r.Price);
            // Price is required. The other amounts go through Amount, where a blank field counts
            // as 0.
            if (price is null || price.Value < 0)
                return Fail("TA_PricePerKWh");
            var session = Amount(r.SessionFee);
            if (session is null)
                return Fail("F_SessionFee");
            var block = Amount(r.BlockRate);
            if (block is null)
                return Fail("PL_BlockRate");
            var free = Amount(r.FreeMinutes);
            // Free minutes must be whole: "15" passes, but "15.5" fails because its floor is 15.
            if (free is null || free != Math.Floor(free.Value))
                return Fail("PL_FreeMinutes");
            var park = Amount(r.ParkRate);
            if (park is null)
                return Fail("PL_ParkRate");
            parsed.Add((r, validFrom, price.Value, session.Value, block.Value, (int)free.Value, park.Value));
        }
        // At least one version is needed and no two versions may share a ValidFrom date. Both
        // failures are reported as an invalid ValidFrom.
        if (parsed.Count == 0 || parsed.Select(p => p.ValidFrom).Distinct().Count() != parsed.Count)
            return Fail("TA_ValidFrom");

        entity.NetworkId = network.Id;
        entity.CardId = cardId;
        entity.Connector = connector;
        entity.IsActive = ActiveCheck.IsChecked == true;

        // A row that came from an existing version still holds that entity. Versions with no such
        // row were deleted in the grid and are removed here. Rows without an entity are new and
        // get a fresh PriceVersion below.
        var kept = parsed.Where(p => p.Row.Entity != null).Select(p => p.Row.Entity!).ToHashSet();
        foreach (var orphan in entity.Versions.Where(v => !kept.Contains(v)).ToList())
            entity.Versions.Remove(orphan);
        foreach (var p in parsed)
        {
            var pv = p.Row.Entity;
            if (pv is null)
            {
                pv = new PriceVersion();
                entity.Versions.Add(pv);
            }
            pv.ValidFrom = p.ValidFrom;
            pv.Currency = p.Row.Currency;
            // Rates are stored rounded to 5 decimals, and the session fee through Money.Round.
            pv.PricePerKWh = Math.Round(p.Price, 5);
            pv.SessionFee = Money.Round(p.Session);
            pv.BlockingFeePerHour = Math.Round(p.Block, 5);
            pv.BlockingFreeMinutes = p.Free;
            pv.ParkingFeePerHour = Math.Round(p.Park, 5);
        }

        // The display name is updated but the list is not re-sorted. Items.Refresh redraws the
        // list so the new name shows.
        _current.Name = Describe(entity);
        EntryList.Items.Refresh();
        return true;
    }

    /// <summary>Optional amount field: empty = 0, parsed non-negative otherwise, null = invalid.</summary>
    private static decimal? Amount(string text) =>
        string.IsNullOrWhiteSpace(text) ? 0 : Num.Parse(text) is { } v && v >= 0 ? v : null;

    private bool Fail(string fieldKey)
    {
        // Always returns false, so callers can write "return Fail(key)".
        StatusText.Text = Loc.F("M_Invalid", Loc.T(fieldKey));
        return false;
    }

    private void AddEntry_Click(object sender, RoutedEventArgs e)
    {
        // The current entry's edits are written first. An invalid entry blocks adding a new one.
        if (_current != null && !Commit())
            return;
        if (_networks.Count == 0)
        {
            Fail("F_Network");
            return;
        }
        // Prefer a network without an "All" (card + connector unset) entry yet, so the new entry
        // doesn't collide with an existing one on the duplicate check.
        var firstFree = _networks.FirstOrDefault(n => !_entries.Any(x =>
            x.Entity.NetworkId == n.Id && x.Entity.CardId == null && x.Entity.Connector == null));
        // If every network already has an "all" entry, the first network is used. The new entry
        // then fails the duplicate check until its card or connector is changed.
        var network = firstFree ?? _networks[0];
        // A new entry starts with no card, no connector and one version dated today in the base
        // currency.
        var entity = new PriceEntry
        {
            NetworkId = network.Id,
            Versions = { new PriceVersion { ValidFrom = DateOnly.FromDateTime(DateTime.Today), Currency = AppState.BaseCurrency } }
        };
        _db.PriceEntries.Add(entity);
        var item = new PriceEntryItem { Entity = entity, Name = Describe(entity) };
        // The new item goes at the end of the list. _switching stops the selection change from
        // running Commit, and ShowEntry is called directly.
        _switching = true;
        _entries.Add(item);
        EntryList.SelectedItem = item;
        _switching = false;
        ShowEntry(item);
    }

    private void DeleteEntry_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
            return;
        if (MessageBox.Show(Loc.T("M_ConfirmDelete"), Loc.T("AppTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        var item = _current;
        // An entry with Id 0 has never been saved, so it and its versions are only detached;
        // removing it would queue a delete for a row that does not exist.
        if (item.Entity.Id == 0)
        {
            foreach (var version in item.Entity.Versions)
                _db.Entry(version).State = EntityState.Detached;
            _db.Entry(item.Entity).State = EntityState.Detached;
        }
        else
            _db.PriceEntries.Remove(item.Entity);
        // After removal, the first remaining entry is shown. If none remain, ShowEntry(null)
        // clears the grid and disables the detail panel.
        _switching = true;
        _entries.Remove(item);
        EntryList.SelectedItem = _entries.FirstOrDefault();
        _switching = false;
        ShowEntry(EntryList.SelectedItem as PriceEntryItem);
    }

    private void AddVersion_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
            return;
        VersionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        VersionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Defaults to the first day of next month: on 14 March this gives 1 April. In December,
        // AddMonths rolls over to January of the next year.
        var firstOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);
        // The new row copies the values of the last row in the grid, with empty amounts and 0 free
        // minutes when the grid is empty.
        var last = _rows.LastOrDefault();
        var row = new PriceVersionRow
        {
            ValidFrom = firstOfMonth.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            Currency = last?.Currency ?? AppState.BaseCurrency,
            Price = last?.Price ?? "",
            SessionFee = last?.SessionFee ?? "",
            BlockRate = last?.BlockRate ?? "",
            FreeMinutes = last?.FreeMinutes ?? "0",
            ParkRate = last?.ParkRate ?? ""
        };
        _rows.Add(row);
        VersionGrid.SelectedItem = row;
    }

    private void DeleteVersion_Click(object sender, RoutedEventArgs e)
    {
        VersionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        VersionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // This changes only the grid. The matching version is removed from the entity by the next
        // Commit.
        if (VersionGrid.SelectedItem is PriceVersionRow row)
            _rows.Remove(row);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Only the shown entry needs committing here; the other entries were committed when the
        // selection left them.
        if (!Commit())
            return;
        try
        {
            await _db.SaveChangesAsync();
            // Setting DialogResult closes the dialog. If the save fails, the window stays open and
            // the context keeps its changes so the user can retry.
            DialogResult = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message;
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A grid edit still in progress is dropped, not committed, when the window closes.
        VersionGrid.CancelEdit();
        base.OnClosing(e);
    }
}
