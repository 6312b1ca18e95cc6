/*
 * Syncs meetings with the primary Google Calendar of a linked account: it lists events and maps
 * them into meeting models, reads one event, creates, patches and deletes events, and adds or
 * removes attendees. Most calls first load the OAuth client parameters from the main database and
 * obtain an access token through GetUserAccessToken, which writes a refreshed token and expiry
 * back to the account row; a CalendarService is then built on that token. CreateEvent and
 * UpdateEvent shift the meeting times by the user's time-zone offset, send them without a trailing
 * "Z", and then store the Google event id on the meeting row in the conference's own database,
 * which they select into _dbContext at the start of each call. CreateUserInfo validates a Google
 * ID token and inserts the linked account row.
 */
using Alpata.Data;
using Alpata.Helper;
using Alpata.Model.General;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util;
using Microsoft.Extensions.Configuration;
using GalbeLor.EmailServiceProviders.Model.DTOs;
using GalbeLor.EmailServiceProviders.Model.Entities;
using GalbeLor.EmailServiceProviders.Model.Enums;
using GalbeLor.EmailServiceProviders.Model.Interfaces;
using GalbeLor.EmailServiceProviders.Model.Models;
using GalbeLor.EmailServiceProviders.Model.ViewModel;
using GalbeLor.General.Model.Entities;
using GalbeLor.MEET.Model.Entities;
using GalbeLor.MEET.Model.Enums;
using GalbeLor.MEET.Model.Helpers;
using GalbeLor.MEET.Model.ViewModel;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Json;

namespace GalbeLor.EmailServiceProviders.Services
{
    public class GmailIntegrationService : IGmailIntegrationService
    {
        /// <summary>
        /// Main database context, opened once in the constructor and used for OAuth parameters,
        /// users, time zones and linked-account rows.
        /// </summary>
        readonly TSqlContext _galbelorDbContext;
        private readonly INoSqlService _noSqlService;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Conference-specific database context. Only CreateEvent and UpdateEvent assign it, from
        /// the meeting's Guid, and only they write through it.
        /// </summary>
        private TSqlContext _dbContext;

        public static string? PaginationToken { get; set; }
        public GmailIntegrationService(INoSqlService noSqlService, IConfiguration configuration)
        {
            _noSqlService = noSqlService;
            // The connection string is the "DbInfo:0" value read from the NoSql store plus the
            // configured "Alpata.Data:DbSecurity" suffix. The constructor blocks on .Result, so a
            // failed lookup throws here (wrapped in an AggregateException) when the service is
            // created.
            _galbelorDbContext = new TSqlContext(noSqlService.GetString("DbInfo:0", "main").Result + configuration["Alpata.Data:DbSecurity"], ConnectionType.MSSQL);
            _configuration = configuration;
        }

