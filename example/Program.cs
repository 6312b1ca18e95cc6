// Does the back end API's part: builds the configuration, creates the services and calls them.
// Run it against the provider stand-in (see README.md).
using System.Net.Http.Json;
using System.Text.Json;
using Alpata.Data;
using Alpata.Helper;
using Alpata.Model.General;
using GalbeLor.EmailServiceProviders.Context;
using GalbeLor.EmailServiceProviders.Model.DTOs;
using GalbeLor.EmailServiceProviders.Model.Entities;
using GalbeLor.EmailServiceProviders.Services;
using GalbeLor.MEET.Model.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

// Makes appsettings.json, Schema.sql, seed.sql and example.db resolve next to the built program
// rather than in the launch directory.
Directory.SetCurrentDirectory(AppContext.BaseDirectory);
// File.Delete raises no error when the file is missing, so a first run works as well.
File.Delete("example.db");
var configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json").Build();
var noSql = new NoSqlService(configuration);
// The connection string comes from the configuration key NoSql:DbInfo:0:main through NoSqlService,
// and the same value feeds the Outlook service's EF context below.
var database = new TSqlContext(await noSql.GetString("DbInfo:0", "main"));
// Schema and seed run as one batch in a single ExecuteAsync call, so the schema text is placed
// first and its tables exist before the seed inserts rows.
await database.ExecuteAsync(File.ReadAllText("Schema.sql") + File.ReadAllText("seed.sql"));

var integrations = new IntegrationService(noSql, configuration);
var gmail = new GmailIntegrationService(noSql, configuration);
var outlook = new OutlookIntegrationService(noSql, configuration, new GalbeLorEmailServiceProvidersDatabaseContext(
    new DbContextOptionsBuilder<GalbeLorEmailServiceProvidersDatabaseContext>().UseSqlite(await noSql.GetString("DbInfo:0", "main")).Options));
var token = new TokenInfo { IsletmeKodu = 1, UserId = 1 };

// A front end signs each account in and hands the tokens on.
async Task<JsonElement> SignIn(string tokenUrl, string email, string clientId)
{
    using var client = new HttpClient();
    // Sends an authorization_code grant that carries the email in the code field.
    using var response = await client.PostAsync(tokenUrl, new FormUrlEncodedContent(new Dictionary<string, string>
    {
        ["grant_type"] = "authorization_code",
        ["code"] = email,
        ["client_id"] = clientId,
        ["scope"] = "openid email offline_access"
    }));
    // A non-2xx answer throws HttpRequestException and ends the run. The body stays a raw
    // JsonElement, and GetProperty below throws KeyNotFoundException if id_token or refresh_token
    // is absent.
    return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
}
var google = await SignIn("https://oauth2.googleapis.com/token", "ali@example.com", "example-google-client");
var microsoft = await SignIn("https://login.microsoftonline.com/common/oauth2/v2.0/token", "ali.demir@example.com", "example-outlook-client");

await gmail.CreateUserInfo(new EspUserInformation { IsletmeId = 1, UserId = 1, IdToken = google.GetProperty("id_token").GetString(), RefreshToken = google.GetProperty("refresh_token").GetString(), Aktif = true, WriteToProvider = true });
// The Outlook link is written straight to its table rather than through a service, and it keeps
// the whole token answer in Data. Aktif and WriteToProvider are left false.
var outlookLink = new EspUserInformation { IsletmeId = 1, UserId = 1, Email = "ali.demir@example.com", IdToken = microsoft.GetProperty("id_token").GetString(), RefreshToken = microsoft.GetProperty("refresh_token").GetString(), Data = microsoft.GetRawText() };
await database.ExecuteAsync(new List<TSqlExec> { new() { Command = DatabaseCommandHelper.TakeInsertCommand(outlookLink), Item = outlookLink } });
var links = (await integrations.GetAllIntegrationsByUserId(1)).ToList();
// Single throws if the user has no link with that email, or more than one.
await integrations.UpdateIntegrationStatus(links.Single(x => x.Email == outlookLink.Email), token);

Console.WriteLine("Linked accounts:");
// Read again so the printed flags show what UpdateIntegrationStatus stored.
links = (await integrations.GetAllIntegrationsByUserId(1)).ToList();
foreach (var link in links)
    Console.WriteLine($"  {link.Email}: active {link.Aktif}, write-back {link.WriteToProvider}");
var googleLink = links.Single(x => x.Email == "ali@example.com");
// The stored row replaces the local object, so later calls get its database Id.
outlookLink = links.Single(x => x.Email == outlookLink.Email);

// FirstAsync builds WHERE Id=@Id from the anonymous object's properties, and the ! assumes the
// seed holds meeting 1.
var meeting = (await database.FirstAsync<MeetMaster>(new { Id = 1 }))!;
// EndDate!.Value throws InvalidOperationException if the meeting has no end.
await gmail.CreateEvent(default, meeting, googleLink, token, "https://meet.galbelor.example", meeting.StartDate, meeting.EndDate!.Value);
Console.WriteLine($"Google event made: {meeting.IntegratedItemId}");
// Both calls share one MeetMaster, so the next line prints IntegratedItemId as this second
// CreateEvent leaves it.
await outlook.CreateEvent(meeting, outlookLink, token, "https://meet.galbelor.example", meeting.StartDate, meeting.EndDate!.Value);
Console.WriteLine($"Outlook event made: {meeting.IntegratedItemId}");

var from = new DateTime(2030, 1, 1);
var to = new DateTime(2030, 2, 1);
var listings = new[]
{
    ("Google", await gmail.GetAllWithFilter(default, new EspGetEventByDateRequestDto { EspUserInformation = googleLink }, from, to)),
    ("Outlook", await outlook.GetAllWithFilter(new EspGetEventByDateRequestDto { EspUserInformation = outlookLink }, from, to, token))
};
foreach (var (provider, listing) in listings)
{
    Console.WriteLine($"{provider} meetings between {from:yyyy-MM-dd} and {to:yyyy-MM-dd}: {listing.Count}");
    foreach (var item in listing.Events)
        Console.WriteLine($"  {item.MeetMaster.Name} {item.MeetMaster.StartDate:yyyy-MM-dd HH:mm}-{item.MeetMaster.EndDate:HH:mm} at {item.MeetMaster.Url}, conference {item.MeetMaster.Guid}, participants: {string.Join(", ", item.MeetParticipants.Select(x => x.Email))}");
}
