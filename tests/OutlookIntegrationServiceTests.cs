using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;
using Alpata.Model.General;
using GalbeLor.EmailServiceProviders.Context;
using GalbeLor.EmailServiceProviders.Model.DTOs;
using GalbeLor.EmailServiceProviders.Model.Entities;
using GalbeLor.EmailServiceProviders.Model.Helpers;
using GalbeLor.EmailServiceProviders.Model.Models;
using GalbeLor.EmailServiceProviders.Services;
using GalbeLor.General.Model.Entities;
using GalbeLor.MEET.Model.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;

namespace GalbeLor.EmailServiceProviders.Tests
{
    public class OutlookIntegrationServiceTests
    {
        private static readonly Guid Conference = Guid.NewGuid();
        private readonly TestDatabase _db = new(Conference);
        private readonly GeneralTimeZone _zone;
        private readonly SSOKullanici _user;
        private readonly TokenInfo _token;

        public OutlookIntegrationServiceTests()
        {
            // The services must send the same times to Graph whatever the host's culture.
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            _db.Insert(new EspMasterParam { ProviderType = 2, ParamKey = 1, ClientId = "outlook-client", ClientSecret = "outlook-secret", Scope = "\"User.Read Calendars.ReadWrite\"" });
            _zone = _db.Insert(new GeneralTimeZone { TzCode = "Europe/Istanbul", Offset = "+03:00", Description = "(UTC+03:00) Istanbul" });
            _user = _db.Insert(new SSOKullanici { UserName = "ayse@example.com", Name = "Ayse", TimeZone = "Europe/Istanbul" });
            _token = new TokenInfo { IsletmeKodu = 1, UserId = _user.Id };
        }

        /// <summary>
        /// The context uses the TestDatabase's connection string, so rows the service writes
        /// through EF are the ones _db.Get reads back.
        /// </summary>
        private OutlookIntegrationService NewService() => new(_db.NoSql, _db.Configuration,
            new GalbeLorEmailServiceProvidersDatabaseContext(new DbContextOptionsBuilder<GalbeLorEmailServiceProvidersDatabaseContext>().UseSqlite(_db.ConnectionString).Options));

        /// <summary>An Outlook link row holding the account's sign-in, as the front end stores it.</summary>
        private async Task<EspUserInformation> Link(string? refreshToken = null)
        {
            var signIn = await StandInHost.SignIn("https://login.microsoftonline.com/common/oauth2/v2.0/token", "ayse@example.com", "outlook-client");
            return _db.Insert(new EspUserInformation
            {
                IsletmeId = 1,
                UserId = _user.Id,
                Email = "ayse@example.com",
                IdToken = signIn.GetProperty("id_token").GetString(),
                RefreshToken = refreshToken ?? signIn.GetProperty("refresh_token").GetString(),
                Data = signIn.GetRawText(),
                Aktif = true
            });
        }

        private async Task<(EspUserInformation Link, MeetMaster Meeting)> CreatedEvent()
        {
            var link = await Link();
            var start = new DateTime(2030, 2, 10, 7, 0, 0);
            var meeting = _db.Insert(new MeetMaster { Guid = Conference, Name = "Planning", Url = $"/conference-center/{Conference}", StartDate = start, EndDate = start.AddHours(1), TimeZoneId = (int)_zone.Id });
            // As in the Google tests, later steps read IntegratedItemId from this in-memory
            // meeting, so CreateEvent must set it there too.
            Assert.True(await NewService().CreateEvent(meeting, link, _token, "https://meet.galbelor.example", start, start.AddHours(1)));
            return (link, meeting);
        }

