/*
 * Checks that Json.NET fills each OAuthAccessToken property from its snake_case or hyphenated JSON
 * name. For example, expires_in gives 300 and not-before-policy gives 7, names that plain
 * property-name matching would not find.
 */
using Newtonsoft.Json;

namespace Dx.Api.Tests;

public class OAuthAccessTokenTests
{
    [Fact]
    public void MapsEachJsonNameToItsProperty()
    {
        var token = JsonConvert.DeserializeObject<OAuthAccessToken>("""
            {"access_token":"at","expires_in":300,"refresh_expires_in":1800,"refresh_token":"rt",
             "token_type":"Bearer","id_token":"it","not-before-policy":7,"session_state":"ss","scope":"openid"}
            """);

        Assert.Equal(("at", 300, 1800, "rt", "Bearer"), (token.AccessToken, token.ExpiresIn, token.RefreshExpiresIn, token.RefreshToken, token.TokenType));
        Assert.Equal(("it", 7, "ss", "openid"), (token.IdToken, token.NotBeforePolicy, token.SessionState, token.Scope));
    }
}
