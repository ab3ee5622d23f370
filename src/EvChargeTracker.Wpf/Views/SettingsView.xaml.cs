/*
 * Lets the user change settings and applies each change on the spot. Appearance choices go into
 * LocalSettings.Current and are saved at once. The base currency and the invoice file store are
 * written to the shared database, and the page also handles password changes, backup and restore,
 * connection values with named profiles, and moving invoice files. The constructor fills every
 * control and only then sets _ready, so selection handlers raised by that filling return early.
 * _provider mirrors the chosen provider and drives port defaults, visible fields and what gets
 * stored. Each database action opens its own context through AppState.NewDb and disposes it, and
 * every status line goes through Show.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;
using EvChargeTracker.Wpf.Infrastructure;

namespace EvChargeTracker.Wpf.Views;

/// <summary>A stored code (theme, session-filter mode) with its shown name.</summary>
public record ThemeChoice(string Code, string Name);

/// <summary>
/// Pairs a provider value with its display name for ProviderBox; ProfileBox_SelectionChanged casts
/// ProviderBox.ItemsSource back to List&lt;ProviderChoice&gt;, so the box must keep being fed a
/// list of this record.
/// </summary>
public record ProviderChoice(DatabaseProvider Provider, string Name);

/// <summary>
/// Appearance, language, and database connection.
/// </summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// Used after a restore and a connect to call ConnectAsync, and in the constructor to read
    /// LastError.
    /// </summary>
    private readonly MainWindow _main;
    /// <summary>False while the constructor is filling the controls: SelectionChanged must not fire then.</summary>
    private readonly bool _ready;
    /// <summary>
    /// The provider the form currently shows; ProviderBox_SelectionChanged compares a new choice
    /// against it to tell a real change from a repeat and to judge whether the port text is still
    /// the old default.
    /// </summary>
    private DatabaseProvider _provider;

    /// <summary>
    /// Shared by the backup save dialog and the restore open dialog; the first entry accepts both
    /// extensions, the second any .json file.
    /// </summary>
    private const string BackupFilter =
        "Fenvefen Backup (*.fenvefen.json;*.brivitor.json)|*.fenvefen.json;*.brivitor.json|JSON (*.json)|*.json";

    /// <summary>True while the profile box is filled, so its SelectionChanged stays quiet.</summary>
    private bool _fillingProfiles;

    public SettingsView(MainWindow main)
    {
        // Every assignment below may raise a SelectionChanged handler, but _ready is still false
        // until the end, so those handlers return without saving anything.
        InitializeComponent();
        _main = main;

        var settings = LocalSettings.Current;

        // Fill every box before SelectionChanged is wired up
        var languages = Loc.Available();
        LanguageBox.ItemsSource = languages;
        // If no language matches Loc.Current the box simply starts with no selection.
        LanguageBox.SelectedItem = languages.FirstOrDefault(l => l.Code == Loc.Current);

        var themes = new List<ThemeChoice>
        {
            new("System", Loc.T("Theme_System")),
            new("Light", Loc.T("Theme_Light")),
            new("Dark", Loc.T("Theme_Dark")),
            new("LightModern", Loc.T("Theme_LightModern")),
            new("DarkModern", Loc.T("Theme_DarkModern")),
            new("Oled", Loc.T("Theme_Oled"))
        };
        ThemeBox.ItemsSource = themes;
        // An unknown stored theme only shows the first entry ("System"); nothing is saved until
        // the user picks one.
        ThemeBox.SelectedItem = themes.FirstOrDefault(t => t.Code == settings.Theme) ?? themes[0];

        var filters = new List<ThemeChoice>
        {
            new("CurrentMonth", Loc.T("SE_FilterMonth")),
            new("Last", Loc.T("SE_FilterLast")),
            new("All", Loc.T("SE_FilterNone"))
        };
        SessionFilterBox.ItemsSource = filters;
        // Same fallback: an unknown stored mode shows "CurrentMonth" without writing it back.
        SessionFilterBox.SelectedItem = filters.FirstOrDefault(f => f.Code == settings.SessionFilterMode) ?? filters[0];

        // The base currency is the same for everyone — it lives in the shared database, so only an administrator may change it
        CurrencyBox.ItemsSource = Currencies.Supported;
        CurrencyBox.SelectedItem = AppState.BaseCurrency;
        // Without a connection or admin rights the box still shows the current base currency but
        // cannot be changed.
        CurrencyBox.IsEnabled = AppState.IsConnected && AppState.IsSystemAdmin;

        // Everything below needs a user or a shared database, so each block stays hidden until that exists
        PasswordCard.Visibility = AppState.IsLoggedIn ? Visibility.Visible : Visibility.Collapsed;
        // The backup and store cards both need a connected system administrator.
        BackupCard.Visibility = AppState.IsConnected && AppState.IsSystemAdmin ? Visibility.Visible : Visibility.Collapsed;
        StoreCard.Visibility = BackupCard.Visibility;
        if (StoreCard.Visibility == Visibility.Visible)
        {
            // The store path and counts need the database, so they are read on Loaded rather than
            // in the constructor; LoadStoreAsync catches its own errors, so this async lambda does
            // not throw out of the event.
            Loaded += async (_, _) => await LoadStoreAsync();
        }
        // Shown before anyone logs in, so a connection can be set up, and afterwards only to
        // administrators.
        DatabaseCard.Visibility = !AppState.IsLoggedIn || AppState.IsSystemAdmin
            ? Visibility.Visible : Visibility.Collapsed;

        var providers = DatabaseProviders.All.Select(p => new ProviderChoice(p, ProviderName(p))).ToList();
        ProviderBox.ItemsSource = providers;
        _provider = DatabaseProviders.Parse(settings.Provider);
        // First relies on Parse returning a member of DatabaseProviders.All and throws otherwise.
        ProviderBox.SelectedItem = providers.First(p => p.Provider == _provider);
        ProviderHint.Text = HintFor(_provider);

        HostBox.Text = settings.Host;
        // Invariant digits match the NumberStyles.None parsing in Connect_Click and
        // ProfileSave_Click.
        PortBox.Text = settings.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DatabaseBox.Text = settings.Database;
        UserBox.Text = settings.Username;
        PasswordInput.Password = settings.GetPassword();

        SslBox.ItemsSource = ConnectionSettings.SslModes;
        // A stored SSL mode that is not in the known list falls back to "Prefer".
        SslBox.SelectedItem = ConnectionSettings.SslModes.Contains(settings.SslMode) ? settings.SslMode : "Prefer";
        // An empty stored path is replaced by the default file path, so the box never starts
        // blank.
        LocalFileBox.Text = settings.FilePath.Length > 0 ? settings.FilePath : LocalSettings.DefaultFilePath;
        ShowProviderFields();

        // Lets keyboard search in the editable profile box match on profile names.
        TextSearch.SetTextPath(ProfileBox, nameof(ConnectionProfile.Name));
        // Preselects the last used profile; FillProfiles raises its own flag, so
        // ProfileBox_SelectionChanged does not overwrite the settings just loaded with that
        // profile's values.
        FillProfiles(settings.LastProfile);

        // Reflect whatever the last connect attempt did
        if (AppState.IsConnected)
        {
            // A live connection wins over any earlier error text.
            Show(StatusText, Loc.T("M_Connected"), false);
        }
        else if (main.LastError is not null)
        {
            Show(StatusText, Loc.T("M_ConnectFailed") + " " + main.LastError, true);
        }

        // From here on, selection changes are real user actions.
        _ready = true;
    }

    // ===== Appearance (immediate) =====

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Picking the already active language does nothing; otherwise the choice is saved before
        // Loc.Load applies it.
        if (!_ready || LanguageBox.SelectedItem is not LanguageInfo info || info.Code == Loc.Current)
        {
            return;
        }

        LocalSettings.Current.Language = info.Code;
        LocalSettings.Current.Save();
        Loc.Load(info.Code);
    }

    private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a theme different from the stored one is saved and applied.
        if (!_ready || ThemeBox.SelectedItem is not ThemeChoice theme || theme.Code == LocalSettings.Current.Theme)
        {
            return;
        }

        LocalSettings.Current.Theme = theme.Code;
        LocalSettings.Current.Save();
        ThemeManager.Apply(theme.Code);
    }

    private void SessionFilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // No equality check here: every real selection is saved, even the same mode again.
        if (!_ready || SessionFilterBox.SelectedItem is not ThemeChoice filter)
        {
            return;
        }

        LocalSettings.Current.SessionFilterMode = filter.Code;
        LocalSettings.Current.Save();
    }

    private async void CurrencyBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The box is already disabled for non-admins; this is the second line of defence against editing the shared base currency
        if (!_ready || !AppState.IsSystemAdmin
            || CurrencyBox.SelectedItem is not string currency || currency == AppState.BaseCurrency)
        {
            return;
        }

        // The setting row is updated or, if absent, inserted; AppState.BaseCurrency changes only
        // after SaveChangesAsync succeeds, so on failure the in-memory value stays on the old
        // currency while the box keeps showing the new one.
        try
        {
            await using var db = AppState.NewDb();
            var setting = await db.Settings.FirstOrDefaultAsync(s => s.Key == SettingKeys.BaseCurrency);
            if (setting is null)
            {
                // Old database without a seeded value
                db.Settings.Add(new AppSetting { Key = SettingKeys.BaseCurrency, Value = currency });
            }
            else
            {
                setting.Value = currency;
            }

            await db.SaveChangesAsync();
            AppState.BaseCurrency = currency;
            Show(GeneralStatusText, Loc.T("M_Saved"), false);
        }
        catch (Exception ex)
        {
            // GetBaseException surfaces the innermost message, for example the database error
            // behind an update exception.
            Show(GeneralStatusText, Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message, true);
        }
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // Without a logged-in user the click does nothing; the card is hidden in that case anyway.
        var user = AppState.User;
        if (user is null)
        {
            return;
        }

        var newPassword = NewPasswordInput.Password;
        // Both local checks run before any database access; for example a seven-character password
        // yields L_PasswordShort formatted with 8.
        if (newPassword.Length < 8)
        {
            Show(PasswordStatusText, Loc.F("L_PasswordShort", 8), true);
            return;
        }
        if (newPassword != RepeatPasswordInput.Password)
        {
            Show(PasswordStatusText, Loc.T("L_PasswordMismatch"), true);
            return;
        }

        try
        {
            await using var db = AppState.NewDb();
            // A false result covers a wrong current password; it is reported with one generic
            // message.
            var ok = await AuthService.ChangePasswordAsync(db, user.Id, CurrentPasswordInput.Password, newPassword);
            if (!ok)
            {
                // Narrow on purpose: do not reveal details of the account
                Show(PasswordStatusText, Loc.T("SE_PasswordWrong"), true);
                return;
            }

            // Empty the boxes again: a finished password change must not linger on screen
            CurrentPasswordInput.Clear();
            NewPasswordInput.Clear();
            RepeatPasswordInput.Clear();
            Show(PasswordStatusText, Loc.T("SE_PasswordChanged"), false);
        }
        catch (Exception ex)
        {
            Show(PasswordStatusText, Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message, true);
        }
    }

    // ===== Backup =====

    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        // The suggested name carries the local time as year-month-day-hourminute, so repeated
        // backups get distinct names.
        var dialog = new SaveFileDialog
        {
            Filter = BackupFilter,
            FileName = $"fenvefen-backup-{DateTime.Now:yyyy-MM-dd-HHmm}.fenvefen.json",
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool; cancel and null both end here.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Both buttons stay off while the export runs so a restore cannot start against the same
        // database; finally turns them back on.
        BackupButton.IsEnabled = RestoreButton.IsEnabled = false;
        try
        {
            await using var db = AppState.NewDb();
            // Only an explicit check includes the invoice files; an unchecked or indeterminate box
            // leaves them out.
            var summary = await BackupService.ExportAsync(db, dialog.FileName, IncludeFilesCheck.IsChecked == true);

            var text = Loc.F("B_Done", summary.Sessions, summary.Vehicles, summary.Tenants, summary.Users, dialog.FileName);
            if (summary.InvoiceFiles > 0)
            {
                text += " " + Loc.F("B_FilesIncluded", summary.InvoiceFiles);
            }
            if (summary.MissingInvoiceFiles > 0)
            {
                text += " " + Loc.F("B_FilesMissing", summary.MissingInvoiceFiles);
            }
            // The export itself succeeded, but if, say, two invoice files were missing the text
            // gets the B_FilesMissing part and is shown in the warning brush.
            Show(BackupStatusText, text, summary.MissingInvoiceFiles > 0);
        }
        catch (Exception ex)
        {
            Show(BackupStatusText, Loc.T("M_SaveFailed") + " " + ex.GetBaseException().Message, true);
        }
        finally
        {
            BackupButton.IsEnabled = RestoreButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Works in three phases: read the file fully, ask for confirmation with a summary of its
    /// contents, then restore and reconnect.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = BackupFilter };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // Read everything first — a broken file must never do damage
        BackupData data;
        try
        {
            data = await BackupService.ReadAsync(dialog.FileName);
        }
        catch (Exception ex)
        {
            Show(BackupStatusText, Loc.T("B_Invalid") + " " + ex.GetBaseException().Message, true);
            return;
        }

        // The summary comes only from the file's data, so the user sees what will be restored
        // before the database is touched.
        var summary = BackupService.Summarize(data);
        var confirm = Loc.F("B_ConfirmRestore",
            summary.CreatedAt.ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture),
            summary.Sessions, summary.Vehicles, summary.Tenants, summary.Users);
        if (summary.InvoiceFiles > 0)
        {
            confirm += "\n\n" + Loc.F("B_RestoreFiles", summary.InvoiceFiles);
        }

        // No is the default button, so pressing Enter does not overwrite the database.
        if (MessageBox.Show(confirm, Loc.T("AppTitle"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes)
        {
            return;
        }

        // The buttons are re-enabled only on the failure path; the success path ends in a
        // reconnect.
        BackupButton.IsEnabled = RestoreButton.IsEnabled = false;
        RestoreResult files;
        try
        {
            await using var db = AppState.NewDb();
            // RestoreResult reports how many invoice files went to the store, to the database, or
            // are still missing.
            files = await BackupService.RestoreAsync(db, data);
        }
        catch (Exception ex)
        {
            Show(BackupStatusText, Loc.T("B_Failed") + " " + ex.GetBaseException().Message, true);
            BackupButton.IsEnabled = RestoreButton.IsEnabled = true;
            return;
        }

        // Users get logged out, system settings belong to this machine: simplest and safest is a reconnect
        var message = Loc.T("B_Restored");
        // warn turns the final box into a warning once files landed in the database or are
        // missing.
        var warn = false;
        if (files.FilesToStore > 0)
        {
            message += "\n\n" + Loc.F("B_FilesToStore", files.FilesToStore, files.StorePath);
        }
        if (files.FilesToDatabase > 0)
        {
            // StorePath can be null; a dash is shown instead.
            message += "\n\n" + Loc.F("B_FilesToDatabase", files.FilesToDatabase, files.StorePath ?? "–");
            warn = true;
        }
        if (files.FilesMissing > 0)
        {
            // StoreReachable picks the message: files missing from a reachable store versus a
            // store that could not be reached.
            message += "\n\n" + Loc.F(files.StoreReachable ? "B_FilesStillMissing" : "B_StoreUnreachable",
                files.FilesMissing, files.StorePath ?? "–");
            warn = true;
        }

        MessageBox.Show(message, Loc.T("AppTitle"), MessageBoxButton.OK,
            warn ? MessageBoxImage.Warning : MessageBoxImage.Information);
        // Any connect error is not shown on this page; the reconnect happens either way.
        await _main.ConnectAsync();
    }

    // ===== Database connection =====

    private void ProviderBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection equal to _provider is ignored, which also swallows the change
        // ProfileBox_SelectionChanged makes after setting _provider itself.
        if (!_ready || ProviderBox.SelectedItem is not ProviderChoice choice || choice.Provider == _provider)
        {
            return;
        }

        // Swap the default port along – but never overwrite one the user typed themselves. The
        // local file has no port, so the one shown when leaving it was never the user's choice.
        if (_provider == DatabaseProvider.LocalFile || PortBox.Text.Trim() == DatabaseProviders.DefaultPort(_provider).ToString(System.Globalization.CultureInfo.InvariantCulture))
        {
            // For example, text equal to the old provider's default port is replaced with the new
            // provider's default, while a typed "1234" that matches no default stays.
            PortBox.Text = DatabaseProviders.DefaultPort(choice.Provider).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // _provider changes only after the port check, because that check needs the old provider's
        // default.
        _provider = choice.Provider;
        ProviderHint.Text = HintFor(_provider);
        ShowProviderFields();
    }

    private void ShowProviderFields()
    {
        // Local and server need entirely different inputs: a path instead of host, port, login
        var local = _provider == DatabaseProvider.LocalFile;
        // Only one of the two panels is visible at any time.
        LocalFilePanel.Visibility = local ? Visibility.Visible : Visibility.Collapsed;
        ServerFields.Visibility = local ? Visibility.Collapsed : Visibility.Visible;
    }

    private static string ProviderName(DatabaseProvider provider)
        => provider == DatabaseProvider.LocalFile ? Loc.T("SE_ProviderLocal") : DatabaseProviders.DisplayName(provider);

    private void LocalFileBrowse_Click(object sender, RoutedEventArgs e)
    {
        var start = LocalFileBox.Text.Trim();
        // A save dialog is used because it lets the user name a file that does not exist yet.
        var dialog = new SaveFileDialog
        {
            Title = Loc.T("SE_LocalFile"),
            Filter = Loc.T("SE_LocalFileType") + "|*.db;*.sqlite|*.*|*.*",
            FileName = start.Length > 0 ? Path.GetFileName(start) : "fenvefen.db",
            // Existing or not makes no difference – new installations start empty
            OverwritePrompt = false,
            AddExtension = true,
            DefaultExt = ".db"
        };

        var directory = Path.GetDirectoryName(start);
        // The pattern covers both a null and an empty directory, e.g. a bare "data.db" has none,
        // so the dialog opens at its own default.
        if (directory is { Length: > 0 } && Directory.Exists(directory))
        {
            dialog.InitialDirectory = directory;
        }

        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            LocalFileBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Rebuilds the profile list sorted case-insensitively; select is matched exactly, and if
    /// nothing matches the box keeps select as plain text (or empty).
    /// </summary>
    private void FillProfiles(string? select)
    {
        _fillingProfiles = true;
        var profiles = LocalSettings.Current.Profiles
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        ProfileBox.ItemsSource = profiles;
        ProfileBox.SelectedItem = profiles.FirstOrDefault(p => p.Name == select);
        ProfileBox.Text = (ProfileBox.SelectedItem as ConnectionProfile)?.Name ?? select ?? "";
        // Delete is enabled whenever any profile exists, even with none selected.
        ProfileDeleteButton.IsEnabled = profiles.Count > 0;
        _fillingProfiles = false;
    }

    private void ProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection changes caused by FillProfiles and text typed that matches no
        // profile.
        if (_fillingProfiles || ProfileBox.SelectedItem is not ConnectionProfile profile)
        {
            return;
        }

        var provider = DatabaseProviders.Parse(profile.Provider);
        // _provider is set before ProviderBox.SelectedItem so ProviderBox_SelectionChanged sees no
        // change and leaves PortBox alone; the port is then taken from the profile below.
        _provider = provider;
        ProviderBox.SelectedItem = ((List<ProviderChoice>)ProviderBox.ItemsSource).First(p => p.Provider == provider);
        ProviderHint.Text = HintFor(provider);

        HostBox.Text = profile.Host;
        PortBox.Text = profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        DatabaseBox.Text = profile.Database;
        UserBox.Text = profile.Username;
        PasswordInput.Password = profile.GetPassword();
        SslBox.SelectedItem = ConnectionSettings.SslModes.Contains(profile.SslMode) ? profile.SslMode : "Prefer";

        // A profile without a file path keeps the current local path instead of clearing it.
        if (profile.FilePath.Length > 0)
        {
            LocalFileBox.Text = profile.FilePath;
        }
        ShowProviderFields();

        // A profile that has a protected password but yields an empty one gets the
        // SE_ProfileNoPassword note instead of the loaded message.
        var note = profile.PasswordProtected.Length > 0 && PasswordInput.Password.Length == 0
            ? Loc.T("SE_ProfileNoPassword")
            : Loc.F("SE_ProfileLoaded", profile.Name);
        Show(ProfileStatusText, note, false);
    }

    private void ProfileSave_Click(object sender, RoutedEventArgs e)
    {
        // The profile name is whatever is typed or selected in the editable box.
        var name = ProfileBox.Text.Trim();
        if (name.Length == 0)
        {
            Show(ProfileStatusText, Loc.T("SE_ProfileNameHint"), true);
            return;
        }

        var port = 0;
        // The port is checked only for server providers; NumberStyles.None rejects signs, spaces
        // and separators, so "+5432" or "5,432" fail, as does 70000. A local profile stores port
        // 0.
        if (_provider != DatabaseProvider.LocalFile
            && (!int.TryParse(PortBox.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out port) || port is < 0 or > 65535))
        {
            Show(ProfileStatusText, Loc.F("M_Invalid", Loc.T("SE_Port")), true);
            return;
        }
        var settings = LocalSettings.Current;
        // An existing profile is found case-insensitively, so typing "home" when "Home" exists
        // asks to replace "Home".
        var existing = settings.Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.CurrentCultureIgnoreCase));
        ConnectionProfile profile;
        if (existing is null)
        {
            profile = new ConnectionProfile();
            settings.Profiles.Add(profile);
        }
        else
        {
            if (MessageBox.Show(Window.GetWindow(this), Loc.F("SE_ProfileReplace", existing.Name), Loc.T("AppTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            profile = existing;
        }

        // The name is cut to 60 characters, and the stored spelling follows what was typed, e.g.
        // "Home" becomes "home".
        profile.Name = name.Length > 60 ? name[..60] : name;
        profile.Provider = _provider.ToString();
        profile.Host = HostBox.Text.Trim();
        profile.Port = port;
        profile.Database = DatabaseBox.Text.Trim();
        profile.Username = UserBox.Text.Trim();
        profile.SslMode = SslBox.SelectedItem as string ?? "Prefer";
        // Server fields are stored for every provider; only the file path depends on whether the
        // provider is local.
        profile.SetPassword(PasswordInput.Password);
        profile.FilePath = _provider == DatabaseProvider.LocalFile ? LocalFileBox.Text.Trim() : "";
        settings.Save();

        // Refills the sorted list and reselects the saved profile.
        FillProfiles(profile.Name);
        Show(ProfileStatusText, Loc.F("SE_ProfileSaved", profile.Name), false);
    }

    private void ProfileDelete_Click(object sender, RoutedEventArgs e)
    {
        // The selected profile wins; otherwise the typed text is used and must match a name
        // exactly, including case.
        var name = (ProfileBox.SelectedItem as ConnectionProfile)?.Name ?? ProfileBox.Text.Trim();
        var settings = LocalSettings.Current;
        var profile = settings.Profiles.FirstOrDefault(p => p.Name == name);
        if (profile is null)
        {
            Show(ProfileStatusText, Loc.T("SE_ProfileChoose"), true);
            return;
        }

        if (MessageBox.Show(Window.GetWindow(this), Loc.F("SE_ProfileConfirmDelete", profile.Name), Loc.T("AppTitle"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        settings.Profiles.Remove(profile);
        // LastProfile is cleared so it does not point at a profile that no longer exists.
        if (settings.LastProfile == profile.Name)
        {
            settings.LastProfile = "";
        }
        settings.Save();

        FillProfiles(null);
        Show(ProfileStatusText, Loc.F("SE_ProfileDeleted", profile.Name), false);
    }

    /// <summary>
    /// Providers without their own hint get an empty text.
    /// </summary>
    private static string HintFor(DatabaseProvider provider) => provider switch
    {
        DatabaseProvider.LocalFile => Loc.T("SE_HintLocal"),
        DatabaseProvider.SqlServer => Loc.T("SE_HintSqlServer"),
        DatabaseProvider.MariaDb => Loc.T("SE_HintMariaDb"),
        _ => ""
    };

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var local = _provider == DatabaseProvider.LocalFile;

        var port = 0;
        // A port of 0 passes only for SQL Server; e.g. "0" with MariaDB is rejected.
        if (!local && (!int.TryParse(PortBox.Text.Trim(), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out port) || port is < 0 or > 65535
            || (port == 0 && _provider != DatabaseProvider.SqlServer)))
        {
            Show(StatusText, Loc.F("M_Invalid", Loc.T("SE_Port")), true);
            return;
        }

        var file = LocalFileBox.Text.Trim();
        // The local file needs a fully qualified path that is not an existing folder; a relative
        // "data.db" is rejected.
        if (local && (file.Length == 0 || !Path.IsPathFullyQualified(file) || Directory.Exists(file)))
        {
            Show(StatusText, Loc.F("M_Invalid", Loc.T("SE_LocalFile")), true);
            return;
        }

        var settings = LocalSettings.Current;
        // Only the fields of the chosen kind are written; the other kind keeps its stored values.
        if (local)
        {
            settings.FilePath = file;
        }
        else
        {
            settings.Host = HostBox.Text.Trim();
            settings.Port = port;
            settings.Database = DatabaseBox.Text.Trim();
            settings.Username = UserBox.Text.Trim();
            settings.SslMode = SslBox.SelectedItem as string ?? "Prefer";
            settings.SetPassword(PasswordInput.Password);
        }
        // Settings are saved before ConnectAsync is called.
        settings.Provider = _provider.ToString();

        // Only mark a profile as used if the connection values still match it
        var selected = ProfileBox.SelectedItem as ConnectionProfile;
        // Password and SSL mode are not compared; local paths are compared case-insensitively. For
        // example, a selected profile whose host differs leaves LastProfile empty.
        settings.LastProfile = selected is not null && selected.Provider == settings.Provider
                               && (local
                                   ? string.Equals(selected.FilePath, settings.FilePath, StringComparison.OrdinalIgnoreCase)
                                   : selected.Host == settings.Host && selected.Port == settings.Port
                                     && selected.Database == settings.Database && selected.Username == settings.Username)
            ? selected.Name : "";

        settings.Save();

        // The button is off during the attempt; a null error means the connection succeeded.
        ConnectButton.IsEnabled = false;
        Show(StatusText, Loc.T("M_Connecting"), false);
        var error = await _main.ConnectAsync();
        ConnectButton.IsEnabled = true;

        if (error is not null)
        {
            Show(StatusText, Loc.T("M_ConnectFailed") + " " + error, true);
        }
    }

    // ===== Invoice storage =====

    private async Task LoadStoreAsync()
    {
        try
        {
            await using var db = AppState.NewDb();
            // With no store root configured the box is empty.
            StorePathBox.Text = await InvoiceStore.RootAsync(db) ?? "";
            await ShowStoreCountsAsync(db);
        }
        catch (Exception ex)
        {
            Show(StoreStatusText, ex.GetBaseException().Message, true);
        }
    }

    private async Task ShowStoreCountsAsync(EvDbContext db)
    {
        // An invoice with a storage path counts as held in the store, one without as held in the
        // database.
        var inStore = await db.Invoices.CountAsync(i => i.StoragePath != null);
        var inDb = await db.Invoices.CountAsync(i => i.StoragePath == null);
        StoreStatusText.Text = Loc.F("ST_Counts", inDb, inStore);
        // The counts are neutral information, so they use the muted brush instead of Show.
        StoreStatusText.Foreground = (System.Windows.Media.Brush)FindResource("AppMutedBrush");
    }

    private void StoreBrowse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = Loc.T("ST_Path") };
        // Only an existing folder becomes the dialog's start folder.
        if (Directory.Exists(StorePathBox.Text))
        {
            dialog.InitialDirectory = StorePathBox.Text;
        }
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            StorePathBox.Text = dialog.FolderName;
        }
    }

    private async void StoreTest_Click(object sender, RoutedEventArgs e)
    {
        var path = StorePathBox.Text.Trim();
        if (path.Length == 0)
        {
            Show(StoreStatusText, Loc.T("ST_Empty"), true);
            return;
        }

        try
        {
            // A failed check surfaces as an exception and is reported in the catch below.
            await InvoiceStore.CheckAsync(path);
            Show(StoreStatusText, Loc.T("ST_TestOk"), false);
        }
        catch (Exception ex)
        {
            Show(StoreStatusText, Loc.F("ST_TestFailed", ex.GetBaseException().Message), true);
        }
    }

    private async void StoreSave_Click(object sender, RoutedEventArgs e)
    {
        var path = StorePathBox.Text.Trim();
        try
        {
            // An empty path skips the check and turns the store off; a non-empty one must pass
            // CheckAsync first, so an unusable folder is never saved.
            if (path.Length > 0)
            {
                await InvoiceStore.CheckAsync(path);
            }

            await using var db = AppState.NewDb();
            var old = await InvoiceStore.RootAsync(db);
            var stored = await db.Invoices.CountAsync(i => i.StoragePath != null);

            // Repointing with files already out would leave them unreachable — ask before doing that
            if (stored > 0 && !string.Equals(old, path, StringComparison.OrdinalIgnoreCase)
                && MessageBox.Show(Window.GetWindow(this), Loc.F("ST_ChangeWarning", stored), Loc.T("AppTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            await InvoiceStore.SetRootAsync(db, path);
            // The message tells whether the store is now off or set.
            Show(StoreStatusText, path.Length == 0 ? Loc.T("ST_Off") : Loc.T("ST_Saved"), false);
        }
        catch (Exception ex)
        {
            Show(StoreStatusText, Loc.F("ST_TestFailed", ex.GetBaseException().Message), true);
        }
    }

    private async void StoreMove_Click(object sender, RoutedEventArgs e) => await MoveStoreAsync(true);

    private async void StoreBack_Click(object sender, RoutedEventArgs e) => await MoveStoreAsync(false);

    /// <summary>
    /// Moves invoice files into the saved store (toStore true) or back into the database; the root
    /// must already be saved, since the typed path in the box is not used.
    /// </summary>
    private async Task MoveStoreAsync(bool toStore)
    {
        try
        {
            await using var db = AppState.NewDb();
            var root = await InvoiceStore.RootAsync(db);
            if (root is null)
            {
                Show(StoreStatusText, Loc.T("ST_SaveFirst"), true);
                return;
            }

            var confirm = Loc.T(toStore ? "ST_MoveConfirm" : "ST_BackConfirm");
            if (MessageBox.Show(Window.GetWindow(this), confirm, Loc.T("AppTitle"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            StoreMoveButton.IsEnabled = StoreBackButton.IsEnabled = false;
            // Progress<int> captures the UI context when it is created here, so its callback can
            // update StoreStatusText while the move runs.
            var progress = new Progress<int>(n => StoreStatusText.Text = Loc.F("ST_Moving", n));
            var count = toStore
                ? await InvoiceStore.MoveToStoreAsync(db, root, progress)
                : await InvoiceStore.MoveToDatabaseAsync(db, root, progress);
            // count is the number the move method returned.
            Show(StoreStatusText, Loc.F("ST_Moved", count), false);
        }
        catch (Exception ex)
        {
            Show(StoreStatusText, Loc.F("ST_TestFailed", ex.GetBaseException().Message), true);
        }
        finally
        {
            // Runs on every path, including the early returns before the buttons were disabled.
            StoreMoveButton.IsEnabled = StoreBackButton.IsEnabled = true;
        }
    }

    private void Show(TextBlock target, string text, bool isError)
    {
        target.Text = text;
        // Both brushes must exist as resources; FindResource throws if one is missing.
        target.Foreground = (System.Windows.Media.Brush)FindResource(isError ? "AppWarnBrush" : "AppGoodBrush");
    }
}
