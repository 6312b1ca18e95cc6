/*
 * Keeps meetings in step with a user's Microsoft Graph calendar and turns calendar events into
 * local meeting models. InitializeGraphClient reads the scope and client settings from a
 * master-parameter row and builds an on-behalf-of Graph client. For a stored account it first
 * swaps the refresh token for new tokens and saves either the new tokens or a re-login flag. Every
 * other public method deserializes the account's stored auth data, gets a client from
 * InitializeGraphClient, and then lists, reads, creates, patches or deletes events. CreateEvent
 * and UpdateEvemt replace the shared _dbContext with a context chosen by the meeting's Guid before
 * they write the meeting row, so that field holds whatever context was assigned last.
 */
using Alpata.Data;
using Alpata.Helper;
using Alpata.Model.General;
using Azure.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;
using GalbeLor.EmailServiceProviders.Context;
using GalbeLor.EmailServiceProviders.Model.DTOs;
using GalbeLor.EmailServiceProviders.Model.Entities;
using GalbeLor.EmailServiceProviders.Model.Helpers;
using GalbeLor.EmailServiceProviders.Model.Interfaces;
using GalbeLor.EmailServiceProviders.Model.Models;
using GalbeLor.EmailServiceProviders.Model.ViewModel;
using GalbeLor.EmailServiceProviders.Services.Helpers;
using GalbeLor.General.Model.Entities;
using GalbeLor.General.Model.Models.Response;
using GalbeLor.MEET.Model.Entities;
using GalbeLor.MEET.Model.Helpers;
using GalbeLor.MEET.Model.ViewModel;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using System.Text.Json;

namespace GalbeLor.EmailServiceProviders.Services
{
    /// <summary>
    /// Every method here that works with a calendar runs InitializeGraphClient again, so each call
    /// can refresh and save the stored account's tokens as a side effect.
    /// </summary>
    public class OutlookIntegrationService : IOutlookIntegrationService
    {
        readonly IConfiguration _configuration;
        /// <summary>
        /// Holds the master-parameter, time zone, user and account rows. It is built once, from a
        /// connection string made of a key-value lookup and a configuration suffix.
        /// </summary>
        readonly TSqlContext _galbelorDbContext;
        /// <summary>
        /// Not readonly: CreateEvent and UpdateEvemt reassign it for each meeting. All calls on one
        /// instance share it, so a write uses whichever context was assigned last.
        /// </summary>
        TSqlContext _dbContext;
        readonly INoSqlService _noSqlService;
        public OutlookIntegrationService(INoSqlService noSqlService, IConfiguration configuration, GalbeLorEmailServiceProvidersDatabaseContext dbContext
            )
        {
            _configuration = configuration;
            _noSqlService = noSqlService;
            _dbContext = new TSqlContext(dbContext);
            // The lookup result is read with .Result, which blocks the constructor until the
            // key-value service answers. The configuration value is then appended to that result
            // as plain text.
            _galbelorDbContext = new TSqlContext(_noSqlService.GetString("DbInfo:0", "main").Result + _configuration["Alpata.Data:DbSecurity"]);
        }


