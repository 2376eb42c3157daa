/*
 * LoginResponse maps the camelCase token fields of the login payload, through Newtonsoft.Json
 * attributes, onto the same property names that LoginCache uses.
 */
using Newtonsoft.Json;

namespace BatchTableRecognition.Models.User;

public class LoginCache
{
    public string Token { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime RefreshTokenExpireTime { get; set; }
    public DateTime ExpireTime { get; set; }
    public UserInfo? User { get; set; }
}

public class LoginResponse
{
    [JsonProperty("accessToken")]
    public string Token { get; set; } = "";

    [JsonProperty("refreshToken")]
    public string RefreshToken { get; set; } = "";

    [JsonProperty("refreshTokenExpiresAt")]
    public DateTime RefreshTokenExpireTime { get; set; }

    [JsonProperty("accessTokenExpiresAt")]
    public DateTime ExpireTime { get; set; }

    /// <summary>
    /// Has no JsonProperty and defaults to a new instance, whereas LoginCache.User may be null.
    /// </summary>
    public UserInfo User { get; set; } = new();
}
