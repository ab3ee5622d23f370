using Npgsql;

namespace EvChargeTracker.Core.Data;

/// <summary>Helpers for the supported database providers.</summary>
public static class DatabaseProviders
{
    /// <summary>Every provider, in the order the UI shows them.</summary>
    public static readonly DatabaseProvider[] All =
        { DatabaseProvider.LocalFile, DatabaseProvider.PostgreSql, DatabaseProvider.SqlServer, DatabaseProvider.MariaDb };

    /// <summary>
    /// Every provider except LocalFile needs host, port and login.
    /// </summary>
    public static bool IsServer(DatabaseProvider provider) => provider != DatabaseProvider.LocalFile;

    /// <summary>
    /// Any unlisted value, including PostgreSql, shows as PostgreSQL.
    /// </summary>
    public static string DisplayName(DatabaseProvider provider) => provider switch
    {
        DatabaseProvider.SqlServer => "Microsoft SQL Server",
        DatabaseProvider.MariaDb => "MariaDB",
        DatabaseProvider.LocalFile => "SQLite",
        _ => "PostgreSQL",
    };

    /// <summary>
    /// 0 for LocalFile because a file database has no port.
    /// </summary>
    public static int DefaultPort(DatabaseProvider provider) => provider switch
    {
        DatabaseProvider.LocalFile => 0,
        DatabaseProvider.SqlServer => 1433,
        DatabaseProvider.MariaDb => 3306,
        _ => 5432,
    };

    /// <summary>
    /// Spaces, dashes and underscores are removed, so "SQL Server", "sql-server" and "sql_server"
    /// all match. Null, empty or unknown text falls back to PostgreSql.
    /// </summary>
    public static DatabaseProvider Parse(string? text) =>
        (text ?? "").Trim().ToLowerInvariant().Replace(" ", "").Replace("-", "").Replace("_", "") switch
        {
            "sqlserver" or "mssql" or "microsoftsqlserver" => DatabaseProvider.SqlServer,
            "mysql" or "mariadb" => DatabaseProvider.MariaDb,
            "localfile" or "local" or "sqlite" or "file" or "nodb" => DatabaseProvider.LocalFile,
            _ => DatabaseProvider.PostgreSql,
        };
}

/// <summary>
/// Where the app's data is stored. On a server this is host/port/database/user/password; with <see cref="DatabaseProvider.LocalFile"/>
/// it's just <see cref="FilePath"/>. SSL is a user-chosen mode.
/// </summary>
public sealed class ConnectionSettings
{
    public DatabaseProvider Provider { get; set; }
    public string Host { get; set; } = "localhost";
    /// <summary>
    /// This default is PostgreSQL's port. Set it again from DefaultPort when the provider changes.
    /// </summary>
    public int Port { get; set; } = 5432;
    public string Database { get; set; } = "evcharge";
    public string Username { get; set; } = "evcharge";
    public string Password { get; set; } = "";
    /// <summary>
    /// Each builder maps this name to its own enum, so an unknown value falls back to its "prefer"
    /// behaviour.
    /// </summary>
    public string SslMode { get; set; } = "Prefer";
    public string FilePath { get; set; } = "";

    /// <summary>Lets a wrong login or unreachable host fail visibly instead of hanging for a minute or more.</summary>
    private const int TimeoutSeconds = 8;

    /// <summary>
    /// Unlisted providers build a PostgreSQL string, the same fallback Parse uses.
    /// </summary>
    public string BuildConnectionString() => Provider switch
    {
        DatabaseProvider.LocalFile => BuildLocalFile(),
        DatabaseProvider.SqlServer => BuildSqlServer(),
        DatabaseProvider.MariaDb => BuildMariaDb(),
        _ => BuildPostgreSql(),
    };

    private string BuildPostgreSql()
    {
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = Host,
            Port = Port,
            Database = Database,
            Username = Username,
            Password = Password,
            SslMode = Enum.TryParse(SslMode, true, out Npgsql.SslMode mode) ? mode : Npgsql.SslMode.Prefer,
            Timeout = TimeoutSeconds,
            ApplicationName = "Fenvefen",
        };

        return builder.ConnectionString;
    }

    /// <summary>Empty user means Windows integrated auth; otherwise SQL login. Disable/Allow/Prefer → optional
    /// encryption, Require → TLS without cert validation, VerifyCA/VerifyFull → TLS with server-cert validation
    /// (SQL Server has no separate CA-vs-CN verification distinction — validation is all-or-nothing).</summary>
    private string BuildSqlServer()
    {
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
        {
            DataSource = Port == 0 || Port == 1433 ? Host : $"{Host},{Port}",
            InitialCatalog = Database,
            ConnectTimeout = TimeoutSeconds,
            ApplicationName = "Fenvefen",
        };
        // With no user name the connection uses Windows authentication, and Password is ignored.
        if (string.IsNullOrWhiteSpace(Username))
            builder.IntegratedSecurity = true;
        else
        {
            builder.UserID = Username;
            builder.Password = Password;
        }

        // A null SslMode would throw here.
        switch (SslMode.ToLowerInvariant())
        {
            case "require":
                builder.Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Mandatory;
                builder.TrustServerCertificate = true;
                break;
            case "verifyca":
            case "verifyfull":
                builder.Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Mandatory;
                builder.TrustServerCertificate = false;
                break;
            default: // Disable/Allow/Prefer
                builder.Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Optional;
                builder.TrustServerCertificate = true;
                break;
        }

        return builder.ConnectionString;
    }

    private string BuildLocalFile()
    {
        // An empty path is rejected here, so SQLite never gets a blank data source.
        if (string.IsNullOrWhiteSpace(FilePath)) throw new InvalidOperationException("No file is set for the local database.");
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = FilePath,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWriteCreate,
            ForeignKeys = true,
            DefaultTimeout = 30,
        };
        return builder.ConnectionString;
    }

    /// <summary>MySqlConnector uses "SslMode=Required" (its enum is named <c>Required</c> where PostgreSQL's/SQL
    /// Server's is spelled "Require"); its CA-validating sub-modes are spelled "VerifyCA"/"VerifyFull", matching
    /// <see cref="SslModes"/> — only the single-word "Require" is different.</summary>
    private string BuildMariaDb()
    {
        var builder = new MySqlConnector.MySqlConnectionStringBuilder
        {
            Server = Host,
            Port = (uint)(Port is > 0 and <= 65535 ? Port : 3306),
            Database = Database,
            UserID = Username,
            Password = Password,
            ConnectionTimeout = TimeoutSeconds,
            ApplicationName = "Fenvefen",
        };
        // "Allow" and "Prefer" both fall to Preferred, because MySqlConnector has no Allow mode.
        builder.SslMode = SslMode.ToLowerInvariant() switch
        {
            "disable" => MySqlConnector.MySqlSslMode.Disabled,
            "require" => MySqlConnector.MySqlSslMode.Required,
            "verifyca" => MySqlConnector.MySqlSslMode.VerifyCA,
            "verifyfull" => MySqlConnector.MySqlSslMode.VerifyFull,
            _ => MySqlConnector.MySqlSslMode.Preferred,
        };
        return builder.ConnectionString;
    }

    /// <summary>The values the UI offers for the SSL/TLS mode.</summary>
    public static readonly string[] SslModes = { "Disable", "Allow", "Prefer", "Require", "VerifyCA", "VerifyFull" };
}
