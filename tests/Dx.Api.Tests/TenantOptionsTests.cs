/*
 * Checks that TenantOptions picks its Value from the tenant named in TenantContext.CurrentTenant
 * and throws for a tenant absent from its dictionary.
 */
using Dx.Api.Data;
using Dx.Api.Domain.Configuration.AppSetting;

namespace Dx.Api.Tests;

public class TenantOptionsTests
{
    [Fact]
    public void FollowsTheCurrentTenant()
    {
        var tenants = new Dictionary<string, TenantConfiguration>
        {
            ["acme"] = new() { Database = new() { ConnectionString = "acme-db" } },
            ["globex"] = new() { Database = new() { ConnectionString = "globex-db" } },
        };
        var options = new TenantOptions<DatabaseConfiguration>(tenants);

        // One options instance is read after each switch, so the tenant must be resolved on every
        // read of Value.
        TenantContext.CurrentTenant = "acme";
        Assert.Equal("acme-db", options.Value.ConnectionString);
        TenantContext.CurrentTenant = "globex";
        Assert.Equal("globex-db", options.Value.ConnectionString);
        // The exact exception type and message are asserted.
        TenantContext.CurrentTenant = "initech";
        Assert.Equal("Tenant 'initech' not found", Assert.Throws<Exception>(() => options.Value).Message);
    }
}
