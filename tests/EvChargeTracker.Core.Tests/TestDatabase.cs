using EvChargeTracker.Core.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Tests;

/// <summary>
/// A new, empty database for one test: a SQLite file in a temp folder, or a database of its own on the
/// PostgreSQL or MariaDB server named by EVCT_TEST_POSTGRESQL / EVCT_TEST_MARIADB
/// ("user:password@host:port/database"). Without that variable the test is skipped.
/// </summary>
public sealed class TestDatabase : IAsyncDisposable
{
    public const string Sqlite = "sqlite", PostgreSql = "postgresql", MariaDb = "mariadb";

    private readonly string? _folder;

    public ConnectionSettings Settings { get; }

    private TestDatabase(ConnectionSettings settings, string? folder)
    {
        Settings = settings;
        _folder = folder;
    }

    public static TestDatabase Create(string provider)
    {
        if (provider == Sqlite)
        {
            var folder = Directory.CreateTempSubdirectory("evct-").FullName;
            return new TestDatabase(new ConnectionSettings
            {
                Provider = DatabaseProvider.LocalFile,
                FilePath = Path.Combine(folder, "evcharge.db"),
            }, folder);
        }
        var variable = provider == PostgreSql ? "EVCT_TEST_POSTGRESQL" : "EVCT_TEST_MARIADB";
        var value = Environment.GetEnvironmentVariable(variable);
        Skip.If(string.IsNullOrWhiteSpace(value), $"{variable} is not set");
        var uri = new Uri("db://" + value);
        var login = uri.UserInfo.Split(':', 2);
        return new TestDatabase(new ConnectionSettings
        {
            Provider = DatabaseProviders.Parse(provider),
            Host = uri.Host,
            Port = uri.Port,
            Database = uri.AbsolutePath.Trim('/') + "_" + Guid.NewGuid().ToString("N")[..10],
            Username = Uri.UnescapeDataString(login[0]),
            Password = login.Length > 1 ? Uri.UnescapeDataString(login[1]) : "",
            SslMode = "Disable",
        }, null);
    }

    /// <summary>A new context, as AppState.NewDb makes one.</summary>
    public EvDbContext NewDb() => EvDbContext.Create(Settings.Provider, Settings.BuildConnectionString());

    /// <summary>The app's start (MainWindow.ConnectAsync): create, update, seed. Returns whether the schema was created.</summary>
    public async Task<bool> StartAsync()
    {
        await using var db = NewDb();
        var created = await db.Database.EnsureCreatedAsync();
        await SchemaUpdater.ApplyAsync(db, created);
        await DbSeeder.SeedAsync(db);
        return created;
    }

    public async ValueTask DisposeAsync()
    {
        if (_folder is not null)
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(_folder, recursive: true);
            return;
        }
        await using var db = NewDb();
        await db.Database.EnsureDeletedAsync();
    }
}
