using System.Diagnostics.CodeAnalysis;
using EvChargeTracker.Core.Data;
using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Security;
using Microsoft.EntityFrameworkCore;

namespace EvChargeTracker.Core.Services;

/// <summary>
/// One tenant a user may access, with their role there and the vehicles they may see
/// (<c>null</c> = all vehicles).
/// </summary>
public record TenantAccess(
    int TenantId,
    string Name,
    TenantRole Role,
    IReadOnlyList<int>? VehicleIds);

/// <summary>
/// Accounts, login and password changes. Usernames are normalised (trimmed, lower-cased) so the
/// unique index is case-insensitive and logins are forgiving about stray spaces.
/// </summary>
public static class AuthService
{
    public static string Normalize(string userName) => userName.Trim().ToLowerInvariant();

    public static Task<bool> HasUsersAsync(EvDbContext db, CancellationToken ct = default) =>
        db.Users.AnyAsync(ct);

    /// <summary>
    /// Checks the credentials — including that the account is still active — and returns the user,
    /// or <c>null</c> when the username/password pair does not match or the account is disabled.
    /// </summary>
    public static async Task<AppUser?> LoginAsync(
        EvDbContext db, string userName, string password, CancellationToken ct = default)
    {
        var name = Normalize(userName);
        // Usernames are stored already normalised, so the lookup is an exact comparison; a name
        // that differs only in case or outer spaces finds the same row.
        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(u => u.UserName == name, ct);
        // An unknown name, a disabled account and a wrong password all return null alike, so the
        // caller cannot tell which check failed.
        return user is null || !user.IsActive || !PasswordHasher.Verify(password, user.PasswordHash)
            ? null
            : user;
    }

    /// <summary>
    /// Sets no tenant memberships; system administrators reach tenants through IsSystemAdmin.
    /// </summary>
    public static async Task<AppUser> CreateFirstAdminAsync(
        EvDbContext db, string userName, string displayName, string password, CancellationToken ct = default)
    {
        var user = new AppUser
        {
            UserName = Normalize(userName),
            DisplayName = displayName.Trim(),
            PasswordHash = PasswordHasher.Hash(password),
            IsSystemAdmin = true,
        };
        db.Users.Add(user);
        await db.SaveChangesAsync(ct);
        return user;
    }

    /// <summary>
    /// The active tenants a user may access.
    /// System administrators reach every tenant; everyone else by membership.
    /// </summary>
    public static async Task<List<TenantAccess>> TenantsForAsync(
        EvDbContext db, AppUser user, CancellationToken ct = default)
    {
        var tenants = await db.Tenants
            .AsNoTracking()
            .Where(t => t.IsActive)
            .OrderBy(t => t.Name)
            .ToListAsync(ct);

        // Administrators skip the membership query entirely, so any membership rows they have are
        // ignored.
        if (user.IsSystemAdmin)
        {
            // A system administrator gets the administrator role in every tenant, with all vehicles.
            return tenants.Select(t => new TenantAccess(t.Id, t.Name, TenantRole.Admin, null)).ToList();
        }

        var memberships = await db.Memberships
            .AsNoTracking()
            .Include(m => m.Vehicles)
            .Where(m => m.UserId == user.Id)
            .ToListAsync(ct);

        var result = new List<TenantAccess>();
        foreach (var tenant in tenants)
        {
            // A tenant with no membership for this user is skipped, as is an inactive tenant,
            // since only active tenants were loaded.
            var membership = memberships.FirstOrDefault(m => m.TenantId == tenant.Id);
            if (membership is not null)
            {
                // AllVehicles maps to a null list, meaning every vehicle; an empty list instead
                // means no vehicles at all.
                IReadOnlyList<int>? ids = membership.AllVehicles
                    ? null
                    : membership.Vehicles.Select(v => v.VehicleId).ToList();
                result.Add(new TenantAccess(tenant.Id, tenant.Name, membership.Role, ids));
            }
        }

        return result;
    }

    public static async Task<bool> ChangePasswordAsync(
        EvDbContext db, int userId, string currentPassword, string newPassword, CancellationToken ct = default)
    {
        // Loaded with tracking, unlike the other lookups, so the new hash is saved by
        // SaveChangesAsync.
        var user = await db.Users.FirstOrDefaultAsync(u => u.Id == userId, ct);
        // A missing user and a wrong current password both give false; nothing is written in
        // either case.
        if (user is null || !PasswordHasher.Verify(currentPassword, user.PasswordHash))
        {
            return false;
        }

        user.PasswordHash = PasswordHasher.Hash(newPassword);
        await db.SaveChangesAsync(ct);
        return true;
    }
}