        /// <summary>
        /// Returns the mapped events for a date range plus a Count taken from a second, unpaged
        /// query over the same range. The token is refreshed only if the stored expiry has passed.
        /// </summary>
        public async ValueTask<GetEventsBetweenDatesResponseModel> GetAllWithFilter(CancellationToken cancellationToken, EspGetEventByDateRequestDto dto, DateTime startDate, DateTime endDate)
        {
            GetEventsBetweenDatesResponseModel responseModel = new GetEventsBetweenDatesResponseModel();
            CalendarService service = await GetCalendarService(dto.EspUserInformation);
            EventsResource.ListRequest request = service.Events.List("primary");
            // The first query starts at midnight of the start day, while the count query below uses
            // the exact start given. Because of this, Count can differ from the number of events
            // listed.
            request.TimeMinDateTimeOffset = startDate.Date;
            request.TimeMaxDateTimeOffset = endDate;
            request.ShowDeleted = false;
            // SingleEvents expands recurring events into individual instances, and Google accepts
            // ordering by start time only when this is set.
            request.SingleEvents = true;
            request.MaxResults = 1000000;
            request.OrderBy = EventsResource.ListRequest.OrderByEnum.StartTime;
            try
            {
                var events = await request.ExecuteAsync();
                // Paging is applied only when Rows is positive and the calendar returned more than
                // 10 items. In that case, events that start before today are dropped and First and
                // Rows are used as skip and take. An all-day event carries only Start.Date, so it is
                // paged by that day.
                if (dto.Rows > 0 && events.Items.Count > 10)
                {
                    // Worked example: 40 items, 30 of them starting today or later by the server's
                    // local date, with First = 10 and Rows = 5, returns the 11th to 15th of those
                    // 30 in start-time order.
                    events.Items = events.Items.Where(x => (x.Start.DateTime ?? DateTime.ParseExact(x.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)).Date >= DateTime.Now.Date).Skip(dto.First).Take(dto.Rows).ToList();
                }
                List<VmCreateMeetAndParticipantsAndSettings> meetMasterEvents = new List<VmCreateMeetAndParticipantsAndSettings>();
                foreach (var item in events.Items)
                {
                    // Events are mapped one at a time. Each event with attendees runs its own user
                    // query inside the mapper.
                    VmCreateMeetAndParticipantsAndSettings? meetMasterModel = await MapGoogleEventToMeetModel(item, dto.EspUserInformation);
                    meetMasterEvents.Add(meetMasterModel);
                }
                responseModel.Events = meetMasterEvents;
                // The count request has no ordering and no paging, so Count covers the whole range
                // rather than the page returned in Events.
                EventsResource.ListRequest requestCount = service.Events.List("primary");
                requestCount.TimeMinDateTimeOffset = startDate;
                requestCount.TimeMaxDateTimeOffset = endDate;
                requestCount.ShowDeleted = false;
                requestCount.SingleEvents = true;
                requestCount.MaxResults = 100000;
                var eventsCount = await requestCount.ExecuteAsync();
                responseModel.Count = eventsCount.Items.Count;
                return responseModel;
            }
            catch (Exception)
            {
                // A failed listing or mapping reaches the caller; it is not shown as an empty calendar.
                throw;
            }
        }

        /// <summary>
        /// Lists the primary calendar with the API's default filters and returns the one response
        /// page as Google sends it. Any NextPageToken is left to the caller.
        /// </summary>
        public async ValueTask<Google.Apis.Calendar.v3.Data.Events> GetAll(CancellationToken cancellationToken, EspUserInformation espUser)
        {
            CalendarService service = await GetCalendarService(espUser);
            EventsResource.ListRequest request = service.Events.List("primary");
            return await request.ExecuteAsync();
        }

        /// <summary>
        /// Fetches one event by id. Unlike GetCalendarService, it goes through GetUserAccessToken
        /// on every call, whatever the stored expiry is.
        /// </summary>
        public async ValueTask<Google.Apis.Calendar.v3.Data.Event> GetById(string eventId, EspUserInformation espUserInformation, CancellationToken cancellationToken)
        {
            // The active main-client parameter row with ParamTypeId 2 supplies the ClientId and
            // ClientSecret used for the refresh.
            var gmailConfigs = await _galbelorDbContext.FirstAsync<EspMasterParam>(new { GmailParamId = (int)GmailParamIdEnum.MainClientParamId, ParamTypeId = 2, IsDeleted = 0 });
            espUserInformation.AccessToken = await GetUserAccessToken(espUserInformation, gmailConfigs);
            var services = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = GoogleCredential.FromAccessToken(espUserInformation.AccessToken),
                ApplicationName = "Google Calendar Api"
            });

