/*
 * Edits three master-data lists in tabbed grids: the current tenant's vehicles, charging networks
 * and charge cards. The grids are bound to collections kept in sync with the local caches of one
 * database context. Adding and removing rows only changes tracked entities until Save writes them
 * all in one call. The context is replaced on every load and disposed when the view unloads.
 * Rights read once in the constructor decide which tabs show and which sets load. The tab index (0
 * vehicles, 1 networks, otherwise cards) picks the grid, the new entity type and the delete rule.
 */
using System.Windows;
using System.Windows.Controls;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Wpf.Dialogs;
using EvChargeTracker.Wpf.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Wpf.Views;

public partial class MasterDataView : UserControl
{
    /// <summary>
    /// Read once in the constructor, so a later change of rights takes effect only in a new view.
    /// </summary>
    private readonly bool _canVehicles;
    private readonly bool _canGlobal;

    /// <summary>
    /// Owned by this view; null until the first load and after unloading, and every handler returns
    /// early while it is null.
    /// </summary>
    private EvDbContext? _db;
    /// <summary>
    /// Replaced on each load by collections synchronized with the context's Local views, so Add and
    /// Remove on them become tracked inserts and deletes.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<Vehicle> _vehicles = [];
    private System.Collections.ObjectModel.ObservableCollection<ChargingNetwork> _networks = [];
    private System.Collections.ObjectModel.ObservableCollection<ChargeCard> _cards = [];

    public MasterDataView()
    {
        InitializeComponent();
        // Without this, WPF bindings format numbers and dates as en-US instead of the user's
        // culture.
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag);
        Loc.ApplyHeaders(VehicleGrid);
        Loc.ApplyHeaders(NetworkGrid);
        Loc.ApplyHeaders(CardGrid);

        _canVehicles = AppState.CanManageVehicles;
        _canGlobal = AppState.IsSystemAdmin;

        VehiclesTab.Visibility = _canVehicles ? Visibility.Visible : Visibility.Collapsed;
        NetworksTab.Visibility = _canGlobal ? Visibility.Visible : Visibility.Collapsed;
        CardsTab.Visibility = _canGlobal ? Visibility.Visible : Visibility.Collapsed;
        // When the vehicles tab is collapsed, selection starts on the networks tab at index 1.
        Tabs.SelectedIndex = _canVehicles ? 0 : 1;         
        PriceListButton.Visibility = _canGlobal ? Visibility.Visible : Visibility.Collapsed;

