using Dx.Api.Data;
using Dx.Api.Data.Sql;
using Dx.Api.Domain;
using Dx.Api.Domain.Configuration.AppSetting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Stubs.SqlServer;

// The SQL Server stand-in is the one tenant's database.
using var db = new SqlServerStandIn();
// Column order follows Patient's public properties, its own before the inherited ones, as
// ToDataTable lays them out.
db.CreateTable(nameof(Patient), "Name", "Ward", "Id", "CreatedBy", "CreatedDate", "LastUpdatedBy", "LastUpdated");
db.Start();
var tenants = new Dictionary<string, TenantConfiguration>
{
    ["acme"] = new() { Database = new() { ConnectionString = db.ConnectionString } }
};

// TenantOptions and every repository call read this tenant, so it is set before them.
TenantContext.CurrentTenant = "acme";
Console.WriteLine($"Tenant acme, database: {new TenantOptions<DatabaseConfiguration>(tenants).Value.ConnectionString}");

var patients = new CachedRepository<Patient>(new EntityRepository<Patient>(tenants), new MemoryCache(new MemoryCacheOptions()));
var inserted = new List<Patient>();
foreach (var (name, ward) in new[] { ("Ann", "A"), ("Bob", "B"), ("Cy", "A") })
{
    inserted.Add(await patients.Insert(new Patient { Name = name, Ward = ward }, "u1"));
    Console.WriteLine($"Insert: {inserted[^1]}");
}
Console.WriteLine($"Get: {string.Join(", ", await patients.Get("u1"))}");
Console.WriteLine($"Get @Ward = A: {string.Join(", ", await patients.Get("u1", new SqlParameter("@Ward", "A")))}");
string token = null;
do
{
    (var page, token) = await patients.Get("u1", 2, token);
    // Three patients give two pages: Ann and Bob with a token, then Cy with none, which ends the
    // loop.
    Console.WriteLine($"Get page of 2: {string.Join(", ", page)}; next token: {token ?? "none"}");
} while (token != null);

inserted[1].Ward = "C";
Console.WriteLine($"Update: {await patients.Update(inserted[1], "u2")}");
Console.WriteLine($"GetById {inserted[1].Id}: {await patients.GetById(inserted[1].Id, "u1")}");
Console.WriteLine($"Delete {inserted[0].Id}: {await patients.Delete(inserted[0].Id, "u1")}");
// The row is already gone, so the second delete prints False.
Console.WriteLine($"Delete {inserted[0].Id} again: {await patients.Delete(inserted[0].Id, "u1")}");

public class Patient : Entity
{
    public string Name { get; set; }
    public string Ward { get; set; }

    public override string ToString() => $"#{Id} {Name} (ward {Ward}, by {LastUpdatedBy})";
}
