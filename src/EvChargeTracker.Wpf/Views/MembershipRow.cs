using EvChargeTracker.Core.Models;

namespace EvChargeTracker.Wpf.Views;

/// <summary>
/// A role as picked from a combo box — the enum value plus the name shown next to it.
/// </summary>
public record RoleChoice(TenantRole Role, string Name);

/// <summary>
/// Whether one vehicle is selected for the user. Bound directly to its checkbox, so
/// WPF flips <see cref="IsChecked"/> as the user clicks and the save reads it like any
/// other property.
/// </summary>
public class VehicleCheck
{
    public int VehicleId { get; init; }
    public string Name { get; init; } = "";
    public bool IsChecked { get; set; }
}

/// <summary>
/// One company, set against one user: whether the user belongs to it, with which role,
/// and which of its vehicles they see.
/// </summary>
public class MembershipRow
{
    public required Tenant Tenant { get; init; }

    /// <summary>
    /// Read-only and taken from Tenant on each get, so the shown name follows the company record.
    /// </summary>
    public string TenantName => Tenant.Name;

    /// <summary>Whether the user has a line with this company at all.</summary>
    public bool IsMember { get; set; }

    /// <summary>
    /// New rows start as User, so a user added to a company gets that role unless another is
    /// picked.
    /// </summary>
    public TenantRole Role { get; set; } = TenantRole.User;

    /// <summary>Whether the user sees every vehicle of this company, or only some.</summary>
    public bool AllVehicles { get; set; } = true;

    /// <summary>
    /// Only read as a selection when AllVehicles is false; with AllVehicles true the user sees
    /// every vehicle whatever these checkboxes hold.
    /// </summary>
    public List<VehicleCheck> Vehicles { get; init; } = [];
}
