namespace EvChargeTracker.Core.Models;

/// <summary>A company (or household) whose vehicles and invoices are kept apart from the others.</summary>
public class Tenant
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}

/// <summary>A person who signs in. User names are stored normalised (see AuthService.Normalize).</summary>
public class AppUser
{
    public int Id { get; set; }
    public string UserName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>Written and checked by <see cref="Security.PasswordHasher"/>.</summary>
    public string PasswordHash { get; set; } = "";
    /// <summary>Reaches every tenant as administrator, with or without memberships.</summary>
    public bool IsSystemAdmin { get; set; }
    public bool IsActive { get; set; } = true;

    public List<TenantMembership> Memberships { get; set; } = new();
}

/// <summary>A user's access to one tenant: the role, and either all vehicles or the ones listed.</summary>
public class TenantMembership
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int TenantId { get; set; }
    public TenantRole Role { get; set; } = TenantRole.User;
    public bool AllVehicles { get; set; } = true;

    /// <summary>Only read while AllVehicles is false.</summary>
    public List<MembershipVehicle> Vehicles { get; set; } = new();
}

/// <summary>One vehicle a membership limited to some vehicles may see.</summary>
public class MembershipVehicle
{
    public int MembershipId { get; set; }
    public int VehicleId { get; set; }
}