        [Fact]
        public async Task BuildsTheGraphClientAndSavesTheRefreshedTokens()
        {
            var link = await Link();
            var (idToken, refreshToken) = (link.IdToken, link.RefreshToken);

            // Data holds the raw sign-in JSON, read back as the OutlookAuthResult the service
            // expects.
            var result = await NewService().InitializeGraphClient(JsonSerializer.Deserialize<OutlookAuthResult>(link.Data!)!, link, _token);

            Assert.True(result.IsSuccess);
            Assert.Equal("ayse", (await result.GraphServiceClient!.Me.GetAsync())!.DisplayName);
            var row = _db.Get<EspUserInformation>(link.Id);
            Assert.NotEqual(idToken, row.IdToken);
            Assert.NotEqual(refreshToken, row.RefreshToken);
            Assert.NotNull(row.RefreshToken);
            // New id and refresh tokens are saved, and Data is rewritten so its IdToken matches
            // the column.
            Assert.Equal(row.IdToken, JsonSerializer.Deserialize<OutlookAuthResult>(row.Data!)!.IdToken);
        }

        [Fact]
        public async Task BuildsTheGraphClientWhenTheIdTokenHasExpired()
        {
            var link = await Link();
            var idToken = link.IdToken;
            // An unsigned token whose exp is an hour ago.
            var expired = new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(expires: DateTime.UtcNow.AddHours(-1)));

            var result = await NewService().InitializeGraphClient(new OutlookAuthResult { IdToken = expired }, link, _token);

            Assert.True(result.IsSuccess);
            // The token endpoint gives a new id token only for a code or a refresh token. So
            // success here means the service fell back to the link's stored refresh token.
            Assert.NotEqual(idToken, _db.Get<EspUserInformation>(link.Id).IdToken);
        }

        [Fact]
        public async Task FlagsTheLinkForANewSignInWhenTheRefreshTokenIsRefused()
        {
            // No such refresh token was ever issued, so the token endpoint answers invalid_grant.
            var link = await Link(refreshToken: "revoked");

            var result = await NewService().InitializeGraphClient(JsonSerializer.Deserialize<OutlookAuthResult>(link.Data!)!, link, _token);

            Assert.False(result.IsSuccess);
            Assert.True(result.AccountReLoginRequired);
            Assert.Null(result.GraphServiceClient);
            // The need for a new sign-in is saved on the row, not only reported in the result.
            Assert.True(_db.Get<EspUserInformation>(link.Id).ReLoginRequired);
        }

        [Fact]
        public async Task CreatesTheMeetingsEventInTheUsersTimeZone()
        {
            var (link, meeting) = await CreatedEvent();

            var row = _db.Get<MeetMaster>(meeting.Id);
            Assert.Equal((int)EmailServiceProviderTypes.Outlook, row.IntegratedProviderType);
            Assert.Equal("ayse@example.com", row.IntegratedEmail);
            var created = (await NewService().GetEvent(row, link, _token))!;
            Assert.Equal("Europe/Istanbul", created.OriginalStartTimeZone);
            Assert.Equal("2030-02-10T07:00:00.0000000", created.Start!.DateTime);
        }

        [Fact]
        public async Task UpdatesTheEventAndTheMeeting()
        {
            var (link, meeting) = await CreatedEvent();
            meeting.Name = "Review";
            meeting.StartDate = meeting.StartDate.AddHours(2);
            meeting.EndDate = meeting.EndDate!.Value.AddHours(2);

            // A new instance finds the event only through the meeting's IntegratedItemId.
            Assert.True(await NewService().UpdateEvemt(meeting, link, _token));

            var updated = (await NewService().GetEvent(meeting, link, _token))!;
            Assert.Equal("Review", updated.Subject);
            // Two hours later than 07:00 UTC.
            Assert.Equal("2030-02-10T09:00:00.0000000", updated.Start!.DateTime);
            Assert.Equal("Review", _db.Get<MeetMaster>(meeting.Id).Name);
        }

        [Fact]
        public async Task RemovesTheEvent()
        {
            var (link, meeting) = await CreatedEvent();

            Assert.True(await NewService().RemoveEvent(meeting, link, _token));

            // Graph's 404 for the deleted event surfaces as ODataError.
            await Assert.ThrowsAsync<ODataError>(() => NewService().GetEvent(meeting, link, _token).AsTask());
        }

