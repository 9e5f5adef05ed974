/*
 * Test entity with helpers that build SqlServerStandIn databases holding a Patient table, then map
 * those databases to tenant configurations by position.
 */
using Dx.Api.Domain;
using Dx.Api.Domain.Configuration.AppSetting;
using Stubs.SqlServer;

namespace Dx.Api.Tests;

public class Patient : Entity
{
    public string Name { get; set; }
    public string Ward { get; set; }

    /// <summary>
    /// A started stand-in database with the Patient table, its columns in ToDataTable() order.
    /// </summary>
    public static SqlServerStandIn Database()
    {
        var db = new SqlServerStandIn();
        db.CreateTable(nameof(Patient), "Name", "Ward", "Id", "CreatedBy", "CreatedDate", "LastUpdatedBy", "LastUpdated");
        db.Start();
        return db;
    }

    /// <summary>
    /// Keys are one-based by argument order, so three databases give tenant1, tenant2 and tenant3,
    /// each carrying only that database's connection string.
    /// </summary>
    public static IDictionary<string, TenantConfiguration> Tenants(params SqlServerStandIn[] databases) =>
        databases.Select((db, i) => ($"tenant{i + 1}", new TenantConfiguration { Database = new() { ConnectionString = db.ConnectionString } }))
            .ToDictionary(t => t.Item1, t => t.Item2);
}
