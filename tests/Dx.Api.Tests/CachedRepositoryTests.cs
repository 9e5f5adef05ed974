/*
 * Checks that CachedRepository answers reads from its cache and that writes made through it show
 * up in later reads. A row added through the inner repository stays unseen until a cached insert.
 * Updates and deletes reach GetById for either user as well as filtered and paged reads. Cached
 * lists do not cross tenants.
 */
using Dx.Api.Data;
using Dx.Api.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;

namespace Dx.Api.Tests;

public class CachedRepositoryTests
{
    [Fact]
    public async Task ReadsComeFromTheCacheAndWritesAreReadBack()
    {
        using var first = Patient.Database();
        using var second = Patient.Database();
        var tenants = Patient.Tenants(first, second);
        var inner = new EntityRepository<Patient>(tenants);
        var cached = new CachedRepository<Patient>(inner, new MemoryCache(new MemoryCacheOptions()));
        TenantContext.CurrentTenant = "tenant2";
        // Dee goes straight into tenant2's database, so the last assertion can tell whether
        // tenant2 is handed tenant1's cached list.
        await inner.Insert(new Patient { Name = "Dee" }, "u1");
        TenantContext.CurrentTenant = "tenant1";

        var ann = await cached.Insert(new Patient { Name = "Ann", Ward = "A" }, "u1");
        Assert.Single(await cached.Get("u1"));
        // Bob bypasses the cache, so the next read still finds one row: that list came from the
        // cache, not the database.
        await inner.Insert(new Patient { Name = "Bob" }, "u1");
        Assert.Single(await cached.Get("u1"));
        await cached.Insert(new Patient { Name = "Cy" }, "u1");
        // Three rows (Ann, Bob and Cy): the cached insert made the next read go back to the
        // database.
        Assert.Equal(3, (await cached.Get("u1")).Count);

        Assert.Equal("Ann", (await cached.GetById(ann.Id, "u1")).Name);
        Assert.Equal("Ann", (await cached.GetById(ann.Id, "u2")).Name);
        Assert.Equal("Ann", Assert.Single(await cached.Get("u1", new SqlParameter("@Ward", "A"))).Name);
        Assert.Equal("Ann", (await cached.Get("u1", 2)).Entities[0].Name);
        ann.Name = "Anna";
        await cached.Update(ann, "u1");
        Assert.Equal("Anna", (await cached.GetById(ann.Id, "u1")).Name);
        Assert.Equal("Anna", (await cached.GetById(ann.Id, "u2")).Name);
        Assert.Equal("Anna", Assert.Single(await cached.Get("u1", new SqlParameter("@Ward", "A"))).Name);
        Assert.True(await cached.Delete(ann.Id, "u1"));
        Assert.Null(await cached.GetById(ann.Id, "u1"));
        Assert.Null(await cached.GetById(ann.Id, "u2"));
        // With Ann deleted, Bob (Id 2) heads the first page.
        Assert.Equal("Bob", (await cached.Get("u1", 2)).Entities[0].Name);

        TenantContext.CurrentTenant = "tenant2";
        Assert.Equal("Dee", Assert.Single(await cached.Get("u1")).Name);
    }
}
