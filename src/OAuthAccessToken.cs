/*
 * Maps an OAuth 2.0 token endpoint JSON response through Newtonsoft.Json; the JsonProperty names
 * must match the wire fields exactly, including the hyphenated not-before-policy.
 */
using Newtonsoft.Json;

public class OAuthAccessToken
{
	[JsonProperty("access_token")]
	public string AccessToken { get; set; }

	/// <summary>
	/// Token lifetime in seconds, as OAuth token responses give it.
	/// </summary>
	[JsonProperty("expires_in")]
	public int ExpiresIn { get; set; }

	[JsonProperty("refresh_expires_in")]
	public int RefreshExpiresIn { get; set; }

	[JsonProperty("refresh_token")]
	public string RefreshToken { get; set; }

	[JsonProperty("token_type")]
	public string TokenType { get; set; }

	[JsonProperty("id_token")]
	public string IdToken { get; set; }

	[JsonProperty("not-before-policy")]
	public int NotBeforePolicy { get; set; }

	[JsonProperty("session_state")]
	public string SessionState { get; set; }

	[JsonProperty("scope")]
	public string Scope { get; set; }
}
