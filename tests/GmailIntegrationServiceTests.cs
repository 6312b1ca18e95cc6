using System.Buffers.Text;
using System.Text;
using Alpata.Model.General;
using GalbeLor.EmailServiceProviders.Model.DTOs;
using GalbeLor.EmailServiceProviders.Model.Entities;
using GalbeLor.EmailServiceProviders.Services;
using GalbeLor.General.Model.Entities;
using GalbeLor.MEET.Model.Entities;
using GalbeLor.MEET.Model.Enums;
using Google;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace GalbeLor.EmailServiceProviders.Tests
{
    public class GmailIntegrationServiceTests
    {
        /// <summary>
        /// Static, so all tests in the class share one conference GUID. The same value goes to
        /// TestDatabase, into meeting URLs and into the event locations that the listing test
        /// expects to be parsed back into MeetMaster.Guid.
        /// </summary>
        private static readonly Guid Conference = Guid.NewGuid();
        private readonly TestDatabase _db = new(Conference);
        private readonly GeneralTimeZone _zone;
        private readonly SSOKullanici _user;
        private readonly TokenInfo _token;

        public GmailIntegrationServiceTests()
        {
            _db.Insert(new EspMasterParam { GmailParamId = 1, ParamTypeId = 2, ClientId = "google-client", ClientSecret = "google-secret" });
            _zone = _db.Insert(new GeneralTimeZone { TzCode = "Europe/Istanbul", Offset = "+03:00", Description = "(UTC+03:00) Istanbul" });
            _user = _db.Insert(new SSOKullanici { UserName = "ali@example.com", Name = "Ali", TimeZone = "Europe/Istanbul" });
            // Business 1 and this user; every link row below uses the same IsletmeId and UserId,
            // so the service finds it through this token.
            _token = new TokenInfo { IsletmeKodu = 1, UserId = _user.Id };
        }

        private GmailIntegrationService NewService() => new(_db.NoSql, _db.Configuration);

        private async Task<EspUserInformation> Link()
        {
            var signIn = await StandInHost.SignIn("https://oauth2.googleapis.com/token", "ali@example.com", "google-client");
            // ExpireDate is set a minute in the past, so the service has to redeem the refresh
            // token before it calls the calendar. The refresh test checks that the row afterwards
            // holds an access token with a future expiry.
            return _db.Insert(new EspUserInformation { IsletmeId = 1, UserId = _user.Id, Email = "ali@example.com", RefreshToken = signIn.GetProperty("refresh_token").GetString(), Aktif = true, ExpireDate = DateTime.UtcNow.AddMinutes(-1) });
        }

        private async Task<(EspUserInformation Link, MeetMaster Meeting)> CreatedEvent()
        {
            var link = await Link();
            var start = new DateTime(2030, 1, 10, 7, 0, 0);
            var meeting = _db.Insert(new MeetMaster { Guid = Conference, Name = "Planning", Url = $"/conference-center/{Conference}", StartDate = start, EndDate = start.AddHours(1), TimeZoneId = (int)_zone.Id });
            // Later tests read IntegratedItemId from this in-memory meeting, so CreateEvent must
            // set it on the object it is given as well as in the database.
            Assert.True(await NewService().CreateEvent(default, meeting, link, _token, "https://meet.galbelor.example", start, start.AddHours(1)));
            return (link, meeting);
        }

        [Fact]
        public async Task LinksAGoogleAccountFromItsSignedIdToken()
        {
            var idToken = (await StandInHost.SignIn("https://oauth2.googleapis.com/token", "ali@example.com", "google-client")).GetProperty("id_token").GetString()!;

            // The row passed in carries no email, yet row 1 ends up with the one from the signed
            // token, so CreateUserInfo takes the address from the validated id token.
            Assert.Equal(1, await NewService().CreateUserInfo(new EspUserInformation { IsletmeId = 1, UserId = _user.Id, IdToken = idToken }));
            Assert.Equal("ali@example.com", _db.Get<EspUserInformation>(1).Email);

            var parts = idToken.Split('.');
            // Decodes the payload, swaps the address and re-encodes it, keeping the old RS256
            // signature. That signature no longer matches the payload, so validation has to throw.
            parts[1] = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(parts[1])).Replace("ali@", "eve@")));
            await Assert.ThrowsAsync<Google.Apis.Auth.InvalidJwtException>(() => NewService().CreateUserInfo(new EspUserInformation { IdToken = string.Join('.', parts) }).AsTask());
            // The user still has only the single link from the first call.
            Assert.Single(await new IntegrationService(_db.NoSql, _db.Configuration).GetAllIntegrationsByUserId(_user.Id));
        }

        [Fact]
        public async Task RefreshesAnExpiredAccessTokenAndReadsItsLifetime()
        {
            var link = await Link();
            var service = NewService();

            // Called only for its side effect: it must spot the past ExpireDate and write a new
            // access token and expiry back to the row.
            await service.GetCalendarService(link);

            var row = _db.Get<EspUserInformation>(link.Id);
            Assert.NotNull(row.AccessToken);
            Assert.True(row.ExpireDate > DateTime.UtcNow);
            Assert.InRange(await service.GetExpireTimeForAccessToken(row.AccessToken), 3500, 3600);
        }

        [Fact]
        public async Task CreatesTheMeetingsEventInTheUsersTimeZone()
        {
            var (link, meeting) = await CreatedEvent();

            var row = _db.Get<MeetMaster>(meeting.Id);
            Assert.Equal((int)IntegratedProviderEnumType.Google, row.IntegratedProviderType);
            Assert.Equal("ali@example.com", row.IntegratedEmail);
            var created = await NewService().GetById(row.IntegratedItemId!, link, default);
            Assert.Equal("Planning", created.Summary);
            // The meeting starts at 07:00 with no zone. At UTC+03:00 that is 10:00 in Istanbul, so
            // the service reads the stored time as UTC and writes it in the user's zone.
            Assert.Equal("2030-01-10T10:00:00+03:00", created.Start!.DateTimeRaw);
            Assert.Equal("Europe/Istanbul", created.Start.TimeZone);
        }

        [Fact]
        public async Task UpdatesTheEventAndTheMeetingOnANewInstance()
        {
            var (link, meeting) = await CreatedEvent();
            meeting.Name = "Review";
            meeting.StartDate = meeting.StartDate.AddHours(2);
            meeting.EndDate = meeting.EndDate!.Value.AddHours(2);

            // A new instance has only the meeting's stored IntegratedItemId and the link to find
            // the event by.
            Assert.True(await NewService().UpdateEvent(default, meeting, link, _token));

            var updated = await NewService().GetById(meeting.IntegratedItemId!, link, default);
            Assert.Equal("Review", updated.Summary);
            // The start moved from 07:00 to 09:00 UTC, which is 12:00 at +03:00.
            Assert.Equal("2030-01-10T12:00:00+03:00", updated.Start!.DateTimeRaw);
            Assert.Equal("Review", _db.Get<MeetMaster>(meeting.Id).Name);
        }

        [Fact]
        public async Task AddsAndRemovesParticipants()
        {
            var (link, meeting) = await CreatedEvent();
            var veli = new MeetParticipant { Email = "veli@example.com" };

            Assert.True(await NewService().AddParticipants(default, meeting, new List<MeetParticipant> { veli }, link, _token));
            var attendees = (await NewService().GetById(meeting.IntegratedItemId!, link, default)).Attendees!.Select(x => x.Email);
            // The link's own account stays first, and the new participant is appended after it.
            Assert.Equal(new[] { "ali@example.com", "veli@example.com" }, attendees);

            Assert.True(await NewService().RemoveParticipant(default, meeting, veli, link, _token));
            attendees = (await NewService().GetById(meeting.IntegratedItemId!, link, default)).Attendees!.Select(x => x.Email);
            Assert.Equal(new[] { "ali@example.com" }, attendees);
        }

        [Fact]
        public async Task DeletesTheEvent()
        {
            var (link, meeting) = await CreatedEvent();

            Assert.True(await NewService().DeleteEvent(meeting.IntegratedItemId!, link, default));

            // After deletion the provider answers the lookup with an error, which the Google
            // client raises as GoogleApiException.
            await Assert.ThrowsAsync<GoogleApiException>(() => NewService().GetById(meeting.IntegratedItemId!, link, default).AsTask());
        }

        [Fact]
        public async Task ReadsTheEventByIdAndInAllEvents()
        {
            var (link, meeting) = await CreatedEvent();

            Assert.Equal(meeting.IntegratedItemId, (await NewService().GetById(meeting.IntegratedItemId!, link, default)).Id);
            Assert.Contains((await NewService().GetAll(default, link)).Items, x => x.Id == meeting.IntegratedItemId);
        }

        [Fact]
        public async Task ListsEventsBetweenDatesAsMeetingsPaged()
        {
            var link = await Link();
            var veli = _db.Insert(new SSOKullanici { UserName = "veli@example.com", Name = "Veli" });
            // Inserts straight through the Calendar client, without the service, so the listing
            // must map events it did not create.
            var calendar = new CalendarService(new BaseClientService.Initializer()).Events;
            // An all-day event: it has only a Date and no time, on the first day of the range.
            await calendar.Insert(new Event { Summary = "Holiday", Start = new EventDateTime { Date = "2040-03-01" }, End = new EventDateTime { Date = "2040-03-02" } }, "primary").ExecuteAsync();
            for (var day = 1; day <= 11; day++)
            {
                var start = new DateTime(2040, 3, day, 9, 0, 0).ToString("yyyy-MM-ddTHH:mm:ss");
                await calendar.Insert(new Event
                {
                    Summary = $"Standup {day}",
                    Location = $"https://meet.galbelor.example/conference-center/{Conference}?lang=tr",
                    Start = new EventDateTime { DateTimeRaw = start, TimeZone = "Europe/Istanbul" },
                    End = new EventDateTime { DateTimeRaw = start.Replace("T09", "T10"), TimeZone = "Europe/Istanbul" },
                    Attendees = new List<EventAttendee> { new() { Email = "ali@example.com" }, new() { Email = "VELI@example.com" }, new() { Email = "guest@example.com", DisplayName = "Guest" } }
                }, "primary").ExecuteAsync();
            }
            var service = NewService();

            // 1 all-day event plus 11 standups make 12 events. First=0 with Rows=5 takes indexes 0
            // to 4. First=10 takes indexes 10 and 11, which is only 2 rows.
            var firstPage = await service.GetAllWithFilter(default, new EspGetEventByDateRequestDto { EspUserInformation = link, First = 0, Rows = 5 }, new DateTime(2040, 3, 1), new DateTime(2040, 3, 20));
            var lastPage = await service.GetAllWithFilter(default, new EspGetEventByDateRequestDto { EspUserInformation = link, First = 10, Rows = 5 }, new DateTime(2040, 3, 1), new DateTime(2040, 3, 20));

            // Count is the total in the range, not the size of the page.
            Assert.Equal(12, firstPage.Count);
            // The all-day Holiday starts at midnight on 1 March, before Standup 1 at 09:00, so it
            // sorts first.
            Assert.Equal(new[] { "Holiday", "Standup 1", "Standup 2", "Standup 3", "Standup 4" }, firstPage.Events.Select(x => x.MeetMaster.Name));
            Assert.Equal(new[] { "Standup 10", "Standup 11" }, lastPage.Events.Select(x => x.MeetMaster.Name));
            Assert.Equal(new DateTime(2040, 3, 1), firstPage.Events[0].MeetMaster.StartDate);
            var standup = firstPage.Events[1];
            // The standup is kept at its 09:00 Istanbul wall-clock time, with no conversion.
            Assert.Equal(new DateTime(2040, 3, 1, 9, 0, 0), standup.MeetMaster.StartDate);
            Assert.Equal(Conference, standup.MeetMaster.Guid);
            // The link's own account is left out. VELI@ resolves to the seeded user despite its
            // case, and the unmatched guest gets -1 with its display name.
            Assert.Equal(new[] { (veli.Id, "Veli"), (-1L, "Guest") }, standup.MeetParticipants.Select(x => (x.InvitedUserId, x.Name)));
        }

        [Fact]
        public async Task ListsAZonelessEventWithoutAttendeesOnTheEndDayAndReportsAFailedMapping()
        {
            var link = await Link();
            var calendar = new CalendarService(new BaseClientService.Initializer()).Events;
            // This event carries an offset but no TimeZone and no attendees.
            await calendar.Insert(new Event { Summary = "Call", Start = new EventDateTime { DateTimeRaw = "2040-05-10T09:00:00+03:00" }, End = new EventDateTime { DateTimeRaw = "2040-05-10T10:00:00+03:00" } }, "primary").ExecuteAsync();
            var dto = new EspGetEventByDateRequestDto { EspUserInformation = link };

            // The range ends at 18:00 on the event's own day, and the event must still be listed.
            var listing = await NewService().GetAllWithFilter(default, dto, new DateTime(2040, 5, 1), new DateTime(2040, 5, 10, 18, 0, 0));

            Assert.Equal(1, listing.Count);
            var call = Assert.Single(listing.Events);
            // 09:00 at +03:00 is 06:00 UTC; the expected value is that instant in the host's local
            // time, so the assertion holds in any host zone.
            Assert.Equal(new DateTimeOffset(2040, 5, 10, 6, 0, 0, TimeSpan.Zero).LocalDateTime, call.MeetMaster.StartDate);
            // With no attendees, the only participant is the link's own email.
            Assert.Equal("ali@example.com", Assert.Single(call.MeetParticipants).Email);

            await calendar.Insert(new Event { Summary = "Moved", Location = "https://meet.galbelor.example/conference-center/moved", Start = new EventDateTime { Date = "2040-06-10" }, End = new EventDateTime { Date = "2040-06-11" } }, "primary").ExecuteAsync();
            // The location's last segment, moved, is not a GUID. The listing must throw
            // FormatException rather than skip the event.
            await Assert.ThrowsAsync<FormatException>(() => NewService().GetAllWithFilter(default, dto, new DateTime(2040, 6, 1), new DateTime(2040, 6, 30)).AsTask());
        }
    }
}
