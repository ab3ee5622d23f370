/*
 * Tenant membership roles with fixed numeric values from 0 to 2.
 */
namespace EvChargeTracker.Core.Models;

public enum TenantRole
{
    ReadOnly = 0,
    User = 1,
    Admin = 2,
}
