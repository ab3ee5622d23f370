/*
 * Connects to the database chosen in the local settings, then requires a sign-in before tenant
 * data can be used, and hosts one page at a time, picked by the tag of a navigation radio button.
 * ConnectAsync ensures the schema, seeds the database and reads the base currency, then runs the
 * sign-in loop; a successful sign-in fills the tenant list, loads that tenant's vehicles, applies
 * rights and opens a start page. The tenant and vehicle boxes write their selection into the
 * shared AppState, and _fillingLists suppresses their handlers while code refills them. Rights
 * control which navigation buttons are visible and which tags Navigate accepts. Language, theme
 * and master-data events rebuild the lists or re-create the current page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Dialogs;
using EvChargeTracker.Wpf.Infrastructure;
using EvChargeTracker.Wpf.Views;

namespace EvChargeTracker.Wpf;

public partial class MainWindow : Window
{
    /// <summary>Set while the tenant/vehicle lists are rebuilt or changed by code, so the rebuild raises no handler.</summary>
    private bool _fillingLists;

    public MainWindow()
    {
        InitializeComponent();
        // Sets the navigation buttons from whatever AppState holds before any connection is made.
        ApplyRights();
        // Connection waits for Loaded because the login dialog opened afterwards uses this window
        // as its Owner, which needs the window to be shown.
        Loaded += async (_, _) => await ConnectAsync();
        Loc.LanguageChanged += OnLanguageChanged;
        ThemeManager.ThemeChanged += OnThemeChanged;
        AppState.MasterDataChanged += OnMasterDataChanged;
    }

    /// <summary>The last connection failure, or null.</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Tag of the page last opened, or "" when none. Tenant, language and theme changes use it to
    /// rebuild the same page.
    /// </summary>
    private string _current = "";

    /// <summary>(Re)connect from the current settings (called from the settings dialog).</summary>
    public async Task<string?> ConnectAsync()
    {
        StatusText.Text = Loc.T("M_Connecting");
        AppState.IsConnected = false;
        // The old session and page are cleared before the attempt, so a failed reconnect leaves
        // only Settings reachable.
        AppState.SignOut();
        LastError = null;
        ContentHost.Content = null;
        ApplyRights();
        try
        {
            var s = LocalSettings.Current.ToConnection();
            AppState.Provider = s.Provider;
            if (s.Provider == DatabaseProvider.LocalFile)
            {
                // For a local file, the file's folder is created first. A bare file name gives an
                // empty folder, and nothing is created.
                var dir = Path.GetDirectoryName(s.FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            }
            AppState.ConnectionString = s.BuildConnectionString();
            // The context is built on a thread-pool thread, so creating it does not block the UI
            // thread.
            await using (var db = await Task.Run(() => AppState.NewDb()))
            {
                var created = await db.Database.EnsureCreatedAsync();
                // EnsureCreatedAsync returns true only when it created the database just now, and
                // that flag is passed on to the schema update.
                await SchemaUpdater.ApplyAsync(db, created);
                await DbSeeder.SeedAsync(db);
                var stored = await db.Settings.AsNoTracking()
                                          .Where(s => s.Key == SettingKeys.BaseCurrency)
                                          .Select(s => s.Value).FirstOrDefaultAsync();
                // A missing or unsupported stored currency falls back to "EUR".
                AppState.BaseCurrency = stored is not null && Currencies.IsSupported(stored) ? stored : "EUR";
                AppState.IsConnected = true;
            }
        }
        catch (Exception ex)
        {
            // The innermost exception's message is kept and returned, and the window switches to
            // Settings so the connection can be corrected.
            LastError = ex.GetBaseException().Message;
            StatusText.Text = Loc.T("M_NotConnected");
            Select(NavSettings);
            return LastError;
        }
        var cur = LocalSettings.Current;
        StatusText.Text = Loc.T("M_Connected") + "\n" + cur.Location + "\n" + DatabaseProviders.DisplayName(AppState.Provider);
        await SignInAsync();
        return null;
    }

    /// <summary>Login gate: shown until an operator with tenant access is signed in.</summary>
    private async Task SignInAsync()
    {
        // The loop repeats after a load error or a user without tenants. It ends only on a
        // completed sign-in, a cancelled dialog or a failed user check.
        while (true)
        {
            bool hasUsers;
            try
            {
                await using var db = AppState.NewDb();
                hasUsers = await AuthService.HasUsersAsync(db);
            }
            catch (Exception ex)
            {
                // If the user table cannot be queried, the window closes.
                MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }
            // With no users at all, the dialog is opened in its create-admin mode.
            var dialog = new LoginWindow(createAdmin: !hasUsers) { Owner = this };
            if (dialog.ShowDialog() != true || dialog.User is null)
            {
                ApplyRights();
                _current = "";
                Select(NavSettings);
                return;
            }
            List<TenantAccess> tenants;
            try
            {
                await using var db = AppState.NewDb();
                tenants = await AuthService.TenantsForAsync(db, dialog.User);
            }
            catch (Exception ex) { MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error); continue; }
            // A system admin may sign in without tenants. Anyone else is told so and gets the
            // login dialog again.
            if (tenants.Count == 0 && !dialog.User.IsSystemAdmin)
            {
                MessageBox.Show(Loc.T("L_NoTenant"), Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                continue;
            }
            AppState.SignIn(dialog.User, tenants);
            FillTenants();
            await LoadVehiclesAsync();
            ApplyRights();
            _current = "";
            // A system admin with no tenant starts on Admin, and everyone else starts on Sessions.
            Select(AppState.Tenant is null ? NavAdmin : NavSessions);
            return;
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        AppState.SignOut();
        // The page is dropped before the new sign-in, so the previous user's data is not left on
        // screen.
        ContentHost.Content = null;
        FillTenants();
        ApplyRights();
        await SignInAsync();
    }

    // ===== tenants / vehicles =====

    private void FillTenants()
    {
        _fillingLists = true;
        var list = AppState.Tenants;
        TenantBox.ItemsSource = list;
        // Prefers the tenant used last on this machine, else the first in the list, else null when
        // the list is empty.
        var current = list.FirstOrDefault(t => t.TenantId == LocalSettings.Current.LastTenantId) ?? list.FirstOrDefault();
        AppState.SelectTenant(current);
        TenantBox.SelectedItem = current;
        // The vehicle list is cleared here; LoadVehiclesAsync fills it for the selected tenant.
        VehicleBox.ItemsSource = null;
        _fillingLists = false;
    }

    private async void TenantBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores refills done by code and a cleared selection.
        if (_fillingLists || TenantBox.SelectedItem is not TenantAccess t) return;
        AppState.SelectTenant(t);
        LocalSettings.Current.LastTenantId = t.TenantId;
        LocalSettings.Current.Save();
        await LoadVehiclesAsync();
        ApplyRights();
        // Stays on the current page if the new tenant's rights allow it, re-creating it for that
        // tenant; otherwise it goes to Sessions.
        if (_current == "" || !IsAllowed(_current)) Select(NavSessions);
        else Navigate(_current);
    }

    /// <summary>Loads the vehicle list of the selected tenant.</summary>
    private async Task LoadVehiclesAsync()
    {
        // Without a connection or a tenant, the vehicle box is left empty.
        if (!AppState.IsConnected || AppState.Tenant is null)
        {
            VehicleBox.ItemsSource = null;
            return;
        }
        List<Vehicle> vehicles;
        try
        {
            await using var db = AppState.NewDb();
            vehicles = await AppState.VisibleVehicles(db).AsNoTracking().Where(v => v.IsActive).OrderBy(v => v.Name).ToListAsync();
        }
        catch (Exception ex)
        {
            // The previous tenant's vehicles must not stay selectable.
            VehicleBox.ItemsSource = null;
            AppState.VehicleId = null;
            MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The first entry has a null Id and means all vehicles.
        var choices = new List<VehicleChoice> { new(null, Loc.T("AllVehicles")) };
        choices.AddRange(vehicles.Select(v => new VehicleChoice(v.Id, v.DisplayName)));

        // A stale id is reset so the First call below always finds a match. For example, VehicleId
        // 7 with vehicles 3 and 5 becomes null, and "All vehicles" is selected. Without the reset,
        // First would throw.
        if (AppState.VehicleId is { } id && vehicles.All(v => v.Id != id)) AppState.VehicleId = null;
        _fillingLists = true;
        VehicleBox.ItemsSource = choices;
        VehicleBox.SelectedItem = choices.First(c => c.Id == AppState.VehicleId);
        _fillingLists = false;
    }

    private void VehicleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_fillingLists || VehicleBox.SelectedItem is not VehicleChoice c) return;
        // Stores the choice and raises the change event.
        AppState.VehicleId = c.Id;
        AppState.RaiseVehicleChanged();
    }

    // ===== rights / navigation =====

    private void ApplyRights()
    {
        bool loggedIn = AppState.IsLoggedIn;
        // Tenant pages need both a signed-in user and a selected tenant.
        bool hasTenant = loggedIn && AppState.Tenant is not null;

        NavSessions.Visibility = Visible(hasTenant);
        NavSummary.Visibility = Visible(hasTenant);
        NavTariffs.Visibility = Visible(hasTenant);
        NavInvoices.Visibility = Visible(hasTenant);
        NavBonus.Visibility = Visible(hasTenant);
        NavTolls.Visibility = Visible(hasTenant);
        NavMasterData.Visibility = Visible(IsAllowed("MasterData"));
        NavAdmin.Visibility = Visible(IsAllowed("Admin"));
        TenantBox.IsEnabled = loggedIn;
        VehicleBox.IsEnabled = hasTenant;
        LogoutButton.Visibility = Visible(loggedIn);

        // The name falls back to the user name when the display name is empty. The role shows the
        // system-admin label, else the label keyed "Role_" plus the tenant role.
        var u = AppState.User;
        UserText.Text = u is null ? "" : (u.DisplayName.Length > 0 ? u.DisplayName : u.UserName);
        RoleText.Text = u is null ? "" :
            u.IsSystemAdmin ? Loc.T("AD_SystemAdmin") : AppState.Tenant is { } a ? Loc.T("Role_" + a.Role) : "";
    }

    private static Visibility Visible(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Whether the user's role permits a destination.</summary>
    private static bool IsAllowed(string tag) => tag switch
    {
        "Settings" => true,
        "Admin" => AppState.IsSystemAdmin,
        "MasterData" => AppState.IsSystemAdmin || AppState.CanManageVehicles,
        _ => AppState.IsLoggedIn && AppState.Tenant is not null,
    };

    private void Select(RadioButton button)
    {
        // Setting IsChecked raises Checked, which calls Nav_Checked. A button that is already
        // checked raises nothing, so it navigates directly.
        if (button.IsChecked == true) Navigate((string)button.Tag);
        else button.IsChecked = true;
    }

    private void Nav_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string tag) Navigate(tag);
    }

    private void Navigate(string tag)
    {
        // ContentHost is null until InitializeComponent has connected it, so a Checked event
        // raised before then is ignored.
        if (ContentHost is null) return;
        // A refused tag redirects to Settings. Settings is always allowed, so the redirect ends
        // there.
        if (!IsAllowed(tag)) { if (tag != "Settings") Select(NavSettings); return; }
        _current = tag;
        // Each navigation builds a new page instance. Any tag without its own case, "Settings"
        // included, gets SettingsView, which receives this window.
        ContentHost.Content = tag switch
        {
            "Sessions"   => new SessionsView(),
            "Summary"    => new SummaryView(),
            "Tariffs"    => new TariffView(),
            "Invoices"   => new InvoicesView(),
            "Bonus"      => new BonusView(),
            "Tolls"      => new TollView(),
            "MasterData" => new MasterDataView(),
            "Admin"      => new AdminView(),
            _            => new SettingsView(this),
        };
    }

    /// <summary>
    /// Opens the About dialog modally, owned by this window.
    /// </summary>
    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Reloads the signed-in user's tenants after master data changed, keeping the selected tenant and vehicle
    /// where they are still available, then refreshes the vehicle list and rights.
    /// </summary>
    private async void OnMasterDataChanged()
    {
        var user = AppState.User;
        if (user is not null)
        {
            try
            {
                await using var db = AppState.NewDb();
                var tenants = await AuthService.TenantsForAsync(db, user);
                // The current tenant and vehicle are captured before SignIn replaces the tenant
                // list, so they can be restored afterwards.
                int currentId = AppState.TenantId;
                var vehicleId = AppState.VehicleId;
                AppState.SignIn(user, tenants);
                _fillingLists = true;
                TenantBox.ItemsSource = tenants;
                var current = tenants.FirstOrDefault(t => t.TenantId == currentId) ?? tenants.FirstOrDefault();
                AppState.SelectTenant(current);
                // The vehicle is restored only when the same tenant is kept. LoadVehiclesAsync
                // below then drops it if it no longer exists.
                if (current is not null && current.TenantId == currentId) AppState.VehicleId = vehicleId;
                TenantBox.SelectedItem = current;
                _fillingLists = false;
            }
            catch (Exception ex)
            {
                // Cleared here too, since the error can occur after the flag was set.
                _fillingLists = false;
                MessageBox.Show(ex.GetBaseException().Message, Loc.T("AppTitle"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // Runs even with no user or after an error, so the list and rights always match AppState.
        await LoadVehiclesAsync();
        ApplyRights();
    }

    private async void OnLanguageChanged()
    {
        await LoadVehiclesAsync();   // refills the list with the localised "All vehicles" entry
        ApplyRights();
        // Re-creates the open page so it shows the new language.
        if (_current != "") Navigate(_current);
    }

    /// <summary>Re-creates the current view so its colors are rebuilt.</summary>
    private void OnThemeChanged()
    {
        // Only a page that is actually shown is rebuilt.
        if (_current != "" && ContentHost.Content is not null) Navigate(_current);
    }
}