        /// <summary>
        /// Initializes the microsoft graph client.
        /// </summary>
        /// <param name="outlookAuthResult">The outlook authentication result.</param>
        /// <param name="userInformation">The user information.</param>
        /// <returns></returns>
        public async ValueTask<InitializeGraphClientResponseModel> InitializeGraphClient(OutlookAuthResult outlookAuthResult, EspUserInformation userInformation, TokenInfo tokenInfo)
        {
            var tenantId = _configuration.GetSection("AzureAD:TenantId").Value;
            // FirstAsync filters on the anonymous object's properties: the provider type, the
            // scope key and Pasif 0. The same row also supplies the ClientId and ClientSecret used
            // for every token and Graph call below.
            var outlookConfigs = await _galbelorDbContext.FirstAsync<EspMasterParam>(new
            {
                ProviderType = (int)GalbelorEmailServiceProviders.Outlook,
                ParamKey = (int)OutlookConfigKeys.OutlookScope,
                Pasif = 0
            });

            // The scope is stored as one quoted, space-separated string. The quotes are removed
            // and the string is split on spaces, so "\"a b\"" becomes ["a", "b"].
            var scopes = outlookConfigs.Scope.Replace("\"", "").Split(" ");
            // A non-null account means a stored connection whose tokens must be refreshed and
            // saved. With null, the caller's own id token is used as the assertion and nothing is
            // written.
            if (userInformation != null)
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // ReadJwtToken only parses the token; it does not check the signature or expiry.
                // The expiry is worked out by hand from the exp claim.
                var jwtTokenClaims = tokenHandler.ReadJwtToken(outlookAuthResult.IdToken).Claims;

                var expirationDate = jwtTokenClaims.FirstOrDefault(x => x.Type == "exp")?.Value;

                bool isExpired = false;

                var authenticationTokenProvider = new AuthenticationTokenProvider();

                // exp is in seconds since the Unix epoch, and DateTime gives its UTC clock value.
                // If the token has no exp claim, long.Parse gets null and throws
                // ArgumentNullException. The helper reports its result through the ref flag.
                authenticationTokenProvider.CheckIdTokenExpireDate(DateTimeOffset.FromUnixTimeSeconds(long.Parse(expirationDate)).DateTime, ref isExpired);


                // Both branches ask for a new id token with the stored refresh token. If the token
                // is expired, a failed refresh returns at once. If it is not expired, any failure
                // falls through to the shared re-login block after the if.
                if (isExpired)
                {
                    var sqlExec = new List<TSqlExec>();
                    var getNewIdTokenResult = await authenticationTokenProvider.GetNewIdToken(userInformation.RefreshToken, outlookConfigs.ClientId, outlookConfigs.ClientSecret);
                    // A second call trades the new id token for a refresh token. That refresh
                    // token is stored only when the Graph probe below succeeds.
                    var reNewRefreshToken = await authenticationTokenProvider.GetRefreshToken(outlookConfigs.ClientId, outlookConfigs.ClientSecret, getNewIdTokenResult.IdToken, outlookConfigs.Scope.Replace("\"", "").Split(" "));

                    if (!getNewIdTokenResult.IsSuccessStatus)
                    {
                        // The command returned here is discarded. The command that is stored is
                        // the one taken after the fields have been changed.
                        userInformation.TakeUpdateCommand();
                        userInformation.ReLoginRequired = true;
                        userInformation.WriteToProvider = userInformation.WriteToProvider;

                        sqlExec.Add(new TSqlExec
                        {
                            Command = userInformation.TakeUpdateCommand(),
                            Item = userInformation
                        });

                        // Only this write is wrapped. If it fails, the message goes to the console
                        // and the caller is still told that the account must sign in again.
                        try
                        {
                            await _galbelorDbContext.ExecuteAsync(sqlExec);
                        }
                        catch (Exception ex)
                        {

                            Console.WriteLine(ex.Message);
                        }

                        return new InitializeGraphClientResponseModel()
                        {
                            IsSuccess = false,
                            GraphServiceClient = null,
                            AccountReLoginRequired = true
                        };
                    }

                    // The on-behalf-of credential sends the new id token as the user assertion,
                    // together with the tenant and client secret, to get Graph access for that
                    // user.
                    var currentOnBehalfOfCredential = new OnBehalfOfCredential(tenantId, outlookConfigs.ClientId, outlookConfigs.ClientSecret, getNewIdTokenResult?.IdToken);
                    var currentGraphClient = new GraphServiceClient(currentOnBehalfOfCredential, scopes);
                    // The Me request is a probe: a non-empty display name is taken as proof that
                    // the new tokens work.
                    var currentUserControl = await currentGraphClient.Me.GetAsync();

                    if (!string.IsNullOrEmpty(currentUserControl?.DisplayName))
                    {
                        userInformation.TakeUpdateCommand();
                        userInformation.AccessToken = getNewIdTokenResult.AccessToken;
                        userInformation.IdToken = getNewIdTokenResult.IdToken;
                        userInformation.RefreshToken = reNewRefreshToken.refresh_token;
                        userInformation.WriteToProvider = userInformation.WriteToProvider;
                        userInformation.Data = JsonSerializer.Serialize(getNewIdTokenResult);
                        // The stored expiry is the new id token's ValidTo, which is UTC.
                        userInformation.ExpireDate = tokenHandler.ReadJwtToken(getNewIdTokenResult.IdToken).ValidTo;
                        sqlExec.Add(new TSqlExec
                        {
                            Command = userInformation.TakeUpdateCommand(),
                            Item = userInformation
                        });

                        await _galbelorDbContext.ExecuteAsync(sqlExec);



                        return new InitializeGraphClientResponseModel()
                        {
                            IsSuccess = true,
                            GraphServiceClient = currentGraphClient,
                            AccountReLoginRequired = false
                        };
                    }
                    else
                    {

                        // A client is returned even though IsSuccess is false. GetEvent only
                        // checks the client for null, so it will still use this client.
                        return new InitializeGraphClientResponseModel()
                        {
                            IsSuccess = false,
                            GraphServiceClient = currentGraphClient,
                            AccountReLoginRequired = false,
                        };
                    }


                }
                else
                {
                    // Even an unexpired id token is refreshed on every call. If the refresh fails
                    // or the probe returns no display name, control drops to the re-login block
                    // below.
                    var getNewIdTokenResult = await authenticationTokenProvider.GetNewIdToken(userInformation.RefreshToken, outlookConfigs.ClientId, outlookConfigs.ClientSecret);
                    var reNewRefreshToken = await authenticationTokenProvider.GetRefreshToken(outlookConfigs.ClientId, outlookConfigs.ClientSecret, getNewIdTokenResult.IdToken, outlookConfigs.Scope.Replace("\"", "").Split(" "));

                    if (getNewIdTokenResult.IsSuccessStatus)
                    {
                        var sqlExec = new List<TSqlExec>();
                        var currentOnBehalfOfCredential = new OnBehalfOfCredential(tenantId, outlookConfigs.ClientId, outlookConfigs.ClientSecret, getNewIdTokenResult?.IdToken);
                        var currentGraphClient = new GraphServiceClient(currentOnBehalfOfCredential, scopes);
                        var currentUserControl = await currentGraphClient.Me.GetAsync();
                        if (!string.IsNullOrEmpty(currentUserControl?.DisplayName))
                        {
                            userInformation.TakeUpdateCommand();
                            userInformation.AccessToken = getNewIdTokenResult.AccessToken;
                            userInformation.IdToken = getNewIdTokenResult.IdToken;
                            userInformation.RefreshToken = reNewRefreshToken.refresh_token;
                            userInformation.WriteToProvider = userInformation.WriteToProvider;
                            userInformation.Data = JsonSerializer.Serialize(getNewIdTokenResult);
                            userInformation.ExpireDate = tokenHandler.ReadJwtToken(getNewIdTokenResult.IdToken).ValidTo;
                            sqlExec.Add(new TSqlExec
                            {
                                Command = userInformation.TakeUpdateCommand(),
                                Item = userInformation
                            });

                            await _galbelorDbContext.ExecuteAsync(sqlExec);


                            return new InitializeGraphClientResponseModel()
                            {
                                IsSuccess = true,
                                GraphServiceClient = currentGraphClient,
                                AccountReLoginRequired = false
                            };
                        }
                    }
                }

                // Reached only from the unexpired branch when the refresh or the probe failed. The
                // account is flagged for re-login and saved, and no client is returned.
                var sqlExecs = new List<TSqlExec>();
                userInformation.TakeUpdateCommand();
                userInformation.ReLoginRequired = true;
                userInformation.WriteToProvider = userInformation.WriteToProvider;
                sqlExecs.Add(new TSqlExec
                {
                    Command = userInformation.TakeUpdateCommand(),
                    Item = userInformation
                });

                await _galbelorDbContext.ExecuteAsync(sqlExecs);

                return new InitializeGraphClientResponseModel()
                {
                    IsSuccess = false,
                    GraphServiceClient = null,
                    AccountReLoginRequired = true
                };
            }
            else
            {
                // With no stored account, the incoming id token is exchanged directly, and no
                // tokens are refreshed or saved.
                var onBehalfOfCredential = new OnBehalfOfCredential(tenantId, outlookConfigs.ClientId, outlookConfigs.ClientSecret, outlookAuthResult.IdToken);
                var graphClient = new GraphServiceClient(onBehalfOfCredential, scopes);
                var userControl = await graphClient.Me.GetAsync();

                if (!string.IsNullOrEmpty(userControl.DisplayName))
                {
                    return new InitializeGraphClientResponseModel()
                    {
                        IsSuccess = true,
                        GraphServiceClient = graphClient,
                        AccountReLoginRequired = false
                    };
                }
                else
                {
                    return new InitializeGraphClientResponseModel()
                    {
                        IsSuccess = false,
                        GraphServiceClient = graphClient,
                        AccountReLoginRequired = false
                    };
                }
            }
        }

