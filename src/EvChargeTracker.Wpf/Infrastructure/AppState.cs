using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Wpf.Infrastructure;

/// <summary>Current user, tenant selection and vehicle selection for the app session.</summary>
public static class AppState
{
    /// <summary>Whether the app is currently connected to a database.</summary>
    public static bool IsConnected { get; set; }

    public static DatabaseProvider Provider { get; set; } = DatabaseProvider.LocalFile;
    public static string ConnectionString { get; set; } = "";

    /// <summary>The currently signed-in user; null on the login screen.</summary>
    public static AppUser? User { get; private set; }

    /// <summary>The tenant the user currently works in; null until one is chosen.</summary>
    public static TenantAccess? Tenant { get; private set; }

    /// <summary>The tenants the signed-in user belongs to.</summary>
    public static IReadOnlyList<TenantAccess> Tenants { get; private set; } = [];

    /// <summary>App-wide vehicle filter for the current tenant; null means "All", resolved by the shell once the tenant's vehicles are loaded.</summary>
    public static int? VehicleId { get; set; }

    /// <summary>Fired by the shell when the vehicle selection changes.</summary>
    public static event Action? VehicleChanged;

    /// <summary>Fired by the master-data window after any change (vehicles, networks, cards, prices).</summary>
    public static event Action? MasterDataChanged;

    public static bool IsLoggedIn => User is not null;
    public static bool IsSystemAdmin => User?.IsSystemAdmin == true;
    /// <summary>
    /// Zero stands in while no tenant is chosen, so the Visible queries then match only rows whose
    /// tenant id is zero.
    /// </summary>
    public static int TenantId => Tenant?.TenantId ?? 0;
    /// <summary>
    /// Relies on the TenantRole ordering: any role at or above User may edit sessions.
    /// </summary>
    public static bool CanEditSessions => Tenant is not null && Tenant.Role >= TenantRole.User;
    public static bool CanManageVehicles => Tenant is not null && Tenant.Role == TenantRole.Admin;

    /// <summary>
    /// Signing in clears any tenant and vehicle left from a previous user, so nothing carries over
    /// until SelectTenant runs.
    /// </summary>
    public static void SignIn(AppUser user, IReadOnlyList<TenantAccess> tenants)
    {
        User = user;
        Tenants = tenants;
        Tenant = null;
        VehicleId = null;
    }

    public static void SignOut()
    {
        User = null;
        Tenants = [];
        Tenant = null;
        VehicleId = null;
    }

    /// <summary>
    /// The old vehicle id belongs to the old tenant, so it is reset to "All".
    /// </summary>
    public static void SelectTenant(TenantAccess? tenant)
    {
        Tenant = tenant;
        VehicleId = null;
    }

    /// <summary>The queryable a switcher/picker reads: every vehicle of the current tenant the signed-in user may see.</summary>
    public static IQueryable<Vehicle> VisibleVehicles(EvDbContext db)
    {
        // The tenant id is copied into a local so the query captures a value rather than
        // re-reading the static property when it is evaluated.
        var tenantId = TenantId;
        var vehicles = db.Vehicles.Where(v => v.TenantId == tenantId);
        var allowed = Tenant?.VehicleIds;
        // A null VehicleIds list means the user sees every vehicle of the tenant; a non-null but
        // empty list shows none.
        if (allowed is not null)
        {
            // The list is materialized so the provider can translate Contains into an IN clause.
            var ids = allowed.ToList();
            vehicles = vehicles.Where(v => ids.Contains(v.Id));
        }
        return vehicles;
    }

    /// <summary>The queryable every view reads from: sessions of the current tenant, narrowed to the user's vehicles and, when requested, the selected vehicle.</summary>
    public static IQueryable<ChargingSession> VisibleSessions(EvDbContext db, bool applyVehicleFilter = true)
    {
        var tenantId = TenantId;
        // Sessions are scoped through their vehicle's tenant, so a session is visible only while
        // its vehicle belongs to the current tenant.
        var sessions = db.Sessions.Where(s => s.Vehicle.TenantId == tenantId);
        var allowed = Tenant?.VehicleIds;
        if (allowed is not null)
        {
            var ids = allowed.ToList();
            sessions = sessions.Where(s => ids.Contains(s.VehicleId));
        }
        // Passing false keeps the tenant and permission narrowing but ignores the app-wide vehicle
        // selection, for views that total across vehicles.
        if (applyVehicleFilter && VehicleId is { } id)
            sessions = sessions.Where(s => s.VehicleId == id);
        return sessions;
    }

    /// <summary>The queryable every view reads tolls from, narrowed to the selected vehicle like the others.</summary>
    public static IQueryable<TollEntry> VisibleTolls(EvDbContext db, bool applyVehicleFilter = true)
    {
        var tenantId = TenantId;
        var tolls = db.Tolls.Where(t => t.Vehicle.TenantId == tenantId);
        var allowed = Tenant?.VehicleIds;
        if (allowed is not null)
        {
            var ids = allowed.ToList();
            tolls = tolls.Where(t => ids.Contains(t.VehicleId));
        }
        if (applyVehicleFilter && VehicleId is { } id)
            tolls = tolls.Where(t => t.VehicleId == id);
        return tolls;
    }

    public static void RaiseVehicleChanged() => VehicleChanged?.Invoke();
    public static void RaiseMasterDataChanged() => MasterDataChanged?.Invoke();

    public static EvDbContext NewDb() => EvDbContext.Create(Provider, ConnectionString);

    public static string BaseCurrency { get; set; } = "EUR";

    /// <summary>Shared exchange-rate provider.</summary>
    public static ExchangeRateService Rates { get; } = new();

    /// <summary>Shared geocoder.</summary>
    public static GeocodingService Geo { get; } = new();

    /// <summary>Euro converter for displaying the given sessions' cost under the current display currency.</summary>
    public static async Task<CurrencyConverter> ConverterForAsync(EvDbContext db,
        IReadOnlyCollection<ChargingSession> sessions,
        IEnumerable<DateOnly>? otherDays = null)
    {
        // Only the session start dates and any extra days the caller needs count; with no days at
        // all there is no range to fetch rates for.
        var days = sessions.Select(s => DateOnly.FromDateTime(s.StartedAt)).Concat(otherDays ?? [])
            .ToList();
        // Euro is the stored currency, so a EUR display needs no lookup; the empty-day case also
        // keeps Min and Max from throwing on an empty list.
        if (BaseCurrency == "EUR" || days.Count == 0)
            return new CurrencyConverter(BaseCurrency, RateTable.Euro);
        // One table spans the earliest to the latest day, so a single fetch covers every
        // conversion for these sessions.
        var table = await Rates.GetTableAsync(db, BaseCurrency, days.Min(), days.Max());
        return new CurrencyConverter(BaseCurrency, table);
    }
}