            EventsResource.GetRequest request = services.Events.Get("primary", eventId);
            // A Google error response, such as an unknown id, makes ExecuteAsync throw a
            // GoogleApiException rather than return null.
            return await request.ExecuteAsync(cancellationToken);
        }

        /// <summary>
        /// Builds a calendar client for the account. The token is refreshed only when the UTC clock
        /// is past ExpireDate, which is the value GetUserAccessToken writes.
        /// </summary>
        public async ValueTask<CalendarService> GetCalendarService(EspUserInformation user)
        {
            if (DateTime.UtcNow > user.ExpireDate)
            {
                var gmailConfigs = await _galbelorDbContext.FirstAsync<EspMasterParam>(new { GmailParamId = (int)GmailParamIdEnum.MainClientParamId, ParamTypeId = 2, IsDeleted = 0 });
                user.AccessToken = await GetUserAccessToken(user, gmailConfigs);
            }
            // This client enables GZip and sets no ApplicationName, unlike the clients built in
            // the other methods.
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = GoogleCredential.FromAccessToken(user.AccessToken),
                GZipEnabled = true,
            });
        }

        /// <summary>
        /// Rebuilds a Google credential from the stored refresh token alone and, when a refresh
        /// happens, copies the new access token and its expiry into userInformation and saves them.
        /// </summary>
        public async ValueTask<string> GetUserAccessToken(EspUserInformation userInformation, EspMasterParam espMasterParam)
        {
            var clientSecrets = new ClientSecrets
            {
                ClientId = espMasterParam.ClientId,
                ClientSecret = espMasterParam.ClientSecret
            };
            var token = new TokenResponse
            {
                RefreshToken = userInformation.RefreshToken
            };
            var credential = new UserCredential(new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = clientSecrets
            }), userInformation.Email, token);

            // The token built above has no access token and no lifetime, so the library treats it
            // as expired. Each call therefore performs a refresh over the network.
            if (credential.Token.IsExpired(SystemClock.Default))
            {
                await credential.RefreshTokenAsync(new CancellationToken());
                userInformation.AccessToken = credential.Token.AccessToken;
                // Expiry is stored in UTC as now plus the reported lifetime. For example, 3599
                // seconds gives a time just under an hour ahead. With no lifetime it becomes now,
                // so the next GetCalendarService call refreshes again.
                userInformation.ExpireDate = DateTime.UtcNow.AddSeconds(credential.Token.ExpiresInSeconds.GetValueOrDefault());
                userInformation.WriteToProvider = userInformation.WriteToProvider;
                // The row is saved only when the refresh produced an access token. Otherwise the
                // fields are changed in memory only.
                if (credential.Token.AccessToken != null)
                {
                    await _galbelorDbContext.UpdateAsync(userInformation);
                }
            }
            // Returns the token held on userInformation, which is the refreshed one or, without a
            // refresh, the value passed in.
            return userInformation.AccessToken;
        }

        /// <summary>
        /// Asks Google's tokeninfo endpoint about the given access token, deserializes the JSON
        /// body into GoogleTokenResponse and returns its ExpiresIn value.
        /// </summary>
        public async ValueTask<int> GetExpireTimeForAccessToken(string accessToken)
        {
            using HttpClient client = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Post, $"https://oauth2.googleapis.com/tokeninfo?access_token={accessToken}");
            using var res = await client.SendAsync(req);
            var resultstr = await res.Content.ReadAsStringAsync();
            var jsonRes = JsonSerializer.Deserialize<GoogleTokenResponse>(resultstr);
            return jsonRes.ExpiresIn;
        }

        /// <summary>
        /// Inserts the meeting into the primary calendar with invitations sent, then stores the
        /// returned event id, the linked email and the given start and end dates on the meeting
        /// row.
        /// </summary>
        public async ValueTask<bool> CreateEvent(CancellationToken cancellationToken, MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo, string urlDomain, DateTime startDate, DateTime endDate)
        {
            // The meeting row is written to the database of its conference, found by its Guid.
            _dbContext = DbContextHelper.GetContextByConferenceGuid(meetMaster.Guid, _noSqlService, _configuration);
            var gmailConfigs = await _galbelorDbContext.FirstAsync<EspMasterParam>(new { GmailParamId = (int)GmailParamIdEnum.MainClientParamId, ParamTypeId = 2, IsDeleted = 0 });
            espUserInformation.AccessToken = await GetUserAccessToken(espUserInformation, gmailConfigs);
            var services = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = GoogleCredential.FromAccessToken(espUserInformation.AccessToken),
                ApplicationName = "Google Calendar Api"
            });

            var timeZone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { Id = meetMaster.TimeZoneId });
            char sign = timeZone.Offset[0];
            int hours = int.Parse(timeZone.Offset.Substring(1, 2));
            int minutes = int.Parse(timeZone.Offset.Substring(4, 2));
            int totalMinutes = (hours * 60) + minutes;
            if (sign == '-')
                totalMinutes *= -1;
            TimeSpan offset = TimeSpan.FromMinutes(totalMinutes);

            // The creating user is looked up by the token's UserId with Silindi = 0, and that
            // user's TimeZone code selects a GeneralTimeZone row.
            var user = await _galbelorDbContext.FirstAsync<SSOKullanici>(new { Id = tokenInfo.UserId, Silindi = 0 });
            var usersTimeZone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { TzCode = user.TimeZone });
            // Offset text is read as sign, two hour digits and two minute digits at positions 1–2
            // and 4–5. For example, "+03:00" gives 180 minutes, and "-05:30" gives 330, negated to
            // -330, which is -5.5 hours.
            char usersTimeZoneSign = usersTimeZone.Offset[0];
            int usersTimeZoneHours = int.Parse(usersTimeZone.Offset.Substring(1, 2));
            int usersTimeZoneMinutes = int.Parse(usersTimeZone.Offset.Substring(4, 2));
            int usersTimeZoneTotalMinutes = (usersTimeZoneHours * 60) + usersTimeZoneMinutes;
            if (usersTimeZoneSign == '-')
                usersTimeZoneTotalMinutes *= -1;
            TimeSpan usersTimeZoneOffset = TimeSpan.FromMinutes(usersTimeZoneTotalMinutes);
            var timeZones = TimeZoneInfo.GetSystemTimeZones();
            // The TzCode must exactly match a system time-zone id on this host. With no match,
            // FirstOrDefault returns null and reading timeZoneToSet.Id below throws.
            TimeZoneInfo timeZoneToSet = timeZones.FirstOrDefault(tz => tz.Id == usersTimeZone.TzCode);
            // Start and end are the meeting's stored times moved by the user's offset. For
            // example, 09:00 with "+03:00" becomes 12:00 in the user's zone. Location combines
            // urlDomain and the meeting Url, which MapGoogleEventToMeetModel later parses back
            // into the Guid. EndDate must have a value.
            Google.Apis.Calendar.v3.Data.Event calendarEvent = new Google.Apis.Calendar.v3.Data.Event
            {
                Summary = meetMaster.Name,
                Location = urlDomain + meetMaster.Url,
                Start = new EventDateTime()
                {
                    DateTime = meetMaster.StartDate.AddHours(usersTimeZoneOffset.TotalHours),
                    TimeZone = timeZoneToSet.Id
                },
                End = new EventDateTime()
                {
                    DateTime = meetMaster.EndDate.Value.AddHours(usersTimeZoneOffset.TotalHours),
                    TimeZone = timeZoneToSet.Id,
                },
                Description = meetMaster.Description,
                Attendees = new List<EventAttendee>()
                    {
                        new EventAttendee() {
                            // The linked account is listed as the only attendee and marked as
                            // organizer.
                            Email = espUserInformation.Email,
                            Organizer = true,
                        }
                    },
                Reminders = new Google.Apis.Calendar.v3.Data.Event.RemindersData
                {
                    UseDefault = true
                }
            };

            // Removing any "Z" keeps the time from being read as UTC, so Google interprets it in
            // the zone named by TimeZone.
            calendarEvent.Start.DateTimeRaw = calendarEvent.Start.DateTimeRaw.Replace("Z", "");
            calendarEvent.End.DateTimeRaw = calendarEvent.End.DateTimeRaw.Replace("Z", "");
            EventsResource.InsertRequest eventRequest = services.Events.Insert(calendarEvent, "primary");
            // SendUpdates All makes Google email the invitation to every attendee.
            eventRequest.SendUpdates = EventsResource.InsertRequest.SendUpdatesEnum.All;
            eventRequest.SendNotifications = true;
            Google.Apis.Calendar.v3.Data.Event response = await eventRequest.ExecuteAsync(cancellationToken);

            List<TSqlExec> sqlExec = new List<TSqlExec>();
            // The row receives the startDate and endDate arguments, not the offset-shifted times
            // sent to Google.
            meetMaster.StartDate = startDate;
            meetMaster.EndDate = endDate;
            meetMaster.IntegratedProviderType = (int)IntegratedProviderEnumType.Google;
            meetMaster.IntegratedEmail = espUserInformation.Email;
            meetMaster.IntegratedItemId = response.Id;
            meetMaster.SyncedStatus = (int)SyncStatus.SyncedBothWay;
            meetMaster.SetTokenForUpdate(tokenInfo);
            sqlExec.Add(new TSqlExec
            {
                Command = DatabaseCommandHelper.TakeUpdateCommand(meetMaster),
                Item = meetMaster
            });
            // The Google event already exists when this write runs. If the write throws, the event
            // stays in the calendar but its id is not stored on the meeting.
            await _dbContext.ExecuteAsync(sqlExec, false);
            return true;
        }

        /// <summary>
        /// Validates the ID token's Google signature; an invalid token throws before anything is
        /// written. The account row is then inserted and the value of the insert execution is
        /// returned.
        /// </summary>
        public async ValueTask<long> CreateUserInfo(EspUserInformation userInfo)
        {
            GoogleJsonWebSignature.Payload payload = await GoogleJsonWebSignature.ValidateAsync(userInfo.IdToken);

            // Access user information from the claims
            userInfo.Email = payload.Email;
            List<TSqlExec> sqlExec = new List<TSqlExec>();

            sqlExec.Add(new TSqlExec
            {
                Command = DatabaseCommandHelper.TakeInsertCommand(userInfo),
                Item = userInfo
            });
            return await _galbelorDbContext.ExecuteAsync(sqlExec, true);
        }

        /// <summary>
        /// Appends each participant's email to the existing event's attendees and patches the event
        /// with invitations sent. GetById refreshes the token a second time.
        /// </summary>
        public async ValueTask<bool> AddParticipants(CancellationToken cancellationToken, MeetMaster meetMaster, List<MeetParticipant> meetParticipants, EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            var gmailConfigs = await _galbelorDbContext.FirstAsync<EspMasterParam>(new { GmailParamId = (int)GmailParamIdEnum.MainClientParamId, ParamTypeId = 2, IsDeleted = 0 });
            espUserInformation.AccessToken = await GetUserAccessToken(espUserInformation, gmailConfigs);
            var services = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = GoogleCredential.FromAccessToken(espUserInformation.AccessToken),
                ApplicationName = "Google Calendar Api"
            });

            Google.Apis.Calendar.v3.Data.Event updateEvent = await GetById(meetMaster.IntegratedItemId, espUserInformation, cancellationToken);
            if (updateEvent is not null)
            {
                foreach (MeetParticipant participant in meetParticipants)
                {
                    // Emails are appended as given, with no check against attendees already on the
                    // event.
                    updateEvent.Attendees.Add(new EventAttendee { Email = participant.Email });
                }
                // The whole fetched event, with its enlarged attendee list, is sent back as the
                // patch body.
                EventsResource.PatchRequest eventRequest = services.Events.Patch(updateEvent, "primary", meetMaster.IntegratedItemId);
                eventRequest.SendNotifications = true;
                eventRequest.SendUpdates = EventsResource.PatchRequest.SendUpdatesEnum.All;
                await eventRequest.ExecuteAsync(cancellationToken);
            }

            // Returns true on every path that does not throw.
            return true;
        }

        /// <summary>
        /// Patches an event's title, description and times from the meeting, then stores the linked
        /// email and returned id on the meeting row in the conference database.
        /// </summary>
        public async ValueTask<bool> UpdateEvent(CancellationToken cancellationToken, MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            _dbContext = DbContextHelper.GetContextByConferenceGuid(meetMaster.Guid, _noSqlService, _configuration);
            var gmailConfigs = await _galbelorDbContext.FirstAsync<EspMasterParam>(new { GmailParamId = (int)GmailParamIdEnum.MainClientParamId, ParamTypeId = 2, IsDeleted = 0 });
            espUserInformation.AccessToken = await GetUserAccessToken(espUserInformation, gmailConfigs);
            var services = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = GoogleCredential.FromAccessToken(espUserInformation.AccessToken),
                ApplicationName = "Google Calendar Api"
            });

            Google.Apis.Calendar.v3.Data.Event updateEvent = await GetById(meetMaster.IntegratedItemId, espUserInformation, cancellationToken);
            var timeZone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { Id = meetMaster.TimeZoneId });
            char sign = timeZone.Offset[0];
            int hours = int.Parse(timeZone.Offset.Substring(1, 2));
            int minutes = int.Parse(timeZone.Offset.Substring(4, 2));
            int totalMinutes = (hours * 60) + minutes;
            if (sign == '-')
                totalMinutes *= -1;
            TimeSpan offset = TimeSpan.FromMinutes(totalMinutes);

            var user = await _galbelorDbContext.FirstAsync<SSOKullanici>(new { Id = tokenInfo.UserId, Silindi = 0 });
            var usersTimeZone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { TzCode = user.TimeZone });
            // Offsets are parsed the same way as in CreateEvent. For example, "+03:00" gives 3
            // hours.
            char usersTimeZoneSign = usersTimeZone.Offset[0];
            int usersTimeZoneHours = int.Parse(usersTimeZone.Offset.Substring(1, 2));
            int usersTimeZoneMinutes = int.Parse(usersTimeZone.Offset.Substring(4, 2));
            int usersTimeZoneTotalMinutes = (usersTimeZoneHours * 60) + usersTimeZoneMinutes;
            if (usersTimeZoneSign == '-')
                usersTimeZoneTotalMinutes *= -1;
            TimeSpan usersTimeZoneOffset = TimeSpan.FromMinutes(usersTimeZoneTotalMinutes);
            var timeZones = TimeZoneInfo.GetSystemTimeZones();
            TimeZoneInfo timeZoneToSet = timeZones.FirstOrDefault(tz => tz.Id == usersTimeZone.TzCode);
            // The patch body carries only description, summary, start and end, so attendees,
            // location and other fields stay as they are on Google.
            updateEvent = new Google.Apis.Calendar.v3.Data.Event
            {
                Description = meetMaster.Description,
                Summary = meetMaster.Name,
                Start = new EventDateTime()
                {
                    DateTime = meetMaster.StartDate.AddHours(usersTimeZoneOffset.TotalHours),
                    TimeZone = timeZoneToSet.Id
                },
                End = new EventDateTime()
                {
                    DateTime = meetMaster.EndDate.Value.AddHours(usersTimeZoneOffset.TotalHours),
                    TimeZone = timeZoneToSet.Id,
                }
            };
            updateEvent.Start.DateTimeRaw = updateEvent.Start.DateTimeRaw.Replace("Z", "");
            updateEvent.End.DateTimeRaw = updateEvent.End.DateTimeRaw.Replace("Z", "");
            EventsResource.PatchRequest eventRequest = services.Events.Patch(updateEvent, "primary", meetMaster.IntegratedItemId);
            eventRequest.SendNotifications = true;
            eventRequest.SendUpdates = EventsResource.PatchRequest.SendUpdatesEnum.All;
            Google.Apis.Calendar.v3.Data.Event response = await eventRequest.ExecuteAsync(cancellationToken);

            // The meeting's stored dates are not changed here, unlike in CreateEvent.
            meetMaster.IntegratedEmail = espUserInformation.Email;
            meetMaster.IntegratedItemId = response.Id;
            meetMaster.SetTokenForUpdate(tokenInfo);
            List<TSqlExec> sqlExec = new List<TSqlExec>();
            sqlExec.Add(new TSqlExec
            {
                Command = DatabaseCommandHelper.TakeUpdateCommand(meetMaster),
                Item = meetMaster
            });
            // As in CreateEvent, the row is written to its conference's database.
            await _dbContext.ExecuteAsync(sqlExec, false);
            return true;
        }

        /// <summary>
        /// Deletes the event from the primary calendar by id and changes no database row.
        /// Notification settings are left at the API default.
        /// </summary>
        public async ValueTask<bool> DeleteEvent(string eventId, EspUserInformation espUserInformation, CancellationToken cancellationToken)
        {
            var gmailConfigs = await _galbelorDbContext.FirstAsync<EspMasterParam>(new { GmailParamId = (int)GmailParamIdEnum.MainClientParamId, ParamTypeId = 2, IsDeleted = 0 });
            espUserInformation.AccessToken = await GetUserAccessToken(espUserInformation, gmailConfigs);
            var services = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = GoogleCredential.FromAccessToken(espUserInformation.AccessToken),
                ApplicationName = "Google Calendar Api"
            });

            EventsResource.DeleteRequest request = services.Events.Delete("primary", eventId);
            await request.ExecuteAsync(cancellationToken);
            return true;
        }

        /// <summary>
        /// Removes one attendee by email and patches the event.
        /// </summary>
        public async ValueTask<bool> RemoveParticipant(CancellationToken cancellationToken, MeetMaster meetMaster, MeetParticipant meetParticipant, EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            var gmailConfigs = await _galbelorDbContext.FirstAsync<EspMasterParam>(new { GmailParamId = (int)GmailParamIdEnum.MainClientParamId, ParamTypeId = 2, IsDeleted = 0 });
            espUserInformation.AccessToken = await GetUserAccessToken(espUserInformation, gmailConfigs);
            var services = new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = GoogleCredential.FromAccessToken(espUserInformation.AccessToken),
                ApplicationName = "Google Calendar Api"
            });

            Google.Apis.Calendar.v3.Data.Event updateEvent = await GetById(meetMaster.IntegratedItemId, espUserInformation, cancellationToken);
            if (updateEvent is not null)
            {
                // Matching is on exact, case-sensitive email, and only the first match is removed.
                // With no match, Remove(null) leaves the list unchanged and the patch is still
                // sent.
                updateEvent.Attendees.Remove(updateEvent.Attendees.FirstOrDefault(x => x.Email == meetParticipant.Email));
                // SendUpdates is not set here, unlike in AddParticipants, so the API default
                // applies.
                EventsResource.PatchRequest eventRequest = services.Events.Patch(updateEvent, "primary", meetMaster.IntegratedItemId);
                await eventRequest.ExecuteAsync(cancellationToken);
            }
            return true;
        }

        /// <summary>
        /// Builds an unsaved meeting model from a Google event: owner and organization ids come
        /// from the linked account, the Guid comes from the event's Location, times are converted
        /// to a zone, and attendees are matched to user accounts.
        /// </summary>
        public async ValueTask<VmCreateMeetAndParticipantsAndSettings> MapGoogleEventToMeetModel(Google.Apis.Calendar.v3.Data.Event googleEvent, EspUserInformation espUserInformation)
        {
            VmCreateMeetAndParticipantsAndSettings model = new VmCreateMeetAndParticipantsAndSettings();
            model.MeetMaster = new MeetMaster();
            model.MeetParticipants = new List<MeetParticipant>();
            model.MeetMasterSettings = new MeetMasterSettings();

            model.MeetMaster.Name = googleEvent.Summary;
            model.MeetMaster.OlusturanId = espUserInformation.UserId;
            model.MeetMaster.Description = googleEvent.Description;
            model.MeetMaster.IsletmeId = espUserInformation.IsletmeId;
            model.MeetMaster.FirmaId = espUserInformation.FirmaId;
            model.MeetMaster.SubeId = espUserInformation.SubeId;
            model.MeetMaster.TypeId = (int)ConferanceUrlType.FullUrl;
            model.MeetMaster.Url = googleEvent.Location;
            model.MeetMaster.IntegrationOfficialUrl = googleEvent.HtmlLink;
            model.MeetMaster.KindId = (int)MeetKindEnum.ClosedConference;
            // A missing Location, or one on another domain, gets a new Guid. A Location on the
            // meeting domain takes its Guid from the path.
            if (googleEvent.Location is null)
            {
                model.MeetMaster.Guid = Guid.NewGuid();
            }
            else if (googleEvent.Location.Contains("meet.galbelor.example"))
            {
                // With a query string, the text after the path prefix is cut at "?". For example,
                // ".../conference-center/webinar/{guid}?x=1" yields {guid}. A segment that is not
                // a Guid makes Guid.Parse throw a FormatException. A meeting-domain Location with
                // neither path leaves Guid unset.
                if (googleEvent.Location.Contains("?"))
                {
                    if (googleEvent.Location.Contains("conference-center/webinar"))
                    {
                        model.MeetMaster.Guid = Guid.Parse(googleEvent.Location.Split("conference-center/webinar/")[1].Split("?")[0]);
                    }
                    else if (googleEvent.Location.Contains("conference-center"))
                    {
                        model.MeetMaster.Guid = Guid.Parse(googleEvent.Location.Split("/conference-center/")[1].Split("?")[0]);
                    }
                }
                else
                {
                    if (googleEvent.Location.Contains("conference-center/webinar"))
                    {
                        // The webinar form without a query splits on "/webinar/" alone and takes
                        // the rest of the string as the Guid.
                        model.MeetMaster.Guid = Guid.Parse(googleEvent.Location.Split("/webinar/")[1]);
                    }
                    else if (googleEvent.Location.Contains("conference-center"))
                    {
                        model.MeetMaster.Guid = Guid.Parse(googleEvent.Location.Split("/conference-center/")[1]);
                    }
                }
            }
            else
            {
                model.MeetMaster.Guid = Guid.NewGuid();
            }

            // All-day events carry only dates and are read as midnight. Google's all-day end date
            // is exclusive, so a one-day event ends at midnight of the following day.
            if (googleEvent.Start.DateTime is null || googleEvent.End.DateTime is null)
            {
                model.MeetMaster.StartDate = DateTime.ParseExact(googleEvent.Start.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                model.MeetMaster.EndDate = DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else
            {
                // A start without a time zone, or with one this host does not know, keeps the time as
                // it was read.
                string zoneId = TimeZoneInfo.TryFindSystemTimeZoneById(googleEvent.Start.TimeZone ?? "", out _) ? googleEvent.Start.TimeZone : TimeZoneInfo.Local.Id;
                // Both times are converted with the zone found for the start, and the source zone
                // comes from the Kind of the returned DateTime.
                model.MeetMaster.StartDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(googleEvent.Start.DateTime.Value, zoneId);
                model.MeetMaster.EndDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(googleEvent.End.DateTime.Value, zoneId);
            }
            // An event without attendees gets one participant: the linked account as presenter.
            if (googleEvent.Attendees is null)
            {
                model.MeetParticipants.Add(new MeetParticipant
                {
                    OlusturanId = espUserInformation.UserId,
                    InvitedUserId = espUserInformation.UserId,
                    Email = espUserInformation.Email,
                    RoleId = (int)ConferenceRolEnum.Prensenter,
                    Name = espUserInformation.Email
                });
            }
            else
            {
                string sql = "SELECT * FROM TblSSOKullanici WITH(NOLOCK) WHERE Silindi = 0 AND UserName IN @UserNames";
                // Null emails are excluded and duplicates removed, so all attendees are looked up
                // with one query.
                var userNames = googleEvent.Attendees.Where(x => x.Email is not null).Select(x => x.Email).Distinct().ToList();
                IEnumerable<SSOKullanici> ssoUsers = await _galbelorDbContext.QueryAsync<SSOKullanici>(sql, new { UserNames = userNames });
                foreach (var participant in googleEvent.Attendees)
                {
                    // Accounts are matched by user name, ignoring case. An attendee without an
                    // email is matched by display name.
                    var ssoUser = ssoUsers.FirstOrDefault(x => x.UserName.ToLower() == (participant.Email is null ? participant.DisplayName.ToLower() : participant.Email.ToLower()));
                    // Attendees with no matching account get InvitedUserId -1 and keep their
                    // display name.
                    model.MeetParticipants.Add(new MeetParticipant
                    {
                        InvitedUserId = ssoUser is null ? -1 : ssoUser.Id,
                        Email = participant.Email,
                        RoleId = (int)ConferenceRolEnum.Participant,
                        Name = ssoUser is null ? participant.DisplayName : ssoUser.Name
                    });
                }
            }
            // The linked account's own attendee entry is removed. The presenter added for an event
            // without attendees stays.
            model.MeetParticipants.Remove(model.MeetParticipants.Find(p => p.Email == espUserInformation.Email && p.RoleId == (int)ConferenceRolEnum.Participant));
            return model;
        }
    }
}