        /// <summary>
        /// Gets all with filter.
        /// </summary>
        /// <param name="dto">The dto.</param>
        /// <param name="startDate">The start date.</param>
        /// <param name="endDate">The end date.</param>
        /// <returns></returns>
        public async ValueTask<GetEventsBetweenDatesResponseModel> GetAllWithFilter(EspGetEventByDateRequestDto dto, DateTime startDate, DateTime endDate, TokenInfo tokenInfo)
        {
            var returnModel = new GetEventsBetweenDatesResponseModel();
            var eventsCount = 0;
            var outlookAuth = JsonSerializer.Deserialize<OutlookAuthResult>(dto.EspUserInformation.Data);
            // dto.EspUserInformation has already been dereferenced on the line above, so it is
            // non-null here and the refresh path of InitializeGraphClient always runs.
            var initializeGraphClientResponse = await InitializeGraphClient(outlookAuth, dto.EspUserInformation, tokenInfo);
            if (initializeGraphClientResponse.IsSuccess)
            {
                var events = await initializeGraphClientResponse.GraphServiceClient.Me.Calendar.CalendarView.GetAsync(requestConfiguration =>
                {
                    // The start is cut to midnight of its day, but the end keeps its time of day. Both
                    // are sent in ISO 8601, whatever the host's culture.
                    requestConfiguration.QueryParameters.StartDateTime = startDate.Date.ToString("s");
                    requestConfiguration.QueryParameters.EndDateTime = endDate.ToString("s");
                    // Top asks for up to 1000000 occurrences in one response so that the count
                    // below covers the whole range before paging.
                    requestConfiguration.QueryParameters.Top = 1000000;
                });
                // The count is the total number of events in the range, taken before paging. For
                // example, 45 events with Rows 10 still report 45.
                eventsCount = events.Value.Count;

                // Rows of 0 or less returns every event unsorted. Start.DateTime is an ISO string,
                // so ordering it as text follows time order. With First 20 and Rows 10, the 21st
                // to 30th events by start are kept.
                if (dto.Rows > 0)
                {
                    events.Value = events.Value.OrderBy(x => x.Start.DateTime).Skip(dto.First).Take(dto.Rows).ToList();
                }
                var meetMasterEvents = new List<VmCreateMeetAndParticipantsAndSettings>();
                var getTimeZoneQuery = new StringBuilder();
                foreach (var meeting in events.Value)
                {
                    // Graph's custom-zone marker has no system zone, so it is mapped to
                    // Europe/Istanbul. An unknown zone id makes FindSystemTimeZoneById throw
                    // TimeZoneNotFoundException.
                    var originalStartTimeZone = meeting.OriginalStartTimeZone == "tzone://Microsoft/Custom" ? "Europe/Istanbul" : meeting.OriginalStartTimeZone;
                    // The first event opens the list and every other event adds to it. For two
                    // events the text becomes " IN ('A','B'", and it is closed at the Append(")")
                    // after the loop.
                    var firstEvent = events.Value.FirstOrDefault();
                    var timeZone = TimeZoneInfo.FindSystemTimeZoneById(originalStartTimeZone);
                    var offset = timeZone.GetUtcOffset(DateTime.UtcNow);
                    // "GMT" is removed from the zone's standard name. Single quotes are doubled
                    // before the name is put into the SQL text.
                    var timeZoneStandartName = timeZone?.StandardName.Replace("GMT", "");
                    if (firstEvent.Id == meeting.Id)
                    {
                        getTimeZoneQuery.Append(" IN ('" + timeZoneStandartName?.Replace("'", "''") + "'");
                    }
                    else
                    {

                        getTimeZoneQuery.Append(",'" + timeZoneStandartName?.Replace("'", "''") + "'");
                    }
                }


                IEnumerable<GeneralTimeZone> timezones = new List<GeneralTimeZone>();
                // With no events the builder is still empty, so the query is skipped and the
                // lookup list stays empty.
                if (events.Value.Any())
                {

                    getTimeZoneQuery.Append(")");

                    // Rows are fetched whose TzCode is one of the collected names.
                    timezones = await _galbelorDbContext.QueryAsync<GeneralTimeZone>($"SELECT * FROM TblGeneralTimezone Where TzCode {getTimeZoneQuery}");
                }
                foreach (var item in events.Value)
                {
                    var originalStartTimeZone = item.OriginalStartTimeZone == "tzone://Microsoft/Custom" ? "Europe/Istanbul" : item.OriginalStartTimeZone;
                    var timeZone = TimeZoneInfo.FindSystemTimeZoneById(originalStartTimeZone).StandardName.Replace("GMT", "");
                    // The stripped standard name is matched against each fetched row's Offset. The
                    // result stays null when nothing matches.
                    int? id = (int?)timezones?.FirstOrDefault(x => x.Offset == timeZone)?.Id;
                    // If no row matches, the Istanbul zone's stripped name is tried. If that fails
                    // too, TimeZoneId is left null.
                    if (id == null)
                    {
                        var reSetIdValue = TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul").StandardName.Replace("GMT", "");
                        id = (int?)timezones?.FirstOrDefault(x => x.Offset == reSetIdValue)?.Id;

                    }

                    // The location's display name is used as the meeting URL. The subject and body
                    // preview become the name and description.
                    var meetMasterModel = new VmCreateMeetAndParticipantsAndSettings
                    {
                        MeetMaster = new MeetMaster
                        {
                            Name = item.Subject,
                            OlusturanId = dto.EspUserInformation.UserId,
                            Description = item.BodyPreview,
                            IsletmeId = dto.EspUserInformation.IsletmeId,
                            FirmaId = dto.EspUserInformation.FirmaId,
                            SubeId = dto.EspUserInformation.SubeId,
                            IntegrationOfficialUrl = item.WebLink,
                            TypeId = (int)MeetTypes.Meeting,
                            Url = item.Location.DisplayName,
                            TimeZoneId = id
                        },
                        MeetParticipants = new List<MeetParticipant>(),
                        MeetMasterSettings = new MeetMasterSettings()
                    };

                    // The Guid is taken from the location text when it holds a conference link. If
                    // the text contains the host but neither path, no branch assigns Guid.
                    if (item.Location.DisplayName == null)
                    {
                        meetMasterModel.MeetMaster.Guid = Guid.NewGuid();
                    }
                    else if (item.Location.DisplayName.Contains("meet.galbelor.example"))
                    {
                        if (item.Location.DisplayName.Contains("?"))
                        {
                            if (item.Location.DisplayName.Contains("conference-center/webinar"))
                            {
                                // The query string is cut at "?". For example,
                                // ".../conference-center/webinar/{id}?a=1" gives {id}, and
                                // Guid.Parse throws if that segment is not a Guid.
                                meetMasterModel.MeetMaster.Guid = Guid.Parse(item.Location.DisplayName.Split("conference-center/webinar/")[1].Split("?")[0]);
                            }
                            else if (item.Location.DisplayName.Contains("conference-center"))
                            {
                                meetMasterModel.MeetMaster.Guid = Guid.Parse(item.Location.DisplayName.Split("/conference-center/")[1].Split("?")[0]);
                            }
                        }
                        else
                        {
                            if (item.Location.DisplayName.Contains("conference-center/webinar"))
                            {
                                // Without a query string, everything after "/webinar/" must be the
                                // Guid, so a trailing slash would make Guid.Parse throw.
                                meetMasterModel.MeetMaster.Guid = Guid.Parse(item.Location.DisplayName.Split("/webinar/")[1]);
                            }
                            else if (item.Location.DisplayName.Contains("conference-center"))
                            {
                                meetMasterModel.MeetMaster.Guid = Guid.Parse(item.Location.DisplayName.Split("/conference-center/")[1]);
                            }
                        }
                    }
                    else
                    {
                        meetMasterModel.MeetMaster.Guid = Guid.NewGuid();
                    }
                    // All attendee addresses go into one user query. Null addresses are dropped,
                    // quotes are doubled, and duplicates are removed by Distinct.
                    if (item.Attendees.Any())
                    {
                        string sql = @"SELECT * FROM TblSSOKullanici WITH(NOLOCK) 
                         WHERE Silindi = 0 
                         AND UserName IN (" + string.Join(",", item.Attendees.Where(x => x.EmailAddress.Address != null).Select(x => "'" + x.EmailAddress.Address.Replace("'", "''") + "'").Distinct()) + @")";
                        var ssoUsers = await _galbelorDbContext.QueryAsync<SSOKullanici>(sql);
                        foreach (var participant in item.Attendees)
                        {
                            // The match ignores case through ToLower. When an attendee has no
                            // address, its display name is compared with UserName instead.
                            var ssoUser = ssoUsers.FirstOrDefault(x => x.UserName.ToLower() == (participant.EmailAddress.Address == null ? participant.EmailAddress.Name.ToLower() : participant.EmailAddress.Address.ToLower()));

                            meetMasterModel.MeetParticipants.Add(
                                        new MeetParticipant
                                        {
                                            InvitedUserId = ssoUser == null ? -1 : ssoUser.Id,
                                            Email = participant.EmailAddress.Address,
                                            RoleId = (int)MeetParticipantTypes.Member,
                                            Name = ssoUser == null ? participant.EmailAddress.Name : ssoUser.Name + " " + ssoUser.SurName
                                        });

                        }
                    }
                    // The end time uses the same zone as the start, because it is also derived
                    // from OriginalStartTimeZone.
                    var originalEndTimeZone = item.OriginalStartTimeZone == "tzone://Microsoft/Custom" ? "Europe/Istanbul" : item.OriginalStartTimeZone;

                    // Graph's times are parsed and treated as UTC, then shifted into the event's
                    // original zone. For example, 09:00 in a zone at +03:00 becomes 12:00.
                    meetMasterModel.MeetMaster.StartDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.Parse(item?.Start.DateTime), TimeZoneInfo.FindSystemTimeZoneById(originalStartTimeZone));
                    meetMasterModel.MeetMaster.EndDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.Parse(item?.End.DateTime), TimeZoneInfo.FindSystemTimeZoneById(originalEndTimeZone));

                    meetMasterEvents.Add(meetMasterModel);
                }
                returnModel.Events = meetMasterEvents;
                returnModel.Count = eventsCount;
                return returnModel;
            }
            // A client failure returns an empty list with count 0, which looks the same as a range
            // with no events.
            return new GetEventsBetweenDatesResponseModel()
            {
                Events = new List<VmCreateMeetAndParticipantsAndSettings>(),
                Count = 0
            };
        }

        /// <summary>
        /// Gets the event.
        /// </summary>
        /// <param name="meetMaster">The meet master.</param>
        /// <param name="espUserInformation">The esp user information.</param>
        /// <returns></returns>
        public async ValueTask<Event?> GetEvent(MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            // Data holds JSON that is read as the stored auth result. InitializeGraphClient
            // refreshes and saves tokens again before the read.
            var outlookAuth = JsonSerializer.Deserialize<OutlookAuthResult>(espUserInformation.Data);
            var initializeGraphClientResponse = await InitializeGraphClient(outlookAuth, espUserInformation, tokenInfo);

            // Without a client (the account must sign in again) there is no event to read.
            return initializeGraphClientResponse.GraphServiceClient is null ? null : await initializeGraphClientResponse.GraphServiceClient.Me.Events[meetMaster.IntegratedItemId].GetAsync();


        }

        /// <summary>
        /// Creates the event.
        /// </summary>
        /// <param name="meetMaster">The meet master.</param>
        /// <param name="espUserInformation">The esp user information.</param>
        /// <returns></returns>
        public async ValueTask<bool> CreateEvent(MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo, string urlDomain, DateTime startDate, DateTime endDate)
        {
            // The final meeting update goes to the database context picked for this meeting's
            // Guid, not to the main context.
            _dbContext = DbContextHelper.GetContextByConferenceGuid(meetMaster.Guid, _noSqlService, _configuration);

            var outlookAuth = JsonSerializer.Deserialize<OutlookAuthResult>(espUserInformation.Data);
            var initializeGraphClientResponse = await InitializeGraphClient(outlookAuth, espUserInformation, tokenInfo);
            // A meeting with no zone is given the Istanbul row's id, and that value is written
            // back on meetMaster.
            if (meetMaster.TimeZoneId == null)
            {
                var istanbulTimezone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { TzCode = "Europe/Istanbul" });
                meetMaster.TimeZoneId = (int)istanbulTimezone.Id;
            }
            var timeZone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { Id = meetMaster.TimeZoneId });
            var sign = timeZone.Offset[0];
            var hours = int.Parse(timeZone.Offset.Substring(1, 2));
            var minutes = int.Parse(timeZone.Offset.Substring(4, 2));
            var totalMinutes = hours * 60 + minutes;
            if (sign == '-') totalMinutes *= -1;
            TimeSpan offset = TimeSpan.FromMinutes(totalMinutes);

            // The signed-in user is looked up by the token's user id with Silindi 0. FirstAsync is
            // expected to find a row, because its fields are read directly below.
            var user = await _galbelorDbContext.FirstAsync<SSOKullanici>(new { Id = tokenInfo.UserId, Silindi = 0 });

            // The user's zone row is found by matching its TzCode to the time zone stored on the
            // user.
            var usersTimeZone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { TzCode = user.TimeZone });
            // The offset text is read as a sign, then hours at index 1 to 2, then minutes at index
            // 4 to 5. For example, "-05:30" gives 5*60+30 = 330, then -330 minutes, which is -5.5
            // hours.
            var usersTimeZoneSign = usersTimeZone.Offset[0];
            var usersTimeZoneHours = int.Parse(usersTimeZone.Offset.Substring(1, 2));
            var usersTimeZoneMinutes = int.Parse(usersTimeZone.Offset.Substring(4, 2));
            var usersTimeZoneTotalMinutes = usersTimeZoneHours * 60 + usersTimeZoneMinutes;
            if (usersTimeZoneSign == '-') usersTimeZoneTotalMinutes *= -1;
            TimeSpan usersTimeZoneOffset = TimeSpan.FromMinutes(usersTimeZoneTotalMinutes);
            var timeZones = TimeZoneInfo.GetSystemTimeZones();
            // The user's TzCode must also be a system zone id. If it is not, timeZoneToSet is
            // null, and reading its Id below throws.
            var timeZoneToSet = timeZones.FirstOrDefault(tz => tz.Id == usersTimeZone.TzCode);

            // Start and end are moved by the user's offset and formatted as ISO text, then sent
            // with the user's zone id. For example, 09:00 with +03:00 is sent as 12:00.
            var requestBody = new Event
            {
                Subject = meetMaster.Name,
                Body = new ItemBody
                {
                    ContentType = BodyType.Html
                },
                Start = new DateTimeTimeZone
                {
                    DateTime = meetMaster.StartDate.AddHours(usersTimeZoneOffset.TotalHours).ToString("s"),
                    TimeZone = timeZoneToSet.Id
                },
                End = new DateTimeTimeZone
                {
                    DateTime = meetMaster.EndDate.Value.AddHours(usersTimeZoneOffset.TotalHours).ToString("s"),
                    TimeZone = timeZoneToSet.Id
                },
                Location = new Location
                {
                    DisplayName = urlDomain + meetMaster.Url
                },
                Attendees = new List<Attendee>
                {
                    new Attendee()
                    {
                        // The account's own address is the only attendee on the new event.
                        EmailAddress = new EmailAddress()
                        {
                            Address = espUserInformation.Email,
                        }
                    }
                },
                IsAllDay = (meetMaster.EndDate.Value - meetMaster.StartDate) >= TimeSpan.FromHours(24),
                IsCancelled = false,
                IsDraft = false,
                IsOrganizer = true,
                IsReminderOn = true,
            };
            // When re-login is required the client is null, so ?. yields a null task and awaiting
            // it throws NullReferenceException.
            var response = await initializeGraphClientResponse.GraphServiceClient?.Me.Calendar.Events.PostAsync(requestBody)!;
            var sqlExec = new List<TSqlExec>();
            // After the post, the stored dates are set to the caller's startDate and endDate, not
            // to the shifted values that were sent to Graph.
            meetMaster.StartDate = startDate;
            meetMaster.EndDate = endDate;
            meetMaster.IntegratedProviderType = (int)EmailServiceProviderTypes.Outlook;
            meetMaster.IntegratedEmail = espUserInformation.Email;
            // The Graph event id is saved so that GetEvent, UpdateEvemt, RemoveEvent and the
            // participant methods can find the event later.
            meetMaster.IntegratedItemId = response.Id;
            meetMaster.SyncedStatus = (int)TeledivitEmailSyncedStatues.Synced;
            meetMaster.SetTokenForUpdate(tokenInfo);
            sqlExec.Add(new TSqlExec
            {
                Command = meetMaster.TakeUpdateCommand(),
                Item = meetMaster
            });
            await _dbContext.ExecuteAsync(sqlExec);
            return true;
        }


        /// <summary>
        /// Updates the evemt.
        /// </summary>
        /// <param name="meetMaster">The meet master.</param>
        /// <param name="espUserInformation">The esp user information.</param>
        /// <returns></returns>
        public async ValueTask<bool> UpdateEvemt(MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            // As in CreateEvent, the row is written to the context picked for this meeting's Guid.
            _dbContext = DbContextHelper.GetContextByConferenceGuid(meetMaster.Guid, _noSqlService, _configuration);

            var outlookAuth = JsonSerializer.Deserialize<OutlookAuthResult>(espUserInformation.Data);
            var initializeGraphClientResponse = await InitializeGraphClient(outlookAuth, espUserInformation, tokenInfo);
            var updateEvent = await GetEvent(meetMaster, espUserInformation, tokenInfo);
            // Unlike CreateEvent, a null TimeZoneId is not defaulted here before the lookup.
            var timeZone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { Id = meetMaster.TimeZoneId });
            var sign = timeZone.Offset[0];
            var hours = int.Parse(timeZone.Offset.Substring(1, 2));
            var minutes = int.Parse(timeZone.Offset.Substring(4, 2));
            var totalMinutes = hours * 60 + minutes;
            if (sign == '-') totalMinutes *= -1;
            TimeSpan offset = TimeSpan.FromMinutes(totalMinutes);

            var user = await _galbelorDbContext.FirstAsync<SSOKullanici>(new { Id = tokenInfo.UserId, Silindi = 0 });
            var usersTimeZone = await _galbelorDbContext.FirstAsync<GeneralTimeZone>(new { TzCode = user.TimeZone });
            var usersTimeZoneSign = usersTimeZone.Offset[0];
            var usersTimeZoneHours = int.Parse(usersTimeZone.Offset.Substring(1, 2));
            var usersTimeZoneMinutes = int.Parse(usersTimeZone.Offset.Substring(4, 2));
            var usersTimeZoneTotalMinutes = usersTimeZoneHours * 60 + usersTimeZoneMinutes;
            if (usersTimeZoneSign == '-') usersTimeZoneTotalMinutes *= -1;
            TimeSpan usersTimeZoneOffset = TimeSpan.FromMinutes(usersTimeZoneTotalMinutes);
            var timeZones = TimeZoneInfo.GetSystemTimeZones();
            var timeZoneToSet = timeZones.FirstOrDefault(tz => tz.Id == usersTimeZone.TzCode);
            // The event is rebuilt with only the subject, body type, times and flags. Location and
            // attendees are not set, so the patch leaves them unchanged.
            updateEvent = new Event
            {
                Subject = meetMaster.Name,
                Body = new ItemBody
                {
                    ContentType = BodyType.Html
                },
                Start = new DateTimeTimeZone
                {
                    DateTime = meetMaster.StartDate.AddHours(usersTimeZoneOffset.TotalHours).ToString("s"),
                    TimeZone = timeZoneToSet.Id
                },
                End = new DateTimeTimeZone
                {
                    DateTime = meetMaster.EndDate.Value.AddHours(usersTimeZoneOffset.TotalHours).ToString("s"),
                    TimeZone = timeZoneToSet.Id
                },
                IsAllDay = (meetMaster.EndDate - meetMaster.StartDate) >= TimeSpan.FromHours(24),
                IsCancelled = false,
                IsDraft = false,
                IsOrganizer = true,
                IsReminderOn = true,
            };
            // Graph returns the patched event, and its id is stored. The meeting's dates are not
            // rewritten, unlike in CreateEvent.
            var response = await initializeGraphClientResponse.GraphServiceClient?.Me.Events[meetMaster.IntegratedItemId].PatchAsync(updateEvent)!;
            meetMaster.IntegratedEmail = espUserInformation.Email;
            meetMaster.IntegratedItemId = response.Id;
            meetMaster.SetTokenForUpdate(tokenInfo);
            var sqlExec = new List<TSqlExec>();
            sqlExec.Add(new TSqlExec
            {
                Command = meetMaster.TakeUpdateCommand(),
                Item = meetMaster
            });
            await _dbContext.ExecuteAsync(sqlExec);
            return true;
        }

        /// <summary>
        /// Removes the event.
        /// </summary>
        /// <param name="meetMaster">The meet master.</param>
        /// <param name="espUserInformation">The esp user information.</param>
        /// <returns></returns>
        public async ValueTask<bool> RemoveEvent(MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            var outlookAuth = JsonSerializer.Deserialize<OutlookAuthResult>(espUserInformation.Data);
            var initializeGraphClientResponse = await InitializeGraphClient(outlookAuth, espUserInformation, tokenInfo);

            // Only the Graph event is deleted: the meeting row and its IntegratedItemId are not
            // changed. A null client throws as in CreateEvent.
            await initializeGraphClientResponse.GraphServiceClient?.Me.Events[meetMaster.IntegratedItemId].DeleteAsync()!;

            return true;
        }

        /// <summary>
        /// Adds the participants.
        /// </summary>
        /// <param name="meetMaster">The meet master.</param>
        /// <param name="meetParticipants">The meet participants.</param>
        /// <param name="espUserInformation">The esp user information.</param>
        /// <returns></returns>
        public async ValueTask<bool> AddParticipants(MeetMaster meetMaster, List<MeetParticipant> meetParticipants, EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            var outlookAuth = JsonSerializer.Deserialize<OutlookAuthResult>(espUserInformation.Data);
            var initializeGraphClientResponse = await InitializeGraphClient(outlookAuth, espUserInformation, tokenInfo);
            // GetEvent builds its own client and refreshes tokens again, then the fetched event is
            // patched back as a whole with its current attendees.
            var updateEvent = await GetEvent(meetMaster, espUserInformation, tokenInfo);
            if (updateEvent != null)
            {
                foreach (var item in meetParticipants)
                {
                    // Only the address is set, and addresses already on the event are not checked,
                    // so the same email can be added twice.
                    updateEvent.Attendees.Add(new Attendee()
                    {
                        EmailAddress = new EmailAddress
                        {
                            Address = item.Email
                        }
                    });
                }
                await initializeGraphClientResponse.GraphServiceClient?.Me.Events[meetMaster.IntegratedItemId].PatchAsync(updateEvent)!;
            }
            return true;
        }

        /// <summary>
        /// Removes the participant.
        /// </summary>
        /// <param name="meetMaster">The meet master.</param>
        /// <param name="meetParticipant">The meet participant.</param>
        /// <param name="espUserInformation">The esp user information.</param>
        /// <returns></returns>
        public async ValueTask<bool> RemoveParticipant(MeetMaster meetMaster, MeetParticipant meetParticipant, EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            var outlookAuth = JsonSerializer.Deserialize<OutlookAuthResult>(espUserInformation.Data);
            var initializeGraphClientResponse = await InitializeGraphClient(outlookAuth, espUserInformation, tokenInfo);
            var updateEvent = await GetEvent(meetMaster, espUserInformation, tokenInfo);
            if (updateEvent != null)
            {
                // Only the first attendee whose address matches exactly, with case counted, is
                // removed. If none matches, Remove gets null and returns false, and the event is
                // patched unchanged.
                updateEvent.Attendees.Remove(updateEvent.Attendees.FirstOrDefault(x => x.EmailAddress.Address == meetParticipant.Email));
                await initializeGraphClientResponse.GraphServiceClient?.Me.Events[meetMaster.IntegratedItemId].PatchAsync(updateEvent)!;

            }
            // true is returned even when the event could not be read and nothing was patched.
            return true;

        }

    }
}
