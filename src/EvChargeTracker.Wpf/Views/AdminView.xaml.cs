/*
 * Edits tenants, login accounts and per-tenant memberships against one EF context that LoadAsync
 * recreates and Unloaded disposes. Tenants are bound through the context's local view, so grid
 * adds and removals become pending inserts and deletes. Users are loaded with their memberships
 * and vehicle links, and ShowUser copies the selected one into the detail controls and into a list
 * of MembershipRow objects. SaveAsync runs CommitUser, which writes those controls back and
 * reconciles the child collections, then sends everything in one SaveChanges. Switching users,
 * adding a user and pressing save all go through SaveAsync first, and the _switching flag keeps
 * selection changes made in code from re-entering that path.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Security;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;

namespace EvChargeTracker.Wpf.Views;

/// <summary>
/// Administration: tenants, login accounts and their memberships. Own context
/// like the other master-data views; both grids land in the same SaveChanges.
/// </summary>
public partial class AdminView : UserControl
{
    /// <summary>
    /// Recreated on every LoadAsync, so a reload discards every unsaved edit; it is null before
    /// Loaded and after Unloaded, which the click handlers check before doing anything.
    /// </summary>
    private EvDbContext? _db;
    private ObservableCollection<Tenant> _tenants = [];
    private readonly ObservableCollection<AppUser> _users = [];
    private readonly ObservableCollection<MembershipRow> _rows = [];
    private List<Vehicle> _vehicles = [];
    /// <summary>
    /// User shown in the detail panel; CommitUser writes the panel back into this same object, and
    /// null means nothing is selected.
    /// </summary>
    private AppUser? _current;
    /// <summary>
    /// Raised around code that sets UserList.SelectedItem itself, so UserList_SelectionChanged
    /// returns early instead of saving and redisplaying.
    /// </summary>
    private bool _switching;

    public AdminView()
    {
        InitializeComponent();
        Loc.ApplyHeaders(TenantGrid);
        Loc.ApplyHeaders(MembershipGrid);

        RoleColumn.ItemsSource = new List<RoleChoice>
        {
            new(TenantRole.Admin, Loc.T("Role_Admin")),
            new(TenantRole.User, Loc.T("Role_User")),
            new(TenantRole.ReadOnly, Loc.T("Role_ReadOnly"))
        };

        UserList.ItemsSource = _users;
        MembershipGrid.ItemsSource = _rows;
        DetailPanel.IsEnabled = false;

        Loaded += async (_, _) => await LoadAsync();
        Unloaded += (_, _) =>
        {
            _db?.Dispose();
            _db = null;
        };
    }

    private async Task LoadAsync()
    {
        try
        {
            _db?.Dispose();
            _db = AppState.NewDb();

            await _db.Tenants.OrderBy(t => t.Name).LoadAsync();
            // The local view's observable collection stays in sync with the context both ways, so
            // a tenant added to _tenants becomes a pending insert and one removed becomes a
            // pending delete.
            _tenants = _db.Tenants.Local.ToObservableCollection();
            TenantGrid.ItemsSource = _tenants;

            // Vehicles serve only as a lookup for the checkbox lists; they are untracked, so
            // nothing about them is written on save.
            _vehicles = await _db.Vehicles.AsNoTracking().OrderBy(v => v.Name).ToListAsync();

            var users = await _db.Users.Include(u => u.Memberships).ThenInclude(m => m.Vehicles)
                .OrderBy(u => u.UserName).ToListAsync();
            // Selection is set with the flag up so the handler does not try to save a previous
            // user; ShowUser is then called directly.
            _switching = true;
            _users.Clear();
            foreach (var u in users) _users.Add(u);
            UserList.SelectedItem = _users.FirstOrDefault();
            _switching = false;
            ShowUser(UserList.SelectedItem as AppUser);
        }
        catch (Exception ex)
        {
            ShowStatus(ex.GetBaseException().Message, true);
        }
    }

    // --- tenants ---

    private void AddTenant_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null) return;
        // Pending edits are committed first so the new row does not start while another row is
        // half edited.
        CommitGrids();
        var t = new Tenant();
        _tenants.Add(t);
        TenantGrid.SelectedItem = t;
        TenantGrid.ScrollIntoView(t);
        // Sets the current cell to the first column so BeginEdit opens that cell on the new row.
        TenantGrid.CurrentCell = new DataGridCellInfo(t, TenantGrid.Columns[0]);
        TenantGrid.Focus();
        TenantGrid.BeginEdit();
    }

    private void DeleteTenant_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null) return;
        CommitGrids();
        if (TenantGrid.SelectedItem is not Tenant t)
        {
            ShowStatus(Loc.T("M_SelectRow"), true);
            return;
        }
        if (!Confirm()) return;

        // Tenants may carry members, vehicles and sessions; deleting one that
        // does is rejected by the database when saving.
        _tenants.Remove(t);
        ShowStatus("", false);
    }

    // --- users ---

    private async void UserList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_switching) return;

        // Leaving a user saves it first; if validation or the write fails, the list goes back to
        // that user so its edits stay on screen.
        if (_current is not null && !await SaveAsync())
        {
            _switching = true;
            UserList.SelectedItem = _current;
            _switching = false;
            return;
        }
        ShowUser(UserList.SelectedItem as AppUser);
    }

    private void ShowUser(AppUser? user)
    {
        _current = user;
        _rows.Clear();
        VehicleList.ItemsSource = null;
        DetailPanel.IsEnabled = user is not null;

        UserNameBox.Text = user?.UserName ?? "";
        DisplayNameBox.Text = user?.DisplayName ?? "";
        NewPasswordInput.Clear();
        ActiveCheck.IsChecked = user?.IsActive ?? false;
        SystemAdminCheck.IsChecked = user?.IsSystemAdmin ?? false;

        if (user is null) return;
        // Unsaved tenants (Id 0) are left out because a membership needs the tenant's key; they
        // appear after Save_Click redraws the user.
        foreach (var t in _tenants.Where(t => t.Id != 0).OrderBy(t => t.Name))
        {
            var membership = user.Memberships.FirstOrDefault(m => m.TenantId == t.Id);
            // A non-member row defaults to role User with all vehicles. Example: a membership
            // linked to vehicles 3 and 7, in a tenant with vehicles 3, 5 and 7, gives checks on 3
            // and 7 only.
            _rows.Add(new MembershipRow
            {
                Tenant = t,
                IsMember = membership is not null,
                Role = membership?.Role ?? TenantRole.User,
                AllVehicles = membership?.AllVehicles ?? true,
                Vehicles = _vehicles.Where(v => v.TenantId == t.Id).Select(v => new VehicleCheck
                {
                    VehicleId = v.Id, Name = v.DisplayName,
                    IsChecked = membership is not null && membership.Vehicles.Any(x => x.VehicleId == v.Id)
                }).ToList()
            });
        }

        MembershipGrid.SelectedItem = _rows.FirstOrDefault();
    }

    private void MembershipGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var row = MembershipGrid.SelectedItem as MembershipRow;
        VehicleList.ItemsSource = row?.Vehicles;
        VehiclesTitle.Text = row is null ? Loc.T("AD_Vehicles") : Loc.T("AD_Vehicles") + " – " + row.TenantName;
    }

    private void AddUser_Click(object sender, RoutedEventArgs e) => _ = AddUserAsync();

    private async Task AddUserAsync()
    {
        // A new user is created only once the current one has saved; with no current user the save
        // step is skipped.
        if (_db is null || _current is not null && !await SaveAsync()) return;

        var user = new AppUser();
        _db.Users.Add(user);
        _switching = true;
        _users.Add(user);
        UserList.SelectedItem = user;
        _switching = false;
        ShowUser(user);
        UserNameBox.Focus();
    }

    private void DeleteUser_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null || _current is null) return;
        // The signed-in account cannot be deleted; Id 0 is excluded because an unsaved user cannot
        // be the signed-in one.
        if (_current.Id != 0 && _current.Id == AppState.User?.Id)
        {
            ShowStatus(Loc.T("AD_NotSelf"), true);
            return;
        }
        if (!Confirm()) return;

        var user = _current;
        // A never-saved user is only a pending insert, so detaching it drops the insert; a saved
        // one is marked for deletion and goes at the next save.
        if (user.Id == 0)
            _db.Entry(user).State = EntityState.Detached;
        else
            _db.Users.Remove(user);

        _switching = true;
        _users.Remove(user);
        UserList.SelectedItem = _users.FirstOrDefault();
        _switching = false;
        ShowUser(UserList.SelectedItem as AppUser);
        ShowStatus("", false);
    }

    /// Transfers the detail editor into the model and settles the memberships.
    /// The collections are reconciled rather than reassigned, so EF tracks
    /// every added and removed child row.
    private bool CommitUser()
    {
        if (_db is null || _current is null) return true;
        var user = _current;

        // The name is normalized before both the empty check and the duplicate check, so two
        // inputs that normalize to the same string count as duplicates.
        var userName = AuthService.Normalize(UserNameBox.Text);
        if (userName.Length == 0)
        {
            ShowStatus(Loc.F("M_Invalid", Loc.T("L_UserName")), true);
            return false;
        }
        // Duplicates are searched among the loaded users, skipping the edited object by reference
        // because unsaved users all share Id 0.
        if (_users.Any(u => !ReferenceEquals(u, user) && u.UserName == userName))
        {
            ShowStatus(Loc.T("AD_UserExists"), true);
            return false;
        }

        string password = NewPasswordInput.Password;
        // An empty password keeps the existing hash, so only a user without a hash must enter one.
        // A new password of 7 characters fails; an empty one passes for a saved user.
        if (password.Length == 0 && user.PasswordHash.Length == 0)
        {
            ShowStatus(Loc.F("M_Invalid", Loc.T("AD_NewPassword")), true);
            return false;
        }
        if (password.Length > 0 && password.Length < 8)
        {
            ShowStatus(Loc.F("L_PasswordShort", 8), true);
            return false;
        }

        var display = DisplayNameBox.Text.Trim();
        user.UserName = userName;
        user.DisplayName = display.Length > 0 ? display : userName;
        if (password.Length > 0)
            user.PasswordHash = PasswordHasher.Hash(password);

        // An admin cannot lock themselves out by deactivating their own entry
        // or dropping the one flag that grants administration.
        bool isSelf = user.Id != 0 && user.Id == AppState.User?.Id;
        user.IsActive = isSelf || ActiveCheck.IsChecked == true;
        user.IsSystemAdmin = isSelf || SystemAdminCheck.IsChecked == true;

        // Each row maps to one membership: an unchecked row drops the membership, and a checked
        // row creates it if missing, then takes the role and vehicle scope.
        foreach (var row in _rows)
        {
            var membership = user.Memberships.FirstOrDefault(m => m.TenantId == row.Tenant.Id);
            if (!row.IsMember)
            {
                if (membership is not null)
                    user.Memberships.Remove(membership);
                continue;
            }
            if (membership is null)
            {
                membership = new TenantMembership { TenantId = row.Tenant.Id };
                user.Memberships.Add(membership);
            }
            membership.Role = row.Role;
            membership.AllVehicles = row.AllVehicles;

            // With AllVehicles the explicit list is emptied. Example: links {3,7} and checks {3,5}
            // remove 7 and add 5, while 3 stays untouched so its row is not rewritten.
            var wanted = row.AllVehicles
                ? new HashSet<int>()
                : row.Vehicles.Where(v => v.IsChecked).Select(v => v.VehicleId).ToHashSet();
            foreach (var stale in membership.Vehicles.Where(v => !wanted.Contains(v.VehicleId)).ToList())
                membership.Vehicles.Remove(stale);
            var existing = membership.Vehicles.Select(v => v.VehicleId).ToHashSet();
            foreach (var id in wanted.Where(id => !existing.Contains(id)))
                membership.Vehicles.Add(new MembershipVehicle { VehicleId = id });
        }

        NewPasswordInput.Clear();
        // Refresh makes the list show a changed user name.
        UserList.Items.Refresh();
        return true;
    }

    // --- save ---

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Redrawing after the save rebuilds the rows, so tenants that just received an Id appear
        // in the membership grid.
        if (await SaveAsync()) ShowUser(_current);
    }

    private async Task<bool> SaveAsync()
    {
        if (_db is null) return false;
        CommitGrids();
        // A saved tenant whose name was cleared stops the save; removing it would delete it.
        if (_tenants.Any(t => t.Id != 0 && string.IsNullOrWhiteSpace(t.Name)))
        {
            ShowStatus(Loc.F("M_Invalid", Loc.T("Name")), true);
            return false;
        }
        // A half-typed never-saved row has neither name nor membership — it
        // would fail the write and block everything else; it was never saved,
        // so removing it loses nothing.
        foreach (var t in _tenants.Where(t => t.Id == 0 && string.IsNullOrWhiteSpace(t.Name)).ToList())
            _tenants.Remove(t);
        // User validation runs after the tenant check, and either failure returns before anything
        // is written.
        if (!CommitUser()) return false;

        try
        {
            await _db.SaveChangesAsync();
            ShowStatus(Loc.T("M_Saved"), false);
            AppState.RaiseMasterDataChanged();
            return true;
        }
        catch (DbUpdateException)
        {
            // A tenant with data or members was deleted — the database FKs say no.
            ShowStatus(Loc.T("AD_TenantInUse"), true);
            // The reload recreates the context, which discards the rejected delete along with
            // every other unsaved edit and shows the stored state again.
            await LoadAsync();
            return false;
        }
        catch (Exception ex)
        {
            ShowStatus(Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message, true);
            return false;
        }
    }

    private void CommitGrids()
    {
        foreach (var grid in new[] { TenantGrid, MembershipGrid })
        {
            // Cell, then row: committing the cell pushes the typed value into the bound object,
            // and committing the row ends the row edit, so later code reads current values.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    private static bool Confirm() =>
        MessageBox.Show(Loc.T("M_ConfirmDelete"), Loc.T("AppTitle"),
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Text = text;
        // The brush is looked up from resources by key, so it throws if neither key resolves from
        // this control.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "AppWarnBrush" : "AppGoodBrush");
    }
}
