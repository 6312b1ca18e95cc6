using System.Text.Json.Serialization;

namespace GalbeLor.EmailServiceProviders.Model.Models
{
    /// <summary>Google's tokeninfo answer.</summary>
    public class GoogleTokenResponse
    {
        [JsonPropertyName("expires_in")]
        [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
        public int ExpiresIn { get; set; }
    }

    /// <summary>Microsoft's token answer; a link keeps it serialized in its Data.</summary>
    public class OutlookAuthResult
    {
        [JsonPropertyName("id_token")]
        public string? IdToken { get; set; }

        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        public bool IsSuccessStatus { get; set; }
    }

    /// <summary>Microsoft's answer to the on-behalf-of grant.</summary>
    public class OutlookRefreshTokenResult
    {
        public string? refresh_token { get; set; }
    }
}