        [Fact]
        public async Task AddsAndRemovesParticipants()
        {
            var (link, meeting) = await CreatedEvent();
            var veli = new MeetParticipant { Email = "veli@example.com" };

            Assert.True(await NewService().AddParticipants(meeting, new List<MeetParticipant> { veli }, link, _token));
            var attendees = (await NewService().GetEvent(meeting, link, _token))!.Attendees!.Select(x => x.EmailAddress!.Address);
            Assert.Equal(new[] { "ayse@example.com", "veli@example.com" }, attendees);

            Assert.True(await NewService().RemoveParticipant(meeting, veli, link, _token));
            attendees = (await NewService().GetEvent(meeting, link, _token))!.Attendees!.Select(x => x.EmailAddress!.Address);
            Assert.Equal(new[] { "ayse@example.com" }, attendees);
        }

        [Fact]
        public async Task ReadsTheEvent()
        {
            var (link, meeting) = await CreatedEvent();

            var read = (await NewService().GetEvent(meeting, link, _token))!;

            Assert.Equal(meeting.IntegratedItemId, read.Id);
            // The location is the site base URL followed by the meeting's Url.
            Assert.Equal($"https://meet.galbelor.example/conference-center/{Conference}", read.Location!.DisplayName);
            // A link whose refresh token is refused yields null here rather than an exception.
            Assert.Null(await NewService().GetEvent(meeting, await Link(refreshToken: "revoked"), _token));
        }

        [Fact]
        public async Task ListsEventsBetweenDatesAsMeetingsPaged()
        {
            var link = await Link();
            var veli = _db.Insert(new SSOKullanici { UserName = "veli@example.com", Name = "Veli", SurName = "Kaya" });
            // Builds the client directly so the events below bypass the service.
            var graph = (await NewService().InitializeGraphClient(JsonSerializer.Deserialize<OutlookAuthResult>(link.Data!)!, link, _token)).GraphServiceClient!;
            // Events are inserted out of date order, so the paging result depends on sorting by
            // start, not on insertion order.
            foreach (var day in new[] { 3, 1, 2 })
            {
                await graph.Me.Calendar.Events.PostAsync(new Event
                {
                    Subject = $"Standup {day}",
                    Start = new DateTimeTimeZone { DateTime = $"2031-04-0{day}T09:00:00", TimeZone = "Europe/Istanbul" },
                    End = new DateTimeTimeZone { DateTime = $"2031-04-0{day}T10:00:00", TimeZone = "Europe/Istanbul" },
                    Location = new Location { DisplayName = "Room 4" },
                    Attendees = new List<Attendee> { new() { EmailAddress = new EmailAddress { Address = "Veli@example.com" } }, new() { EmailAddress = new EmailAddress { Address = "guest@example.com", Name = "Guest" } } }
                });
            }

            // The row is read again so the call carries the tokens that InitializeGraphClient just
            // saved.
            var page = await NewService().GetAllWithFilter(new EspGetEventByDateRequestDto { EspUserInformation = _db.Get<EspUserInformation>(link.Id), First = 1, Rows = 1 }, new DateTime(2031, 4, 1), new DateTime(2031, 4, 30), _token);

            // Sorted by start, the events are 1, 2, 3; First=1 with Rows=1 picks Standup 2, while
            // Count stays the total of 3.
            Assert.Equal(3, page.Count);
            var standup = Assert.Single(page.Events);
            Assert.Equal("Standup 2", standup.MeetMaster.Name);
            Assert.Equal(new DateTime(2031, 4, 2, 9, 0, 0), standup.MeetMaster.StartDate);
            Assert.Equal(new DateTime(2031, 4, 2, 10, 0, 0), standup.MeetMaster.EndDate);
            // Veli@ resolves to the seeded user despite its case, with name and surname joined.
            // The guest matches no user and gets -1 with its display name.
            Assert.Equal(new[] { (veli.Id, "Veli Kaya"), (-1L, "Guest") }, standup.MeetParticipants.Select(x => (x.InvitedUserId, x.Name)));
        }
    }
}
