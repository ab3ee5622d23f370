/*
 * Names the database back ends; ProviderKey maps LocalFile to the SQLite scripts.
 */
namespace EvChargeTracker.Core.Data;

public enum DatabaseProvider
{
    PostgreSql = 0,
    SqlServer = 1,
    MariaDb = 2,
    LocalFile = 3,
}
