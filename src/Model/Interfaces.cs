/*
 * Contracts of three integration services. One manages a user's stored calendar links, and the
 * other two drive Google Calendar and Microsoft Graph events for a meeting, mapping them to and
 * from MeetMaster and MeetParticipant. Many event methods take the meeting, the user's
 * EspUserInformation link and the caller's TokenInfo, and both listings return a
 * GetEventsBetweenDatesResponseModel.
 */
using Alpata.Model.General;
using GalbeLor.EmailServiceProviders.Model.DTOs;
using GalbeLor.EmailServiceProviders.Model.Entities;
using GalbeLor.EmailServiceProviders.Model.Models;
using GalbeLor.EmailServiceProviders.Model.ViewModel;
using GalbeLor.General.Model.Models.Response;
using GalbeLor.MEET.Model.Entities;
using GalbeLor.MEET.Model.ViewModel;
using Google.Apis.Calendar.v3;
using Microsoft.Graph.Models;

namespace GalbeLor.EmailServiceProviders.Model.Interfaces
{
    public interface IIntegrationService
    {
        Task<bool> ChangeIntegrationWriteToProviderState(TokenInfo tokenInfo);
        Task<IEnumerable<EspUserInformation>> GetAllIntegrationsByUserId(long userId);
        Task<EspUserInformation> GetUserIntegrationsByIsletme(TokenInfo tokenInfo);
        Task<long> RemoveIntegration(EspUserInformation espUserInformation);
        Task<long> SetIntegrationAsPassive(EspUserInformation espUserInformation);
        Task<long> UpdateIntegrationStatus(EspUserInformation espUserInformation, TokenInfo tokenInfo);
    }

    public interface IGmailIntegrationService
    {
        /// <summary>
        /// Google's listing takes the cancellation token first and no TokenInfo. Outlook's listing
        /// takes TokenInfo last and no cancellation token, so the two are called differently.
        /// </summary>
        ValueTask<GetEventsBetweenDatesResponseModel> GetAllWithFilter(CancellationToken cancellationToken, EspGetEventByDateRequestDto dto, DateTime startDate, DateTime endDate);
        /// <summary>
        /// Google's types are written out in full, because an unqualified Event here means
        /// Microsoft Graph's Event from the Microsoft.Graph.Models import.
        /// </summary>
        ValueTask<Google.Apis.Calendar.v3.Data.Events> GetAll(CancellationToken cancellationToken, EspUserInformation espUser);
        ValueTask<Google.Apis.Calendar.v3.Data.Event> GetById(string eventId, EspUserInformation espUserInformation, CancellationToken cancellationToken);
        ValueTask<CalendarService> GetCalendarService(EspUserInformation user);
        ValueTask<string> GetUserAccessToken(EspUserInformation userInformation, EspMasterParam espMasterParam);
        ValueTask<int> GetExpireTimeForAccessToken(string accessToken);
        ValueTask<bool> CreateEvent(CancellationToken cancellationToken, MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo, string urlDomain, DateTime startDate, DateTime endDate);
        ValueTask<long> CreateUserInfo(EspUserInformation userInfo);
        ValueTask<bool> AddParticipants(CancellationToken cancellationToken, MeetMaster meetMaster, List<MeetParticipant> meetParticipants, EspUserInformation espUserInformation, TokenInfo tokenInfo);
        ValueTask<bool> UpdateEvent(CancellationToken cancellationToken, MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo);
        /// <summary>
        /// Takes a bare event id rather than a meeting, whereas Outlook's RemoveEvent takes the
        /// meeting itself.
        /// </summary>
        ValueTask<bool> DeleteEvent(string eventId, EspUserInformation espUserInformation, CancellationToken cancellationToken);
        ValueTask<bool> RemoveParticipant(CancellationToken cancellationToken, MeetMaster meetMaster, MeetParticipant meetParticipant, EspUserInformation espUserInformation, TokenInfo tokenInfo);
        /// <summary>
        /// Maps a Google event back into the meeting view model, the same shape the listing results
        /// hold.
        /// </summary>
        ValueTask<VmCreateMeetAndParticipantsAndSettings> MapGoogleEventToMeetModel(Google.Apis.Calendar.v3.Data.Event googleEvent, EspUserInformation espUserInformation);
    }

    public interface IOutlookIntegrationService
    {
        /// <summary>
        /// Takes an OutlookAuthResult, the type GetNewIdToken returns. Its result model carries the
        /// Graph client and a flag for whether the account must sign in again.
        /// </summary>
        ValueTask<InitializeGraphClientResponseModel> InitializeGraphClient(OutlookAuthResult outlookAuthResult, EspUserInformation userInformation, TokenInfo tokenInfo);
        ValueTask<GetEventsBetweenDatesResponseModel> GetAllWithFilter(EspGetEventByDateRequestDto dto, DateTime startDate, DateTime endDate, TokenInfo tokenInfo);
        ValueTask<Event?> GetEvent(MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo);
        ValueTask<bool> CreateEvent(MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo, string urlDomain, DateTime startDate, DateTime endDate);
        ValueTask<bool> UpdateEvemt(MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo);
        ValueTask<bool> RemoveEvent(MeetMaster meetMaster, EspUserInformation espUserInformation, TokenInfo tokenInfo);
        ValueTask<bool> AddParticipants(MeetMaster meetMaster, List<MeetParticipant> meetParticipants, EspUserInformation espUserInformation, TokenInfo tokenInfo);
        ValueTask<bool> RemoveParticipant(MeetMaster meetMaster, MeetParticipant meetParticipant, EspUserInformation espUserInformation, TokenInfo tokenInfo);
    }
}
