// Stand-in for Google's and Microsoft's sign-in servers and for Microsoft Graph, which these
// machines can't reach. It answers their addresses on this machine: HTTPS on 127.0.0.1:5443 with
// its own certificate (standin.pem), and an HTTP CONNECT tunnel on 127.0.0.1:5480 that forwards
// to it, so a process run with HTTPS_PROXY=http://127.0.0.1:5480 and SSL_CERT_FILE=standin.pem
// reaches it through the real client packages. An account signs in with its email as the code.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProviderStandIn
{
    /// <summary>
    /// Tokens, per-account calendars and the signing key live only in static memory, so all of them
    /// are lost when the process stops and each start signs with a new key, whereas the real
    /// providers keep accounts and events. Refresh tokens here stay valid for as long as the
    /// process runs and are never used up, while Google's and Microsoft's can expire or be revoked.
    /// </summary>
    public static class StandIn
    {
        public const int HttpsPort = 5443, TunnelPort = 5480;

        private static readonly RSA SigningKey = RSA.Create(2048);
        private static readonly string KeyId = Guid.NewGuid().ToString("N");
        private static readonly ConcurrentDictionary<string, (string Email, DateTime Expires)> AccessTokens = new(), IdTokens = new();
        private static readonly ConcurrentDictionary<string, string> RefreshTokens = new();
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, JsonObject>> Calendars = new();

        public static async Task<WebApplication> StartAsync()
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "standin.pem"), Path.Combine(AppContext.BaseDirectory, "standin.key"));
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, HttpsPort, listen => listen.UseHttps(certificate)));
            var app = builder.Build();

            // Google: oauth2.googleapis.com and www.googleapis.com
            app.MapPost("/token", (HttpRequest request) => Token(request, "https://accounts.google.com", null));
            // Answers only expires_in and email, while Google's tokeninfo also returns fields such
            // as aud, scope and exp.
            app.MapMethods("/tokeninfo", new[] { "GET", "POST" }, (string access_token) =>
                AccessTokens.TryGetValue(access_token, out var grant) && grant.Expires > DateTime.UtcNow
                    ? Results.Json(new { expires_in = ((int)(grant.Expires - DateTime.UtcNow).TotalSeconds).ToString(), email = grant.Email })
                    : Results.Json(new { error = "invalid_token" }, statusCode: 400));
            app.MapGet("/oauth2/v3/certs", () =>
            {
                var key = SigningKey.ExportParameters(false);
                return Results.Json(new { keys = new[] { new { kty = "RSA", alg = "RS256", use = "sig", kid = KeyId, n = Base64Url.EncodeToString(key.Modulus), e = Base64Url.EncodeToString(key.Exponent) } } });
            });

            // Microsoft: login.microsoftonline.com
            app.MapGet("/common/discovery/instance", () => Results.Json(new Dictionary<string, object>
            {
                ["tenant_discovery_endpoint"] = "https://login.microsoftonline.com/common/v2.0/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new[] { new { preferred_network = "login.microsoftonline.com", preferred_cache = "login.windows.net", aliases = new[] { "login.microsoftonline.com", "login.windows.net", "login.microsoft.com", "sts.windows.net" } } }
            }));
            app.MapPost("/{tenant}/oauth2/v2.0/token", (HttpRequest request, string tenant) => Token(request, $"https://login.microsoftonline.com/{tenant}/v2.0", tenant));

            // Microsoft Graph v1.0: graph.microsoft.com, per signed-in user
            var me = app.MapGroup("/v1.0/me");
            me.MapGet("", (HttpRequest request) => SignedIn(request, (email, events) =>
                Task.FromResult(Results.Json(new { id = UserId(email), displayName = email.Split('@')[0], mail = email, userPrincipalName = email }))));
            me.MapPost("/calendar/events", (HttpRequest request) => SignedIn(request, async (user, events) =>
            {
                var item = (JsonObject)(await JsonNode.ParseAsync(request.Body))!;
                var id = Guid.NewGuid().ToString("N");
                item["id"] = id;
                item["webLink"] = "https://outlook.office365.com/owa/?itemid=" + id;
                item["originalStartTimeZone"] = item["start"]?["timeZone"]?.GetValue<string>();
                item["bodyPreview"] = item["body"]?["content"]?.GetValue<string>() ?? "";
                events[id] = InUtc(item);
                return Results.Json(item, statusCode: 201);
            }));
            me.MapGet("/calendar/calendarView", (HttpRequest request) => SignedIn(request, (user, events) =>
            {
                DateTime Query(string name) => DateTime.Parse(request.Query[name].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                var (start, end) = (Query("startDateTime"), Query("endDateTime"));
                var items = events.Values.Where(x => Time(x, "start") < end && Time(x, "end") > start).OrderBy(x => Time(x, "start"));
                // No @odata.nextLink is returned, so events past the first $top (10 when it is
                // absent) cannot be reached, while Graph pages a longer result with a next link.
                return Task.FromResult(Results.Json(new { value = items.Take(int.TryParse(request.Query["$top"], out var top) ? top : 10) }));
            }));
            me.MapGet("/events/{id}", (HttpRequest request, string id) => SignedIn(request, (user, events) =>
                Task.FromResult(events.TryGetValue(id, out var item) ? Results.Json(item) : NotFound())));
            me.MapMethods("/events/{id}", new[] { "PATCH" }, (HttpRequest request, string id) => SignedIn(request, async (user, events) =>
            {
                if (!events.TryGetValue(id, out var item)) return NotFound();
                foreach (var (name, value) in ((JsonObject)(await JsonNode.ParseAsync(request.Body))!).ToList())
                    item[name] = value?.DeepClone();
                return Results.Json(InUtc(item));
            }));
            me.MapDelete("/events/{id}", (HttpRequest request, string id) => SignedIn(request, (user, events) =>
                Task.FromResult(events.TryRemove(id, out _) ? Results.NoContent() : NotFound())));

            await app.StartAsync();
            var tunnel = new TcpListener(IPAddress.Loopback, TunnelPort);
            tunnel.Start();
            app.Lifetime.ApplicationStopping.Register(tunnel.Stop);
            _ = Task.Run(() => Tunnel(tunnel));
            return app;
        }

        /// <summary>
        /// The token endpoint: authorization_code (the account's email as the code), refresh_token, and Microsoft's
        /// on-behalf-of grant, which takes an unexpired id token issued here.
        /// </summary>
        private static async Task<IResult> Token(HttpRequest request, string issuer, string? tenant)
        {
            // client_id, client_secret, redirect_uri and any code verifier are never checked, so
            // any client credentials are accepted; Google and Microsoft reject an unknown client
            // or a wrong secret.
            var form = await request.ReadFormAsync();
            var onBehalfOf = form["grant_type"] == "urn:ietf:params:oauth:grant-type:jwt-bearer";
            var email = form["grant_type"].ToString() switch
            {
                "authorization_code" => form["code"].ToString(),
                "refresh_token" => RefreshTokens.GetValueOrDefault(form["refresh_token"].ToString()),
                _ when onBehalfOf && IdTokens.TryGetValue(form["assertion"].ToString(), out var idToken) && idToken.Expires > DateTime.UtcNow => idToken.Email,
                _ => null
            };
            if (string.IsNullOrEmpty(email))
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            var response = new Dictionary<string, object?>
            {
                ["access_token"] = Issue(AccessTokens, email),
                ["token_type"] = "Bearer",
                ["expires_in"] = 3599,
                ["scope"] = form["scope"].ToString()
            };
            if (!onBehalfOf)
                response["id_token"] = IdToken(issuer, email, form["client_id"].ToString(), tenant);
            if (!onBehalfOf || form["scope"].ToString().Contains("offline_access"))
                response["refresh_token"] = Issue(RefreshTokens, email);
            if (tenant is not null)
                response["client_info"] = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new { uid = UserId(email), utid = tenant }));
            return Results.Json(response);
        }

        /// <summary>Runs a Graph call for the user whose bearer token was issued here, else answers 401.</summary>
        private static async Task<IResult> SignedIn(HttpRequest request, Func<string, ConcurrentDictionary<string, JsonObject>, Task<IResult>> handle) =>
            AccessTokens.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var grant) && grant.Expires > DateTime.UtcNow
                ? await handle(grant.Email, Calendars.GetOrAdd(grant.Email, _ => new()))
                : Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty or invalid." } }, statusCode: 401);

        private static IResult NotFound() =>
            Results.Json(new { error = new { code = "ErrorItemNotFound", message = "The specified object was not found in the store." } }, statusCode: 404);

        /// <summary>Keeps an event's start and end in UTC, as Graph returns them by default.</summary>
        private static JsonObject InUtc(JsonObject item)
        {
            // The Prefer: outlook.timezone request header is ignored here, so times always come
            // back in UTC, whereas Graph returns them in the zone that header names.
            foreach (var field in new[] { "start", "end" })
            {
                if (item[field]?["dateTime"]?.GetValue<string>() is not { } dateTime) continue;
                var zone = TimeZoneInfo.FindSystemTimeZoneById(item[field]!["timeZone"]?.GetValue<string>() ?? "UTC");
                var utc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(DateTime.Parse(dateTime, CultureInfo.InvariantCulture), DateTimeKind.Unspecified), zone);
                item[field] = new JsonObject { ["dateTime"] = utc.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = "UTC" };
            }
            return item;
        }

        private static DateTime Time(JsonObject item, string field) => DateTime.Parse(item[field]!["dateTime"]!.GetValue<string>(), CultureInfo.InvariantCulture);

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
                ["jti"] = Guid.NewGuid().ToString("N"),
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
