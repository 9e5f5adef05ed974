/*
 * Checks the keyset token round trip. Properties marked ContinuationKey go into the token ordered
 * by Order and come back as {Property}Token entries of their own types. Without any, the Id comes
 * back as ContinuationToken. Null means the first page, and an unparseable token is a
 * BadRequestException.
 */
using Dx.Api.Data.Sql;
using Dx.Api.Domain;
using Dx.Api.Domain.Attributes;
using Dx.Api.Domain.Exceptions;

namespace Dx.Api.Tests;

public class ContinuationTokenHelperTests
{
    private class Visit : Entity
    {
        [ContinuationKey(Order = 2)]
        public Guid Ward { get; set; }

        [ContinuationKey(Order = 1)]
        public DateTime Seen { get; set; }
    }

    private class Plain : Entity
    {
    }

    [Fact]
    public void KeyPropertiesMakeTheTokenInOrderAndDecodeTyped()
    {
        var ward = Guid.NewGuid();
        var seen = new DateTime(2026, 3, 4, 5, 6, 7);
        var token = ContinuationTokenHelper.CreateToken(new Visit { Id = 9, Ward = ward, Seen = seen });

        var keys = ContinuationTokenHelper.DecodeToken(token);
        // Seen has Order 1 and Ward Order 2, so Seen comes first though declared second.
        Assert.Equal(new[] { "SeenToken", "WardToken" }, keys.Keys);
        Assert.Equal(seen, keys["SeenToken"]);
        Assert.Equal(ward, keys["WardToken"]);
    }

    [Fact]
    public void WithoutKeyPropertiesTheTokenIsTheId()
    {
        var keys = ContinuationTokenHelper.DecodeToken(ContinuationTokenHelper.CreateToken(new Plain { Id = 42 }));

        // The Id comes back as a double, 42d, not the int 42.
        Assert.Equal(42d, Assert.Single(keys, k => k.Key == "ContinuationToken").Value);
    }

    [Fact]
    public void NullIsTheFirstPageAndAMalformedTokenIsABadRequest()
    {
        Assert.Null(ContinuationTokenHelper.DecodeToken(null));
        Assert.Throws<BadRequestException>(() => ContinuationTokenHelper.DecodeToken("not a token"));
    }
}
