/*
 * Brings a database schema up to the highest step this build knows, using SQL scripts embedded in
 * the assembly whose names carry a three-digit step number and a provider key. ApplyAsync reads
 * the stamp from the settings table. Fresh or unstamped SQLite databases are stamped at the top.
 * Other unstamped databases get the PostgreSQL catch-up if on PostgreSQL and are stamped at the
 * baseline. Each newer step then runs statement by statement for the current provider, with its
 * stamp written afterwards. CurrentVersion is fixed once from the resource names when the type
 * initialises, and ScriptsFor exposes the same scripts per provider.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using EvChargeTracker.Core.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace EvChargeTracker.Core.Data;

public static partial class SchemaUpdater
{
    /// <summary>The database version this build is compatible with: the highest
    /// step it knows.</summary>
    public static int CurrentVersion { get; } = FindSteps().Select(s => s.Version).DefaultIfEmpty(BaselineVersion).Max();

    /// <summary>The last version before the update system. A database without a
    /// version stamp is assumed to be at this level; on PostgreSQL a legacy
    /// catch-up first applies what automatic migrations used to apply at
    /// start-up.</summary>
    public const int BaselineVersion = 5;

    /// <summary>
    /// The whole resource name must match, and the number must be exactly three digits, so
    /// "Upgrades.v007.sqlserver.sql" gives step 7 for "sqlserver", while "v7" or "v0007" is
    /// ignored.
    /// </summary>
    [GeneratedRegex(@"^Upgrades\.v(\d{3})\.(postgresql|sqlserver|mariadb|sqlite)\.sql$", RegexOptions.CultureInvariant)]
    private static partial Regex StepName();

    /// <summary>Applies every outstanding schema step in version order.
    /// <paramref name="justCreated"/> means EnsureCreated made the database from
    /// the current model, so the current version is written without applying any
    /// step.</summary>
    public static async Task ApplyAsync(EvDbContext db, bool justCreated, CancellationToken ct = default)
    {
        // EnsureCreated already built the current model, so running steps on top would repeat
        // changes the schema already has.
        if (justCreated)
        {
            await WriteVersionAsync(db, CurrentVersion, ct);
            return;
        }
        // Null means either no row or a value that is not plain digits; both count as unstamped.
        var version = await ReadVersionAsync(db, ct);
        if (version is null && db.Database.IsSqlite())
        {
            // Unstamped SQLite databases get their schema from the model and
            // EnsureCreated, so they simply start at the top.
            await WriteVersionAsync(db, CurrentVersion, ct);
            return;
        }
        // The stamp is written before any step runs, so a later failing step leaves the database
        // at the baseline rather than unstamped. For example, an unstamped SQL Server database
        // becomes version 5 and then runs steps 6 and up.
        if (version is null)
        {
            if (db.Database.IsNpgsql())
                await ApplyLegacyPostgreSqlAsync(db, ct);
            version = BaselineVersion;
            await WriteVersionAsync(db, version.Value, ct);
        }

        // Any provider that is not Npgsql, SQL Server or SQLite is treated as MariaDB.
        var provider = ProviderKey(db);
        // Steps at or below the stored version are skipped, and versions run in ascending order.
        // With a stamp of 5 and resources v006 and v007, step 6 commits before step 7 starts. A
        // stamp above every known step runs nothing.
        foreach (var step in FindSteps().Where(s => s.Version > version).GroupBy(s => s.Version).OrderBy(g => g.Key))
        {
            // Earlier steps are already committed when this throws, so the stamp stays at the last
            // complete step.
            var script = step.FirstOrDefault(s => s.Provider == provider)
                ?? throw new InvalidOperationException($"Schema step {step.Key} has no script for {provider}.");
            // Without a transaction, each MariaDB statement stands on its own. A failure partway
            // keeps the statements already run, leaves the old stamp, and the next run retries the
            // whole step.
            IDbContextTransaction? transaction = provider == "mariadb" ? null : await db.Database.BeginTransactionAsync(ct);
            try
            {
                foreach (var statement in SplitStatements(ReadScript(script.ResourceName)))
                    await db.Database.ExecuteSqlRawAsync(statement, ct);
                // The stamp is saved inside the same transaction as the step's statements, so both
                // commit together.
                await WriteVersionAsync(db, step.Key, ct);
                if (transaction is not null) await transaction.CommitAsync(ct);
            }
            finally
            {
                // Disposing a transaction that was not committed rolls the step back.
                if (transaction is not null) await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>The ordered SQL of every step for a provider.</summary>
    public static IEnumerable<(int Version, string Sql)> ScriptsFor(DatabaseProvider provider)
    {
        // Unrecognised enum values fall back to the PostgreSQL scripts. Each script is read only
        // when the result is enumerated.
        var key = ProviderKey(provider);
        return FindSteps().Where(s => s.Provider == key).OrderBy(s => s.Version)
            .Select(s => (s.Version, ReadScript(s.ResourceName)));
    }

    private static async Task<int?> ReadVersionAsync(EvDbContext db, CancellationToken ct)
    {
        var stored = await db.Settings.AsNoTracking().Where(s => s.Key == SettingKeys.SchemaVersion).Select(s => s.Value).FirstOrDefaultAsync(ct);
        // NumberStyles.None accepts digits only: "6" gives 6, while "+6" or " 6" gives null.
        return int.TryParse(stored, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    private static async Task WriteVersionAsync(EvDbContext db, int version, CancellationToken ct)
    {
        var value = version.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // This is an upsert: the row is tracked here, then either added or updated.
        var setting = await db.Settings.FirstOrDefaultAsync(s => s.Key == SettingKeys.SchemaVersion, ct);
        if (setting is null) db.Settings.Add(new AppSetting { Key = SettingKeys.SchemaVersion, Value = value });
        else setting.Value = value;
        await db.SaveChangesAsync(ct);
        // Clearing detaches the setting, so later reads in this run query the database instead of
        // reusing a tracked copy.
        db.ChangeTracker.Clear();
    }

    private static List<Step> FindSteps()
    {
        var steps = new List<Step>();
        // The scan runs on every call. Two resources with the same number and provider both
        // appear; ApplyAsync takes the first in its group, while ScriptsFor returns both.
        foreach (var name in typeof(SchemaUpdater).Assembly.GetManifestResourceNames())
        {
            var match = StepName().Match(name);
            if (!match.Success) continue;
            steps.Add(new Step(
                int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                match.Groups[2].Value, name));
        }
        return steps;
    }

    private static string ReadScript(string resourceName)
    {
        using var stream = typeof(SchemaUpdater).Assembly.GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException($"Missing resource {resourceName}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>Splits a script on lines ending with a semicolon, dropping comment
    /// lines, empty statements and T-SQL batch markers, so it runs through plain
    /// EF execution on every provider.</summary>
    private static IEnumerable<string> SplitStatements(string script)
    {
        // Only whole-line "--" comments are dropped; a comment after code on the same line stays.
        // A line that is just "GO" in any case is removed.
        var lines = script.Replace("\r\n", "\n").Split('\n')
            .Where(l => !l.TrimStart().StartsWith("--", StringComparison.Ordinal))
            .Where(l => !l.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase));
        // A split happens only where ";" ends a line, optionally followed by spaces or tabs.
        // "A;\nB;  \nC" gives "A", "B" and "C", while "x; y" on one line stays a single statement.
        // The empty piece after a final ";" is skipped.
        foreach (var statement in Regex.Split(string.Join("\n", lines), @";[ \t]*(?:\n|$)"))
        {
            var trimmed = statement.Trim();
            if (trimmed.Length > 0) yield return trimmed;
        }
    }

    /// <summary>
    /// Detection order matters only for the fallback: any other provider becomes "mariadb".
    /// </summary>
    private static string ProviderKey(EvDbContext db) => db.Database.IsNpgsql() ? "postgresql"
        : db.Database.IsSqlServer() ? "sqlserver"
        : db.Database.IsSqlite() ? "sqlite"
        : "mariadb";

    private static string ProviderKey(DatabaseProvider provider) => provider switch
    {
        DatabaseProvider.SqlServer => "sqlserver",
        DatabaseProvider.MariaDb => "mariadb",
        DatabaseProvider.LocalFile => "sqlite",
        _ => "postgresql",
    };

    /// <summary>Catch-up for PostgreSQL databases that predate version stamps:
    /// the additive items the automatic migrations used to make at start-up, so
    /// these databases can be stamped with the baseline regardless of releases.
    /// Each item is applied only when its column does not exist yet.</summary>
    private static async Task ApplyLegacyPostgreSqlAsync(EvDbContext db, CancellationToken ct)
    {
        // Each block is guarded by one marker column that the block itself adds. A block runs in
        // full only when its marker is absent, so repeated start-ups apply nothing twice.
        if (!await ColumnExistsAsync(db, "vehicles", "tenant_id", ct))
            await db.Database.ExecuteSqlRawAsync(TenantsAndUsers, ct);
        if (!await ColumnExistsAsync(db, "tariffs", "network_id", ct))
            await db.Database.ExecuteSqlRawAsync(TariffNetwork, ct);
        if (!await ColumnExistsAsync(db, "price_entries", "id", ct))
            await db.Database.ExecuteSqlRawAsync(PriceList, ct);
        if (!await ColumnExistsAsync(db, "vehicles", "consumption_low", ct))
            await db.Database.ExecuteSqlRawAsync(VehicleConsumption, ct);
    }

    private static async Task<bool> ColumnExistsAsync(EvDbContext db, string table, string column, CancellationToken ct)
    {
        // The interpolated values become parameters. The count is cast to int and aliased "Value"
        // because EF maps a scalar query through a column of that name. Only the current schema is
        // searched.
        var count = await db.Database.SqlQuery<int>(
            $"""
             SELECT count(*)::int AS "Value"
             FROM information_schema.columns
             WHERE table_schema = current_schema() AND table_name = {table} AND column_name = {column}
             """).SingleAsync(ct);
        return count > 0;
    }

    /// <summary>
    /// Ensures a "Standard" tenant exists only when the table is empty, then assigns every existing
    /// vehicle to the lowest tenant id. The column is added nullable, filled, and only then made
    /// NOT NULL, so existing rows never violate the constraint.
    /// </summary>
    private const string TenantsAndUsers =
        """
        CREATE TABLE IF NOT EXISTS tenants (
            id integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            name character varying(100) NOT NULL,
            is_active boolean NOT NULL
        );

        CREATE TABLE IF NOT EXISTS users (
            id integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            user_name character varying(60) NOT NULL,
            display_name character varying(100) NOT NULL,
            password_hash character varying(200) NOT NULL,
            is_system_admin boolean NOT NULL,
            is_active boolean NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_users_user_name" ON users (user_name);

        INSERT INTO tenants (name, is_active)
        SELECT 'Standard', true WHERE NOT EXISTS (SELECT 1 FROM tenants);

        ALTER TABLE vehicles ADD COLUMN tenant_id integer;
        UPDATE vehicles SET tenant_id = (SELECT min(id) FROM tenants);
        ALTER TABLE vehicles ALTER COLUMN tenant_id SET NOT NULL;
        ALTER TABLE vehicles ADD CONSTRAINT "FK_vehicles_tenants_tenant_id"
            FOREIGN KEY (tenant_id) REFERENCES tenants (id) ON DELETE RESTRICT;
        CREATE INDEX IF NOT EXISTS "IX_vehicles_tenant_id" ON vehicles (tenant_id);

        CREATE TABLE IF NOT EXISTS tenant_memberships (
            id integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            user_id integer NOT NULL REFERENCES users (id) ON DELETE CASCADE,
            tenant_id integer NOT NULL REFERENCES tenants (id) ON DELETE CASCADE,
            role character varying(10) NOT NULL,
            all_vehicles boolean NOT NULL
        );
        CREATE UNIQUE INDEX IF NOT EXISTS "IX_tenant_memberships_user_id_tenant_id"
            ON tenant_memberships (user_id, tenant_id);
        CREATE INDEX IF NOT EXISTS "IX_tenant_memberships_tenant_id" ON tenant_memberships (tenant_id);

        CREATE TABLE IF NOT EXISTS membership_vehicles (
            membership_id integer NOT NULL REFERENCES tenant_memberships (id) ON DELETE CASCADE,
            vehicle_id integer NOT NULL REFERENCES vehicles (id) ON DELETE CASCADE,
            PRIMARY KEY (membership_id, vehicle_id)
        );
        CREATE INDEX IF NOT EXISTS "IX_membership_vehicles_vehicle_id" ON membership_vehicles (vehicle_id);
        """;

    /// <summary>
    /// Links each tariff to the network whose name is a case-insensitive prefix of the tariff name.
    /// The longest name wins, and ties go to the lowest id. With networks "Alpha" and "Alpha Plus",
    /// the tariff "alpha plus night" gets "Alpha Plus". Tariffs with no match keep NULL.
    /// </summary>
    private const string TariffNetwork =
        """
        ALTER TABLE tariffs ADD COLUMN network_id integer NULL;
        ALTER TABLE tariffs ADD CONSTRAINT "FK_tariffs_charging_networks_network_id"
            FOREIGN KEY (network_id) REFERENCES charging_networks (id) ON DELETE SET NULL;
        CREATE INDEX IF NOT EXISTS "IX_tariffs_network_id" ON tariffs (network_id);

        UPDATE tariffs t
        SET network_id = (
            SELECT n.id FROM charging_networks n
            WHERE lower(t.name) LIKE lower(n.name) || '%'
            ORDER BY length(n.name) DESC, n.id
            LIMIT 1);
        """;

    /// <summary>
    /// Plain CREATE TABLE without IF NOT EXISTS relies on the price_entries.id check, which is
    /// false whenever the table exists. A null card_id means the entry is not tied to a card.
    /// </summary>
    private const string PriceList =
        """
        CREATE TABLE price_entries (
            id integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            network_id integer NOT NULL REFERENCES charging_networks (id) ON DELETE CASCADE,
            card_id integer NULL REFERENCES charge_cards (id) ON DELETE CASCADE,
            connector character varying(2) NULL,
            notes character varying(500) NOT NULL,
            is_active boolean NOT NULL
        );
        CREATE INDEX "IX_price_entries_network_id" ON price_entries (network_id);
        CREATE INDEX "IX_price_entries_card_id" ON price_entries (card_id);

        CREATE TABLE price_versions (
            id integer GENERATED BY DEFAULT AS IDENTITY PRIMARY KEY,
            price_entry_id integer NOT NULL REFERENCES price_entries (id) ON DELETE CASCADE,
            valid_from date NOT NULL,
            currency character varying(3) NOT NULL,
            price_per_kwh numeric(12,5) NOT NULL,
            session_fee numeric(12,2) NOT NULL,
            blocking_fee_per_hour numeric(12,5) NOT NULL,
            blocking_free_minutes integer NOT NULL,
            parking_fee_per_hour numeric(12,5) NOT NULL
        );
        CREATE INDEX "IX_price_versions_price_entry_id_valid_from"
            ON price_versions (price_entry_id, valid_from);
        """;

    /// <summary>
    /// Both columns are nullable, so existing vehicles need no values.
    /// </summary>
    private const string VehicleConsumption =
        """
        ALTER TABLE vehicles ADD COLUMN consumption_low numeric(6,2) NULL;
        ALTER TABLE vehicles ADD COLUMN consumption_high numeric(6,2) NULL;
        """;

    /// <summary>One schema step: its number, the provider its script targets, and
    /// the embedded resource name.</summary>
    private sealed record Step(int Version, string Provider, string ResourceName);
}
