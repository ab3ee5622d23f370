using EvChargeTracker.Core.Models;
using EvChargeTracker.Core.Services;

namespace EvChargeTracker.Core.Tests;

public class AuthTests
{
    [Fact]
    public async Task First_admin_signs_in_and_members_see_their_tenants()
    {
        await using var test = TestDatabase.Create(TestDatabase.Sqlite);
        await test.StartAsync();
        await using var db = test.NewDb();

        Assert.False(await AuthService.HasUsersAsync(db));
        var admin = await AuthService.CreateFirstAdminAsync(db, " Admin ", "Chef", "geheim1");
        Assert.True(await AuthService.HasUsersAsync(db));
        Assert.Equal("admin", admin.UserName);
        Assert.NotNull(await AuthService.LoginAsync(db, "ADMIN", "geheim1"));
        Assert.Null(await AuthService.LoginAsync(db, "admin", "falsch"));
        // Creating the first admin also creates exactly one tenant, which Single relies on.
        var tenantId = db.Tenants.Single().Id;
        Assert.Equal(TenantRole.Admin, Assert.Single(await AuthService.TenantsForAsync(db, admin)).Role);

        // a driver limited to one of two vehicles; a second tenant he is no member of
        var second = new Vehicle { Name = "Zweitwagen", TenantId = tenantId };
        db.Vehicles.Add(second);
        db.Tenants.Add(new Tenant { Name = "Andere" });
        var driver = new AppUser { UserName = "fahrer", DisplayName = "Fahrer", PasswordHash = Security.PasswordHasher.Hash("pw") };
        driver.Memberships.Add(new TenantMembership { TenantId = tenantId, Role = TenantRole.User, AllVehicles = false });
        db.Users.Add(driver);
        await db.SaveChangesAsync();
        // The link is added only after the first save, because the vehicle's Id is assigned by the
        // database on save.
        driver.Memberships[0].Vehicles.Add(new MembershipVehicle { VehicleId = second.Id });
        await db.SaveChangesAsync();

        var access = Assert.Single(await AuthService.TenantsForAsync(db, driver));
        Assert.Equal((tenantId, TenantRole.User), (access.TenantId, access.Role));
        // With AllVehicles off, VehicleIds holds exactly the linked vehicles.
        Assert.Equal([second.Id], access.VehicleIds!);

        Assert.False(await AuthService.ChangePasswordAsync(db, driver.Id, "falsch", "neu"));
        Assert.True(await AuthService.ChangePasswordAsync(db, driver.Id, "pw", "neu"));
        Assert.Null(await AuthService.LoginAsync(db, "fahrer", "pw"));
        Assert.NotNull(await AuthService.LoginAsync(db, "fahrer", "neu"));

        // Even with the right password, an inactive user gets no login.
        driver.IsActive = false;
        await db.SaveChangesAsync();
        Assert.Null(await AuthService.LoginAsync(db, "fahrer", "neu"));
    }
}
