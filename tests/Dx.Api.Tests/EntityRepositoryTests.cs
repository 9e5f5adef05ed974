using Dx.Api.Data;
using Dx.Api.Data.Sql;
using Dx.Api.Domain.Exceptions;
using Microsoft.Data.SqlClient;

namespace Dx.Api.Tests;

public class EntityRepositoryTests
{
    [Fact]
    public async Task InsertGetUpdateAndDelete()
    {
        using var db = Patient.Database();
        var repository = new EntityRepository<Patient>(Patient.Tenants(db));
        TenantContext.CurrentTenant = "tenant1";

        var ann = await repository.Insert(new Patient { Name = "Ann", Ward = "A" }, "u1");
        var bob = await repository.Insert(new Patient { Name = "Bob", Ward = "B" }, "u1");
        // Ids start at 1 in each fresh database, and Insert returns the row as stored, CreatedBy
        // included.
        Assert.Equal((1, "Ann", "u1"), (ann.Id, ann.Name, ann.CreatedBy));
        Assert.Equal(2, bob.Id);
        Assert.Equal(new[] { "Ann", "Bob" }, (await repository.Get("u1")).Select(p => p.Name));
        Assert.Equal("Bob", (await repository.GetById(2, "u1")).Name);
        Assert.Equal("Ann", Assert.Single(await repository.Get("u1", new SqlParameter("@Ward", "A"))).Name);

        bob.Name = "Robert";
        var updated = await repository.Update(bob, "u2");
        // The update records u2 as LastUpdatedBy but keeps CreatedBy u1, since update parameters
        // leave CreatedBy and CreatedDate out.
        Assert.Equal(("Robert", "u2", "u1"), (updated.Name, updated.LastUpdatedBy, updated.CreatedBy));

        Assert.True(await repository.Delete(1, "u1"));
        // Delete reports whether a row went: true the first time, false once it is gone.
        Assert.False(await repository.Delete(1, "u1"));
        Assert.Null(await repository.GetById(1, "u1"));
        // Updating an Id with no row raises IntegrationException rather than returning null.
        await Assert.ThrowsAsync<IntegrationException>(() => repository.Update(new Patient { Id = 99, Name = "Nobody" }, "u1"));
    }

    [Fact]
    public async Task EachTenantSeesOnlyItsOwnDatabase()
    {
        using var first = Patient.Database();
        using var second = Patient.Database();
        var repository = new EntityRepository<Patient>(Patient.Tenants(first, second));

        // Before any tenant is set, calls fail with a plain Exception carrying this message.
        Assert.Equal("Tenant not resolved yet.", (await Assert.ThrowsAsync<Exception>(() => repository.Get("u1"))).Message);
        TenantContext.CurrentTenant = "tenant1";
        await repository.Insert(new Patient { Name = "Ann" }, "u1");
        TenantContext.CurrentTenant = "tenant2";
        await repository.Insert(new Patient { Name = "Bob" }, "u1");

        Assert.Equal("Bob", Assert.Single(await repository.Get("u1")).Name);
        TenantContext.CurrentTenant = "tenant1";
        Assert.Equal("Ann", Assert.Single(await repository.Get("u1")).Name);
    }

    [Fact]
    public async Task InsertRangeAndUpdateRangeSendATableValuedParameter()
    {
        using var db = Patient.Database();
        var repository = new EntityRepository<Patient>(Patient.Tenants(db));
        TenantContext.CurrentTenant = "tenant1";

        // The last argument names the table type the rows are sent as; Bob's null Ward stays null
        // through the round trip.
        var inserted = await repository.InsertRange([new Patient { Name = "Ann", Ward = "A" }, new Patient { Name = "Bob" }], "u1", "PatientTableType");
        Assert.Equal(new[] { 1, 2 }, inserted.Select(p => p.Id));
        Assert.Null(inserted[1].Ward);

        inserted.ForEach(p => p.Ward = "C");
        var updated = await repository.UpdateRange(inserted, "u2", "PatientTableType");
        Assert.All(updated, p => Assert.Equal("u2", p.LastUpdatedBy));
        // Both wards changed in the database itself, not only in the returned list.
        Assert.Equal(new[] { ("Ann", "C"), ("Bob", "C") }, (await repository.Get("u1")).Select(p => (p.Name, p.Ward)));
    }

    [Fact]
    public async Task PagingFollowsTheContinuationTokenToTheEnd()
    {
        using var db = Patient.Database();
        var repository = new EntityRepository<Patient>(Patient.Tenants(db));
        TenantContext.CurrentTenant = "tenant1";
        foreach (var name in new[] { "A", "B", "C", "D", "E" })
            await repository.Insert(new Patient { Name = name }, "u1");

        var pages = new List<int[]>();
        string token = null;
        do
        {
            (var page, token) = await repository.Get("u1", 2, token);
            pages.Add(page.Select(p => p.Id).ToArray());
        } while (token != null);

        // Five rows in pages of two: Ids 1 and 2, 3 and 4, then 5 with a null token, which ends
        // the loop.
        Assert.Equal(new[] { new[] { 1, 2 }, new[] { 3, 4 }, new[] { 5 } }, pages);
    }

    [Fact]
    public async Task ExecuteCustomReturnsEveryResultSet()
    {
        using var db = Patient.Database();
        var repository = new EntityRepository<Patient>(Patient.Tenants(db));
        TenantContext.CurrentTenant = "tenant1";
        await repository.Insert(new Patient { Name = "Ann" }, "u1");

        // ExecuteCustom takes the procedure name as given and passes UserID only if the caller
        // adds it; the paged procedure answers with rows and a HasMoreData flag.
        var tables = await repository.ExecuteCustom("dbo.usp_Patient_GetPaged", new SqlParameter("@PageSize", 5), new SqlParameter("@UserID", "u1"));

        Assert.Equal(2, tables.Count);
        Assert.Equal("Ann", tables[0].Rows[0]["Name"]);
        // One row against a page size of 5, so HasMoreData is false.
        Assert.Equal(false, tables[1].Rows[0]["HasMoreData"]);
    }
}
