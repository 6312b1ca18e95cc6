/*
 * Posts form-encoded token requests to Microsoft's common endpoint for an Outlook link. A
 * refresh_token grant returns fresh id and access tokens, and an on-behalf-of grant trades an id
 * token for a refresh token. Both requests go through PostAsync, which opens a new HttpClient for
 * each call.
 */
using System.Net.Http.Json;
using GalbeLor.EmailServiceProviders.Model.Models;

namespace GalbeLor.EmailServiceProviders.Services.Helpers
{
    /// <summary>Microsoft sign-in calls for an Outlook link. A refused call is reported through its result, not thrown.</summary>
    public class AuthenticationTokenProvider
    {
        private const string TokenEndpoint = "https://login.microsoftonline.com/common/oauth2/v2.0/token";

        /// <summary>
        /// Sets isExpired through the ref argument instead of returning it. An expiry equal to the
        /// current UTC time counts as expired, and expireDate is compared as UTC whatever its Kind.
        /// </summary>
        public void CheckIdTokenExpireDate(DateTime expireDate, ref bool isExpired)
        {
            isExpired = expireDate <= DateTime.UtcNow;
        }

        /// <summary>The refresh_token grant: new id and access tokens for the link.</summary>
        public async Task<OutlookAuthResult> GetNewIdToken(string? refreshToken, string? clientId, string? clientSecret)
        {
            using var response = await PostAsync(new()
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["scope"] = "openid offline_access"
            });
            // A failed status yields a blank result with null tokens. A successful answer whose
            // body deserializes to null also yields a blank result, but IsSuccessStatus is still
            // set to true.
            var result = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<OutlookAuthResult>() ?? new() : new();
            result.IsSuccessStatus = response.IsSuccessStatusCode;
            return result;
        }

        /// <summary>The on-behalf-of grant with the id token as assertion, asking offline_access for a refresh token.</summary>
        public async Task<OutlookRefreshTokenResult> GetRefreshToken(string? clientId, string? clientSecret, string? idToken, string[] scopes)
        {
            // offline_access is always appended to the scopes: for example, scopes {"a","b"} give
            // the scope string "a b offline_access".
            using var response = await PostAsync(new()
            {
                ["grant_type"] = "urn:ietf:params:oauth:grant-type:jwt-bearer",
                ["requested_token_use"] = "on_behalf_of",
                ["assertion"] = idToken,
                ["client_id"] = clientId,
                ["client_secret"] = clientSecret,
                ["scope"] = string.Join(" ", scopes.Append("offline_access"))
            });
            // Unlike GetNewIdToken, nothing here marks failure, so a caller sees only a null
            // refresh_token.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<OutlookRefreshTokenResult>() ?? new() : new();
        }

        private static async Task<HttpResponseMessage> PostAsync(Dictionary<string, string?> form)
        {
            using var client = new HttpClient();
            return await client.PostAsync(TokenEndpoint, new FormUrlEncodedContent(form));
        }
    }
}
