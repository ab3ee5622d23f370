/*
 * Checks the text readers and the connection-string builder: Num.Parse for numbers written with
 * either decimal mark, DateFormats for day-first dates, DatabaseProviders.Parse for provider
 * names, and ConnectionSettings for each provider. The built strings are read back through the
 * providers' own builder classes.
 */
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Core.Tests;

public class FormattingTests
{
    /// <summary>
    /// The same digits with point and comma swapped both give 1234.56, so the separator's role
    /// comes from the text, not from one culture; percent signs and spaces are dropped.
    /// </summary>
    [Theory]
    [InlineData("1.234,56", 1234.56)]
    [InlineData("1,234.56", 1234.56)]
    [InlineData("0,59", 0.59)]
    [InlineData(" 12 % ", 12)]
    [InlineData("1 234", 1234)]
    [InlineData("-3.5", -3.5)]
    public void Numbers_read_with_comma_or_point(string text, double expected) =>
        Assert.Equal((decimal)expected, Num.Parse(text));

    [Fact]
    public void Unreadable_numbers_dates_and_providers()
    {
        // Repeated points, blank text and letters all give null.
        Assert.Null(Num.Parse("1.234.567"));
        Assert.Null(Num.Parse("  "));
        Assert.Null(Num.Parse("abc"));

        // Single-digit day, month and hour are accepted, a date alone reads as midnight, and the
        // ISO order is refused.
        Assert.True(DateFormats.TryParseDateTime("5.3.2026 7:05", out var at));
        Assert.Equal(new DateTime(2026, 3, 5, 7, 5, 0), at);
        Assert.True(DateFormats.TryParseDateTime("05.03.2026", out var midnight));
        Assert.Equal(new DateTime(2026, 3, 5), midnight);
        Assert.False(DateFormats.TryParseDateTime("2026-03-05", out _));
        Assert.True(DateFormats.TryParseDate("31.12.2026", out var day));
        Assert.Equal(new DateOnly(2026, 12, 31), day);
        // An impossible day fails instead of rolling over into March.
        Assert.False(DateFormats.TryParseDate("31.02.2026", out _));

        // Aliases map to one provider each, and null falls back to PostgreSQL.
        Assert.Equal(DatabaseProvider.SqlServer, DatabaseProviders.Parse("SQL Server"));
        Assert.Equal(DatabaseProvider.MariaDb, DatabaseProviders.Parse("mysql"));
        Assert.Equal(DatabaseProvider.LocalFile, DatabaseProviders.Parse("SQLite"));
        Assert.Equal(DatabaseProvider.PostgreSql, DatabaseProviders.Parse(null));
    }

    [Fact]
    public void Connection_strings_for_each_provider()
    {
        // The semicolon in the password has to survive quoting, as the MariaDB builder below reads
        // it back intact.
        var server = new ConnectionSettings { Host = "db.local", Port = 5433, Database = "ev", Username = "u", Password = "p;w", SslMode = "Require" };
        var pg = server.BuildConnectionString();
        Assert.Contains("Host=db.local", pg);
        Assert.Contains("Port=5433", pg);
        Assert.Contains("SSL Mode=Require", pg);

        server.Provider = DatabaseProvider.MariaDb;
        // Port 0 is expected to become the default 3306, and SslMode "Require" the Required mode.
        server.Port = 0;
        var maria = new MySqlConnector.MySqlConnectionStringBuilder(server.BuildConnectionString());
        Assert.Equal((3306u, MySqlConnector.MySqlSslMode.Required, "p;w"), (maria.Port, maria.SslMode, maria.Password));

        server.Provider = DatabaseProvider.SqlServer;
        server.Port = 1433;
        // An empty user name is expected to switch SQL Server to integrated security, with the
        // server certificate trusted.
        server.Username = "";
        var sql = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(server.BuildConnectionString());
        Assert.Equal(("db.local", true, true), (sql.DataSource, sql.IntegratedSecurity, sql.TrustServerCertificate));

        var file = new ConnectionSettings { Provider = DatabaseProvider.LocalFile };
        // A local-file setup without a path throws; once it has one, foreign keys are switched on.
        Assert.Throws<InvalidOperationException>(() => file.BuildConnectionString());
        file.FilePath = "/tmp/ev.db";
        Assert.Contains("Foreign Keys=True", file.BuildConnectionString());
    }
}