        // Loaded can fire again when the view re-enters the tree, and each time builds a fresh
        // context; LoadAsync catches its own errors, so the async lambda does not throw.
        Loaded += async (_, _) => await LoadAsync();
        Unloaded += (_, _) => { _db?.Dispose(); _db = null; };
    }

    private async Task LoadAsync()
    {
        try
        {
            // Disposing the old context drops every unsaved change, which is how a failed save
            // discards pending edits.
            _db?.Dispose();
            _db = AppState.NewDb();
            int tenant = AppState.TenantId;
            // Vehicles are loaded only with the right to manage them; networks and cards only for a system admin
            if (_canVehicles)
                await _db.Vehicles.Where(v => v.TenantId == tenant).OrderBy(v => v.Name).LoadAsync();
            if (_canGlobal)
            {
                await _db.Networks.OrderBy(n => n.Name).LoadAsync();
                await _db.Cards.OrderBy(c => c.Name).LoadAsync();
            }
            // Local holds only what was loaded, so a set skipped for lack of rights yields an
            // empty collection rather than null.
            _vehicles = _db.Vehicles.Local.ToObservableCollection();
            _networks = _db.Networks.Local.ToObservableCollection();
            _cards = _db.Cards.Local.ToObservableCollection();
            VehicleGrid.ItemsSource = _vehicles;
            NetworkGrid.ItemsSource = _networks;
            CardGrid.ItemsSource = _cards;
        }
        catch (Exception ex) { ShowStatus(ex.GetBaseException().Message, true); }
    }

    /// <summary>
    /// Must match the index order used in Add_Click and UpdateDeleteButton.
    /// </summary>
    private DataGrid CurrentGrid => Tabs.SelectedIndex switch { 0 => VehicleGrid, 1 => NetworkGrid, _ => CardGrid };

    private void CommitEdits()
    {
        // All three grids, hidden ones included, so no half-edited value is lost when the
        // collections are read.
        foreach (var grid in new[] { VehicleGrid, NetworkGrid, CardGrid })
        {
            // Cell first, then row: the cell commit pushes the edited value into the entity, the
            // row commit ends the row edit.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null) return;
        CommitEdits();
        object added;
        switch (Tabs.SelectedIndex)
        {
            case 0:
                // Only vehicles carry the tenant; networks and cards are shared.
                var v = new Vehicle { TenantId = AppState.TenantId };
                _vehicles.Add(v); added = v;
                break;
            case 1:
                var net = new ChargingNetwork();
                _networks.Add(net); added = net;
                break;
            default:
                var card = new ChargeCard();
                _cards.Add(card); added = card;
                break;
        }
        var grid = CurrentGrid;
        grid.SelectedItem = added;
        grid.ScrollIntoView(added);
        // Setting the first column as current cell lets BeginEdit open the editor on the new row.
        grid.CurrentCell = new DataGridCellInfo(added, grid.Columns[0]);
        grid.Focus();
        grid.BeginEdit();
    }

    // A vehicle may be deleted only while it has not been saved yet
    private bool CanDelete(object? item)
        => item is not Vehicle v || (_db is not null && _db.Entry(v).State == EntityState.Added);

    private void UpdateDeleteButton()
    {
        // Selection events can arrive while InitializeComponent is still building the tree, before
        // these fields are set.
        if (DeleteButton is null || Tabs is null) return;
        // Networks and cards can always be deleted; a saved vehicle (state Unchanged or Modified)
        // disables the button.
        DeleteButton.IsEnabled = Tabs.SelectedIndex != 0 || CanDelete(VehicleGrid.SelectedItem);
        DeleteButton.ToolTip = DeleteButton.IsEnabled ? null : Loc.T("MD_VehicleNoDelete");
        // Disabled controls show no tooltip by default, so the reason would otherwise stay hidden.
        ToolTipService.SetShowOnDisabled(DeleteButton, true);
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from the DataGrids inside the tabs; only the TabControl's
        // own change counts here.
        if (ReferenceEquals(e.OriginalSource, Tabs)) UpdateDeleteButton();
    }

    private void VehicleGrid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateDeleteButton();

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null) return;
        CommitEdits();
        var selected = CurrentGrid.SelectedItem;
        if (selected is null) { ShowStatus(Loc.T("M_SelectRow"), true); return; }
        if (!CanDelete(selected)) { ShowStatus(Loc.T("MD_VehicleNoDelete"), true); return; }
        if (MessageBox.Show(Loc.T("M_ConfirmDelete"), Loc.T("AppTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Removing from the synchronized collection marks a stored entity Deleted and detaches a
        // not-yet-saved one; the database is touched only on save.
        switch (selected)
        {
            case Vehicle v: _vehicles.Remove(v); break;
            case ChargingNetwork net: _networks.Remove(net); break;
            case ChargeCard card: _cards.Remove(card); break;
        }
        ShowStatus("", false);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null) return;
        CommitEdits();
        // A saved row whose name was cleared stops the save; removing it would delete it.
        if (_vehicles.Any(v => v.Id != 0 && string.IsNullOrWhiteSpace(v.Name))
            || _networks.Any(n => n.Id != 0 && string.IsNullOrWhiteSpace(n.Name))
            || _cards.Any(c => c.Id != 0 && string.IsNullOrWhiteSpace(c.Name)))
        { ShowStatus(Loc.F("M_Invalid", Loc.T("Name")), true); return; }
        // New rows without a name are not saved – they are removed before the save
        foreach (var v in _vehicles.Where(v => v.Id == 0 && string.IsNullOrWhiteSpace(v.Name)).ToList()) _vehicles.Remove(v);
        foreach (var n in _networks.Where(n => n.Id == 0 && string.IsNullOrWhiteSpace(n.Name)).ToList()) _networks.Remove(n);
        foreach (var c in _cards.Where(c => c.Id == 0 && string.IsNullOrWhiteSpace(c.Name)).ToList()) _cards.Remove(c);
        try
        {
            await _db.SaveChangesAsync();
            // Saved vehicles are now Unchanged, so a selected new vehicle is no longer deletable.
            UpdateDeleteButton();
            ShowStatus(Loc.T("M_Saved"), false);
            // Raised only after a successful save.
            AppState.RaiseMasterDataChanged();
        }
        catch (DbUpdateException)
        {
            // Every DbUpdateException gets this same message.
            ShowStatus(Loc.T("M_VehicleInUse"), true);
            // Reloading replaces the context, discarding all pending changes so the grids show the
            // stored state again; other errors keep the changes for another try.
            await LoadAsync();
        }
        catch (Exception ex) { ShowStatus(Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message, true); }
    }

    private void PriceList_Click(object sender, RoutedEventArgs e)
        => new PriceListWindow { Owner = Window.GetWindow(this) }.ShowDialog();

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        // FindResource throws if either brush key is missing from the resources.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "AppWarnBrush" : "AppGoodBrush");
    }
}
