using Newtonsoft.Json;

namespace NorvaVel.Reports.Web.Models;

/// <summary>
/// The answer of an API sign-in: an Okta access token as its token endpoint sends it, or the
/// encrypted UserToken, with the sign-in method and whether a second factor is needed.
/// </summary>
public class OktaToken
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }
    [JsonProperty("token_type")]
    public string TokenType { get; set; }
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
    [JsonProperty("scope")]
    public string Scope { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string UserToken { get; set; }
    public string LoginMethod { get; set; }
    public bool MFA { get; set; }
}
