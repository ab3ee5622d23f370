/*
 * Edits tariffs and their dated price versions through one EF Core context that lives as long as
 * the window. On load it fills the network picker, which starts with a null "all networks" entry,
 * and the tariff list, with versions included. Selecting a tariff copies its fields into the
 * detail controls and its versions into text-only VersionRow objects. Commit parses that text and
 * writes it back onto the tracked entities. Commit runs before switching tariff, before adding one
 * and before saving. Nothing reaches the database until Save calls SaveChangesAsync, so closing
 * without saving drops every change.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Wpf.Infrastructure;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Dialogs;

/// <summary>
/// A null Id is the leading entry and is stored on the tariff as no NetworkId.
/// </summary>
public record NetworkChoice(int? Id, string Name);

/// <summary>
/// Grid row kept as plain text so bad input can be typed and then rejected in Commit; Entity is
/// null for rows added in this dialog until Commit creates a TariffVersion for them.
/// </summary>
public class VersionRow
{
    public TariffVersion? Entity { get; init; }
    public string ValidFrom { get; set; } = "";
    public string MonthlyFee { get; set; } = "";
    public string PricePerKWh { get; set; } = "";
}

public partial class TariffsWindow : Window
{
    /// <summary>
    /// Tariffs loaded through this context stay tracked, so Commit's edits, additions and removals
    /// are what SaveChangesAsync writes; the Closed handler disposes it.
    /// </summary>
    private readonly EvDbContext _db = AppState.NewDb();

    private readonly ObservableCollection<Tariff> _tariffs = [];
    private readonly ObservableCollection<VersionRow> _rows = [];

    private List<NetworkChoice> _networks = [];
    private Tariff? _current;
    /// <summary>
    /// Set while code changes the list selection itself, so SelectionChanged neither commits nor
    /// redraws in between.
    /// </summary>
    private bool _switching;

    public TariffsWindow()
    {
        InitializeComponent();
        Loc.ApplyHeaders(VersionGrid);
        VersionGrid.Columns[1].Header = $"{Loc.T("TA_MonthlyFee")} ({AppState.BaseCurrency})";
        VersionGrid.Columns[2].Header = $"{Loc.T("TA_PricePerKWh")} ({AppState.BaseCurrency})";

        TariffList.ItemsSource = _tariffs;
        VersionGrid.ItemsSource = _rows;
        DetailPanel.IsEnabled = false;

        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => _db.Dispose();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Networks are only read to fill the picker, so they are not tracked.
            var networks = await _db.Networks.AsNoTracking().OrderBy(n => n.Name).ToListAsync();

            _networks = [new NetworkChoice(null, Loc.T("TA_AllNetworks"))];
            _networks.AddRange(networks.Select(n => new NetworkChoice(n.Id, n.Name)));
            NetworkBox.ItemsSource = _networks;

            // Versions are loaded with each tariff so ShowTariff and Commit can work on the
            // collection without further queries.
            var list = await _db.Tariffs.Include(t => t.Versions).OrderBy(t => t.Name).ToListAsync();
            foreach (var tariff in list) _tariffs.Add(tariff);

            // This raises SelectionChanged while _current is still null, so no Commit runs and the
            // first tariff is shown.
            TariffList.SelectedItem = _tariffs.FirstOrDefault();
        }
        catch (Exception ex) { StatusText.Text = ex.GetBaseException().Message; }
    }

    private void TariffList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_switching) return;

        // A tariff with invalid input cannot be left; the selection is put back under _switching
        // so this handler does not run again.
        if (_current is not null && !Commit())
        {
            _switching = true;
            TariffList.SelectedItem = _current;
            _switching = false;
            return;
        }

        ShowTariff(TariffList.SelectedItem as Tariff);
    }

    private void ShowTariff(Tariff? tariff)
    {
        _current = tariff;
        _rows.Clear();
        DetailPanel.IsEnabled = tariff is not null;

        NameBox.Text = tariff?.Name ?? "";
        ActiveCheck.IsChecked = tariff?.IsActive ?? false;
        // A tariff without a network matches the null entry; an id not found among the loaded
        // networks also falls back to that first entry.
        NetworkBox.SelectedItem = _networks.FirstOrDefault(n => n.Id == tariff?.NetworkId) ?? _networks.FirstOrDefault();

        if (tariff is null) return;

        foreach (var v in tariff.Versions.OrderBy(v => v.ValidFrom))
        {
            _rows.Add(new VersionRow
            {
                Entity = v,
                ValidFrom = v.ValidFrom.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                MonthlyFee = Num.Format(v.MonthlyFee, 2, 2),
                PricePerKWh = Num.Format(v.PricePerKWh, 5, 2),
            });
        }
    }

    private bool Commit()
    {
        StatusText.Text = "";
        if (_current is null) return true;

        // Pushes any half-finished cell edit into its VersionRow before the text is read.
        VersionGrid.CommitEdit(DataGridEditingUnit.Row, true);

        var name = NameBox.Text.Trim();
        if (name == "") { StatusText.Text = Loc.F("M_Invalid", Loc.T("Name")); return false; }

        // All rows are parsed before anything is written, so a failed check leaves the entity
        // untouched.
        var parsed = new List<(VersionRow Row, DateOnly From, decimal Fee, decimal Price)>();
        foreach (var row in _rows)
        {
            if (!DateFormats.TryParseDate(row.ValidFrom, out var from))
            { StatusText.Text = Loc.F("M_Invalid", Loc.T("TA_ValidFrom")); return false; }

            var fee = Num.Parse(row.MonthlyFee);
            if (fee is null || fee < 0) { StatusText.Text = Loc.F("M_Invalid", Loc.T("TA_MonthlyFee")); return false; }

            var price = Num.Parse(row.PricePerKWh);
            if (price is null || price < 0) { StatusText.Text = Loc.F("M_Invalid", Loc.T("TA_PricePerKWh")); return false; }

            parsed.Add((row, from, fee.Value, price.Value));
        }

        // At least one version is needed, and no two may share a start date, so two rows both
        // dated 01.05 fail.
        if (parsed.Count == 0 || parsed.Select(p => p.From).Distinct().Count() != parsed.Count)
        { StatusText.Text = Loc.F("M_Invalid", Loc.T("TA_ValidFrom")); return false; }

        _current.Name = name;
        _current.IsActive = ActiveCheck.IsChecked == true;
        _current.NetworkId = (NetworkBox.SelectedItem as NetworkChoice)?.Id;

        // Versions whose rows were deleted from the grid are removed from the tariff; rows without
        // an Entity are new.
        var kept = parsed.Where(p => p.Row.Entity is not null).Select(p => p.Row.Entity!).ToHashSet();
        // The list is copied first so the collection is not changed while it is being enumerated.
        foreach (var old in _current.Versions.Where(v => !kept.Contains(v)).ToList())
            _current.Versions.Remove(old);

        foreach (var (row, from, fee, price) in parsed)
        {
            var version = row.Entity;
            if (version is null)
            {
                version = new TariffVersion();
                _current.Versions.Add(version);
            }

            version.ValidFrom = from;
            version.MonthlyFee = Money.Round(fee);
            version.PricePerKWh = Math.Round(price, 5);
        }

        return true;
    }

    private void NameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // An empty name is left for Commit to report.
        if (_current is null || name == "" || name == _current.Name) return;

        // Update the selected entry immediately so the user does not have to
        // touch another field to see the new name in the list.
        _current.Name = name;
        TariffList.Items.Refresh();
    }

    private void AddTariff_Click(object sender, RoutedEventArgs e)
    {
        // If the current tariff is invalid, no new tariff is added and the user stays on it.
        if (_current is not null && !Commit()) return;

        var tariff = new Tariff { Name = Loc.T("TA_NewTariff") };
        // One version starting on the first of the current month lets Commit's
        // at-least-one-version rule pass.
        tariff.Versions.Add(new TariffVersion { ValidFrom = new DateOnly(DateTime.Today.Year, DateTime.Today.Month, 1) });
        _db.Tariffs.Add(tariff);
        _tariffs.Add(tariff);

        // The previous tariff was already committed, so the selection change is suppressed and
        // ShowTariff is called directly.
        _switching = true;
        TariffList.SelectedItem = tariff;
        _switching = false;
        ShowTariff(tariff);

        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void DeleteTariff_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;
        if (MessageBox.Show(Loc.T("M_ConfirmDelete"), Loc.T("AppTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        var tariff = _current;
        _db.Tariffs.Remove(tariff);

        // Switching under _switching skips Commit for the removed tariff, whose unsaved edits are
        // dropped.
        _switching = true;
        _tariffs.Remove(tariff);
        TariffList.SelectedItem = _tariffs.FirstOrDefault();
        _switching = false;
        ShowTariff(TariffList.SelectedItem as Tariff);
    }

    private void AddVersion_Click(object sender, RoutedEventArgs e)
    {
        if (_current is null) return;

        VersionGrid.CommitEdit(DataGridEditingUnit.Row, true);

        // The start date is the first of next month; for example, a date in mid-June gives 1 July.
        var from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(1);
        // Fee and price are copied from the last grid row; with no rows, the fee starts at fixed
        // text and the price starts empty.
        var last = _rows.LastOrDefault();

        var row = new VersionRow
        {
            ValidFrom = from.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            MonthlyFee = last?.MonthlyFee ?? "0,00",
            PricePerKWh = last?.PricePerKWh ?? ""
        };

        _rows.Add(row);
        VersionGrid.SelectedItem = row;
    }

    private void DeleteVersion_Click(object sender, RoutedEventArgs e)
    {
        VersionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // Only the grid row goes here; the entity leaves the tariff at the next Commit.
        if (VersionGrid.SelectedItem is VersionRow row) _rows.Remove(row);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // If validation or saving fails, the message appears in StatusText and the window stays
        // open; a true DialogResult closes it.
        if (!Commit()) return;
        try
        {
            await _db.SaveChangesAsync();
            DialogResult = true;
        }
        catch (Exception ex) { StatusText.Text = Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message; }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A cell edit still open when the window closes is discarded rather than committed.
        VersionGrid.CancelEdit();
        base.OnClosing(e);
    }
}
