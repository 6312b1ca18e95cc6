using System.Net.Http.Json;
using System.Text.Json;
using ProviderStandIn;

namespace GalbeLor.EmailServiceProviders.Tests
{
    /// <summary>Hosts the provider stand-in once for the test run; test.runsettings points HTTPS_PROXY and SSL_CERT_FILE at it.</summary>
    public static class StandInHost
    {
        private static readonly Task Started = StandIn.StartAsync();

        /// <summary>Signs an account in at a token endpoint as a front end would, with the account's email as the code.</summary>
        public static async Task<JsonElement> SignIn(string tokenUrl, string email, string clientId)
        {
            await Started;
            using var client = new HttpClient();
            using var response = await client.PostAsync(tokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = email,
                ["client_id"] = clientId,
                ["scope"] = "openid email offline_access"
            }));
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<JsonElement>();
        }
    }
}
