using System.IO;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using EvChargeTracker.Core.Data;

namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>
/// A saved connection — the login screen offers the list, so inviting
/// users to several servers means one entry each, not retyping.
/// </summary>
public class ConnectionProfile
{
    public string Name { get; set; } = "";
    public string Provider { get; set; } = "PostgreSql";
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = "evcharge";
    public string Username { get; set; } = "evcharge";
    public string SslMode { get; set; } = "Prefer";
    public string PasswordProtected { get; set; } = "";
    public string FilePath { get; set; } = "";

    public string GetPassword() => LocalSettings.Unprotect(PasswordProtected);
    public void SetPassword(string password) => PasswordProtected = LocalSettings.Protect(password);

    /// <summary>Where the profile points — shown in the list beside the name.</summary>
    public string Summary => DatabaseProviders.Parse(Provider) != DatabaseProvider.LocalFile
        ? $"{DatabaseProviders.DisplayName(DatabaseProviders.Parse(Provider))} · {Host}:{Port}/{Database}"
        : DatabaseProviders.DisplayName(DatabaseProvider.LocalFile) + " · " + FilePath;
}

/// <summary>
/// Per-user settings — the connection profile and UI preferences.
/// Deliberately stored per user, not in the database: the database is a
/// shared file/server, so machine paths and personal preferences in it
/// would be identical for every colleague. Data lives in the database;
/// everything about *how this user works* lives here.
/// </summary>
public class LocalSettings
{
    public static LocalSettings Current { get; private set; } = new();

    // ---- Connection profile ----
    public string Provider { get; set; } = "LocalFile";
    /// <summary>
    /// The default file lies under local application data, while the settings themselves live under
    /// roaming application data.
    /// </summary>
    public string FilePath { get; set; } = DefaultFilePath;
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = "evcharge";
    public string Username { get; set; } = "evcharge";
    public string SslMode { get; set; } = "Prefer";
    public string PasswordProtected { get; set; } = "";

    // ---- UI preferences ----
    public string Language { get; set; } = "de";
    public string Theme { get; set; } = "System";

    /// <summary>
    /// Which tenant was being administered last.
    /// </summary>
    public int LastTenantId { get; set; }

    /// <summary>
    /// The session list's filter choices, kept across sessions.
    /// </summary>
    public string SessionFilterMode { get; set; } = "CurrentMonth";
    public string LastMonthFilter { get; set; } = "";

    /// <summary>
    /// The other filters, kept like <see cref="LastMonthFilter"/>.
    /// </summary>
    public string LastNetworkFilter { get; set; } = "";
    public string LastCardFilter { get; set; } = "";

    /// <summary>
    /// The login screen's last user name.
    /// </summary>
    public string LastUserName { get; set; } = "";

    /// <summary>
    /// Saved connections; LastProfile marks the one shown first on the
    /// login screen (still overridable there).
    /// </summary>
    public List<ConnectionProfile> Profiles { get; set; } = new();
    public string LastProfile { get; set; } = "";

    public static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Fenvefen", "fenvefen.db");

    // The settings folder.
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EvChargeTracker");

    static string SettingsFile => Path.Combine(Folder, "settings.json");

    public static void Load()
    {
        try
        {
            if (File.Exists(SettingsFile))
                Current = JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(SettingsFile)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only read and parse errors are caught; other exceptions from loading still
            // propagate.
            Current = new();  // unreadable settings fall back to defaults
        }
    }

    public void Save()
    {
        // The folder may not exist on first run; CreateDirectory does nothing if it already does.
        Directory.CreateDirectory(Folder);
        // Save can throw on I/O or access errors, unlike Load, so callers handle write failures.
        File.WriteAllText(SettingsFile, JsonSerializer.Serialize(this,
            new JsonSerializerOptions { WriteIndented = true }));
    }

    public string GetPassword() => Unprotect(PasswordProtected);
    public void SetPassword(string password) => PasswordProtected = Protect(password);

    /// <summary>
    /// Empty and null both store as "", so no blob is ever written for a missing password.
    /// </summary>
    internal static string Protect(string password) => string.IsNullOrEmpty(password)
        ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    internal static string Unprotect(string protectedText)
    {
        if (string.IsNullOrEmpty(protectedText)) return "";
        try
        {
            // DPAPI with CurrentUser scope ties the blob to this Windows user account; a settings
            // file copied to another user or machine cannot be decrypted.
            var raw = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(raw);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            return "";
        }
    }

    /// <summary>
    /// The password is decrypted at this point, so the returned settings hold it in plain text.
    /// </summary>
    public ConnectionSettings ToConnection() => new()
    {
        Provider = DatabaseProviders.Parse(Provider),
        Host = Host,
        Port = Port,
        Database = Database,
        Username = Username,
        Password = GetPassword(),
        SslMode = SslMode,
        FilePath = FilePath,
    };

    public string Location => DatabaseProviders.Parse(Provider) == DatabaseProvider.LocalFile
        ? FilePath
        : Database + " @ " + Host;
}
