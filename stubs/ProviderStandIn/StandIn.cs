// Stand-in for Google's and Microsoft's sign-in servers and for Microsoft Graph, which these
// machines can't reach. It answers their addresses on this machine: HTTPS on 127.0.0.1:5443 with
// its own certificate (standin.pem), and an HTTP CONNECT tunnel on 127.0.0.1:5480 that forwards
// to it, so a process run with HTTPS_PROXY=http://127.0.0.1:5480 and SSL_CERT_FILE=standin.pem
// reaches it through the real client packages. An account signs in with its email as the code.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ProviderStandIn
{
    public static class StandIn
    {
        public const int HttpsPort = 5443, TunnelPort = 5480;

        private static readonly RSA SigningKey = RSA.Create(2048);
        private static readonly string KeyId = Guid.NewGuid().ToString("N");
        private static readonly ConcurrentDictionary<string, (string Email, DateTime Expires)> AccessTokens = new(), IdTokens = new();
        private static readonly ConcurrentDictionary<string, string> RefreshTokens = new();

        public static async Task<WebApplication> StartAsync()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "standin.pem"), Path.Combine(AppContext.BaseDirectory, "standin.key"));
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, HttpsPort, listen => listen.UseHttps(certificate)));
            var app = builder.Build();

            // Google: oauth2.googleapis.com and www.googleapis.com
            app.MapPost("/token", (HttpRequest request) => Token(request, "https://accounts.google.com", null));
            app.MapMethods("/tokeninfo", new[] { "GET", "POST" }, (string access_token) =>
                AccessTokens.TryGetValue(access_token, out var grant) && grant.Expires > DateTime.UtcNow
                    ? Results.Json(new { expires_in = ((int)(grant.Expires - DateTime.UtcNow).TotalSeconds).ToString(), email = grant.Email })
                    : Results.Json(new { error = "invalid_token" }, statusCode: 400));
            app.MapGet("/oauth2/v3/certs", () =>
            {
                var key = SigningKey.ExportParameters(false);
                return Results.Json(new { keys = new[] { new { kty = "RSA", alg = "RS256", use = "sig", kid = KeyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } } });
            });

            await app.StartAsync();
            var tunnel = new TcpListener(IPAddress.Loopback, TunnelPort);
            tunnel.Start();
            app.Lifetime.ApplicationStopping.Register(tunnel.Stop);
            _ = Task.Run(() => Tunnel(tunnel));
            return app;
        }

        /// <summary>The token endpoint: authorization_code (the account's email as the code) and refresh_token grants.</summary>
        private static async Task<IResult> Token(HttpRequest request, string issuer, string? tenant)
        {
            var form = await request.ReadFormAsync();
            var grantType = form["grant_type"].ToString();
            var email = grantType switch
            {
                "authorization_code" => form["code"].ToString(),
                "refresh_token" => RefreshTokens.GetValueOrDefault(form["refresh_token"].ToString()),
                _ => null
            };
            if (string.IsNullOrEmpty(email))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var response = new Dictionary<string, object?>
            {
                ["access_token"] = Issue(AccessTokens, email),
                ["token_type"] = "Bearer",
                ["expires_in"] = 3599,
                ["scope"] = form["scope"].ToString(),
                ["id_token"] = IdToken(issuer, email, form["client_id"].ToString(), tenant),
                ["refresh_token"] = Issue(RefreshTokens, email)
            };
            return Results.Json(response);
        }

        private static string Issue(ConcurrentDictionary<string, (string, DateTime)> tokens, string email)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = (email, DateTime.UtcNow.AddSeconds(3599));
            return token;
        }

        private static string Issue(ConcurrentDictionary<string, string> tokens, string email)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = email;
            return token;
        }

        private static string UserId(string email) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email)))[..32].ToLowerInvariant();

        /// <summary>An RS256-signed id token, valid for an hour.</summary>
        private static string IdToken(string issuer, string email, string audience, string? tenant)
        {
            var now = DateTimeOffset.UtcNow;
            var claims = new Dictionary<string, object?>
            {
                ["iss"] = issuer,
                ["aud"] = audience,
                ["sub"] = UserId(email),
                ["email"] = email,
                ["name"] = email.Split('@')[0],
                ["iat"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.AddHours(1).ToUnixTimeSeconds()
            };
            if (tenant is not null)
            {
                claims["tid"] = tenant;
                claims["oid"] = UserId(email);
                claims["preferred_username"] = email;
            }
            var unsigned = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = KeyId }))
                + "." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims));
            var token = unsigned + "." + Base64Url.EncodeToString(SigningKey.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            IdTokens[token] = (email, now.AddHours(1).UtcDateTime);
            return token;
        }

        /// <summary>Answers each CONNECT request by piping the connection to the HTTPS port, whatever host it names.</summary>
        private static async Task Tunnel(TcpListener listener)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    using (var upstream = new TcpClient())
                    {
                        var stream = client.GetStream();
                        var head = new StringBuilder();
                        var buffer = new byte[1];
                        while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(buffer) == 1)
                            head.Append((char)buffer[0]);
                        await upstream.ConnectAsync(IPAddress.Loopback, HttpsPort);
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                        await Task.WhenAny(stream.CopyToAsync(upstream.GetStream()), upstream.GetStream().CopyToAsync(stream));
                    }
                });
            }
        }
    }
}
