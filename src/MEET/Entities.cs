/*
 * Meeting data shared with the calendar services. MeetMaster is a stored meeting row whose
 * Integrated* and SyncedStatus fields record the provider event linked to it. MeetParticipant is
 * one invitee with a role, and MeetMasterSettings has no members.
 */
using Alpata.Model.General;

namespace GalbeLor.MEET.Model.Entities
{
    /// <summary>A meeting (TblMeetMaster).</summary>
    public class MeetMaster : BaseEntity
    {
        public Guid Guid { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Url { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? TimeZoneId { get; set; }
        public int TypeId { get; set; }
        public int KindId { get; set; }
        public long OlusturanId { get; set; }
        public long IsletmeId { get; set; }
        public long? FirmaId { get; set; }
        public long? SubeId { get; set; }
        /// <summary>
        /// Values follow IntegratedProviderEnumType.Google (1) and
        /// EmailServiceProviderTypes.Outlook (2).
        /// </summary>
        public int? IntegratedProviderType { get; set; }
        public string? IntegratedEmail { get; set; }
        public string? IntegratedItemId { get; set; }
        public string? IntegrationOfficialUrl { get; set; }
        public int? SyncedStatus { get; set; }
    }

    public class MeetParticipant
    {
        public long OlusturanId { get; set; }
        public long InvitedUserId { get; set; }
        public string? Email { get; set; }
        public string? Name { get; set; }
        public int RoleId { get; set; }
    }

    public class MeetMasterSettings
    {
    }
}
